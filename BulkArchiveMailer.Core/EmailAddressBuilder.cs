using System;

namespace BulkArchiveMailer.Core
{
    // Builds the recipient address from a parsed login: trimmed, lower-cased, '-' normalized to '.',
    // joined with the domain (a leading '@' on the domain is dropped).
    public static class EmailAddressBuilder
    {
        public static string BuildEmail(string login, string domain)
        {
            if (string.IsNullOrWhiteSpace(login))
            {
                throw new ArgumentException("login must not be empty.", nameof(login));
            }

            // Scan passes the configured domain straight in, so a blank emailDomain throws here
            // for the first grouped login.
            if (string.IsNullOrWhiteSpace(domain))
            {
                throw new ArgumentException("domain must not be empty.", nameof(domain));
            }

            var localPart = login.Trim().ToLowerInvariant().Replace('-', '.');
            var domainPart = domain.Trim().TrimStart('@');
            return localPart + "@" + domainPart;
        }
    }
}
