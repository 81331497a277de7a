/*
 * Turns key=value text into a RemoteConfig and into a list of NewsItem values. ReadPairs yields
 * trimmed pairs lazily. Both RemoteConfig.Parse and ReadNews keep the defaults for missing or
 * rejected values, cap text lengths with Str.Clamp and pass URL fields through Net.SafeUrlOrNull.
 */
using System;
using System.Collections.Generic;

namespace DrasaTra
{
    /// <summary>
    /// The field initializers are the defaults used for any key the remote text omits.
    /// </summary>
    internal sealed class RemoteConfig
    {
        public string Title = "DrasaTra";
        public string VersionLabel = "SEASON DIVINE";
        public string HeroCopy = "Um reino criado para aqueles que ainda acreditam em grandes histórias.";
        public string Status = "online";                 // online | maintenance | offline | update
        public string StatusDetail = "";
        public string FileListUrl = Config.FallbackFileListUrl;
        public string NewsUrl = Config.FallbackNewsUrl;
        public string DiscordUrl = Config.FallbackDiscordUrl;
        public string SiteUrl = Config.FallbackSiteUrl;
        public string ServerUrl = Config.FallbackServerUrl;

        public static RemoteConfig Parse(string text)
        {
            var c = new RemoteConfig();
            foreach (var kv in TextFormat.ReadPairs(text))
            {
                // Unknown keys are ignored, and a repeated key overwrites the earlier value.
                switch (kv.Key)
                {
                    case "title": c.Title = Str.Clamp(kv.Value, 60); break;
                    case "version_label": c.VersionLabel = Str.Clamp(kv.Value, 40); break;
                    case "hero": c.HeroCopy = Str.Clamp(kv.Value, 300); break;
                    case "status": c.Status = Str.Clamp(kv.Value, 20).ToLowerInvariant(); break;
                    case "status_detail": c.StatusDetail = Str.Clamp(kv.Value, 120); break;
                    // When Net.SafeUrlOrNull returns null, the current value is kept, whether that
                    // is the fallback or an earlier accepted line.
                    case "lista": c.FileListUrl = Net.SafeUrlOrNull(kv.Value) ?? c.FileListUrl; break;
                    case "news": c.NewsUrl = Net.SafeUrlOrNull(kv.Value) ?? c.NewsUrl; break;
                    case "servidor": c.ServerUrl = Net.SafeUrlOrNull(kv.Value) ?? c.ServerUrl; break;
                    case "discord": c.DiscordUrl = Net.SafeUrlOrNull(kv.Value) ?? c.DiscordUrl; break;
                    case "site": c.SiteUrl = Net.SafeUrlOrNull(kv.Value) ?? c.SiteUrl; break;
                }
            }
            // A line such as "title=" clamps to an empty string, so the default title is restored
            // here.
            if (string.IsNullOrEmpty(c.Title)) c.Title = "DrasaTra";
            return c;
        }
    }

    internal sealed class NewsItem
    {
        public string Label = "DRASATRA";
        public string Title = "";
        public string Text = "";
        public string Image = "";
        public string Link = "";
        public string Date = "";
    }

    internal static class Str
    {
        public static string Clamp(string value, int max)
        {
            if (string.IsNullOrEmpty(value)) return "";
            // CR is dropped and LF becomes a space before trimming, so a CR LF pair between two
            // words becomes one space; the result is then cut to max characters.
            value = value.Replace("\r", "").Replace("\n", " ").Trim();
            return value.Length > max ? value.Substring(0, max) : value;
        }
    }

    internal static class TextFormat
    {
        /// <summary>Chave=valor ignorando comentários (#), seções ([) e linhas vazias; chave em minúsculas.</summary>
        public static IEnumerable<KeyValuePair<string, string>> ReadPairs(string text)
        {
            if (string.IsNullOrEmpty(text)) yield break;
            // Splitting on LF alone also handles CRLF text, because Trim removes the trailing CR.
            foreach (string raw in text.Split('\n'))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line[0] == '#' || line[0] == '[') continue;
                int eq = line.IndexOf('=');
                // The check eq <= 0 skips lines without '=' and lines with an empty key. Only the
                // first '=' splits the line, so "a=b=c" yields key "a" and value "b=c".
                if (eq <= 0) continue;
                yield return new KeyValuePair<string, string>(
                    line.Substring(0, eq).Trim().ToLowerInvariant(),
                    line.Substring(eq + 1).Trim());
            }
        }

        public static List<NewsItem> ReadNews(string text)
        {
            var list = new List<NewsItem>();
            if (string.IsNullOrEmpty(text)) return list;
            NewsItem current = null;
            foreach (string raw in text.Split('\n'))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line[0] == '#') continue;
                // Each [item] line starts a new entry, matched case-insensitively; key lines
                // before the first one are ignored.
                if (line.Equals("[item]", StringComparison.OrdinalIgnoreCase))
                {
                    // Reaching MaxNewsItems stops parsing at the next [item], so lines up to that
                    // point still fill the last item.
                    if (list.Count >= Config.MaxNewsItems) break;
                    current = new NewsItem();
                    list.Add(current);
                    continue;
                }
                if (current == null) continue;
                int eq = line.IndexOf('=');
                if (eq <= 0) continue;
                string key = line.Substring(0, eq).Trim().ToLowerInvariant();
                string value = line.Substring(eq + 1).Trim();
                switch (key)
                {
                    case "label": current.Label = Str.Clamp(value, 30); break;
                    case "title": current.Title = Str.Clamp(value, 90); break;
                    case "text": current.Text = Str.Clamp(value, 260); break;
                    // A rejected image or link URL becomes empty rather than keeping an earlier
                    // value.
                    case "image": current.Image = Net.SafeUrlOrNull(value) ?? ""; break;
                    case "link": current.Link = Net.SafeUrlOrNull(value) ?? ""; break;
                    case "date": current.Date = Str.Clamp(value, 10); break;
                }
            }
            // Items without a title are removed after the cap is applied, so the result can hold
            // fewer than MaxNewsItems even when more titled items follow.
            list.RemoveAll(n => string.IsNullOrEmpty(n.Title));
            return list;
        }
    }
}
