/*
 * Singleton SDK wrapper whose empty Init leaves initialized false.
 */
using UnityEngine;

namespace common
{
    public class Chartboost : SdkInstance<Chartboost>
    {
        public bool initialized { get; private set; }

        public override void Init()
        {
        }
    }
}
