using System;
using System.Diagnostics;
using System.IO;

namespace DrasaTra
{
    /// <summary>The game client in a folder: whether it is there, running, and how to start it.</summary>
    internal static class Game
    {
        public static bool LooksLikeGameFolder(string folder)
        {
            if (string.IsNullOrEmpty(folder)) return false;
            try
            {
                foreach (string exe in Config.GameExecutables)
                    if (File.Exists(Path.Combine(folder, exe))) return true;
            }
            catch { }
            return false;
        }

        /// <summary>Null when the launcher can install into <paramref name="folder"/>, else why not, for the player.</summary>
        public static string RejectionReason(string folder)
        {
            if (string.IsNullOrWhiteSpace(folder)) return "Nenhuma pasta foi escolhida.";

            string full;
            try
            {
                full = Path.GetFullPath(folder);
                // "C:jogo" and "\jogo" are rooted yet depend on the current drive or folder; a
                // full path keeps its root when made full.
                if (!string.Equals(Path.GetPathRoot(folder).Replace('/', '\\'),
                    Path.GetPathRoot(full).Replace('/', '\\'), StringComparison.OrdinalIgnoreCase))
                    return "Escolha o caminho completo da pasta, com a letra do disco.";
            }
            catch
            {
                return "Esse caminho de pasta não é válido.";
            }

            if (Path.GetDirectoryName(full) == null)
                return "O jogo não pode ser instalado direto na raiz do disco. Escolha uma pasta.";
            full = full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

            // The probe creates the missing folders and a file, then removes what it made. A root
            // is never one of those.
            string created = null;
            for (string d = full; Path.GetDirectoryName(d) != null && !Directory.Exists(d); d = Path.GetDirectoryName(d))
                created = d;
            try
            {
                Directory.CreateDirectory(full);
                string probe = Path.Combine(full, ".drasatra-" + Guid.NewGuid().ToString("N") + ".tmp");
                File.WriteAllBytes(probe, new byte[0]);
                File.Delete(probe);
                return null;
            }
            catch
            {
                return "Não é possível criar ou gravar arquivos nessa pasta. Escolha outra.";
            }
            finally
            {
                // Deepest first and never recursive: Directory.Exists is also false for a folder
                // that can't be read, and such a folder is not ours to empty.
                for (string d = full; created != null && d != null && d.Length >= created.Length; d = Path.GetDirectoryName(d))
                {
                    try { Directory.Delete(d); } catch { break; }
                }
            }
        }

        /// <summary>A client process (Config.GameProcessName) runs from inside <paramref name="folder"/>.</summary>
        public static bool IsRunning(string folder)
        {
            if (string.IsNullOrEmpty(folder)) return false;
            string dir = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            foreach (Process p in Process.GetProcessesByName(Config.GameProcessName))
            {
                using (p)
                {
                    try
                    {
                        if (p.MainModule.FileName.StartsWith(dir, StringComparison.OrdinalIgnoreCase)) return true;
                    }
                    catch
                    {
                        // Exited meanwhile, or another user's process: not ours to wait for.
                    }
                }
            }
            return false;
        }

        /// <summary>A Git checkout (".git" folder, or file in a worktree) is a developer's copy.</summary>
        public static bool IsDevFolder(string folder)
        {
            string git = Path.Combine(folder, ".git");
            return Directory.Exists(git) || File.Exists(git);
        }

        /// <summary>Starts the client in its own folder: x64 on a 64-bit Windows when it is there, else x86.</summary>
        public static void Start(string folder)
        {
            foreach (string relative in Config.GameExecutables)
            {
                if (relative.StartsWith("x64/", StringComparison.OrdinalIgnoreCase) && !Environment.Is64BitOperatingSystem)
                    continue;
                string exe = Path.GetFullPath(Path.Combine(folder, relative));
                if (!File.Exists(exe)) continue;
                Process.Start(new ProcessStartInfo(exe)
                {
                    WorkingDirectory = Path.GetDirectoryName(exe),
                    UseShellExecute = false
                });
                return;
            }
            throw new LauncherException("O cliente do jogo não foi encontrado nesta pasta. "
                + "Use VERIFICAR ARQUIVOS para baixá-lo de novo.");
        }
    }
}
