using System;
using System.Windows;
using System.Text.Json.Serialization;

namespace Explorer.Remote.Client.Services
{
    public class VirtualFileItem
    {
        public string RelativePath { get; set; } = string.Empty;
        public int Index { get; set; }
        public long FileSize { get; set; }
        public bool IsDirectory { get; set; }
        public DateTime LastWriteTimeUtc { get; set; }
        /// <summary>
        /// Where the file lies on the side that copied it; never sent.
        /// </summary>
        [JsonIgnore]
        public string SourceFullPath { get; set; }
    }
}
