/*
 * Reads characters one at a time from an archive reader until a given end text appears, and
 * returns what came before it.
 */
using System;
using System.IO;
using System.Text;

namespace IxtaTo.DupArchiveExtract
{
    class Util
    {
        // Reads {field}</ename> after the start tag and returns {field}
        public static string GetLine(BinaryReader archiveReader, int maxLength, string expectedEnd)
        {
            var line = new StringBuilder();

            // maxLength counts the end text too: with maxLength 5 and "</A>", at most one
            // character of content fits before the exception.
            while (line.Length < maxLength)
            {
                line.Append(archiveReader.ReadChar());

                if (line.ToString().EndsWith(expectedEnd, StringComparison.Ordinal))
                {
                    return line.ToString(0, line.Length - expectedEnd.Length);
                }
            }

            throw new Exception(String.Format("No {0} found within {1} characters", expectedEnd, maxLength));
        }
    }
}
