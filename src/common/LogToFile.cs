/*
 * Double-buffered file logger. Callers append timestamped lines under a lock on the instance. Once
 * a second, a background thread swaps the buffers, writes the filled one as UTF-8, flushes it and
 * clears it. GrabLastLog queues a request that the thread serves after its next write: it reads
 * the file tail and passes it to the callback on the main thread.
 */
#define LOG_TO_FILE

using System;
using System.Threading;
using System.IO;
using System.Text;
using UnityEngine;

namespace common {

	public class LogToFile {

		public static string dir = Application.persistentDataPath + "/log_dev";
        
        private const int kLogInitSize = 200000;

		FileStream writer;

		string path = null;

		StringBuilder logs = null,logs1 = null, logs2 = null;

		Action<string> grabLog;


		int grabSize = 0;

        
		public void GrabLastLog(Action<string> complete,int size = 1024 * 50){
			
			lock (this) {
				grabSize = size;
				grabLog = logString => {
					CommonApplication.PerformTaskOnMainThread(_ => {
						complete(logString);
					}, null);
				};
				//log检测线程里面已经在做数据读取,直接检测up
			}
			
		}

		public LogToFile(string name){
			Directory.CreateDirectory(dir);
			path = Path.Combine(dir, name + ".log");
			// FileMode.Create truncates any earlier log, and FileShare.Read lets others read the
			// file while it is open.
			writer = new FileStream(path, FileMode.Create, FileAccess.ReadWrite, FileShare.Read);
			logs1 = new StringBuilder(kLogInitSize);
			logs2 = new StringBuilder(kLogInitSize);
			logs = logs1;
			var thread = new Thread(WriteThread);
			thread.IsBackground = true;
			thread.Start();
		}
        
		/// <summary>
		/// Conditional is checked at each call site, so callers need LOG_TO_FILE defined in their
		/// own compilation.
		/// </summary>
		[System.Diagnostics.Conditional("LOG_TO_FILE")]
		public void Log(string msg) {
			Write("V",msg);
		}
        
        [System.Diagnostics.Conditional("LOG_TO_FILE")]
        public void LogWarning(string msg) {
            Write("W",msg);
		}
        
        [System.Diagnostics.Conditional("LOG_TO_FILE")]
        public void LogError(string msg) {
            Write("E",msg);
		}
        
        [System.Diagnostics.Conditional("LOG_TO_FILE")]
        public void Assert(bool condition, string msg) {
            if (!condition) {
                Write("E",msg);
				
            }
			
		}

		void Write(string level,string msg){

			lock (this) {
				logs.AppendFormat("[{0} {1}] {2}\n", DateTime.UtcNow.ToString("MM/dd HH:mm:ss"), level, msg);

			}

		}
        
		
		void WriteThread(){
			
			long length = 0;
			while (true) {

				StringBuilder sb;
				Action<string> grab;
				int _grabSize = 0;

				lock (this) {

					sb = logs;

					logs = (logs == logs1) ? logs2 : logs1;

					// Taking and clearing the request under the lock serves it once. A second
					// GrabLastLog before this point replaces the first callback.
					grab = grabLog;
					_grabSize = grabSize;
					grabLog = null;
					grabSize = 0;

				}

				var content = Encoding.UTF8.GetBytes(sb.ToString());
				writer.Write(content,0,content.Length);
				length += content.Length;
				writer.Flush();

                sb.Length = 0;
				//读取上一次的应用log,截取后发送(后面log会做上传处理,此处读取log需要在发送给服务器log和新来log为空的情况下,这样少漏一些log)

				if(grab != null && _grabSize > 0){

					// length counts the bytes this instance has written. A request for 51200 bytes
					// after 30000 written reads all 30000, and requests are capped at 102400. The
					// tail may begin mid-character.
					long readSize = Math.Min(length, Math.Min(_grabSize,1024 * 100));
					writer.Seek(-readSize,SeekOrigin.End);
					StreamReader reader = new StreamReader(writer);
					grab(reader.ReadToEnd());
				}
				Thread.Sleep(1000);


			}
		

		}
	}
}
