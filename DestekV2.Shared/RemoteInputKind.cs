using DestekV2.Shared.Models;

namespace DestekV2.Shared;

/// <summary>
/// Named form of the RemoteInputKinds wire codes; each value equals its code.
/// </summary>
public enum RemoteInputKind
{
    Move = RemoteInputKinds.MouseMove,
    Down = RemoteInputKinds.MouseDown,
    Up = RemoteInputKinds.MouseUp,
    Wheel = RemoteInputKinds.MouseWheel,
    KeyDown = RemoteInputKinds.KeyDown,
    KeyUp = RemoteInputKinds.KeyUp,
    DoubleClick = RemoteInputKinds.MouseDoubleClick,
}
