/*
 * Carries one input event for a session: event kind, normalized pointer position, button, wheel
 * delta, key code with modifiers, and a sequence number.
 */
namespace Explorer.Remote.Shared.Models;

public class RemoteInputMessage
{
    public Guid SessionId { get; set; }
    public InputEventType EventType { get; set; }
    
    // Normalized coordinates (0.0 - 1.0) for screen-independent mouse movements
    public double NormalizedX { get; set; }
    public double NormalizedY { get; set; }
    
    public MouseButtonType Button { get; set; }
    public int WheelDelta { get; set; }
    
    public int KeyCode { get; set; }
    public bool Shift { get; set; }
    public bool Ctrl { get; set; }
    public bool Alt { get; set; }
    
    public long SequenceNumber { get; set; }
}

/// <summary>
/// Explicit values keep each kind's integer stable if members are reordered.
/// </summary>
public enum InputEventType
{
    MouseMove = 0,
    MouseDown = 1,
    MouseUp = 2,
    MouseWheel = 3,
    KeyDown = 4,
    KeyUp = 5,
    DoubleClick = 6
}

/// <summary>
/// None is 0, so an unset Button defaults to None.
/// </summary>
public enum MouseButtonType
{
    None = 0,
    Left = 1,
    Right = 2,
    Middle = 3
}
