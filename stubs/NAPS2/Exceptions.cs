/*
 * Stands in for NAPS2's scan exceptions and its WIA error, which no registry here serves: the
 * types that Problems.From tells apart.
 */
namespace NAPS2.Scan.Exceptions
{
    public sealed class DeviceFeederEmptyException(string message = "The feeder is empty.") : Exception(message);
    public sealed class DevicePaperJamException(string message = "Paper jam.") : Exception(message);
    public sealed class DeviceCoverOpenException(string message = "The cover is open.") : Exception(message);
    public sealed class DeviceOfflineException(string message = "The scanner is offline.") : Exception(message);
    public sealed class DeviceNotFoundException(string message = "The scanner was not found.") : Exception(message);
    public sealed class DeviceCommunicationException(string message = "The scanner stopped answering.") : Exception(message);
}

namespace NAPS2.Wia
{
    /// <summary>A raw WIA error code, as a feeder driver reports it.</summary>
    public sealed class WiaException(uint errorCode) : Exception($"WIA error 0x{errorCode:X8}")
    {
        public uint ErrorCode { get; } = errorCode;
    }
}
