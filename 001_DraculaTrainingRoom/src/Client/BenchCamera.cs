/*
 * Forces a far, steep top-down camera and feeds synthetic keyboard state for the bench. The camera
 * patch runs after every TopdownCameraSystem update. It stores that system's world in Ecs.World,
 * which the Read and Write extensions then use. It logs the first camera state it sees once, and
 * while Active it overwrites zoom and pitch on each camera state entity. Key keeps a persistent
 * bitmap of held keys and queues the whole bitmap as one keyboard state event on each call.
 */
using System;
using System.Collections;
using System.Runtime.InteropServices;
using HarmonyLib;
using Il2CppInterop.Runtime;
using ProjectM;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;

namespace DraculaTrainingRoom.Client;

// Zoomed-out top-down over the arena: while active, zoom and pitch are written straight
// onto every camera state each frame.
internal static class BenchCamera
{
    public static bool Active;
    public static float Zoom = 40f;
    public static float Pitch = 1.4f;
    static bool logged;

    [HarmonyPatch(typeof(TopdownCameraSystem), "OnUpdate")]
    static class Patch
    {
        static void Postfix(TopdownCameraSystem __instance)
        {
            // The first update always runs, even when inactive, so the camera range is logged
            // once; after that, inactive frames return here.
            if (!Active && logged) return;
            Ecs.World = __instance.World;
            var em = __instance.EntityManager;
            var query = em.CreateEntityQuery(ComponentType.ReadWrite(Il2CppType.Of<TopdownCameraState>()));
            // The temporary array is disposed by the using when the postfix ends.
            using var states = query.ToEntityArray(Allocator.Temp);
            foreach (var e in states)
            {
                var s = e.Read<TopdownCameraState>();
                if (!logged)
                {
                    logged = true;
                    TestHarness.Log($"camera: zoom {s.Current.Zoom} pitch {s.Current.Pitch} range zoom {s.ZoomSettings.MinZoom}..{s.ZoomSettings.MaxZoom} pitch {s.ZoomSettings.MinPitch}..{s.ZoomSettings.MaxPitch}");
                }
                if (!Active) continue;
                // The maxima are only ever raised, so a game maximum above Zoom or Pitch is kept
                // and the forced value never falls outside the range.
                s.ZoomSettings.MaxZoom = Math.Max(s.ZoomSettings.MaxZoom, Zoom);
                s.ZoomSettings.MaxPitch = Math.Max(s.ZoomSettings.MaxPitch, Pitch);
                // Target and Current get the same value each frame.
                s.Target.Zoom = s.Current.Zoom = Zoom;
                s.Target.Pitch = s.Current.Pitch = Pitch;
                e.Write(s);
            }
        }
    }
}

// Synthetic input for the bench. Keys go in as raw state events written straight onto
// the keyboard device's state block.
internal static class BenchInput
{
    public static float2 Move;
    public static float3? Aim;
    public static Entity Hover = Entity.Null;

    static SyncedButtonInputAction pressed, down, up;
    static bool Active => math.lengthsq(Move) > 0 || Aim.HasValue || Hover != Entity.Null
        || pressed != 0 || down != 0 || up != 0;
    public static int Calls;

    /// <summary>
    /// Press sets both the down and pressed bits; Release clears only pressed and sets up, leaving
    /// down as it was.
    /// </summary>
    public static void Press(SyncedButtonInputAction a) { down |= a; pressed |= a; }
    public static void Release(SyncedButtonInputAction a) { pressed &= ~a; up |= a; }
    public static IEnumerator Tap(SyncedButtonInputAction a, float hold = 0.15f)
    { Press(a); yield return new Wait(hold); Release(a); yield return null; }

    static byte[]? keyboard;

    public static unsafe void Key(Key key, bool down)
    {
        var kb = Keyboard.current;
        if (kb is null) { Core.Log.LogWarning("bench input: no keyboard"); return; }

        var settings = InputSystem.settings;
        // IgnoreFocus lets the input system process device input while the game window is not
        // focused.
        if (settings.backgroundBehavior != InputSettings.BackgroundBehavior.IgnoreFocus)
            settings.backgroundBehavior = InputSettings.BackgroundBehavior.IgnoreFocus;

        var block = kb.stateBlock;
        var size = (int)block.alignedSizeInBytes;
        // The bitmap is allocated once, at the state block size of the first call, and keeps every
        // key's held state between calls.
        keyboard ??= new byte[size];
        var i = (int)key;
        // Key i sits at bit i % 8 of byte i / 8; for example, key 13 is bit 5 of byte 1.
        if (down) keyboard[i / 8] = (byte)(keyboard[i / 8] | (1 << i % 8));
        else keyboard[i / 8] = (byte)(keyboard[i / 8] & ~(1 << i % 8));

        // The 24-byte event header holds the 'STAT' code at 0, the total size at 4, the device id
        // at 6, the time at 8 and the state format code at 20; the key bitmap follows it.
        var total = 24 + size;
        var ptr = Marshal.AllocHGlobal(total);
        try
        {
            var p = (byte*)ptr;
            for (var j = 0; j < total; j++) p[j] = 0;
            *(int*)(p + 0) = 0x53544154;                      // 'STAT'
            *(ushort*)(p + 4) = (ushort)total;
            *(ushort*)(p + 6) = (ushort)kb.deviceId;
            *(double*)(p + 8) = InputState.currentTime;
            *(int*)(p + 20) = block.format.m_Code;
            for (var j = 0; j < size; j++) p[24 + j] = keyboard[j];
            InputSystem.QueueEvent(new InputEventPtr((InputEvent*)p));
        }
        finally { Marshal.FreeHGlobal(ptr); }
    }
}
