/*
 * Lowers the target frame rate while the user is idle. Each touch pushes a cool-down deadline
 * forward, and on every app update, once control has started, the rate is interpolated between the
 * minimum and maximum by how much cool-down remains. Start must be called to begin control; until
 * then timeStartControl stays at float.MaxValue and the rate is left alone. Stop pins the maximum
 * rate and schedules automatic resumption.
 */
using UnityEngine;

namespace common {
public class FPSController
{
	int FPS_WithUserAction = 30;
	int FPS_WithoutUserAction = 15;
	float FPS_UserActionCoolDownTime = 20.0f;
	float timeStartControl = float.MaxValue;

	public FPSController()
	{
		InstanceTemplate<STouchPad>.instance.OnTouchStart += OnTouch;
		InstanceTemplate<STouchPad>.instance.OnTouchMove += OnTouch;
		InstanceTemplate<STouchPad>.instance.OnTouchUp += OnTouch;

		CommonApplication.onAppUpdate += OnAppUpdate;

		// A value of -1 leaves the platform default rate in place until OnAppUpdate sets one.
		Application.targetFrameRate = -1;
	}
		
	~FPSController()
	{
		InstanceTemplate<STouchPad>.instance.OnTouchStart -= OnTouch;
		InstanceTemplate<STouchPad>.instance.OnTouchMove -= OnTouch;
		InstanceTemplate<STouchPad>.instance.OnTouchUp -= OnTouch;

		CommonApplication.onAppUpdate -= OnAppUpdate;
	}

	float coolDown;

	public void Start(float coolDownTime = 20.0f, int maxFps = 30, int minFps = 12)
	{
		FPS_UserActionCoolDownTime = coolDownTime;
		FPS_WithUserAction = maxFps;
		FPS_WithoutUserAction = minFps;

		timeStartControl = 0;

		coolDown = Time.realtimeSinceStartup + FPS_UserActionCoolDownTime;
	}

	public void Stop(float restartAfter = 120.0f)
	{
		// Passing float.MaxValue turns control off until Start resets timeStartControl to zero.
		if (restartAfter == float.MaxValue) {
			timeStartControl = float.MaxValue;
		} else {
			timeStartControl = Time.realtimeSinceStartup + restartAfter;
		}

		Application.targetFrameRate = FPS_WithUserAction;
	}

	void OnTouch(STouch touch)
	{		
		coolDown = Time.realtimeSinceStartup + FPS_UserActionCoolDownTime;
	}

	void OnAppUpdate()
	{		
		FPS.Update();

		if (Time.realtimeSinceStartup > timeStartControl) {
			// Example: with a 20 s cool-down and 10 s left, Clamp01 gives 0.5, so Lerp(12, 30,
			// 0.5) = 21; an expired cool-down gives the minimum rate.
			Application.targetFrameRate =
				Mathf.RoundToInt(
					Mathf.Lerp(
					FPS_WithoutUserAction, FPS_WithUserAction,
					Mathf.Clamp01((coolDown - Time.realtimeSinceStartup) / FPS_UserActionCoolDownTime)));	
		} 
	}
}
}
