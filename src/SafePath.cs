using System;
using System.IO;

namespace DrasaTra
{
    /// <summary>
    /// Least-privilege path handling: the one place that decides whether a remote-supplied path
    /// is allowed to exist or touch on the player's machine.
    /// </summary>
    internal static class SafePath
    {
        /// <summary>
        /// Normalises a relative path from the file list. Returns <c>null</c> when the path must
        /// be refused outright (absolute, drive-anchored, UNC, or escaping the game folder).
        /// </summary>
        public static string NormalizeOrNull(string input)
        {
            // Null, empty or whitespace-only input is refused.
            if (string.IsNullOrWhiteSpace(input)) return null;

            // The file list only ever means the game folder. A leading '/' or 'D:' never reaches
            // the filesystem calls because the checks below reject anything that could resolve
            // outside it.
            string p = input.Trim().Replace('\\', '/');
            while (p.StartsWith("./")) p = p.Substring(2);

            // The length limit applies to the relative path after prefix stripping: 1 to 240
            // characters.
            if (p.Length == 0 || p.Length > 240) return null;
            if (p.StartsWith("/")) return null;                 // rooted
            if (p.Length >= 2 && p[1] == ':') return null;      // drive-anchored
            if (p.StartsWith("//")) return null;               // UNC / device path
            // Any colon at all is refused, which also covers the drive check above.
            if (p.IndexOf(':') >= 0) return null;              // alternate data streams / drive rel paths

            foreach (char c in p)
            {
                // Control characters and the characters Windows forbids in names. '/' is the only
                // separator left.
                if (c < 0x20 || c == '*' || c == '?' || c == '"' || c == '<' || c == '>' || c == '|')
                    return null;
            }

            string[] segments = p.Split('/');
            foreach (string seg in segments)
            {
                // Empty segments refuse "a//b" and a trailing '/'.
                if (seg.Length == 0) return null;
                if (seg == "." || seg == "..") return null;
                // Windows drops trailing dots and spaces, so "a." would open the same file as "a".
                if (seg.EndsWith(" ") || seg.EndsWith(".")) return null;

                // Refuse only the exact reserved Windows device names: CON/PRN/AUX/NUL, COM1-9,
                // LPT1-9 (with or without an extension). A prefix match would be a false positive
                // for real game files such as "NULL.ozj" and "PRNMenu.ozj".
                string bare = seg.Split('.')[0].ToUpperInvariant();
                switch (bare)
                {
                    case "CON": case "PRN": case "AUX": case "NUL":
                    case "COM1": case "LPT1": case "COM2": case "LPT2": case "COM3": case "LPT3":
                    case "COM4": case "LPT4": case "COM5": case "LPT5": case "COM6": case "LPT6":
                    case "COM7": case "LPT7": case "COM8": case "LPT8": case "COM9": case "LPT9":
                        return null;
                }
            }
            return p;
        }

        /// <summary>
        /// Combines <paramref name="root"/> with a relative path and proves the result cannot
        /// escape <paramref name="root"/>. Throws <see cref="LauncherException"/> if it would.
        /// </summary>
        public static string ResolveInside(string root, string relative)
        {
            // GetFullPath collapses any remaining "..". The prefix check below is done on the
            // collapsed result.
            string full = Path.GetFullPath(Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar)));
            string baseDir = Path.GetFullPath(root);
            // The trailing separator stops a sibling such as "C:\Game2" from passing as inside
            // "C:\Game".
            if (!baseDir.EndsWith(Path.DirectorySeparatorChar.ToString())) baseDir += Path.DirectorySeparatorChar;

            // Case-insensitive, matching how Windows file systems compare names.
            if (!full.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase))
                throw new LauncherException("Caminho fora da pasta do jogo foi recusado: " + relative);

            return full;
        }

        /// <summary>True if the path is on the patcher's do-not-touch list.</summary>
        public static bool IsProtected(string relative)
        {
            foreach (string p in Config.ProtectedPaths)
            {
                // Matches the exact path or anything beneath it: "Data" covers "Data/x" but not
                // "DataX".
                if (relative.Equals(p, StringComparison.OrdinalIgnoreCase)) return true;
                if (relative.StartsWith(p + "/", StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }
    }
}
