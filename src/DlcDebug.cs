/*
 * Logging entry points tagged "DLC", with a DevLog created on first use. Each public method is
 * conditional on USE_LOG_OUTPUT, so calls vanish when that symbol is undefined.
 */
using common;
using System.Diagnostics;

public class DlcDebug
{

	public static readonly string TAG = "DLC";

	private static DevLog devLog_ = null;
	private static DevLog devLog
	{
		get
		{
			if (devLog_ == null) { devLog_ = new DevLog(TAG, false); }
			return devLog_;
		}
	}

	[Conditional("USE_LOG_OUTPUT")]
	public static void Log(string msg) { }

	[Conditional("USE_LOG_OUTPUT")]
	public static void LogWarning(string msg) { }

	[Conditional("USE_LOG_OUTPUT")]
	public static void LogError(string msg) { }

	[Conditional("USE_LOG_OUTPUT")]
	public static void Assert(bool condition, string msg) { }
}
