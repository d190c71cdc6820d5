namespace Explorer.Remote.Shared.Models
{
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
    /// None lets key events and plain moves carry no button.
    /// </summary>
    public enum MouseButtonType
    {
        None = 0,
        Left = 1,
        Right = 2,
        Middle = 3
    }
}
