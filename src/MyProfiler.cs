/*
 * Accumulates elapsed milliseconds per name across repeated BeginTiming/EndTiming pairs, using one
 * dictionary that both methods share and lock on. Calls to either method are dropped at compile
 * time unless USE_MYPROFILER is defined.
 */
using System;
using UnityEngine;
using System.Collections.Generic;
using System.Diagnostics;

/// <summary>
/// Profile API
/// </summary>
public class MyProfiler : InstanceTemplate<MyProfiler>
{
    [Conditional("USE_MYPROFILER")]
    public void BeginTiming(string name)
    {
        lock(timingEntries)
        {
            TimingEntry timingEntry;
            // A new entry is stored already running, so the check below returns at once, and
            // calling BeginTiming again while running keeps the first start time.
            if (!timingEntries.TryGetValue(name, out timingEntry))
            {
                timingEntry.begin = System.DateTime.Now;
                timingEntry.end = timingEntry.begin;
                timingEntry.timing = true;
                timingEntry.totalMillis = 0;

                timingEntries.Add(name, timingEntry);
            }

            if (timingEntry.timing)
            {
                return;
            }

            timingEntry.begin = System.DateTime.Now;
            timingEntry.end = timingEntry.begin;
            timingEntry.timing = true;

            // TimingEntry is a struct, so the changed copy must be written back or the update is
            // lost.
            timingEntries[name] = timingEntry;
        }
    }

    [Conditional("USE_MYPROFILER")]
    public void EndTiming(string name)
    {
        lock(timingEntries)
        {
            TimingEntry timingEntry;
            if (!timingEntries.TryGetValue(name, out timingEntry) || !timingEntry.timing)
            {
                return;
            }

            timingEntry.end = System.DateTime.Now;
            // The cast truncates each interval: two intervals of 1.7 ms add 1 each, for a total of
            // 2.
            timingEntry.totalMillis += (ulong)((timingEntry.end - timingEntry.begin).TotalMilliseconds);
            timingEntry.timing = false;

            timingEntries[name] = timingEntry;
        }
    }

    public override System.String ToString()
    {
        return System.String.Empty;
    }

    private Dictionary<System.String, TimingEntry> timingEntries = new Dictionary<System.String, TimingEntry>();
    private struct TimingEntry
    {
        public System.DateTime begin;
        public System.DateTime end;
        public bool timing;
        public ulong totalMillis;

        public override System.String ToString()
        {
            return totalMillis.ToString();
        }
    };
}
