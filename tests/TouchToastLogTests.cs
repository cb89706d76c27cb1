/*
 * Tests drive a simulated player loop in which Feed sets the touches a frame will see and
 * Player.Frame advances time by the given seconds. They check the gestures raised through the
 * shared STouchPad.instance, the frame rate an FPSController picks as touches come and go, how a
 * toast fades, and how log lines reach the console, the log file and a posted crash report.
 * Logging is started once for the whole class, and Env.Init runs before each test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using common;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using Console = common.Console;

public class TouchToastLogTests
{
    /// <summary>
    /// xUnit builds a new instance for every fact, so Env.Init runs once per test.
    /// </summary>
    public TouchToastLogTests() { Env.Init(); }

    /// <summary>
    /// The dictionary given here is what the crash report's form carries, so "p1" is checked as its
    /// player field further down.
    /// </summary>
    static TouchToastLogTests()
    {
        // Logging is started once, as a game's boot starts it.
        DebugCallback.StartLogging(() => new Dictionary<string, string> { { "player", "p1" } });
    }

    static Touch T(TouchPhase phase, float x, float y)
    {
        return new Touch { phase = phase, position = new Vector2(x, y), tapCount = 1 };
    }

    /// <summary>
    /// Touches are set before the frame runs so that frame sees them; calling it with no touches
    /// passes an empty array, so that frame has no finger down.
    /// </summary>
    static void Feed(float advance, params Touch[] touches)
    {
        Input.SetTouches(touches);
        Player.Frame(advance);
    }

    [Fact]
    public void TouchPadRaisesGestures()
    {
        var pad = new GameObject("pad");
        pad.AddComponent<UpdateTouchPad>();
        var events = new List<string>();
        var pad2 = STouchPad.instance;
        STouchPad.TouchStartHandler start = t => events.Add("start");
        STouchPad.TouchMoveHandler move = t => events.Add("move");
        STouchPad.TouchUpHandler up = t => events.Add("up");
        STouchPad.SwipeHandler swipe = t => events.Add("swipe");
        STouchPad.ClickHandler click = t => events.Add("click");
        STouchPad.TouchHoldHandler hold = t => events.Add("hold");
        STouchPad.LongTapHandler longTap = t => events.Add("longtap");
        var rotations = new List<float>();
        // The turn about z, in degrees, read off the quaternion's own components.
        STouchPad.GestureHandler two = g => { var q = ((SGestureTwoFingers)g).deltaRotation; rotations.Add((float)(2 * Math.Atan2(q.z, q.w) * 180 / Math.PI)); };
        STouchPad.GestureEndHandler twoEnd = () => events.Add("twoEnd");
        pad2.OnTouchStart += start; pad2.OnTouchMove += move; pad2.OnTouchUp += up; pad2.OnSwipe += swipe;
        pad2.OnClick += click; pad2.OnTouchHold += hold; pad2.OnLongTap += longTap;
        pad2.OnTwoFingersGesture += two; pad2.OnTwoFingersGestureEnd += twoEnd;
        // STouchPad.instance is shared, so the finally block unsubscribes every handler and clears
        // the touches even when an assertion fails.
        try
        {
            // The touch covers 100 units in 0.1 s, fast enough for a swipe, which is expected
            // before up.
            Feed(0f); Feed(0.05f, T(TouchPhase.Began, 0, 0)); Feed(0.05f, T(TouchPhase.Moved, 50, 0)); Feed(0.05f, T(TouchPhase.Ended, 100, 0));
            Assert.Equal(new[] { "start", "move", "swipe", "up" }, events);
            events.Clear();
            // A touch that ends where it began, 0.05 s later, gives a click and no swipe.
            Feed(0f); Feed(0.05f, T(TouchPhase.Began, 5, 5)); Feed(0.05f, T(TouchPhase.Ended, 5, 5));
            Assert.Equal(new[] { "start", "click", "up" }, events);
            events.Clear();
            // One 0.3 s still frame is not enough for hold, but a second one is; on release
            // longtap comes before up.
            Feed(0f); Feed(0.05f, T(TouchPhase.Began, 5, 5)); Feed(0.3f, T(TouchPhase.Stationary, 5, 5));
            Assert.DoesNotContain("hold", events);
            Feed(0.3f, T(TouchPhase.Stationary, 5, 5)); Feed(0.1f, T(TouchPhase.Ended, 5, 5));
            Assert.Equal(new[] { "start", "hold", "longtap", "up" }, events);
            events.Clear();
            // A slow move is no swipe.
            Feed(0f); Feed(0.05f, T(TouchPhase.Began, 0, 0)); Feed(0.4f, T(TouchPhase.Moved, 50, 0)); Feed(0.05f, T(TouchPhase.Ended, 60, 0));
            Assert.Equal(new[] { "start", "move", "up" }, events);
            events.Clear();

            // The vector between the two fingers turns from (10,0) to (0,10), so the recorded
            // rotations are 0 then 90 degrees. The two empty frames end the gesture, and only
            // twoEnd is expected, so none of the one-finger events fire here.
            Feed(0f); Feed(0.05f, T(TouchPhase.Began, 0, 0), T(TouchPhase.Began, 10, 0));
            Feed(0.05f, T(TouchPhase.Stationary, 0, 0), T(TouchPhase.Moved, 0, 10));
            Feed(0.05f); Feed(0.05f);
            Assert.Equal(new[] { 0f, 90f }, rotations.Select(r => (float)Math.Round(r)));
            Assert.Equal(new[] { "twoEnd" }, events);
        }
        finally
        {
            UnityEngine.Object.Destroy(pad);
            pad2.OnTouchStart -= start; pad2.OnTouchMove -= move; pad2.OnTouchUp -= up; pad2.OnSwipe -= swipe;
            pad2.OnClick -= click; pad2.OnTouchHold -= hold; pad2.OnLongTap -= longTap;
            pad2.OnTwoFingersGesture -= two; pad2.OnTwoFingersGestureEnd -= twoEnd;
            Input.SetTouches();
        }
    }

    [Fact]
    public void FrameRateFollowsTouches()
    {
        var control = new FPSController();
        // No frame rate is set until the controller starts.
        Assert.Equal(-1, Application.targetFrameRate);
        control.Start(20f, 30, 12);
        Player.Frame(0.1f);
        Player.Frame(0.1f);
        Assert.Equal(30, Application.targetFrameRate);
        // Two 0.1 s frames make 1 / 0.1 = 10 fps, and the range leaves room for a lower average.
        Assert.InRange(FPS.fps, 5, 10);
        // After 10 s with no touch the rate is expected to have dropped part way, and after 15 s
        // more it reaches the low value of 12.
        Player.Frame(10f);
        Assert.InRange(Application.targetFrameRate, 20, 22);
        Player.Frame(15f);
        Assert.Equal(12, Application.targetFrameRate);
        var pad = new GameObject("pad");
        pad.AddComponent<UpdateTouchPad>();
        // A single touch brings the rate back to 30.
        Feed(0.01f, T(TouchPhase.Began, 1, 1));
        Feed(0.01f);
        Assert.Equal(30, Application.targetFrameRate);
        UnityEngine.Object.Destroy(pad);
        Player.Frame(30f);
        // After Stop the rate stays at 30 however long the player then runs.
        control.Stop();
        Assert.Equal(30, Application.targetFrameRate);
        Player.Frame(60f);
        Assert.Equal(30, Application.targetFrameRate);
        control.Stop(float.MaxValue);
    }

    [Fact]
    public void ToastFadesInHoldsFadesOutOrStays()
    {
        foreach (bool keep in new[] { false, true })
        {
            Toast.Show("hello", keep);
            Player.Frame(0.1f);
            var panel = GameObject.Find("ToastPanel");
            Assert.Equal("hello", panel.GetComponentInChildren<Text>().text);
            Assert.Equal(RenderMode.ScreenSpaceOverlay, GameObject.Find("Toast").GetComponent<Canvas>().renderMode);
            var image = panel.GetComponent<Image>();
            float peak = 0;
            int frames = 0;
            // The frame cap ends the loop for a kept toast, which is never removed on its own.
            while (GameObject.Find("Toast") != null && frames++ < 100)
            {
                peak = Math.Max(peak, image.color.a);
                Player.Frame(0.1f);
            }
            // A peak alpha above 0.7 shows that the panel faded in.
            Assert.True(peak > 0.7f);
            if (keep)
            {
                Assert.NotNull(GameObject.Find("Toast"));
                // The kept toast is destroyed by hand, so the next Find does not pick it up.
                UnityEngine.Object.Destroy(GameObject.Find("Toast"));
            }
            else
            {
                // Without keep, the toast is gone after 22 to 40 frames of 0.1 s, that is 2.2 to 4
                // s.
                Assert.InRange(frames, 22, 40);
            }
        }
    }

    class Thrower : MonoBehaviour
    {
        void Update() { throw new InvalidOperationException("thrown in Update"); }
    }

    class Listener : MonoBehaviour
    {
        public int told;
        void OnConsoleOutputChanged() { told++; }
    }

    [Fact]
    public void LoggingReachesFileConsoleAndCrashReports()
    {
        Player.Frame();
        var listener = new GameObject("listener").AddComponent<Listener>();
        Console.instance.AddListener(listener);
        Debug.Log("plain line");
        Debug.LogWarning("warn line");
        Debug.LogError("error line");
        Player.Frame();
        // Carriage returns are removed, so the check holds whether lines end in "\r\n" or "\n".
        Assert.Contains("plain line\n", Console.instance.output.Replace("\r", ""));
        Assert.Contains("<color=yellow>warn line</color>", Console.instance.output);
        Assert.Contains("<color=red>error line</color>", Console.instance.output);
        // The listener is told at least once for each of the three lines.
        Assert.True(listener.told >= 3);

        string tail = null;
        // The tail arrives through a callback, so Env.Run is given the condition and its result is
        // asserted.
        DebugCallback.GrabLastLog(s => tail = s, 4096);
        Assert.True(Env.Run(() => tail != null));
        // Each line in the tail starts with a bracketed date, time and level letter: V, W or E.
        Assert.Matches(@"\[\d\d/\d\d \d\d:\d\d:\d\d V\] plain line", tail);
        Assert.Contains("W] warn line", tail);
        Assert.Contains("E] error line", tail);
        Assert.Contains("E] error line", File.ReadAllText(Path.Combine(LogToFile.dir, "Log.log")));

        // The saved pref is later expected inside the report's prefs/PlayerPrefs file.
        PlayerPrefs.SetString("saved", "yes");
        PlayerPrefs.Save();
        var thrower = new GameObject("thrower");
        thrower.AddComponent<Thrower>();
        // The thrower throws on each of these three frames, yet only one crash report is expected,
        // even after five more frames.
        Env.Frames(3);
        UnityEngine.Object.Destroy(thrower);
        Assert.True(Env.Run(() => Env.server.received.Any(r => r.path == "/CrashReport")));
        Env.Frames(5);
        var reports = Env.server.received.Where(r => r.path == "/CrashReport").ToList();
        Assert.Single(reports);
        // The message is the exception's type name, then a colon, then its text.
        Assert.Equal("InvalidOperationException: thrown in Update", reports[0].form["msg"]);
        Assert.Contains("Thrower.Update", reports[0].form["stacktrace"]);
        Assert.Equal("p1", reports[0].form["player"]);
        Assert.Equal("Exception", reports[0].form["log_type"]);
        Assert.Contains("\"saved\"", System.Text.Encoding.UTF8.GetString(reports[0].files["prefs/PlayerPrefs"]));
        Console.instance.RemoveListener(listener);
    }

    [Fact]
    public void ConsoleCutsTheOldestPartPastItsSize()
    {
        // Each line is 99 characters plus a line break, so the 200 lines make about 20000
        // characters.
        for (int i = 0; i < 200; i++) Debug.Log(("L" + i.ToString("000")).PadRight(99, 'x'));
        string output = Console.instance.output;
        // The output must keep at least 10000 characters. The upper bound leaves room for one
        // 101-character line beyond 15360.
        Assert.InRange(output.Length, 10000, 15360 + 101);
        Assert.DoesNotContain("L000", output);
        Assert.Contains("L199", output);
    }
}
