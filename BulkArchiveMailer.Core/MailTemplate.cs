using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace BulkArchiveMailer.Core
{
    [DataContract]
    public sealed class TemplateData
    {
        /// <summary>
        /// The data contract serializer skips initializers, so a member missing from JSON stays
        /// null, not empty.
        /// </summary>
        [DataMember(Name = "subject")]
        public string Subject { get; set; } = "";

        [DataMember(Name = "bodyHtml")]
        public string BodyHtml { get; set; } = "";
    }

    [DataContract]
    public sealed class TemplateSetData
    {
        /// <summary>
        /// These member names equal the MailTemplateKeys constants; keep both in step.
        /// </summary>
        [DataMember(Name = "ssh_access")]
        public TemplateData SshAccess { get; set; } = new TemplateData();

        [DataMember(Name = "config_update")]
        public TemplateData ConfigUpdate { get; set; } = new TemplateData();
    }

    public sealed class MailTemplate
    {
        public string Subject { get; set; } = "";
        public string BodyHtml { get; set; } = "";
    }

    public static class MailTemplateKeys
    {
        public const string SshAccess = "ssh_access";
        public const string ConfigUpdate = "config_update";

        public static string For(ArchiveKind kind)
        {
            // Any kind other than SshAccess, even an undefined enum value, falls back to the
            // config update key.
            return kind == ArchiveKind.SshAccess ? SshAccess : ConfigUpdate;
        }
    }

    public sealed class MailTemplateSet
    {
        public MailTemplate SshAccess { get; set; } = new MailTemplate();
        public MailTemplate ConfigUpdate { get; set; } = new MailTemplate();

        public MailTemplate Get(ArchiveKind kind)
        {
            // Same fallback as MailTemplateKeys.For.
            return kind == ArchiveKind.SshAccess ? SshAccess : ConfigUpdate;
        }

        public static MailTemplateSet LoadDefaults()
        {
            var settings = AppSettings.LoadDefaults();
            return settings.ToTemplateSet();
        }
    }

    public enum ArchiveKind
    {
        SshAccess,
        ConfigUpdate,
    }
}
