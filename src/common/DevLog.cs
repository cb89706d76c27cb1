/*
 * Tagged logger whose methods are kept only where USE_LOG_OUTPUT is defined at the call site.
 * Otherwise the calls, including their argument evaluation, are dropped.
 */
using UnityEngine;
namespace common
{    
    public class DevLog {
        
        string TAG = string.Empty;
        
        public static bool enableAllLogs = true;
        
        bool enabled_ = false;
        
        /// <summary>
        /// True only when both the global switch and this instance's flag are set; setting
        /// enableAllLogs to false silences every instance.
        /// </summary>
        private bool enabled => enableAllLogs && enabled_;
        
        public DevLog(string tag,bool enabled) {
            this.TAG = tag;
            this.enabled_ = enabled;
        }

        [System.Diagnostics.Conditional("USE_LOG_OUTPUT")]
        public void Log(string msg)
        {
            if (enabled)
            {
				// With tag "Net", the message "up" becomes "[Net] up".
				msg = "[" + TAG + "] " + msg;
			}
		}
        
        [System.Diagnostics.Conditional("USE_LOG_OUTPUT")]
		public void LogWarning(string msg) {
			if (enabled) {
				msg = "[" + TAG + "] " + msg;
			}
		}
        
        [System.Diagnostics.Conditional("USE_LOG_OUTPUT")]
		public void LogError(string msg) {
			if (enabled) {
				msg = "[" + TAG + "] " + msg;
			}
		}
        
        [System.Diagnostics.Conditional("USE_LOG_OUTPUT")]
		public void Assert(bool condition, string msg) {
			if (enabled) {
				msg = "[" + TAG + "] " + msg;
			}
		}
	
	}
}
