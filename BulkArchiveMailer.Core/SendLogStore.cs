using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace BulkArchiveMailer.Core
{
    // Append-only .csv of every send actually attempted.
    //
    // SHA-256 is what lets "already sent this exact file" be told apart from a
    // same-name DIFFERENT file (a freshly regenerated archive).
    public sealed class SendLogStore
    {
        public string CsvPath { get; private set; }

        public SendLogStore(string csvPath)
        {
            if (string.IsNullOrWhiteSpace(csvPath))
            {
                throw new ArgumentException("csvPath must not be empty.", nameof(csvPath));
            }

            CsvPath = csvPath;
        }

        // Streams the file rather than File.ReadAllBytes — an archive's size isn't bounded by anything upstream.
        public static string ComputeSha256(string filePath)
        {
            // Lower-case hex, 64 characters for SHA-256. TryFindSent compares hashes
            // case-insensitively anyway.
            using (var sha = SHA256.Create())
            using (var stream = File.OpenRead(filePath))
            {
                var hash = sha.ComputeHash(stream);

                var sb = new StringBuilder(hash.Length * 2);
                foreach (var b in hash)
                {
                    sb.Append(b.ToString("x2", CultureInfo.InvariantCulture));
                }

                return sb.ToString();
            }
        }

        // Every previously-logged row, in file order — missing file is not an error (first-ever run);
        // any malformed/short row is read defensively rather than trusted to have every column populated.
        public IReadOnlyList<SendLogEntry> ReadAll()
        {
            var entries = new List<SendLogEntry>();

            if (!File.Exists(CsvPath))
            {
                return entries;
            }

            using (var reader = new StreamReader(CsvPath, Encoding.UTF8))
            {
                var first = true;
                string line;

                while ((line = reader.ReadLine()) != null)
                {
                    if (first)
                    {
                        // The first line is always dropped as the header, whatever it contains.
                        first = false; // header row — skip, never data.
                        continue;
                    }

                    if (string.IsNullOrWhiteSpace(line))
                    {
                        continue;
                    }

                    var fields = ParseCsvLine(line);
                    // Rows with fewer than the eight Header columns are skipped. Extra columns are
                    // ignored.
                    if (fields.Count < Header.Length)
                    {
                        continue; // too short to be a valid row of ours — ignore rather than half-parse.
                    }

                    // Columns are read by fixed position in Header order. Reordering Header would
                    // misread every existing log.
                    var kind = NormalizeLegacyKind(fields[3]);

                    // The return value is ignored. An unparseable timestamp stays
                    // DateTime.MinValue and so loses every "most recent" comparison in
                    // TryFindSent.
                    DateTime.TryParse(
                        fields[0], CultureInfo.InvariantCulture,
                        DateTimeStyles.RoundtripKind, out var ts);

                    entries.Add(new SendLogEntry
                    {
                        TimestampUtc = ts,
                        Login = fields[1],
                        Email = fields[2],
                        Kind = kind,            // a legacy "SshAccess"/"ConfigUpdate" value is normalized to its current "ssh_access"/"config_update" equivalent here, so older entries still match by suffix.
                        ArchivePath = fields[4],
                        FileSha256 = fields[5],
                        Status = fields[6],
                        Error = fields[7]
                    });
                }
            }

            return entries;
        }

        // Pre-migration send-log files carried this fixed pair; maps them to the current suffixes.
        private static string NormalizeLegacyKind(string rawKind)
        {
            if (string.Equals(rawKind, "SshAccess", StringComparison.OrdinalIgnoreCase))
            {
                return "ssh_access";
            }
            if (string.Equals(rawKind, "ConfigUpdate", StringComparison.OrdinalIgnoreCase))
            {
                return "config_update";
            }
            return rawKind;
        }

        // Append-only — one complete record per call; a new file gets the header row first.
        public void Append(SendLogEntry entry)
        {
            if (entry == null)
            {
                throw new ArgumentNullException(nameof(entry));
            }

            var dir = Path.GetDirectoryName(CsvPath);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }

            // Checked before opening, because the append-mode StreamWriter creates the file.
            var isNewFile = !File.Exists(CsvPath);

            using (var writer = new StreamWriter(CsvPath, append: true, encoding: new UTF8Encoding(encoderShouldEmitUTF8Identifier: false)))
            {
                if (isNewFile)
                {
                    writer.WriteLine(string.Join(",", Header));
                }

                writer.WriteLine(string.Join(",", new[]
                {
                    Escape(entry.TimestampUtc.ToString("o", CultureInfo.InvariantCulture)),
                    Escape(entry.Login),
                    Escape(entry.Email),
                    Escape(entry.Kind ?? ""),
                    Escape(entry.ArchivePath),
                    Escape(entry.FileSha256),
                    Escape(entry.Status),
                    Escape(entry.Error)
                }));
            }
        }

        // True if an earlier entry for this email+kind pair already shows status "Sent" with this exact
        // archive's SHA-256; <paramref name="match"/> gets the most recent such entry (for the UI's
        // "already sent" message), null when nothing matched.
        public bool TryFindSent(string email, string kind, string sha256, out SendLogEntry match)
        {
            // Each call rereads the whole CSV; Scan calls it once per job.
            match = null;

            if (string.IsNullOrEmpty(sha256) || string.IsNullOrEmpty(email))
            {
                return false;
            }

            foreach (var entry in ReadAll())
            {
                // Only "Sent" (any case) blocks a resend. Failed or other statuses never count.
                if (!string.Equals(entry.Status, SendLogStatus.Sent, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                if (!string.Equals(entry.Email, email, StringComparison.OrdinalIgnoreCase)
                    || !string.Equals(entry.Kind, kind, StringComparison.OrdinalIgnoreCase)
                    || !string.Equals(entry.FileSha256, sha256, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // Among equal timestamps the entry earliest in the file is kept.
                if (match == null || entry.TimestampUtc > match.TimestampUtc)
                {
                    match = entry;
                }
            }

            return match != null;
        }

        private static string Escape(string field)
        {
            field = field ?? "";
            // Fields containing a comma, quote, CR or LF are quoted with inner quotes doubled,
            // e.g. a"b,c becomes "a""b,c".
            if (field.IndexOfAny(new[] { ',', '"', '\n', '\r' }) >= 0)
            {
                return "\"" + field.Replace("\"", "\"\"") + "\"";
            }
            return field;
        }

        // Minimal RFC 4180 parse handling exactly what Escape produces — used only against files
        // this class itself wrote with the column order in Header.
        private static List<string> ParseCsvLine(string line)
        {
            var fields = new List<string>();
            int i = 0;
            int n = line.Length;

            while (i < n)
            {
                string value;
                if (line[i] == '"')
                {
                    i++; // opening quote
                    var sb = new StringBuilder();
                    while (i < n)
                    {
                        if (line[i] == '"')
                        {
                            // A doubled quote inside a quoted field is one literal quote. A single
                            // quote closes the field.
                            if (i + 1 < n && line[i + 1] == '"')
                            {
                                sb.Append('"');
                                i += 2;
                                continue;
                            }
                            i++; // closing quote
                            break;
                        }
                        sb.Append(line[i]);
                        i++;
                    }
                    value = sb.ToString();
                }
                else
                {
                    int start = i;
                    while (i < n && line[i] != ',')
                    {
                        i++;
                    }
                    value = line.Substring(start, i - start);
                }

                fields.Add(value);

                // Steps over the separator so the next field starts at its first character.
                if (i < n && line[i] == ',')
                {
                    i++;
                    // A separator at the very end starts one last, empty field (an empty Error).
                    if (i == n)
                    {
                        fields.Add("");
                    }
                }
            }

            return fields;
        }

        private static readonly string[] Header = new[]
        {
            "TimestampUtc", "Login", "Email", "Kind", "ArchivePath", "FileSha256", "Status", "Error"
        };
    }
}
