/*
 * Keeps recent log text in a lock-guarded StringBuilder and notifies registered MonoBehaviours on
 * the main thread after each write. Warnings and errors are wrapped in Unity rich-text color tags.
 * The Log methods can be called from any thread: they trim and append under the lock, then post a
 * task that sends "OnConsoleOutputChanged" to every listener. Adding and removing listeners goes
 * through CommonApplication.AssertMainThread.
 */
using System;
using System.Text;
using UnityEngine;
using System.Collections.Generic;

namespace common
{
    public class Console : InstanceTemplate<Console>
    {
        const string kColorWarningBeg = @"<color=yellow>";

        const string kColorErrorBeg = @"<color=red>";

        const string kColorEnd = @"</color>";

        const Int32 kOutputBufferSize = 15 * 1024;

        const float kOutputReduceSizeRatio = 0.3f;

        private StringBuilder sb = new StringBuilder();

        private List<MonoBehaviour> listeners = new List<MonoBehaviour>();

        public void AddListener(MonoBehaviour be)
        {
            CommonApplication.AssertMainThread();
            listeners.Add(be);
        }
        public void RemoveListener(MonoBehaviour be)
        {
            CommonApplication.AssertMainThread();
            listeners.Remove(be);
        }

        /// <summary>
        /// Called while Log already holds the lock; Monitor locks are reentrant. Past 15360
        /// characters it drops the oldest 30%, possibly mid-line: at 16000 characters it removes
        /// 4800. Because it runs before the append, the buffer can exceed the limit by one message.
        /// </summary>
        void CheckBufferSize()
        {
            lock (this.sb)
            {
                if (this.sb.Length > kOutputBufferSize)
                {
                    this.sb.Remove(0,(Int32)(this.sb.Length*kOutputReduceSizeRatio));
                }
            }
        }

        public string output
        {
            get
            {
                lock (this.sb)
                {
                    return this.sb.ToString();
                }
            }
        }

        const string kOnConsoleOutputChanged = @"OnConsoleOutputChanged";
        
        void OnConsoleOutputChanged()
        {
            // SendMessage is issued from the main-thread task. DontRequireReceiver skips listeners
            // that have no such method.
            CommonApplication.PerformTaskOnMainThread(_ =>
            {
                foreach (var be in listeners)
                {
                    be.SendMessage(kOnConsoleOutputChanged, SendMessageOptions.DontRequireReceiver);
                }
            }, null);
        }

        internal void Log(string msg)
        {
            lock (this.sb)
            {
                CheckBufferSize();
                this.sb.Append(msg);
                this.sb.AppendLine();
            }            
            OnConsoleOutputChanged();
        }

        internal void LogWarning(string msg)
        {
            lock (this.sb)
            {
                CheckBufferSize();
                this.sb.Append(kColorWarningBeg)
                    .Append(msg)
                    .Append(kColorEnd)
                    .AppendLine();
            }
            OnConsoleOutputChanged();
        }

        internal void LogError(string msg)
        {
            lock (this.sb)
            {
                CheckBufferSize();
                this.sb.Append(kColorErrorBeg)
                    .Append(msg)
                    .Append(kColorEnd)
                    .AppendLine();
            }
            OnConsoleOutputChanged();
        }

    }


}
