using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using Microsoft.Win32;

namespace DrasaTra
{
    /// <summary>
    /// What the launcher remembers per user: the installed version under HKCU and the snapshot of
    /// the installed files. A list holds up to 200000 entries, too many for a registry value, so
    /// the snapshot is a file.
    /// </summary>
    internal static class State
    {
        private static readonly string SnapshotFile = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "DrasaTra", "Launcher", "installed-files.txt");

        /// <summary>Empty when nothing was installed yet.</summary>
        public static string InstalledVersion
        {
            get { return Read("InstalledVersion"); }
            set { Write("InstalledVersion", value ?? ""); }
        }

        public static DateTime LastCheckUtc
        {
            set { Write("LastCheckUtc", value.ToString("o", CultureInfo.InvariantCulture)); }
        }

        /// <summary>Differs whenever the entry's CRC, size or SHA-256 differs.</summary>
        public static string InstalledKey(FileEntry entry)
        {
            return entry.Crc + "|" + entry.Size.ToString(CultureInfo.InvariantCulture) + "|" + (entry.Sha256 ?? "");
        }

        /// <summary>
        /// Replaces the one snapshot with this list's: its version on the first line, then
        /// path TAB key for each file. SafePath refuses control characters, so no path holds a TAB.
        /// </summary>
        public static void SaveInstalledFiles(FileList list)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(SnapshotFile));
            var text = new StringBuilder();
            text.Append(list.Version).Append('\n');
            foreach (FileEntry entry in list.Entries)
            {
                if (entry.Delete) continue;
                text.Append(entry.Path).Append('\t').Append(InstalledKey(entry)).Append('\n');
            }
            // Written aside and moved in, so a crash never leaves half a snapshot under the real name.
            string temp = SnapshotFile + ".tmp";
            File.WriteAllText(temp, text.ToString(), new UTF8Encoding(false));
            if (File.Exists(SnapshotFile)) File.Delete(SnapshotFile);
            File.Move(temp, SnapshotFile);
        }

        /// <summary>Path to key, or null when the snapshot is for another version, missing or unreadable.</summary>
        public static Dictionary<string, string> InstalledFiles(string version)
        {
            try
            {
                string[] lines = File.ReadAllLines(SnapshotFile, Encoding.UTF8);
                if (lines.Length == 0 || lines[0] != (version ?? "")) return null;
                var files = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                for (int i = 1; i < lines.Length; i++)
                {
                    int tab = lines[i].IndexOf('\t');
                    if (tab <= 0) return null;
                    files[lines[i].Substring(0, tab)] = lines[i].Substring(tab + 1);
                }
                return files;
            }
            catch
            {
                return null;
            }
        }

        public static bool HasInstalledFiles(string version)
        {
            return InstalledFiles(version) != null;
        }

        /// <summary>Forgets everything above; the uninstaller calls it.</summary>
        public static void Clear()
        {
            Registry.CurrentUser.DeleteSubKeyTree(Config.LauncherRegKey, false);
            if (File.Exists(SnapshotFile)) File.Delete(SnapshotFile);
        }

        private static string Read(string name)
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(Config.LauncherRegKey))
            {
                return key == null ? "" : (key.GetValue(name) as string) ?? "";
            }
        }

        private static void Write(string name, string value)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(Config.LauncherRegKey))
            {
                key.SetValue(name, value, RegistryValueKind.String);
            }
        }
    }
}
