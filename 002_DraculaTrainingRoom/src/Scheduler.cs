/*
 * Runs cooperative coroutines from a single per-frame Tick, keeping each routine as a stack of
 * enumerators so a routine can call a sub-routine by yielding it. Start only queues; the next Tick
 * adopts queued routines, wakes those whose time has come, and advances each until it waits,
 * yields a plain value or finishes. A routine that throws is reported through OnError and dropped.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace DraculaTrainingRoom;

/// Coroutines driven by Tick. A routine yields a Wait (seconds to wait) and may nest another IEnumerator.
public static class Scheduler
{
    sealed class Routine
    {
        public float WakeAt;            // Time.realtimeSinceStartup; 0 = now
        public string Name;
        public readonly Stack<IEnumerator> Stack = new();
    }

    /// <summary>
    /// Routines queued by Start since the last Tick wait here, so a routine started from inside a
    /// running routine never alters the list being iterated; it first runs on the following Tick.
    /// </summary>
    static readonly List<Routine> routines = new();
    static readonly List<Routine> pending = new();

    public static Action<string> OnError;

    public static void Start(IEnumerator routine, string name = null)
    {
        Routine r = new() { Name = name ?? "routine" };
        r.Stack.Push(routine);
        pending.Add(r);
    }

    public static void Tick()
    {
        if (pending.Count > 0)
        {
            routines.AddRange(pending);
            pending.Clear();
        }
        float now = Time.realtimeSinceStartup;
        // Walks backwards so RemoveAt(i) never shifts a routine that has not been visited yet this
        // Tick.
        for (int i = routines.Count - 1; i >= 0; i--)
        {
            Routine r = routines[i];
            if (now < r.WakeAt)
            {
                continue;
            }
            try
            {
                // Advances the innermost enumerator; a finished one is popped and its parent
                // resumes in the same pass.
                while (r.Stack.Count > 0)
                {
                    IEnumerator top = r.Stack.Peek();
                    if (!top.MoveNext())
                    {
                        r.Stack.Pop();
                        continue;
                    }
                    switch (top.Current)
                    {
                        // A yielded IEnumerator is pushed and begins running immediately, within
                        // the same Tick.
                        case IEnumerator nested:
                            r.Stack.Push(nested);
                            continue;
                        // Wait(0.1f) at now = 10.0 sets WakeAt = 10.1, so the routine is skipped
                        // until a Tick sees realtimeSinceStartup at least 10.1.
                        case Wait wait:
                            r.WakeAt = now + wait.Seconds;
                            break;
                        // Any other yielded value, such as null, just pauses until the next Tick.
                        default:
                            break;
                    }
                    break;
                }
            }
            catch (Exception ex)
            {
                // Clearing the whole stack drops outer routines too, so the routine is removed
                // below.
                OnError?.Invoke($"{r.Name}: {ex}");
                r.Stack.Clear();
            }
            if (r.Stack.Count == 0)
            {
                routines.RemoveAt(i);
            }
        }
    }
}

public sealed class Wait
{
    public readonly float Seconds;
    public Wait(float seconds) => Seconds = seconds;
}
