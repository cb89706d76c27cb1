using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using UnityEngine;

namespace common
{
    /// <summary>
    /// The app's main-thread services: coroutines for plain classes, tasks queued from other
    /// threads, waits for a condition, delayed calls, and the update and pause events. Its
    /// GameObject is made on first use.
    /// </summary>
    public class CommonApplication : MonoBehaviour
    {
        private class Wait
        {
            public Func<bool> condition;
            public Action action;
            public float deadline;
            public Action timeoutAction;
        }

        private static CommonApplication instance_;
        private static readonly object locker = new object();
        private static int mainThreadId;

        private static readonly List<KeyValuePair<Action<object>, object>> mainThreadTasks = new List<KeyValuePair<Action<object>, object>>();
        private static readonly List<Wait> waits = new List<Wait>();

        private static Action onAppUpdate_;
        private static Action<bool> onAppPause_;

        /// <summary>
        /// Raised by every update; subscribing makes the application's GameObject.
        /// </summary>
        public static event Action onAppUpdate
        {
            add { var app = instance; onAppUpdate_ += value; }
            remove { onAppUpdate_ -= value; }
        }

        public static event Action<bool> onAppPause
        {
            add { var app = instance; onAppPause_ += value; }
            remove { onAppPause_ -= value; }
        }

        private static CommonApplication instance
        {
            get
            {
                lock (locker)
                {
                    if (instance_ == null)
                    {
                        var go = new GameObject("CommonApplication");
                        UnityEngine.Object.DontDestroyOnLoad(go);
                        instance_ = go.AddComponent<CommonApplication>();
                    }
                    return instance_;
                }
            }
        }

        public static Coroutine StartCoroutine(IEnumerator routine, MonoBehaviour owner)
        {
            return (owner != null ? owner : instance).StartCoroutine(routine);
        }

        /// <summary>
        /// Runs the task on a worker thread, then the completion on the main thread.
        /// </summary>
        public static void PerformTaskAsync(Action<object> task, object state, Action<object> complete)
        {
            var app = instance;
            ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    task(state);
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
                if (complete != null)
                {
                    PerformTaskOnMainThread(complete, state);
                }
            });
        }

        /// <summary>
        /// Queues the task for the next update; it may be called from any thread.
        /// </summary>
        public static void PerformTaskOnMainThread(Action<object> task, object state)
        {
            var app = instance;
            lock (mainThreadTasks)
            {
                mainThreadTasks.Add(new KeyValuePair<Action<object>, object>(task, state));
            }
        }

        public static void AssertMainThread()
        {
            if (mainThreadId != 0 && Thread.CurrentThread.ManagedThreadId != mainThreadId)
            {
                throw new InvalidOperationException("Must be called on the main thread.");
            }
        }

        public static void DelayExecute(float seconds, Action action)
        {
            float due = Time.realtimeSinceStartup + seconds;
            ExecuteUnbreakableIf(() => Time.realtimeSinceStartup >= due, action);
        }

        /// <summary>
        /// Runs the action at the first update where the condition holds. The wait is kept by the
        /// application itself, so nothing stops it; after <paramref name="timeout"/> seconds (when
        /// given) the timeout action runs instead.
        /// </summary>
        public static void ExecuteUnbreakableIf(Func<bool> condition, Action action, float timeout = -1f, Action timeoutAction = null)
        {
            var app = instance;
            lock (waits)
            {
                waits.Add(new Wait {
                    condition = condition,
                    action = action,
                    deadline = timeout < 0f ? float.MaxValue : Time.realtimeSinceStartup + timeout,
                    timeoutAction = timeoutAction
                });
            }
        }

        /// <summary>
        /// Waits unbreakably, or as an ordinary coroutine of the application, which stops with it.
        /// </summary>
        public static void ExecuteIf(bool unbreakable, Func<bool> condition, Action action)
        {
            if (unbreakable)
            {
                ExecuteUnbreakableIf(condition, action);
            }
            else
            {
                StartCoroutine(WaitUntil(condition, action), null);
            }
        }

        private static IEnumerator WaitUntil(Func<bool> condition, Action action)
        {
            while (!condition())
            {
                yield return null;
            }
            action();
        }

        void Update()
        {
            mainThreadId = Thread.CurrentThread.ManagedThreadId;

            KeyValuePair<Action<object>, object>[] tasks;
            lock (mainThreadTasks)
            {
                tasks = mainThreadTasks.ToArray();
                mainThreadTasks.Clear();
            }
            foreach (var task in tasks)
            {
                task.Key(task.Value);
            }

            Wait[] current;
            lock (waits)
            {
                current = waits.ToArray();
            }
            foreach (var wait in current)
            {
                if (wait.condition())
                {
                    Remove(wait);
                    wait.action();
                }
                else if (Time.realtimeSinceStartup > wait.deadline)
                {
                    Remove(wait);
                    if (wait.timeoutAction != null)
                    {
                        wait.timeoutAction();
                    }
                }
            }

            if (onAppUpdate_ != null)
            {
                onAppUpdate_();
            }
        }

        private static void Remove(Wait wait)
        {
            lock (waits)
            {
                waits.Remove(wait);
            }
        }

        void OnApplicationPause(bool pauseStatus)
        {
            if (onAppPause_ != null)
            {
                onAppPause_(pauseStatus);
            }
        }
    }
}
