using UnityEngine;

namespace DraculaTrainingRoom;

/// Ticks the Scheduler once per frame.
public class SchedulerDriver : MonoBehaviour
{
    /// <summary>
    /// Pointer constructor needed so IL2CPP can create this managed type.
    /// </summary>
    public SchedulerDriver(nint ptr) : base(ptr)
    {
    }

    void Update() => Scheduler.Tick();
}
