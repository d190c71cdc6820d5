namespace Explorer.Remote.Client.ViewModels
{
    /// <summary>
    /// One button of the monitor carousel; Index -1 stands for all monitors.
    /// </summary>
    public class MonitorSelectionItem
    {
        public int Index { get; set; }
        public string Label { get; set; } = string.Empty;
        public bool IsSelected { get; set; }
    }
}
