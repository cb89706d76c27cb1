/*
 * Gives each subclass T one shared, lazily created instance: the first read builds it through T's
 * parameterless constructor, and DestoryInstance runs its OnDestroy hook and drops it so the next
 * read builds a fresh one.
 */
using System;
using UnityEngine;

public class InstanceTemplate<T> where T : InstanceTemplate<T>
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
                    // Checked again inside the lock so two threads that both saw null create only
                    // one object.
                    if (instance_ == null)
                        instance_ = Activator.CreateInstance<T>();
                }
            }
            return instance_;
        }

    }

    public static bool hasInstance
    {
        get
        {
            return (instance_ != null);
        }
    }

    // destory instance is necessary when application quit or level change.
    // if destory fail, might result wrong
    public static void DestoryInstance()
    {
        lock (locker)
        {
            if (instance_ != null)
            {
                instance_.OnDestroy();
                instance_ = null;
            }
        }
    }

    protected virtual void OnDestroy()
    {}

}
