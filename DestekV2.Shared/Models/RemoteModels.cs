namespace DestekV2.Shared.Models;

/// <summary>
/// One mouse or keyboard event sent to the remote PC. Kind and Button use the RemoteInputKinds and
/// RemoteMouseButtons codes; X and Y are 0..1 of the streamed screen.
/// </summary>
public sealed class RemoteInputEvent
{
    public int Kind { get; set; }
    public int Button { get; set; }
    public int ClickCount { get; set; }
    public int WheelDelta { get; set; }
    public int VirtualKey { get; set; }
    public double X { get; set; }
    public double Y { get; set; }
}

public sealed class RemoteFsEntry
{
    public string Name { get; set; } = "";
    public string FullPath { get; set; } = "";
    public bool IsDirectory { get; set; }
    public long Size { get; set; }
}

public sealed class RemoteMonitorInfo
{
    /// <summary>
    /// Negative for the entry that captures all monitors at once.
    /// </summary>
    public int Index { get; set; }
    public string Name { get; set; } = "";
    public bool IsPrimary { get; set; }
    public bool IsSelected { get; set; }
}
