using System.Runtime.InteropServices;
using DestekV2.Shared.Models;

namespace DestekV2.Agent;

/// <summary>
/// Applies remote input on this PC through SendInput: X/Y land on the streamed monitor, keys go by
/// virtual key, text is typed as Unicode. Returns false where there is no Windows desktop.
/// </summary>
public static class InputInjector
{
    private const uint InputMouse = 0, InputKeyboard = 1;
    private const uint MouseMove = 0x0001, LeftDown = 0x0002, LeftUp = 0x0004, RightDown = 0x0008, RightUp = 0x0010,
        MiddleDown = 0x0020, MiddleUp = 0x0040, Wheel = 0x0800, VirtualDesk = 0x4000, Absolute = 0x8000;
    private const uint KeyUp = 0x0002, Unicode = 0x0004;
    private const int SmXVirtualScreen = 76, SmYVirtualScreen = 77, SmCxVirtualScreen = 78, SmCyVirtualScreen = 79;

    [StructLayout(LayoutKind.Sequential)]
    private struct Input { public uint Type; public InputUnion U; }

    [StructLayout(LayoutKind.Explicit)]
    private struct InputUnion { [FieldOffset(0)] public MouseInput Mi; [FieldOffset(0)] public KeybdInput Ki; }

    [StructLayout(LayoutKind.Sequential)]
    private struct MouseInput { public int Dx, Dy, MouseData; public uint Flags, Time; public nint ExtraInfo; }

    [StructLayout(LayoutKind.Sequential)]
    private struct KeybdInput { public ushort Vk, Scan; public uint Flags, Time; public nint ExtraInfo; }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern uint SendInput(uint count, Input[] inputs, int size);

    [DllImport("user32.dll")]
    private static extern int GetSystemMetrics(int index);

    public static bool Apply(RemoteInputEvent e)
    {
        if (!OperatingSystem.IsWindows()) return false;
        try { return Send(Build(e)); }
        catch { return false; }
    }

    public static bool TypeText(string text)
    {
        if (!OperatingSystem.IsWindows() || string.IsNullOrEmpty(text)) return false;
        try
        {
            var inputs = new List<Input>();
            foreach (var ch in text.Replace("\r\n", "\n").Replace('\n', '\r'))
            {
                inputs.Add(Key(0, ch, Unicode));
                inputs.Add(Key(0, ch, Unicode | KeyUp));
            }
            return Send(inputs);
        }
        catch { return false; }
    }

    private static List<Input> Build(RemoteInputEvent e)
    {
        var list = new List<Input>();
        switch (e.Kind)
        {
            case RemoteInputKinds.KeyDown:
            case RemoteInputKinds.KeyUp:
                list.Add(Key((ushort)e.VirtualKey, (char)0, e.Kind == RemoteInputKinds.KeyUp ? KeyUp : 0));
                return list;
            case RemoteInputKinds.MouseWheel:
                list.Add(Move(e));
                list.Add(Mouse(Wheel, e.WheelDelta));
                return list;
        }

        list.Add(Move(e));
        var (down, up) = e.Button switch
        {
            RemoteMouseButtons.Right => (RightDown, RightUp),
            RemoteMouseButtons.Middle => (MiddleDown, MiddleUp),
            _ => (LeftDown, LeftUp)
        };
        if (e.Kind == RemoteInputKinds.MouseDown) list.Add(Mouse(down));
        else if (e.Kind == RemoteInputKinds.MouseUp) list.Add(Mouse(up));
        else if (e.Kind == RemoteInputKinds.MouseDoubleClick)
            for (var i = 0; i < 2; i++) { list.Add(Mouse(down)); list.Add(Mouse(up)); }
        return list;
    }

    /// <summary>Maps 0..1 of the streamed monitor onto the 0..65535 range of the virtual desktop.</summary>
    private static Input Move(RemoteInputEvent e)
    {
        var b = ScreenCaptureService.CaptureBounds();
        var px = b.Left + Math.Clamp(e.X, 0, 1) * Math.Max(0, b.Width - 1);
        var py = b.Top + Math.Clamp(e.Y, 0, 1) * Math.Max(0, b.Height - 1);
        double vx = GetSystemMetrics(SmXVirtualScreen), vy = GetSystemMetrics(SmYVirtualScreen);
        double vw = Math.Max(2, GetSystemMetrics(SmCxVirtualScreen)), vh = Math.Max(2, GetSystemMetrics(SmCyVirtualScreen));
        var input = Mouse(MouseMove | Absolute | VirtualDesk);
        input.U.Mi.Dx = (int)Math.Round((px - vx) * 65535 / (vw - 1));
        input.U.Mi.Dy = (int)Math.Round((py - vy) * 65535 / (vh - 1));
        return input;
    }

    private static Input Mouse(uint flags, int data = 0) =>
        new() { Type = InputMouse, U = new InputUnion { Mi = new MouseInput { Flags = flags, MouseData = data } } };

    private static Input Key(ushort vk, char scan, uint flags) =>
        new() { Type = InputKeyboard, U = new InputUnion { Ki = new KeybdInput { Vk = vk, Scan = scan, Flags = flags } } };

    private static bool Send(List<Input> inputs) =>
        SendInput((uint)inputs.Count, inputs.ToArray(), Marshal.SizeOf<Input>()) == inputs.Count;
}
