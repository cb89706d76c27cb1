/*
 * Computes an instantaneous frame rate from the real-time gap between consecutive Update calls and
 * exposes it through the read-only fps property.
 */
using UnityEngine;

namespace common {
public class FPS
{
	private const float kFpsUpdateInterval = 0.5f;

	private static int   frames = 0;
	private static int   fps_ = 0;

    public static int fps {
        get {
            return fps_;
        }
    }

	private static float accum = 0;
	private static float lastTime = 0;

	internal static void Update()
	{
        fps_ = (int)(1.0f / (Time.realtimeSinceStartup - lastTime));

        lastTime = Time.realtimeSinceStartup;
	}
}
}
