/*
 * Computes CRC32 checksums of files or byte arrays as 8-digit uppercase hex, using a 256-entry
 * lookup table built once. Also defines FileEntry, a record holding a relative path, CRC, size,
 * optional SHA-256 and a delete flag.
 */
using System.IO;
using System.Threading;

namespace DrasaTra
{
    internal static class Crc32
    {
        private static readonly uint[] Table = BuildTable();

        private static uint[] BuildTable()
        {
            var t = new uint[256];
            for (uint i = 0; i < 256; i++)
            {
                uint v = i;
                for (int k = 0; k < 8; k++)
                    v = (v & 1) != 0 ? 0xEDB88320u ^ (v >> 1) : (v >> 1);
                t[i] = v;
            }
            return t;
        }

        /// <summary>CRC32 (reflected, mesma convenção do zlib) do arquivo, em hex maiúsculo 8 dígitos.</summary>
        public static string OfFile(string path, CancellationToken token)
        {
            uint crc = 0xFFFFFFFFu;
            // Reads in sequential 256 KiB chunks with FileShare.ReadWrite, so a file that another
            // process has open for writing can still be read; cancellation is checked once per
            // chunk.
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1 << 18, FileOptions.SequentialScan))
            {
                var buffer = new byte[1 << 18];
                int read;
                while ((read = fs.Read(buffer, 0, buffer.Length)) > 0)
                {
                    token.ThrowIfCancellationRequested();
                    for (int i = 0; i < read; i++)
                        crc = Table[(byte)(crc ^ buffer[i])] ^ (crc >> 8);
                }
            }
            // The register starts at all ones and is inverted at the end; X8 keeps the leading
            // zeros.
            return (~crc).ToString("X8");
        }

        public static string OfBytes(byte[] data)
        {
            uint crc = 0xFFFFFFFFu;
            for (int i = 0; i < data.Length; i++)
                crc = Table[(byte)(crc ^ data[i])] ^ (crc >> 8);
            return (~crc).ToString("X8");
        }
    }

    internal sealed class FileEntry
    {
        public string Path;          // relativo à pasta do launcher, com '/'
        public string Crc;           // CRC32 hex maiúsculo
        public long Size;
        public string Sha256;        // opcional (vazio quando não informado)
        public bool Delete;
    }
}
