// Stand-in for FwUtils.Compression.ZipStorer, the in-house zip writer and reader that
// FwUtils' FirmwareCreator packs and unpacks firmware packages with. Only the members
// FirmwareCreator calls; the zip work is done by System.IO.Compression.ZipArchive.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;

namespace FwUtils.Compression
{
    /// <summary>
    /// A zip archive over a caller's stream. Close leaves the stream open and positioned at the
    /// end of the archive.
    /// </summary>
    public class ZipStorer : IDisposable
    {
        public enum Compression
        {
            Store,
            Deflate
        }

        /// <summary>
        /// An entry of the central directory.
        /// </summary>
        public struct ZipFileEntry
        {
            public string FilenameInZip;
        }

        private readonly Stream stream;
        private readonly string comment;
        private ZipArchive archive;

        private ZipStorer(Stream stream, ZipArchiveMode mode, string comment)
        {
            this.stream = stream;
            this.comment = comment;
            archive = new ZipArchive(stream, mode, true, Encoding.UTF8);
        }

        /// <summary>
        /// Starts a new archive in the stream; the comment is written at its end on Close.
        /// </summary>
        public static ZipStorer Create(Stream stream, string comment)
        {
            return new ZipStorer(stream, ZipArchiveMode.Create, comment);
        }

        /// <summary>
        /// Opens an existing archive for reading (the only access the callers ask for).
        /// </summary>
        public static ZipStorer Open(Stream stream, FileAccess access)
        {
            return new ZipStorer(stream, ZipArchiveMode.Read, null);
        }

        /// <summary>
        /// Adds the file at pathname under filenameInZip. ZipArchive keeps no entry comments, so
        /// the comment is not stored.
        /// </summary>
        public void AddFile(Compression method, string pathname, string filenameInZip, string comment)
        {
            var entry = archive.CreateEntry(filenameInZip, method == Compression.Store ? CompressionLevel.NoCompression : CompressionLevel.Optimal);
            entry.LastWriteTime = File.GetLastWriteTime(pathname);
            using (var source = File.OpenRead(pathname))
            using (var target = entry.Open())
            {
                source.CopyTo(target);
            }
        }

        public List<ZipFileEntry> ReadCentralDir()
        {
            return archive.Entries.Select(entry => new ZipFileEntry { FilenameInZip = entry.FullName }).ToList();
        }

        /// <summary>
        /// Copies the entry's data into destination; false when the archive has no such entry.
        /// </summary>
        public bool ExtractFile(ZipFileEntry entry, Stream destination)
        {
            var found = archive.GetEntry(entry.FilenameInZip);
            if (found == null)
            {
                return false;
            }

            using (var source = found.Open())
            {
                source.CopyTo(destination);
            }

            return true;
        }

        /// <summary>
        /// Writes the central directory and the archive comment; the stream stays open. A second
        /// call does nothing.
        /// </summary>
        public void Close()
        {
            if (archive == null)
            {
                return;
            }

            var writing = archive.Mode == ZipArchiveMode.Create;
            archive.Dispose();
            archive = null;
            if (writing && !string.IsNullOrEmpty(comment))
            {
                // The end-of-central-directory record closes with the comment length (0 as
                // ZipArchive writes it), followed by the comment itself.
                var bytes = Encoding.UTF8.GetBytes(comment);
                stream.Position = stream.Length - 2;
                stream.Write(BitConverter.GetBytes((ushort)bytes.Length), 0, 2);
                stream.Write(bytes, 0, bytes.Length);
            }
        }

        public void Dispose()
        {
            Close();
        }
    }
}
