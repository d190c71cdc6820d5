namespace Explorer.Remote.Shared.Protocol
{
    /// <summary>
    /// Values 1 and 2 carry session media; 16 to 19 form the file transfer group. Each fits in one
    /// leading byte.
    /// </summary>
    public enum MessageType : byte
    {
        ScreenFrame = 1,
        RemoteInput = 2,
        FileHeader = 16,
        FileChunk = 17,
        FileAck = 18,
        FileCancel = 19
    }

    public enum FileAckStatus : byte
    {
        /// <summary>
        /// Zero means success; any other value is a failure reason.
        /// </summary>
        Success = 0,
        ChecksumMismatch = 1,
        DiskFull = 2,
        PermissionDenied = 3,
        Cancelled = 4
    }
}
