// Stand-in for Unity's Input System: one mouse whose position can be set (WarpCursorPosition) and
// read, and one keyboard whose state events, queued as raw memory, land on its state bytes.
using UnityEngine.InputSystem.LowLevel;

namespace UnityEngine.InputSystem
{
    /// The keys the plug-in presses, with the engine's values: a key's value is its bit in the keyboard state.
    public enum Key { None = 0, Space = 1, Enter = 2, Tab = 3, F = 20, Escape = 60 }

    public class InputDevice
    {
        static int nextId = 1;
        public int deviceId { get; } = nextId++;
        public InputStateBlock stateBlock { get; protected set; }
        internal byte[] state;
    }

    public sealed class Vector2Control
    {
        internal Vector2 value;
        public Vector2 ReadValue() => value;
    }

    public sealed class Mouse : InputDevice
    {
        public static Mouse current { get; } = new();
        public Vector2Control position { get; } = new();
        public void WarpCursorPosition(Vector2 position) => this.position.value = position;
    }

    public sealed class Keyboard : InputDevice
    {
        public static Keyboard current { get; } = new();
        Keyboard()
        {
            // 112 bits, a bit per key.
            state = new byte[14];
            stateBlock = new InputStateBlock { format = new FourCC { m_Code = 0x4B455953 }, alignedSizeInBytes = 14 };   // 'KEYS'
        }
    }

    public sealed class InputSettings
    {
        public enum BackgroundBehavior { ResetAndDisableNonBackgroundDevices, ResetAndDisableAllDevices, IgnoreFocus }
        public BackgroundBehavior backgroundBehavior { get; set; }
    }

    public static class InputSystem
    {
        public static InputSettings settings { get; } = new();

        /// A state event ('STAT') writes its state over the device's state bytes.
        public static unsafe void QueueEvent(InputEventPtr eventPtr)
        {
            InputEvent* e = eventPtr.data;
            InputDevice device = Keyboard.current.deviceId == e->deviceId ? Keyboard.current : null;
            if (device == null || e->type != 0x53544154) return;
            byte* bytes = (byte*)e + InputEvent.HeaderSize;
            for (int i = 0; i < device.state.Length && InputEvent.HeaderSize + i < e->sizeInBytes; i++) device.state[i] = bytes[i];
        }
    }

    public struct FourCC
    {
        public int m_Code;
    }
}

namespace UnityEngine.InputSystem.LowLevel
{
    public struct InputStateBlock
    {
        public FourCC format;
        public uint alignedSizeInBytes;
    }

    /// An event's header, as laid out in memory: type, size, device, time.
    public struct InputEvent
    {
        internal const int HeaderSize = 24;
        public int type;
        public ushort sizeInBytes;
        public ushort deviceId;
        public double time;
    }

    public unsafe struct InputEventPtr
    {
        public readonly InputEvent* data;
        public InputEventPtr(InputEvent* eventPtr) => data = eventPtr;
    }

    public static class InputState
    {
        public static double currentTime => Time.realtimeSinceStartup;
    }
}

namespace UnityEngine.InputSystem.Layouts
{
    /// The layouts namespace, which the plug-in imports; nothing in it is used.
    public sealed class InputControlLayout { }
}

namespace UnityEngine.InputSystem.UI
{
    /// The UI input module, whose namespace the plug-in imports; nothing in it is used.
    public sealed class InputSystemUIInputModule : EventSystems.UIBehaviour { }
}
