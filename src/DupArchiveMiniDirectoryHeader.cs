/*
 * Parses one directory entry after its <D> marker has been consumed. Modification time,
 * permissions and path length are read as standard fields, then come the path bytes and the
 * closing tags. The path is decoded as UTF-8 and stripped of characters the platform reports as
 * invalid, with separators kept. The reader is left at the next entry's marker.
 */
using System;
using System.Text;
using System.IO;


namespace IxtaTo.DupArchiveExtract
{
    class DupArchiveMiniDirectoryHeader
    {
        public string mtime;
        public string permissions;
        public int relativePathLength;
        public string relativePath;

        public static DupArchiveMiniDirectoryHeader ReadFromArchive(BinaryReader archiveReader)
        {
            var miniHeader = new DupArchiveMiniDirectoryHeader();

            miniHeader.mtime = DupArchiveHeaderMiniU.ReadStandardHeaderField(archiveReader, "MT");
            miniHeader.permissions = DupArchiveHeaderMiniU.ReadStandardHeaderField(archiveReader, "P");
            miniHeader.relativePathLength = int.Parse(DupArchiveHeaderMiniU.ReadStandardHeaderField(archiveReader, "RPL"));

            //<RP>
            char[] charBuffer = new char[4];
            // The four characters of <RP> are read by count and not compared, unlike the fields
            // read through ReadStandardHeaderField.
            archiveReader.Read(charBuffer, 0, 4);

            //Relative path string
            byte[] bytes = new byte[miniHeader.relativePathLength];
            archiveReader.Read(bytes, 0, miniHeader.relativePathLength);
            miniHeader.relativePath = System.Text.Encoding.UTF8.GetString(bytes);
            string unsafeCharacters = new String(Path.GetInvalidFileNameChars()) + new String(Path.GetInvalidPathChars()); 

            for(int i=0; i< unsafeCharacters.Length; i++)
            {
                char unsafeChar = unsafeCharacters[i];
                // Both separators survive so nested paths keep their structure. ':' is removed
                // here wherever the platform lists it as invalid.
                if(unsafeChar != '\\' && unsafeChar != '/')
                {
                    miniHeader.relativePath = miniHeader.relativePath.Replace(unsafeChar.ToString(), "");
                }
            }

            //</RP>
            charBuffer = new char[5];
            // The </RP> and </D> tags are skipped by count without verification.
            archiveReader.Read(charBuffer, 0, 5);

            //</D>
            charBuffer = new char[4];
            archiveReader.Read(charBuffer, 0, 4);

            return miniHeader;
        }
    }
}
