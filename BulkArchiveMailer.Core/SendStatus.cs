/*
 * Holds fixed text labels for send log entries and an enum of send outcomes.
 */
namespace BulkArchiveMailer.Core;

public static class SendLogStatus
{
    public const string Sent = "Sent";
    public const string Failed = "Failed";
    public const string Draft = "Draft";
}

public enum SendStatus
{
    Ready,
    AlreadySent,
    Error,
    Skipped
}
