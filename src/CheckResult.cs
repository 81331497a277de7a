using System.Collections.Generic;

namespace DrasaTra
{
    /// <summary>One step of a check or download, as the main window shows it.</summary>
    internal sealed class Progress
    {
        public string Stage = "";
        public string Detail = "";
        public int Percent;
        public bool Indeterminate;
        /// <summary>Bytes downloaded so far and in all; both stay 0 while checking.</summary>
        public long Done;
        public long Total;
    }

    internal enum CheckMode
    {
        /// <summary>Size only, plus the 64-byte header of .dvn packages.</summary>
        Fast,
        /// <summary>CRC32 of every file.</summary>
        Full
    }

    /// <summary>What Updater.CheckAsync found, handed as it is to ApplyAsync.</summary>
    internal sealed class CheckResult
    {
        public FileList List;
        public List<FileEntry> Outdated = new List<FileEntry>();
        public long BytesToDownload;
        public List<FileEntry> Removable = new List<FileEntry>();
    }
}
