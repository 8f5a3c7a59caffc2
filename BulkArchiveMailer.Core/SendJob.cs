using System;
using System.Collections.Generic;
using System.IO;

namespace BulkArchiveMailer.Core
{
    /// <summary>
    /// One scan row. Ready or AlreadySent jobs carry a rendered mail. Error rows come from
    /// conflicts, login filters or unreadable files. Unrecognized rows keep only ArchivePath and
    /// leave Login and Email as "".
    /// </summary>
    public sealed class SendJob
    {
        public string Login { get; set; } = "";
        public string Email { get; set; } = "";
        public string Subject { get; set; } = "";
        public string BodyHtml { get; set; } = "";

        // Suffix naming the .7z this job's attachment must use (e.g. "ssh_access", "config_update"),
        // as ArchiveScanner.Scan parses it out of the filename. Null only for ConflictingArchivePaths rows.
        public string Kind { get; set; }

        // Display name of the template this job came from, decoupled from Kind (the filename suffix).
        // Defaults to "-" for rows without a template.
        public string KindDisplay { get; set; } = "-";
        public string ArchivePath { get; set; }

        // Only set on an aggregate error row (Status == SendStatus.Error) standing in for more than one
        // candidate .7z of the same login — null everywhere else.
        public IReadOnlyList<string> ConflictingArchivePaths { get; set; }

        public SendStatus Status { get; set; }
        public string ErrorMessage { get; set; }

        // SHA-256 hex of the exact archive bytes this row is/would be sent from, filled in by
        // ArchiveScanner.Scan when a SendLogStore is passed.
        public string FileSha256 { get; set; }

        /// <summary>
        /// AlreadySent stays selectable, so an unchanged file can still be chosen for a resend.
        /// Error and Skipped rows never can.
        /// </summary>
        public bool IsSelectable
        {
            get { return Status == SendStatus.Ready || Status == SendStatus.AlreadySent; }
        }

        // Archive filename alone, distinct from ArchivePath's full path.
        public string FileName
        {
            // Conflict rows have a null ArchivePath, so they show "".
            get { return string.IsNullOrEmpty(ArchivePath) ? "" : Path.GetFileName(ArchivePath); }
        }

        public override string ToString()
        {
            return Login + " <" + Email + "> [" + Status + "]";
        }
    }

    // One row of the send log CSV (see SendLogStore).
    public sealed class SendLogEntry
    {
        /// <summary>
        /// Written in round-trip "o" format. A value that cannot be read back becomes
        /// default(DateTime).
        /// </summary>
        public DateTime TimestampUtc { get; set; }
        public string Login { get; set; } = "";
        public string Email { get; set; } = "";
        public string Kind { get; set; } = "";
        public string ArchivePath { get; set; } = "";
        public string FileSha256 { get; set; } = "";

        // e.g. "Sent" — the only value SendLogStore.TryFindSent treats as a completed send.
        public string Status { get; set; } = "";
        public string Error { get; set; } = "";
    }
}
