/*
 * Parses a glob header made of the <G> marker, original size, stored size and hash. When skipGlob
 * is set it also moves past the stored data. AppendGlobToFile and the recovery scan pass false and
 * handle the data themselves. Callers that only need to step over a glob pass true.
 */
using System;
using System.IO;


namespace IxtaTo.DupArchiveExtract
{
    class DupArchiveMiniGlobHeader
    {
        public long originalSize;
        public int storedSize;
        public string hash;

        public static DupArchiveMiniGlobHeader ReadFromArchive(BinaryReader archiveReader, bool skipGlob)
        {
            // <G>
            var miniHeader = new DupArchiveMiniGlobHeader();
            char[] charBuffer = new char[3];
            archiveReader.Read(charBuffer, 0, 3);

            string startingElement = new string(charBuffer);

            if (startingElement != "<G>")
            {
                // This reader checks its own marker, which is why callers step back three bytes
                // after GetNextHeaderType.
                throw new Exception(String.Format("Invalid glob header marker found {0}. location:{1}", startingElement, archiveReader.BaseStream.Position));
            }

            // originalSize goes through int.Parse before widening to long, so a value beyond int
            // range throws OverflowException. storedSize sizes the byte array in AppendGlobToFile.
            miniHeader.originalSize = int.Parse(DupArchiveHeaderMiniU.ReadStandardHeaderField(archiveReader, "OS"));
            miniHeader.storedSize = int.Parse(DupArchiveHeaderMiniU.ReadStandardHeaderField(archiveReader, "SS"));
            miniHeader.hash = DupArchiveHeaderMiniU.ReadStandardHeaderField(archiveReader, "HA");

            // </G>
            charBuffer = new char[4];
            archiveReader.Read(charBuffer, 0, 4);

            if (skipGlob)
            {
                // Seeking by storedSize from just after </G> lands on the next marker.
                archiveReader.BaseStream.Seek(miniHeader.storedSize, SeekOrigin.Current);
            }

            return miniHeader;
        }
    }
}
