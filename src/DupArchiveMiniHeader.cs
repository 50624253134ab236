/*
 * Reads the archive's opening block (<A>, version, compression flag, </A>), which both extraction
 * methods consume before the first entry. Only the exact text "true" turns on inflation of globs.
 * Anything else, including "True", leaves the data written as stored.
 */
using System;
using System.IO;

namespace IxtaTo.DupArchiveExtract
{
    class DupArchiveMiniHeader
    {
        public string version;
        public bool isCompressed;

        private DupArchiveMiniHeader()
        {

        }

        public static DupArchiveMiniHeader ReadFromArchive(BinaryReader archiveReader)
        {
            var header = new DupArchiveMiniHeader();

            // <A>
            char[] charBuffer = new char[3];
            archiveReader.Read(charBuffer, 0, 3);

            string startingElement = new string(charBuffer);

            if (startingElement != "<A>")
            {
                // A stream that does not begin with <A> fails here, before any entry is read or
                // any directory created.
                throw new Exception(String.Format("Invalid archive header marker found {0}", startingElement));
            }

            header.version = DupArchiveHeaderMiniU.ReadStandardHeaderField(archiveReader, "V");
            header.isCompressed = DupArchiveHeaderMiniU.ReadStandardHeaderField(archiveReader, "C") == "true";

            // </A>
            charBuffer = new char[4];
            // </A> is skipped by count, leaving the reader on the first entry marker.
            archiveReader.Read(charBuffer, 0, 4);

            return header;
        }
    }
}
