using System;
using System.Windows;

namespace Explorer.Remote.Client.Services
{
    public class VirtualFileItem
    {
        public string RelativePath { get; set; } = string.Empty;
        public int Index { get; set; }
        public long FileSize { get; set; }
        public bool IsDirectory { get; set; }
        public DateTime LastWriteTimeUtc { get; set; }
        public string SourceFullPath { get; set; }
    }
}
