namespace BulkArchiveMailer.Core
{
    // One mail template, flattened to everything a send actually needs.
    public sealed class MailTemplateDefinition
    {
        // UI name of the template.
        public string DisplayName { get; set; } = "";

        // Suffix naming the .7z this template must accompany — the part of the filename after the
        // shared "{login}_" prefix: ArchiveScanner.Scan routes each .7z to the template whose FileSuffix
        // matches (case-insensitive), falling back to a skipped/not-recognized row when none matches.
        public string FileSuffix { get; set; } = "";

        // Same {Token} renderer as everywhere else (TemplateEngine).
        public string Subject { get; set; } = "";

        // Raw <body> fragment — no wrapping.
        public string BodyHtml { get; set; } = "";

        // Optional per-template filter on the {Login} portion of a matched .7z — a regular
        // expression (case-insensitive) the parsed login must match for THIS template to send.
        // Empty (the default) = no restriction.
        public string LoginPattern { get; set; } = "";
    }
}
