using System;
using System.Text.RegularExpressions;

namespace BulkArchiveMailer.Core
{
    // Parses archive filenames of the form "{login}_{suffix}.7z" where login may contain
    // hyphens instead of dots (e.g. "user-01_ssh_access.7z" -> login=user-01, suffix=ssh_access).
    // EmailAddressBuilder later normalizes '-' to '.':
    //   user-01 -> user.01@corp.example
    // This class does not know or care about the specific set of suffixes.
    public sealed class ParsedFilename
    {
        public ParsedFilename(string login, string suffix)
        {
            Login = login;
            Suffix = suffix;
        }

        public string Login { get; private set; }
        public string Suffix { get; private set; }
    }

    public static class FilenameParser
    {
        // "{login}_{suffix}.7z", login: letters/digits with optional single hyphens between runs
        // (no leading/trailing/doubled hyphens — keeps it unambiguous for EmailAddressBuilder),
        // suffix: one or more letters, digits, or underscores.
        private static readonly Regex Pattern = new Regex(
            @"^(?<login>[a-z0-9]+(?:-[a-z0-9]+)*)_(?<suffix>[a-z0-9_]+)\.7z$",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        // Returns false for files that don't match — the caller (archive scanner) keeps those as
        // "not recognized" rows instead of throwing.
        public static bool TryParse(string fileName, out ParsedFilename parsed)
        {
            parsed = null;

            if (string.IsNullOrEmpty(fileName))
            {
                return false;
            }

            var match = Pattern.Match(fileName);
            if (!match.Success)
            {
                return false;
            }

            // Both parts are lower-cased, so "User-01_SSH_Access.7z" yields "user-01" and
            // "ssh_access".
            var login = match.Groups["login"].Value.ToLowerInvariant();
            var suffix = match.Groups["suffix"].Value.ToLowerInvariant();

            parsed = new ParsedFilename(login, suffix);
            return true;
        }
    }
}
