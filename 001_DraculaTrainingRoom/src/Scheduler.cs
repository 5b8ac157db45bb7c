/*
 * Runs IEnumerator routines on the main thread. Start only queues a routine; Tick adds the queued
 * ones and steps each routine that is due. A yielded IEnumerator is pushed and run as a nested
 * step, and a Wait delays the routine by real time. An exception is passed to OnError and ends
 * that routine.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace DraculaTrainingRoom;

// Minimal coroutine runner for IEnumerator routines, ticked from SchedulerDriver.Update.
public sealed class Wait
{
    public readonly float Seconds;
    public Wait(float seconds) => Seconds = seconds;
}

public static class Scheduler
{
    static readonly List<Routine> routines = new();
    static readonly List<Routine> pending = new();           // spawned during a tick
    public static Action<string>? OnError;

    public static void Start(IEnumerator routine, string? name = null)
    {
        var r = new Routine { Name = name ?? "routine" };
        r.Stack.Push(routine);
        pending.Add(r);
    }

    public static void Tick()
    {
        // Routines started during a tick land in pending, so they first run on the next Tick.
        if (pending.Count > 0) { routines.AddRange(pending); pending.Clear(); }
        var now = Time.realtimeSinceStartup;
        // Walking backwards lets RemoveAt(i) drop a finished routine without skipping any routine
        // not yet visited.
        for (var i = routines.Count - 1; i >= 0; i--)
        {
            var r = routines[i];
            if (now < r.WakeAt) continue;
            try
            {
                while (r.Stack.Count > 0)
                {
                    var top = r.Stack.Peek();
                    // When a nested routine finishes, its parent resumes in the same frame.
                    if (!top.MoveNext()) { r.Stack.Pop(); continue; }
                    if (top.Current is IEnumerator child) { r.Stack.Push(child); continue; }
                    // For example, a Wait(0.5f) yielded at time 10 sets WakeAt to 10.5, and the
                    // routine is skipped until real time reaches it.
                    if (top.Current is Wait w) r.WakeAt = now + w.Seconds;
                    break;                                        // null / anything else → next frame
                }
            }
            catch (Exception e)
            {
                OnError?.Invoke($"{r.Name}: {e}");
                // Clearing the stack lets the check below remove the failed routine.
                r.Stack.Clear();
            }
            if (r.Stack.Count == 0) routines.RemoveAt(i);
        }
    }

    sealed class Routine
    {
        public readonly Stack<IEnumerator> Stack = new();
        public float WakeAt;
        public string Name = null!;
    }
}

// Unity component that ticks the scheduler every frame.
public class SchedulerDriver : MonoBehaviour
{
    public SchedulerDriver(IntPtr ptr) : base(ptr) { }
    void Update() => Scheduler.Tick();
}
