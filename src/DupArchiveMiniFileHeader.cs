/*
 * Defines integer codes for the archive's entry kinds and parses a file entry after its <F> marker
 * has been consumed. Size, modification time, permissions, hash and path length come in that fixed
 * order through ReadStandardHeaderField. The UTF-8 path bytes and the closing tags follow. This
 * leaves the reader just after the header, where WriteToFile expects the file's globs.
 */
using System;
using System.Text;
using System.IO;

namespace IxtaTo.DupArchiveExtract
{
    class DupArchiveMiniItemHeaderType
    {
        /// <summary>
        /// GetNextHeaderType returns None at end of stream. File, Directory and Glob correspond to
        /// the &lt;F&gt;, &lt;D&gt; and &lt;G&gt; markers.
        /// </summary>
        public const int None = 0;
        public const int File = 1;
        public const int Directory = 2;
        public const int Glob = 3;
    }

    class DupArchiveMiniFileHeader
    {
        public long fileSize;
        public string mtime;
        public string permissions;
        public string hash;
        public int relativePathLength;
        public string relativePath;

        public static DupArchiveMiniFileHeader ReadFromArchive(BinaryReader archiveReader)
        {

            var miniHeader = new DupArchiveMiniFileHeader();
            // long.Parse throws FormatException on non-numeric text, so a damaged header fails
            // before any path is read.
            miniHeader.fileSize = long.Parse(DupArchiveHeaderMiniU.ReadStandardHeaderField(archiveReader, "FS"));
            miniHeader.mtime = DupArchiveHeaderMiniU.ReadStandardHeaderField(archiveReader, "MT");
            miniHeader.permissions = DupArchiveHeaderMiniU.ReadStandardHeaderField(archiveReader, "P");
            miniHeader.hash = DupArchiveHeaderMiniU.ReadStandardHeaderField(archiveReader, "HA");
            // The path length counts UTF-8 bytes, not characters.
            miniHeader.relativePathLength = int.Parse(DupArchiveHeaderMiniU.ReadStandardHeaderField(archiveReader, "RPL"));

            //<RP>
            char[] charBuffer = new char[4];
            archiveReader.Read(charBuffer, 0, 4);

            //Relative path string
            byte[] bytes = new byte[miniHeader.relativePathLength];
            archiveReader.Read(bytes, 0, miniHeader.relativePathLength);
            miniHeader.relativePath = System.Text.Encoding.UTF8.GetString(bytes);
            string unsafeCharacters = new String(Path.GetInvalidFileNameChars()) + new String(Path.GetInvalidPathChars());

            for (int i = 0; i < unsafeCharacters.Length; i++)
            {
                char unsafeChar = unsafeCharacters[i];
                // Unlike directory paths, file paths keep ':' along with both separators.
                if (unsafeChar != '\\' && unsafeChar != '/' && unsafeChar != ':')
                {
                    miniHeader.relativePath = miniHeader.relativePath.Replace(unsafeChar.ToString(), "");
                }
            }

            //</RP>
            charBuffer = new char[5];
            // The </RP> and </F> tags are skipped by count without checking.
            archiveReader.Read(charBuffer, 0, 5);

            //</F>
            charBuffer = new char[4];
            archiveReader.Read(charBuffer, 0, 4);

            return miniHeader;

        }
    }
}
