/*
 * Base for SDK singletons; subclasses override Init, which does nothing here.
 */
using UnityEngine;

namespace common
{
    public class SdkInstance<T> : InstanceTemplate<T> where T : SdkInstance<T>
    {
        public virtual void Init()
        {
        }
    }
}
