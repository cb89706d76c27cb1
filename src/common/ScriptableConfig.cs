using UnityEngine;

namespace common
{
    /// <summary>
    /// Settings object with one shared instance, made on first read. Initialize runs once, when
    /// the instance is made.
    /// </summary>
    public class ScriptableConfig<T> : ScriptableObject where T : ScriptableConfig<T>
    {
        private static T instance_;
        private static readonly object locker = new object();

        public static T instance
        {
            get
            {
                if (instance_ == null)
                {
                    lock (locker)
                    {
                        if (instance_ == null)
                        {
                            var created = ScriptableObject.CreateInstance<T>();
                            created.Initialize();
                            instance_ = created;
                        }
                    }
                }
                return instance_;
            }
        }

        /// <summary>
        /// Common configs are shared by every project; the others belong to one project.
        /// </summary>
        protected virtual bool isCommon
        {
            get { return false; }
        }

        public virtual void Initialize()
        {
        }
    }
}
