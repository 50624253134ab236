/*
 * Carries per-extraction state between ExpandItems or ExtractInstaller and WriteToFile: the
 * destination, the compression flag, the header of the file being written and running counts.
 */
using System;
using System.IO;


namespace IxtaTo.DupArchiveExtract
{
    class DupArchiveMiniWriteInfo
    {
        public BinaryReader archiveReader;
        public DupArchiveMiniFileHeader currentFileHeader;

        public string destDirectory;
        public int destDirectoryLength;

        public long directoryWriteCount;
        public long fileWriteCount;
        public bool isCompressed;
        public bool enableWrite;

        public string GetCurrentDestFilePath()
        {
            if (destDirectory != null)
            {
                // Joins destination and relative path with the platform separator: "." and
                // "wp/a.php" give "./wp/a.php" where '/' is the separator. The result is echoed
                // with a leading space as the per-file trace.
                var trace = String.Format("{0}{1}{2}", destDirectory, Path.DirectorySeparatorChar, currentFileHeader.relativePath);
                System.Console.WriteLine(" " + trace);
                return trace;
            }
            return null;
        }
    }
}
