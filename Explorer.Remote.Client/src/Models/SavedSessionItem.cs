using System;
using System.Text.Json.Serialization;
using Explorer.Remote.Client.Services;

namespace Explorer.Remote.Client.Models
{
    /// <summary>
    /// One remembered remote machine, as stored in sessions.json by SessionHistoryManager.
    /// </summary>
    public class SavedSessionItem
    {
        public string PeerId { get; set; } = string.Empty;
        public string Alias { get; set; } = string.Empty;
        public bool IsFavorite { get; set; }
        public DateTime LastConnected { get; set; }
        [JsonConverter(typeof(ProtectedPasswordConverter))]
        public string? SavedPassword { get; set; }
    }
}
