/*
 * Reads and writes the game client's settings in the current user's registry under
 * Config.ClientRegKey, and builds the resolution choices from Data\Resolutions.xml or a built-in
 * table. Load returns a Snapshot whose fields keep their defaults wherever the registry has
 * nothing usable. A caller changes that Snapshot, picks an entry from LoadResolutions, and passes
 * both to Save. ApplyToMultiHost writes to a separate key and can be called on its own.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Xml;
using Microsoft.Win32;

namespace DrasaTra
{
    /// <summary>
    /// Index is the number the client stores under "Resolution". It comes from the XML index
    /// attribute, so it can differ from the entry's position in the list.
    /// </summary>
    internal sealed class ResolutionEntry
    {
        public int Index;
        public int Width;
        public int Height;
        public string Name = "";
        public override string ToString() { return Name; }
    }

    internal sealed class LanguageEntry
    {
        /// <summary>Divine language code. Empty = let the client decide.</summary>
        public string Code = "";
        public string Name = "";
        public override string ToString() { return Name; }
    }

    /// <summary>
    /// Reads and writes the game's own settings. The game reads them once at startup, so the
    /// launcher saves before it starts.
    /// </summary>
    internal static class GameOptions
    {
        /// <summary>
        /// These defaults match the fallbacks Load passes to ReadInt and ReadStr. A missing key and
        /// a missing single value therefore give the same result.
        /// </summary>
        public sealed class Snapshot
        {
            public int ResolutionIndex = 1;   // 1024 x 768 is the client's own default
            public bool WindowMode = true;    // true = windowed
            public bool Music;                // off by default
            public bool Sound = true;
            public string Language = "Eng";
            public string Account = "";
            public string DivineLanguage = "";
        }

        /// <summary>Languages offered to the player, each in its own name.</summary>
        public static readonly LanguageEntry[] Languages = new LanguageEntry[]
        {
            new LanguageEntry { Code = "",    Name = "Automático" },
            new LanguageEntry { Code = "pt",  Name = "Português" },
            new LanguageEntry { Code = "en",  Name = "English" },
            new LanguageEntry { Code = "es",  Name = "Español" },
            new LanguageEntry { Code = "de",  Name = "Deutsch" },
            new LanguageEntry { Code = "ja",  Name = "日本語" },
            new LanguageEntry { Code = "pl",  Name = "Polski" },
            new LanguageEntry { Code = "fil", Name = "Filipino" },
        };

        // Same list and indexes the game writes for itself, used only when the install does not
        // ship Resolutions.xml.
        public static readonly ResolutionEntry[] Fallback = new ResolutionEntry[]
        {
            new ResolutionEntry { Index = 0, Width = 800,  Height = 600,  Name = "800 x 600" },
            new ResolutionEntry { Index = 1, Width = 1024, Height = 768,  Name = "1024 x 768" },
            new ResolutionEntry { Index = 2, Width = 1152, Height = 864,  Name = "1152 x 864" },
            new ResolutionEntry { Index = 3, Width = 1280, Height = 768,  Name = "1280 x 768" },
            new ResolutionEntry { Index = 4, Width = 1280, Height = 800,  Name = "1280 x 800" },
            new ResolutionEntry { Index = 5, Width = 1280, Height = 960,  Name = "1280 x 960" },
            new ResolutionEntry { Index = 6, Width = 1280, Height = 1024, Name = "1280 x 1024" },
            new ResolutionEntry { Index = 7, Width = 1366, Height = 768,  Name = "1366 x 768" },
            new ResolutionEntry { Index = 8, Width = 1440, Height = 900,  Name = "1440 x 900" },
            new ResolutionEntry { Index = 9, Width = 1600, Height = 900,  Name = "1600 x 900" },
            new ResolutionEntry { Index = 10, Width = 1600, Height = 1200, Name = "1600 x 1200" },
            new ResolutionEntry { Index = 11, Width = 1680, Height = 1050, Name = "1680 x 1050" },
            new ResolutionEntry { Index = 12, Width = 1600, Height = 1280, Name = "1600 x 1280" },
            new ResolutionEntry { Index = 13, Width = 1910, Height = 970, Name = "1910 x 970" },
            new ResolutionEntry { Index = 14, Width = 1920, Height = 1080, Name = "1920 x 1080" },
        };

        /// <summary>
        /// Builds "W x H" with invariant digits, then appends the first ratio label within 0.02 of
        /// w/h. For example, 1366 x 768 gives 1.7786, which is 0.0008 from 16:9, so the result is
        /// "1366 x 768 (16:9)". 1910 x 970 gives 1.969, which is near no label, so it stays bare.
        /// </summary>
        static string ResolutionName(int w, int h)
        {
            string name = w.ToString(CultureInfo.InvariantCulture) + " x " + h.ToString(CultureInfo.InvariantCulture);
            // A zero or negative height skips the ratio test and returns the plain name.
            if (h <= 0) return name;
            double ratio = (double)w / h;
            string[] labels = { "4:3", "5:4", "16:9", "16:10", "21:9" };
            double[] values = { 4.0 / 3, 5.0 / 4, 16.0 / 9, 16.0 / 10, 21.0 / 9 };
            for (int i = 0; i < values.Length; i++)
                if (Math.Abs(ratio - values[i]) < 0.02) return name + " (" + labels[i] + ")";
            return name;
        }

        /// <summary>Reads Data\Resolutions.xml, falling back to the built-in list, with aspect ratio labels.</summary>
        public static List<ResolutionEntry> LoadResolutions(string gameFolder)
        {
            List<ResolutionEntry> list = new List<ResolutionEntry>();
            try
            {
                if (!string.IsNullOrEmpty(gameFolder))
                {
                    string file = Path.Combine(gameFolder, "Data", "Resolutions.xml");
                    if (File.Exists(file))
                    {
                        // Fragment conformance accepts several top-level elements. DTDs are
                        // refused and no resolver is set, so the file cannot pull in outside
                        // content.
                        XmlReaderSettings settings = new XmlReaderSettings
                        {
                            ConformanceLevel = ConformanceLevel.Fragment,
                            DtdProcessing = DtdProcessing.Prohibit,
                            XmlResolver = null,
                            IgnoreWhitespace = true,
                            IgnoreComments = true
                        };
                        using (FileStream stream = File.OpenRead(file))
                        using (XmlReader xml = XmlReader.Create(stream, settings))
                        {
                            while (xml.Read())
                            {
                                if (xml.NodeType != XmlNodeType.Element) continue;
                                // Only Resolution elements count, matched in any letter case.
                                // Every other node is passed over.
                                if (!xml.Name.Equals("Resolution", StringComparison.OrdinalIgnoreCase)) continue;

                                string name = xml.GetAttribute("name");
                                string indexText = xml.GetAttribute("index");
                                if (string.IsNullOrEmpty(name)) continue;

                                // Both "1024x768" and "1024 x 768" parse because each half is
                                // trimmed. An uppercase 'X' or extra text makes the split or
                                // TryParse fail, and the element is skipped.
                                string[] dims = name.Split('x');
                                int w, h;
                                if (dims.Length != 2 || !int.TryParse(dims[0].Trim(), out w) || !int.TryParse(dims[1].Trim(), out h))
                                    continue;

                                int index;
                                // A missing or non-numeric index falls back to the number of
                                // entries accepted so far.
                                if (!int.TryParse(indexText, out index)) index = list.Count;

                                // The displayed name is rebuilt from the parsed numbers, so the
                                // XML name text is never shown as-is.
                                list.Add(new ResolutionEntry { Index = index, Width = w, Height = h, Name = ResolutionName(w, h) });
                            }
                        }
                    }
                }
            }
            catch { list.Clear(); }

            // The list is empty when the file is absent, yields no valid elements, or threw
            // partway, because the catch clears partial results. The fallback is then copied in
            // full rather than mixed with partial entries. Copying also keeps the static Fallback
            // entries untouched.
            if (list.Count == 0)
            {
                foreach (ResolutionEntry f in Fallback)
                    list.Add(new ResolutionEntry { Index = f.Index, Width = f.Width, Height = f.Height, Name = ResolutionName(f.Width, f.Height) });
            }
            return list;
        }

        /// <summary>
        /// Convert.ToInt32 accepts a DWORD or a numeric string. A non-numeric string or an
        /// out-of-range QWORD throws, and the fallback is returned instead.
        /// </summary>
        static int ReadInt(RegistryKey key, string name, int fallback)
        {
            try
            {
                object v = key.GetValue(name);
                return v == null ? fallback : Convert.ToInt32(v, CultureInfo.InvariantCulture);
            }
            catch { return fallback; }
        }

        static string ReadStr(RegistryKey key, string name, string fallback)
        {
            // A value of any non-string kind, such as a DWORD, yields the fallback because of the
            // as cast.
            try { return (key.GetValue(name) as string) ?? fallback; }
            catch { return fallback; }
        }

        /// <summary>
        /// When the key is missing, the Snapshot defaults are returned. An exception partway keeps
        /// the fields read before it.
        /// </summary>
        public static Snapshot Load()
        {
            Snapshot s = new Snapshot();
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(Config.ClientRegKey))
                {
                    if (key == null) return s;
                    s.ResolutionIndex = ReadInt(key, "Resolution", 1);
                    s.WindowMode = ReadInt(key, "WindowMode", 1) != 0;
                    s.Sound = ReadInt(key, "SoundOnOff", 1) != 0;
                    s.Music = ReadInt(key, "MusicOnOff", 0) != 0;
                    s.Language = ReadStr(key, "LangSelection", "Eng");
                    s.Account = ReadStr(key, "ID", "");
                    // DivineIdioma is read only when the manual flag is nonzero. Otherwise
                    // DivineLanguage stays empty, meaning the client decides; this mirrors what
                    // Save writes.
                    if (ReadInt(key, "DivineIdiomaManual", 0) != 0)
                        s.DivineLanguage = ReadStr(key, "DivineIdioma", "");
                }
            }
            catch { }
            return s;
        }

        private const string MultiHostRegKey = @"Software\DrasaTra\Multi";

        /// <summary>
        /// Mirror the launcher's Window Mode choice into the 2nd-instance host's saved state, which
        /// otherwise overrides it with its own last position and size. Clearing W/H makes the host
        /// fall back to its maximized/borderless path, and Maximized / Borderless follow the toggle,
        /// so the 2nd instance launches in the SAME mode as the 1st. Resolution stays untouched.
        /// </summary>
        public static void ApplyToMultiHost(bool windowMode)
        {
            try
            {
                // CreateSubKey makes the key if it does not exist yet. DeleteValue with false does
                // not throw when a value is already absent.
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(MultiHostRegKey))
                {
                    if (key == null) return;
                    key.DeleteValue("WinW", false);
                    key.DeleteValue("WinH", false);
                    key.DeleteValue("WinX", false);
                    key.DeleteValue("WinY", false);
                    // Windowed mode writes 0 to both values, and full screen writes 1 to both. Any
                    // registry error is swallowed, so this never blocks a launch.
                    key.SetValue("Maximized", windowMode ? 0 : 1, RegistryValueKind.DWord);
                    key.SetValue("Borderless", windowMode ? 0 : 1, RegistryValueKind.DWord);
                }
            }
            catch { }
        }

        /// <summary>
        /// Unlike Load, Save reports failure. A null key raises LauncherException, and registry
        /// exceptions from SetValue propagate to the caller.
        /// </summary>
        public static void Save(Snapshot snapshot, ResolutionEntry resolution)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(Config.ClientRegKey))
            {
                if (key == null) throw new LauncherException("Não foi possível gravar as opções no registro do Windows.");

                // A null resolution leaves the stored Resolution, ResWidth and ResHeight as they
                // were. Otherwise the index and both dimensions are written together.
                if (resolution != null)
                {
                    key.SetValue("Resolution", resolution.Index, RegistryValueKind.DWord);
                    key.SetValue("ResWidth", resolution.Width, RegistryValueKind.DWord);
                    key.SetValue("ResHeight", resolution.Height, RegistryValueKind.DWord);
                }
                key.SetValue("WindowMode", snapshot.WindowMode ? 1 : 0, RegistryValueKind.DWord);
                key.SetValue("SoundOnOff", snapshot.Sound ? 1 : 0, RegistryValueKind.DWord);
                key.SetValue("MusicOnOff", snapshot.Music ? 1 : 0, RegistryValueKind.DWord);
                // A null Language is stored as "Eng", the same default Load uses.
                key.SetValue("LangSelection", snapshot.Language ?? "Eng", RegistryValueKind.String);

                // An empty DivineLanguage only clears the manual flag and leaves any old
                // DivineIdioma value in place. Load ignores that value while the flag is 0.
                if (string.IsNullOrEmpty(snapshot.DivineLanguage))
                {
                    key.SetValue("DivineIdiomaManual", 0, RegistryValueKind.DWord);
                }
                else
                {
                    // The language is written before the flag is set to 1.
                    key.SetValue("DivineIdioma", snapshot.DivineLanguage, RegistryValueKind.String);
                    key.SetValue("DivineIdiomaManual", 1, RegistryValueKind.DWord);
                }
            }
        }
    }
}
