using System;
using System.Collections;
using UnityEngine;

namespace common
{
    public static class CoroutineHelper
    {
        /// <summary>
        /// Runs a coroutine to the end on the calling thread. Current is read before the first
        /// MoveNext, so the first pass normally sees null. A coroutine that needs more than
        /// maxNumberOfCalls calls of MoveNext throws CoroutineTimeoutException.
        /// </summary>
        public static void RunSynchronously(IEnumerator coroutine, int maxNumberOfCalls = 100 )
        {
            int numberOfCalls = 0;
            do
            {
                if (numberOfCalls++ == maxNumberOfCalls)
                {
                    throw new CoroutineTimeoutException("The coroutine did not end within " + maxNumberOfCalls + " calls.");
                }
                var current = coroutine.Current;
                if (current != null)
                {
                    if (current is CustomYieldInstruction)
                    {
                        var instruction = current as CustomYieldInstruction;
                        // Spins on CustomYieldInstruction only. Any other yielded value is stepped
                        // past without waiting.
                        while (instruction.keepWaiting)
                        {
                        }
                    }
                }
            } while (coroutine.MoveNext());
        }

        public class CoroutineTimeoutException : Exception
        {
            public CoroutineTimeoutException()
            { }
            public CoroutineTimeoutException(string message) : base(message)
            { }
            public CoroutineTimeoutException(string message, Exception inner) : base(message, inner)
            { }
        }
    }
}
