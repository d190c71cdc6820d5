/*
 * Snapshot of one file's transfer: bytes, percentage, speed, plus completion, failure and error
 * text.
 */
namespace Explorer.Remote.Shared.Models;

public record FileTransferProgress(
    Guid FileId,
    string FileName,
    long TotalBytes,
    long BytesTransferred,
    double ProgressPercentage,
    double TransferSpeedMbPerSec,
    bool IsCompleted,
    bool IsFailed,
    string? ErrorMessage);
