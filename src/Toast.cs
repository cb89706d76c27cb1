/*
 * Shows a short on-screen message that fades in, stays, then fades out. Show builds a screen-space
 * overlay canvas root, a panel child holding an Image and this component, and a Text grandchild.
 * Update then moves through FADE_IN, SHOW and FADE_OUT, changing one alpha value that the Image
 * and the Text share; with keep set, the toast stays in SHOW.
 */
using UnityEngine;
using UnityEngine.UI;

public class Toast : MonoBehaviour
{
	private enum State{FADE_IN, SHOW, FADE_OUT}
	private Image background;
	private Text text;
	public float minAlpha, maxAlpha, fadeSpeed, showTime;
	private float showedTime;
	private bool keep;
	private State state;

	public static void Show(string msg, bool keep=false) {
		// The root holds the panel (Image and Toast), which holds the Text; the fade-out destroys
		// the root.
		var root = new GameObject("Toast");
		root.AddComponent<Canvas>().renderMode = RenderMode.ScreenSpaceOverlay;
		var panel = new GameObject("ToastPanel");
		panel.transform.parent = root.transform;
		var label = new GameObject("ToastText");
		label.transform.parent = panel.transform;
		label.AddComponent<Text>().text = msg;
		panel.AddComponent<Image>();
		// Awake runs inside this AddComponent call, so the Text and Image must already exist; the
		// fields set below are only read from Start on.
		var toast = panel.AddComponent<Toast>();
		toast.keep = keep;
		toast.minAlpha = 0f;
		toast.maxAlpha = 0.8f;
		toast.fadeSpeed = 3f;
		toast.showTime = 2f;
	}

	void Awake() {
		background = GetComponent<Image>();
		text = GetComponentInChildren<Text>();
	}

	// Use this for initialization
	void Start () {
		// Start runs after Show has set minAlpha, so the toast begins fully transparent.
		SetAlpha(minAlpha);
	}
	
	// Update is called once per frame
	void Update () {
		switch (state) {
		case State.FADE_IN:
			// Lerp closes only a fraction of the gap each frame, so fading ends within 0.1 of the
			// target; at 60 fps with fadeSpeed 3, each frame closes 5% of the gap.
			if (maxAlpha - GetAlpha() > 0.1f) {
				float p = Mathf.Lerp(GetAlpha(), maxAlpha, Time.deltaTime * fadeSpeed);
				SetAlpha(p);
			} else {
				state = State.SHOW;
			}

			break;
		case State.SHOW:
			
			showedTime += Time.deltaTime;
			if (showedTime >= showTime && !keep) {
				state = State.FADE_OUT;
			}

			break;
		case State.FADE_OUT:
			if (GetAlpha() - minAlpha > 0.1f) {
				float p = Mathf.Lerp(GetAlpha(), minAlpha, Time.deltaTime * fadeSpeed);
				SetAlpha(p);
			} else {
				// Destroys the canvas root, which removes the panel and the text with it.
				Destroy(gameObject.transform.parent.gameObject);
			}
			break;
		
		default:
			break;
		}
	}

	void SetAlpha(float a) {
		var c = background.color;
		c.a = a;
		background.color = c;

		c = text.color;
		c.a = a;
		text.color = c;
	}

	float GetAlpha() {
		return background.color.a;
	}
}


internal class ToastTest
{
	/// <summary>
	/// Under FloatingDebug's Item attribute with Utils and Toast, this shows a sample toast.
	/// </summary>
	[common.FloatingDebug.Item ("Utils", "Toast")]
	static void Show ()
	{
		Toast.Show("test toast");
	}
}
