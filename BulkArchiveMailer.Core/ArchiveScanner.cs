using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace BulkArchiveMailer.Core
{
    // Result of ArchiveScanner.Scan:
    // - Jobs: one per login with a recognized .7z (or one error row when a login has several).
    // - UnrecognizedFiles: .7z files that don't parse, match no configured template's FileSuffix, or
    //   fail that template's LoginPattern — kept as rows so they can be surfaced as "not recognized".
    public sealed class ScanResult
    {
        public List<SendJob> Jobs { get; } = new List<SendJob>();

        public List<SendJob> UnrecognizedFiles { get; } = new List<SendJob>();

        // Every .7z this scan produced a row for.
        public IEnumerable<SendJob> AllRows
        {
            get { return Jobs.Concat(UnrecognizedFiles); }
        }
    }

    public static class ArchiveScanner
    {
        // Scans a folder (non-recursive) for .7z files, groups them per login and renders one job per
        // login from the template whose FileSuffix matches. A login with more than one archive becomes a
        // single error row instead. The address is built by EmailAddressBuilder ('-' normalized to '.').
        //
        // sendLog — when given, each job's archive is hashed and an earlier "Sent" entry for the same
        // address, suffix and file bytes (see SendLogStore.TryFindSent) marks it AlreadySent. A null
        // sendLog skips the check.
        public static ScanResult Scan(string folderPath, string emailDomain, List<MailTemplateDefinition> templates, SendLogStore sendLog = null)
        {
            var result = new ScanResult();

            // A blank or missing folder gives an empty result, not an exception.
            if (string.IsNullOrWhiteSpace(folderPath) || !Directory.Exists(folderPath))
            {
                return result;
            }

            // Archives found per login.
            var groups = new Dictionary<string, List<(string FullPath, string Suffix)>>(StringComparer.OrdinalIgnoreCase);

            // Sorted by name so row order is the same on every scan, whatever order the file
            // system enumerates in.
            foreach (var path in Directory.EnumerateFiles(folderPath, "*.7z", SearchOption.TopDirectoryOnly).OrderBy(p => p, StringComparer.OrdinalIgnoreCase))
            {
                var fileName = Path.GetFileName(path);
                if (!FilenameParser.TryParse(fileName, out var parsed))
                {
                    result.UnrecognizedFiles.Add(new SendJob
                    {
                        ArchivePath = path,
                        Status = SendStatus.Skipped,
                        ErrorMessage = "Имя файла не соответствует шаблону \"{login}_{суффикс}.7z\": " + fileName
                    });
                    continue;
                }

                // No hardcoded list of supported suffixes — any configured template can match. An
                // unconfigured suffix falls through to a skipped row, not an exception.
                var matchedTemplate = templates?.FirstOrDefault(t => string.Equals(t.FileSuffix, parsed.Suffix, StringComparison.OrdinalIgnoreCase));
                // A null templates list leaves matchedTemplate null, so every parsed file lands
                // here as unrecognized.
                if (matchedTemplate == null)
                {
                    result.UnrecognizedFiles.Add(new SendJob
                    {
                        ArchivePath = path,
                        Status = SendStatus.Skipped,
                        ErrorMessage = "Суффикс \"" + parsed.Suffix + "\" не соответствует ни одному настроенному шаблону: " + fileName
                    });
                    continue;
                }

                // A template with its own LoginPattern only accepts a .7z whose login matches. A mismatch
                // is flagged as an Error row (not Skipped) so it stays visible. Checked before grouping,
                // so a non-matching login never reaches the per-login job below.
                if (!string.IsNullOrEmpty(matchedTemplate.LoginPattern) && !LoginMatchesPattern(parsed.Login, matchedTemplate.LoginPattern))
                {
                    result.UnrecognizedFiles.Add(new SendJob
                    {
                        ArchivePath = path,
                        Status = SendStatus.Error,
                        ErrorMessage = "Логин \"" + parsed.Login + "\" не соответствует фильтру шаблона \"" + matchedTemplate.DisplayName + "\" (" + matchedTemplate.LoginPattern + "): " + fileName
                    });
                    continue;
                }

                // Logins arrive lower-cased from FilenameParser, and the dictionary is
                // case-insensitive as well, so one login never splits into two groups.
                if (!groups.TryGetValue(parsed.Login, out var list))
                {
                    list = new List<(string, string)>();
                    groups[parsed.Login] = list;
                }
                list.Add((path, parsed.Suffix));
            }

            foreach (var entry in groups.OrderBy(kv => kv.Key, StringComparer.OrdinalIgnoreCase))
            {
                var login = entry.Key;
                var files = entry.Value;
                var email = EmailAddressBuilder.BuildEmail(login, emailDomain);

                // Any two archives of one login, even with different suffixes
                // (user-01_ssh_access.7z and user-01_config_update.7z), become one Error row with
                // no Kind or ArchivePath. Neither file is sent.
                if (files.Count > 1)
                {
                    var names = string.Join(", ", files.Select(f => Path.GetFileName(f.FullPath)));
                    result.Jobs.Add(new SendJob
                    {
                        Login = login,
                        Email = email,
                        Kind = null,
                        ArchivePath = null,
                        ConflictingArchivePaths = files.Select(f => f.FullPath).ToList(),
                        Status = SendStatus.Error,
                        ErrorMessage = "Для логина \"" + login + "\" одновременно найдено " + files.Count +
                            " архива(ов): " + names + ". Это ошибка данных (должен существовать только один " +
                            "архив на логин за раз) — требуется ручная проверка на jump-хосте, автоматический " +
                            "выбор не выполняется."
                    });

                    continue;
                }

                var (archivePath, suffix) = files[0];
                // A template for THIS exact suffix is guaranteed to exist — every FileSuffix here was
                // verified against `templates` above, before it was ever added to a group.
                var template = templates.First(t => string.Equals(t.FileSuffix, suffix, StringComparison.OrdinalIgnoreCase));
                // {Date} is taken per job at this call, so a scan running past midnight can render
                // different dates.
                var values = TemplateEngine.BuildValues(login, email);

                var job = new SendJob
                {
                    Login = login,
                    Email = email,
                    Kind = suffix,
                    ArchivePath = archivePath,
                    Subject = TemplateEngine.Render(template.Subject, values),
                    BodyHtml = TemplateEngine.Render(template.BodyHtml, values),
                    KindDisplay = template.DisplayName,
                    Status = SendStatus.Ready
                };

                // Hashing only happens with a send log; otherwise FileSha256 stays null.
                if (sendLog != null)
                {
                    try
                    {
                        job.FileSha256 = SendLogStore.ComputeSha256(archivePath);

                        if (sendLog.TryFindSent(email, suffix, job.FileSha256, out var match))
                        {
                            job.Status = SendStatus.AlreadySent;
                            job.ErrorMessage = "Уже отправлено " + match.TimestampUtc.ToString("yyyy-MM-dd HH:mm") +
                                " UTC (тот же файл, без изменений с тех пор).";
                        }
                    }
                    catch (IOException ioEx)
                    {
                        // A read failure reported as IOException turns only this job into an Error
                        // row; the scan continues with the next login.
                        job.Status = SendStatus.Error;
                        job.ErrorMessage = "Не удалось прочитать файл архива для проверки дубликатов: " + ioEx.Message;
                    }
                }

                result.Jobs.Add(job);
            }

            return result;
        }

        // Case-insensitive Regex.IsMatch. An invalid pattern string matches nothing.
        private static bool LoginMatchesPattern(string login, string pattern)
        {
            try
            {
                // Unanchored match: the pattern "ops" accepts "devops-1". An invalid pattern makes
                // every file of this template an Error row via the catch below.
                return System.Text.RegularExpressions.Regex.IsMatch(login, pattern, System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            }
            catch (ArgumentException)
            {
                return false;
            }
        }
    }
}
