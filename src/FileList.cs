using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace DrasaTra
{
    /// <summary>Parsed remote file list: the contract between the server and this launcher.</summary>
    internal sealed class FileList
    {
        public string Version = "";
        public string Title = "";
        public string Notes = "";

        /// <summary>Patch history, oldest first: version + short note, one per published update.</summary>
        public readonly List<KeyValuePair<string, string>> History =
            new List<KeyValuePair<string, string>>();

        /// <summary>Files are served from here (a CDN), relative paths appended after urlencoding.</summary>
        public string BaseUrl = "";

        /// <summary>
        /// Content-addressed store. When present, every file that declares a SHA-256 is served from
        /// <c>ObjectsUrl + sha256</c> as ONE cacheable object per file. Without it BaseUrl is used.
        /// </summary>
        public string ObjectsUrl = "";

        public readonly List<FileEntry> Entries = new List<FileEntry>();

        /// <summary>
        /// Versions are four digits, then two, two and four, dot-separated, so that equal-length
        /// strings compare in field order.
        /// </summary>
        static readonly Regex VersionPattern = new Regex(@"^\d{4}\.\d{2}\.\d{2}\.\d{4}$", RegexOptions.Compiled);
        static readonly Regex CrcPattern = new Regex(@"^[0-9A-Fa-f]{8}$", RegexOptions.Compiled);
        static readonly Regex ShaPattern = new Regex(@"^[0-9a-fA-F]{64}$", RegexOptions.Compiled);

        public string UrlOf(FileEntry entry)
        {
            if (!string.IsNullOrEmpty(ObjectsUrl) && !string.IsNullOrEmpty(entry.Sha256))
            {
                // Unencoded: a content hash is lowercase hex, there is nothing to escape, and raw
                // hex is one less thing a CDN edge normalises differently from the origin.
                return ObjectsUrl + entry.Sha256;
            }
            // Escape each segment, never the whole path: slashes must stay literal.
            return BaseUrl + string.Join("/", entry.Path.Split('/').Select(Uri.EscapeDataString));
        }

        /// <summary>
        /// <c>true</c> only when <paramref name="version"/> is a well-formed dated version AND it
        /// is older than <paramref name="installed"/>.
        ///
        /// Only <c>YYYY.MM.DD.HHMM</c> versions are compared — anything else, or a missing version,
        /// is treated as unreadable, not as smaller.
        /// </summary>
        public static bool IsOlderThan(string version, string installed)
        {
            // A missing version on either side gives false, so a list without a version never
            // counts as older than the installed one.
            if (string.IsNullOrEmpty(version) || string.IsNullOrEmpty(installed)) return false;
            if (!VersionPattern.IsMatch(version) || !VersionPattern.IsMatch(installed)) return false;

            // String order is date order for these: fixed fields, most-significant first.
            return string.CompareOrdinal(version, installed) < 0;
        }

        /// <summary>
        /// <c>true</c> only when <paramref name="text"/> ends with a <c>#sig=</c> line that is a
        /// valid RSA-SHA256 signature of everything above it, by one of <see cref="Config.SigningKeys"/>.
        ///
        /// This is the launcher's whole remote-code trust: a client that accepted an unsigned list
        /// would be one MITM away from being shipped an arbitrary executable.
        /// </summary>
        public static bool SignatureOk(string text)
        {
            if (string.IsNullOrEmpty(text)) return false;

            // The marker includes the LF so that "#sig=" in the middle of a line is not taken as
            // the signature. LastIndexOf picks the final one.
            const string marker = "\n#sig=";
            int at = text.LastIndexOf(marker, StringComparison.Ordinal);
            if (at < 0) return false;

            // Exactly what the signer signed: every byte before "\n#sig=", LF-terminated.
            // Do not normalise either side.
            byte[] signed = new UTF8Encoding(false).GetBytes(text.Substring(0, at + 1));

            byte[] sig;
            try
            {
                // Trim drops the CR, trailing newline or spaces after the base64. Invalid base64
                // means not signed.
                sig = Convert.FromBase64String(text.Substring(at + marker.Length).Trim());
            }
            catch { return false; }

            // Whichever embedded key verifies. Rotating means shipping the next key in an update,
            // keeping the old one until every client has that update.
            foreach (string xml in Config.SigningKeys)
            {
                try
                {
                    using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
                    {
                        // Keeps each verification from leaving a stored key container behind.
                        rsa.PersistKeyInCsp = false;
                        rsa.FromXmlString(xml);
                        // VerifyData hashes the signed bytes with SHA-256 itself, so pass the raw
                        // bytes, not a hash.
                        if (rsa.VerifyData(signed, "SHA256", sig)) return true;
                    }
                }
                catch { /* this key did not verify; the next one might have */ }
            }
            return false;
        }

        /// <summary>Total declared bytes of every entry that is not a delete.</summary>
        public long TotalBytes
        {
            get
            {
                // Use a long: at most 200000 entries of up to 4 GiB each fit in a long.
                long total = 0;
                foreach (FileEntry entry in Entries)
                    if (!entry.Delete) total += entry.Size;
                return total;
            }
        }

        /// <summary>
        /// Parses the plain-text file list format: header lines of <c>key=value</c>, then one
        /// entry per line.
        /// </summary>
        public static FileList Parse(string text, string sourceUrl)
        {
            FileList list = new FileList();
            // Throws rather than returning an empty list, so callers never see a list with no
            // entries.
            if (string.IsNullOrEmpty(text)) throw new LauncherException("A lista de arquivos veio vazia.");

            // Split on LF only. The Trim below strips the CR, so CRLF lists parse the same.
            string[] lines = text.Split('\n');
            bool inHeader = true;
            foreach (string raw in lines)
            {
                string line = raw.Trim();
                if (line.Length == 0) continue;
                // The format magic line is skipped wherever it appears.
                if (line.StartsWith("DRASATRA-FILELIST", StringComparison.OrdinalIgnoreCase)) continue;

                // The first '#' line ends the header. Later '#' lines are skipped by the check
                // before ParseEntry.
                if (inHeader && line[0] == '#')
                {
                    inHeader = false;     // the rest is file entries
                    continue;
                }

                if (inHeader)
                {
                    int eq = line.IndexOf('=');
                    // A line with no '=' (or starting with '=') ends the header and is parsed as
                    // the first file entry in this same pass.
                    if (eq <= 0) { inHeader = false; /* fall through and treat as an entry */ }
                    else
                    {
                        string key = line.Substring(0, eq).Trim().ToLowerInvariant();
                        string value = line.Substring(eq + 1).Trim();
                        // Keys are case-insensitive. Unknown keys are ignored, and a repeated key
                        // keeps its last value.
                        switch (key)
                        {
                            case "version": list.Version = Str.Clamp(value, 40); break;
                            case "title": list.Title = Str.Clamp(value, 80); break;
                            case "notes": list.Notes = Str.Clamp(value, 300); break;
                            case "base": list.BaseUrl = Net.SafeUrlOrNull(value) ?? ""; break;
                            case "objects": list.ObjectsUrl = Net.SafeUrlOrNull(value) ?? ""; break;
                            case "hist":
                                // bar > 0 requires a non-empty version before '|'. History beyond
                                // 30 lines is dropped silently.
                                int bar = value.IndexOf('|');
                                if (bar > 0 && list.History.Count < 30)
                                    list.History.Add(new KeyValuePair<string, string>(
                                        Str.Clamp(value.Substring(0, bar), 40),
                                        Str.Clamp(value.Substring(bar + 1), 80)));
                                break;
                        }
                        continue;
                    }
                }

                // File entry. Anything unparseable is skipped rather than trusted.
                if (line[0] != '#')
                {
                    // Checked before adding, so at most 200000 entries are kept.
                    if (list.Entries.Count >= Config.MaxFileListEntries)
                        throw new LauncherException("A lista de arquivos tem entradas demais.");

                    FileEntry entry = ParseEntry(line);
                    if (entry != null) list.Entries.Add(entry);
                }
            }

            // new Uri throws if sourceUrl is not absolute. "." resolves to the list's directory,
            // so ".../a/list.txt" gives ".../a/".
            if (string.IsNullOrEmpty(list.BaseUrl))
            {
                // Default to the directory the list came from.
                Uri src = new Uri(sourceUrl);
                list.BaseUrl = new Uri(src, ".").AbsoluteUri;
            }
            // UrlOf appends paths by plain concatenation, so both bases must end in '/'.
            if (!list.BaseUrl.EndsWith("/")) list.BaseUrl += "/";
            if (list.ObjectsUrl.Length > 0 && !list.ObjectsUrl.EndsWith("/")) list.ObjectsUrl += "/";

            if (list.Entries.Count == 0)
                throw new LauncherException("A lista de arquivos não tem nenhum arquivo.");

            // A 40 GiB cap on all non-delete entries together.
            if (list.TotalBytes > Config.MaxTotalBytes)
                throw new LauncherException("A lista de arquivos declara mais dados do que o limite permitido.");

            return list;
        }

        static FileEntry ParseEntry(string line)
        {
            // Leading '!' marks a delete.
            bool delete = line[0] == '!';
            if (delete) line = line.Substring(1).Trim();

            string[] parts = line.Split('|');
            string path = SafePath.NormalizeOrNull(parts[0]);
            if (path == null) return null;

            if (delete) return new FileEntry { Path = path, Delete = true };
            // Entry format is path|crc|size with an optional |sha256. Fewer than three fields
            // means skip.
            if (parts.Length < 3) return null;

            string crc = parts[1].Trim().ToUpperInvariant();
            if (!CrcPattern.IsMatch(crc)) return null;

            long size;
            // Size is 0 to 4294967296 bytes (4 GiB) inclusive. Anything else skips the entry.
            if (!long.TryParse(parts[2].Trim(), out size) || size < 0 || size > Config.MaxSingleFileBytes)
                return null;

            string sha = null;
            if (parts.Length >= 4)
            {
                string s = parts[3].Trim();
                // A malformed hash is ignored, not fatal. The entry then has no hash and UrlOf
                // serves it from BaseUrl.
                if (ShaPattern.IsMatch(s)) sha = s.ToLowerInvariant();
            }

            return new FileEntry { Path = path, Crc = crc, Size = size, Sha256 = sha };
        }
    }
}
