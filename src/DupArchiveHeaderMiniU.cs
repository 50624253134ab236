/*
 * Reads one header field written as <name>value</name> and returns the text between the tags. The
 * opening tag is checked exactly. The search for the closing tag goes to Util.GetLine with a
 * 128-character bound.
 */
using System;
using System.IO;

namespace IxtaTo.DupArchiveExtract
{
    class DupArchiveHeaderMiniU
    {
        private const int MaxStandardHeaderFieldLength = 128;

        public static string ReadStandardHeaderField(BinaryReader archiveReader, string ename)
        {
            // <ename>{field}</ename>
            string expectedStart = String.Format("<{0}>", ename);
            string expectedEnd = String.Format("</{0}>", ename);

            // ReadChars decodes with the reader's encoding, so "<RPL>" consumes five characters. A
            // mismatch, including a truncated stream, throws and aborts the caller's header parse.
            string startingElement = new string(archiveReader.ReadChars(expectedStart.Length));

            if (startingElement != expectedStart)
            {
                throw new Exception(String.Format("Invalid starting element. Was expecting {0} but got {1}", expectedStart, startingElement));
            }
            else
            {
                return Util.GetLine(archiveReader, MaxStandardHeaderFieldLength, expectedEnd);
            }
        }
    }
}
