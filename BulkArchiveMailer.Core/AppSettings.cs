/*
 * Stores the app's settings as config.json in a per-user folder under roaming AppData, using
 * DataContractJsonSerializer in both directions. Load writes the embedded default JSON to disk
 * when the file is missing, then parses it. If the top-level "templates" member is a JSON object
 * rather than an array, Load reads the older two-template shape, converts it to the array shape
 * and saves it straight back, so the next load takes the array path. Save serializes and
 * re-indents the output with a small pretty-printer. SetTemplates and ToTemplateList copy
 * templates between the serialized MailTemplateData and the runtime MailTemplateDefinition.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace BulkArchiveMailer.Core
{
    // One user-editable mail template, serialized as one entry of the "templates" array in config.json.
    [DataContract]
    public sealed class MailTemplateData
    {
        [DataMember(Name = "displayName")] public string DisplayName { get; set; } = "";

        // Suffix naming the .7z it handles — the part of the filename after the {login}_ prefix.
        // Case-insensitive.
        [DataMember(Name = "fileSuffix")] public string FileSuffix { get; set; } = "";

        // Tokens {Login} {Email} {Date} rendered at scan time per recognized job. {Date} = today's local date.
        [DataMember(Name = "subject")] public string Subject { get; set; } = "";
        [DataMember(Name = "bodyHtml")] public string BodyHtml { get; set; } = "";

        // Regex the login ({login} in the filename) must match for THIS template to send. Empty =
        // no restriction. See ArchiveScanner.Scan.
        [DataMember(Name = "loginPattern")] public string LoginPattern { get; set; } = "";
    }

    // Shape of config.json.
    [DataContract]
    public sealed class AppSettingsData
    {
        [DataMember(Name = "archiveFolder")] public string ArchiveFolder { get; set; } = "";
        /// <summary>
        /// DataContractJsonSerializer does not run constructors or property initializers when it
        /// reads, so these defaults apply only to instances created with new. A member missing from
        /// the JSON reads back as null (or false), which is why every reader below guards with ??
        /// "".
        /// </summary>
        [DataMember(Name = "emailDomain")] public string EmailDomain { get; set; } = "corp.example";
        [DataMember(Name = "testModeDefault")] public bool TestModeDefault { get; set; } = true;
        /// <summary>
        /// Can come back null from a config.json that has no "templates" member; ToTemplateList
        /// treats null as an empty list.
        /// </summary>
        [DataMember(Name = "templates")] public List<MailTemplateData> Templates { get; set; } = new List<MailTemplateData>();

        [DataMember(Name = "fromAccountSmtpAddress")] public string FromAccountSmtpAddress { get; set; } = "";

        [DataMember(Name = "signatureHtmlPath")] public string SignatureHtmlPath { get; set; } = "";

        // Copies the runtime-editable pieces of <paramref name="templates"/> into Templates (the DataContract shape).
        public void SetTemplates(List<MailTemplateDefinition> templates)
        {
            // Builds a fresh list and replaces Templates whole, so the caller's definitions are
            // never aliased. A null argument gives an empty list, and a null entry becomes an
            // all-empty template instead of being dropped, so the count and order are kept.
            var copy = new List<MailTemplateData>();

            if (templates != null)
            {
                foreach (var t in templates)
                {
                    copy.Add(new MailTemplateData
                    {
                        DisplayName = t?.DisplayName ?? "",
                        FileSuffix = t?.FileSuffix ?? "",
                        Subject = t?.Subject ?? "",
                        BodyHtml = t?.BodyHtml ?? "",
                        LoginPattern = t?.LoginPattern ?? ""
                    });
                }
            }

            Templates = copy;
        }

        /// <summary>
        /// The reverse of SetTemplates, with the same null handling. Round-tripping through both
        /// methods keeps the count, order and all five fields.
        /// </summary>
        public List<MailTemplateDefinition> ToTemplateList()
        {
            var list = new List<MailTemplateDefinition>();

            if (Templates != null)
            {
                foreach (var t in Templates)
                {
                    list.Add(new MailTemplateDefinition
                    {
                        DisplayName = t?.DisplayName ?? "",
                        FileSuffix = t?.FileSuffix ?? "",
                        Subject = t?.Subject ?? "",
                        BodyHtml = t?.BodyHtml ?? "",
                        LoginPattern = t?.LoginPattern ?? ""
                    });
                }
            }

            return list;
        }
    }

    // Persists AppSettingsData as JSON config.json under %AppData%\BulkArchiveMailer, using
    // DataContractJsonSerializer. On first run config.json is seeded from the embedded config.default.json.
    public static class AppSettings
    {
        // config.default.json is embedded as a resource rather than shipped as a separate file next to the exe.
        private const string EmbeddedDefaultResourceName = "BulkArchiveMailer.Core.config.default.json";

        // %AppData%\BulkArchiveMailer.
        public static string ConfigDirectory
        {
            // Recomputed on every call from the current user's roaming application-data folder, so
            // each Windows user gets a separate config.json.
            get
            {
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "BulkArchiveMailer"
                );
            }
        }

        public static string ConfigFilePath
        {
            get { return Path.Combine(ConfigDirectory, "config.json"); }
        }

        /// <summary>
        /// The resource name is the assembly's default namespace plus the file name. If the lookup
        /// returns null, this throws InvalidOperationException instead of returning an empty
        /// string.
        /// </summary>
        public static string ReadEmbeddedDefaultJson()
        {
            var assembly = Assembly.GetExecutingAssembly();

            using (var stream = assembly.GetManifestResourceStream(EmbeddedDefaultResourceName))
            {
                if (stream == null)
                {
                    throw new InvalidOperationException(
                        "Embedded resource '" + EmbeddedDefaultResourceName +
                        "' not found in " + assembly.FullName + ". Check that config.default.json's Build " +
                        "Action is set to Embedded Resource in BulkArchiveMailer.Core.csproj."
                    );
                }

                using (var reader = new StreamReader(stream, Encoding.UTF8))
                {
                    return reader.ReadToEnd();
                }
            }
        }

        /// <summary>
        /// Parses the embedded defaults without touching disk. ConvertLegacyToCurrent uses it to
        /// find display names.
        /// </summary>
        public static AppSettingsData LoadDefaults()
        {
            return Deserialize(ReadEmbeddedDefaultJson());
        }

        // Creates config.json from the embedded defaults if it is missing; a config.json in the legacy
        // (fixed-key templates) shape is converted and saved back in the current shape.
        public static AppSettingsData Load()
        {
            // On first run the embedded text is written verbatim, not re-serialized, so the new
            // config.json keeps the resource's own layout. It is written as UTF-8 without a BOM,
            // matching Save.
            if (!File.Exists(ConfigFilePath))
            {
                Directory.CreateDirectory(ConfigDirectory);
                File.WriteAllText(ConfigFilePath, ReadEmbeddedDefaultJson(), new UTF8Encoding(false));
            }

            // Malformed JSON is not caught here: a SerializationException from the modern-shape
            // parse propagates out of Load.
            var result = DeserializeWithLegacyFallback(File.ReadAllText(ConfigFilePath, Encoding.UTF8), out bool wasLegacyMigration);

            if (wasLegacyMigration)
            {
                // Rewrites the file only after a successful legacy conversion. A config.json
                // already in the array shape is never rewritten by Load.
                Save(result);
            }

            return result;
        }

        public static void Save(AppSettingsData data)
        {
            if (data == null)
            {
                throw new ArgumentNullException(nameof(data));
            }

            Directory.CreateDirectory(ConfigDirectory);
            // Overwrites the whole file on every save; there is no merge with the existing
            // contents.
            File.WriteAllText(ConfigFilePath, Serialize(data), new UTF8Encoding(false));
        }

        private static AppSettingsData Deserialize(string json)
        {
            // Discards the migration flag, so parsing the defaults never triggers a Save.
            return DeserializeWithLegacyFallback(json, out _);
        }

        // Tolerates the pre-multi-template config.json shape too, where templates ({"templates":{"ssh_access"
        // : {...},"config_update":{...}}}) was a fixed-key object instead of an array — detected by
        // IsLegacyTemplatesShape.
        private static AppSettingsData DeserializeWithLegacyFallback(string json, out bool wasLegacyMigration)
        {
            // Stays false unless a legacy parse and conversion both finish, because the flag is
            // set only after DeserializeAs returns.
            wasLegacyMigration = false;

            if (IsLegacyTemplatesShape(json))
            {
                try
                {
                    var legacy = DeserializeAs<LegacyAppSettingsData>(json);
                    wasLegacyMigration = true;
                    // The conversion runs inside the try, so an exception from it (including one
                    // from LoadDefaults) also lands in the catch and falls through to the
                    // array-shape parse.
                    return ConvertLegacyToCurrent(legacy);
                }
                catch
                {
                    // Fall through to the modern shape if even the legacy shape couldn't be parsed.
                }
            }

            return DeserializeAs<AppSettingsData>(json);
        }

        /// <summary>
        /// Creates a new serializer for each call. The string is re-encoded to UTF-8 bytes because
        /// ReadObject takes a stream.
        /// </summary>
        private static T DeserializeAs<T>(string json)
        {
            using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(json)))
            {
                var serializer = new DataContractJsonSerializer(typeof(T));
                return (T)serializer.ReadObject(stream);
            }
        }

        // Loose JSON parse — true if config.json has a "templates" member declared as a JSON object
        // (the pre-multi-template fixed-key shape). A corrupt/unparseable file returns false.
        private static bool IsLegacyTemplatesShape(string json)
        {
            // JsonReaderWriterFactory exposes JSON as XML in which each element carries a "type"
            // attribute. For {"templates":[...]} the attribute is "array", giving false; for
            // {"templates":{"ssh_access":{}}} it is "object", giving true. A missing member yields
            // a null attribute and false, and null or empty input throws inside the try and
            // returns false.
            try
            {
                using (var reader = JsonReaderWriterFactory.CreateJsonReader(Encoding.UTF8.GetBytes(json ?? ""), XmlDictionaryReaderQuotas.Max))
                {
                    var root = XElement.Load(reader);
                    // Looks only at a direct child of the root, so a "templates" key nested deeper
                    // is ignored.
                    var templatesAttr = root.Element("templates")?.Attribute("type");
                    return templatesAttr != null && string.Equals(templatesAttr.Value, "object", StringComparison.OrdinalIgnoreCase);
                }
            }
            catch
            {
                return false;
            }
        }

        // DataContract for the pre-multi-template (ssh_access/config_update, fixed two) templates block,
        // used only for a legacy migration.
        [DataContract]
        private sealed class LegacyTemplateSetData
        {
            /// <summary>
            /// The member names are the legacy keys; any other key under the legacy "templates"
            /// object is ignored.
            /// </summary>
            [DataMember(Name = "ssh_access")] public LegacyTemplateData SshAccess { get; set; } = new LegacyTemplateData();
            [DataMember(Name = "config_update")] public LegacyTemplateData ConfigUpdate { get; set; } = new LegacyTemplateData();
        }

        /// <summary>
        /// Only subject and body were stored per legacy template, so the converted templates get
        /// their other fields from elsewhere.
        /// </summary>
        [DataContract]
        private sealed class LegacyTemplateData
        {
            [DataMember(Name = "subject")] public string Subject { get; set; } = "";
            [DataMember(Name = "bodyHtml")] public string BodyHtml { get; set; } = "";
        }

        [DataContract]
        private sealed class LegacyAppSettingsData
        {
            [DataMember(Name = "archiveFolder")] public string ArchiveFolder { get; set; } = "";
            /// <summary>
            /// Same initializer caveat as AppSettingsData: when deserialized, a missing emailDomain
            /// arrives as null, which ConvertLegacyToCurrent replaces with "corp.example".
            /// </summary>
            [DataMember(Name = "emailDomain")] public string EmailDomain { get; set; } = "corp.example";
            [DataMember(Name = "testModeDefault")] public bool TestModeDefault { get; set; } = true;
            [DataMember(Name = "fromAccountSmtpAddress")] public string FromAccountSmtpAddress { get; set; } = "";
            [DataMember(Name = "signatureHtmlPath")] public string SignatureHtmlPath { get; set; } = "";
            [DataMember(Name = "templates")] public LegacyTemplateSetData Templates { get; set; } = new LegacyTemplateSetData();
        }

        /// <summary>
        /// Produces exactly two templates, in the fixed order ssh_access then config_update, each
        /// with an empty LoginPattern so neither restricts logins. Subject and body come from the
        /// legacy file, or "" when absent.
        /// </summary>
        private static AppSettingsData ConvertLegacyToCurrent(LegacyAppSettingsData legacy)
        {
            var defaults = LoadDefaults();

            string DefaultDisplayName(string suffix)
            {
                // Matches the suffix case-insensitively against the embedded defaults and takes
                // the first hit's DisplayName. If the defaults have no template with that suffix,
                // the name is "".
                return (defaults.Templates?.FirstOrDefault(t => string.Equals(t?.FileSuffix, suffix, StringComparison.OrdinalIgnoreCase))?.DisplayName) ?? "";
            }

            // legacy?.TestModeDefault is a bool?, so the ?? true fallback applies only when legacy
            // itself is null. A missing member deserializes as false and stays false.
            return new AppSettingsData
            {
                ArchiveFolder = legacy?.ArchiveFolder ?? "",
                EmailDomain = string.IsNullOrEmpty(legacy?.EmailDomain) ? "corp.example" : legacy.EmailDomain,
                TestModeDefault = legacy?.TestModeDefault ?? true,
                SignatureHtmlPath = legacy?.SignatureHtmlPath ?? "",
                FromAccountSmtpAddress = legacy?.FromAccountSmtpAddress ?? "",
                Templates = new List<MailTemplateData>
                {
                    new MailTemplateData
                    {
                        // The FileSuffix values written here are what ArchiveScanner compares file
                        // names against, so they must stay equal to the old fixed keys.
                        DisplayName = DefaultDisplayName("ssh_access"),
                        FileSuffix = "ssh_access",
                        Subject = legacy?.Templates?.SshAccess?.Subject ?? "",
                        BodyHtml = legacy?.Templates?.SshAccess?.BodyHtml ?? "",
                        LoginPattern = ""
                    },
                    new MailTemplateData
                    {
                        DisplayName = DefaultDisplayName("config_update"),
                        FileSuffix = "config_update",
                        Subject = legacy?.Templates?.ConfigUpdate?.Subject ?? "",
                        BodyHtml = legacy?.Templates?.ConfigUpdate?.BodyHtml ?? "",
                        LoginPattern = ""
                    }
                }
            };
        }

        private static string Serialize(AppSettingsData data)
        {
            using (var stream = new MemoryStream())
            {
                var serializer = new DataContractJsonSerializer(typeof(AppSettingsData));
                serializer.WriteObject(stream, data);

                // The serializer writes UTF-8 into the stream, which is decoded back to a string
                // before re-indenting.
                return PrettyPrintJson(Encoding.UTF8.GetString(stream.ToArray()));
            }
        }

        // Re-indents DataContractJsonSerializer's (whitespace-free) output so a hand-edited
        // config.json is skimmable — round-trips cleanly through DataContractJsonSerializer since this
        // only changes whitespace outside of strings.
        // Kept as one small standalone helper rather than pulling in JSON.NET just for pretty-printing.
        private static string PrettyPrintJson(string json)
        {
            // The capacity is only a size guess; the builder grows if the indentation makes the
            // output longer.
            var builder = new StringBuilder(json.Length * 2);
            int indent = 0;
            // Together, inString and escape keep characters inside string literals out of the
            // structural switch. For "a\"b", the backslash sets escape, the next quote is copied
            // without closing the string, and the following quote does close it.
            bool inString = false;
            bool escape = false;

            for (int i = 0; i < json.Length; i++)
            {
                char c = json[i];

                if (inString)
                {
                    builder.Append(c);
                    if (escape)
                    {
                        escape = false;
                    }
                    else if (c == '\\')
                    {
                        escape = true;
                    }
                    else if (c == '"')
                    {
                        inString = false;
                    }
                    continue;
                }

                // Only the structural characters outside strings change layout. For {"a":1,"b":[]}
                // the output is four lines: {, then two-space-indented "a": 1, and "b": [], then
                // }.
                switch (c)
                {
                    case '"':
                        inString = true;
                        builder.Append(c);
                        break;
                    case '{':
                    case '[':
                        builder.Append(c);
                        // Empty object/array "{}"/"[]" stays on one line rather than splitting open/close
                        // across lines for no gain.
                        if (i + 1 < json.Length && (json[i + 1] == '}' || json[i + 1] == ']'))
                        {
                            // Copies the closer and skips it with i++, so indent is never raised
                            // and the bracket pair stays together as [] or {}.
                            builder.Append(json[i + 1]);
                            i++;
                        }
                        else
                        {
                            indent++;
                            // Each nesting level adds two spaces on the line that follows the
                            // opener.
                            builder.Append('\n').Append(' ', indent * 2);
                        }
                        break;
                    case '}':
                    case ']':
                        // Decremented before the newline, so the closer lines up with the line
                        // that holds its opener.
                        indent--;
                        builder.Append('\n').Append(' ', indent * 2).Append(c);
                        break;
                    case ',':
                        // After a comma, the next member or element starts on a new line at the
                        // current depth.
                        builder.Append(c).Append('\n').Append(' ', indent * 2);
                        break;
                    case ':':
                        builder.Append(c).Append(' ');
                        break;
                    // Numbers, true, false and null are copied unchanged. Any whitespace already
                    // present would be copied too, since nothing here strips it.
                    default:
                        builder.Append(c);
                        break;
                }
            }

            return builder.ToString();
        }
    }
}
