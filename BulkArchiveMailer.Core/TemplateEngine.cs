using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace BulkArchiveMailer.Core
{
    // Token rendering for mail subjects and bodies:
    //   {Login}, {Email}, {Date}.
    public static class TemplateEngine
    {
        // Processes every {Token} once, in a single pass (a previously-substituted value that itself
        // happens to contain a later token's text — e.g. a login literally named "Date" giving
        // Login's value "Date" — must not get swapped a second time by a later replacement).
        // Unknown tokens are left visible rather than silently blanked out, so an operator can spot a
        // template typo instead of shipping an email with "" in it.
        private static readonly Regex PlaceholderPattern = new Regex(@"\{(?<name>[A-Za-z0-9_]+)\}", RegexOptions.Compiled);

        public static string Render(string template, IDictionary<string, string> values)
        {
            if (string.IsNullOrEmpty(template))
            {
                // Null gives "", and "" is returned unchanged.
                return template ?? string.Empty;
            }

            return PlaceholderPattern.Replace(template, match =>
            {
                var name = match.Groups["name"].Value;
                // Linear case-insensitive lookup, so {login} and {LOGIN} both resolve. A null
                // value renders as "".
                foreach (var kv in values)
                {
                    if (string.Equals(kv.Key, name, StringComparison.OrdinalIgnoreCase))
                    {
                        return kv.Value ?? string.Empty;
                    }
                }
                return match.Value; // unknown token — leave as-is.
            });
        }

        // {Login}/{Email} describe the recipient; {Date} is today's local date ("dd.MM.yyyy").
        public static Dictionary<string, string> BuildValues(string login, string email)
        {
            return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                { "Login", login ?? "" },
                { "Email", email ?? "" },
                { "Date", DateTime.Now.ToString("dd.MM.yyyy") },
            };
        }
    }
}
