/*
 * Walks a .daf archive entry by entry and recreates it on disk. Both entry points read the archive
 * header for the compression flag, then loop on GetNextHeaderType, which consumes a
 * three-character marker. A file header is followed by globs that WriteToFile inflates and
 * appends. Globs met anywhere else are skipped. Static fields shared across calls hold the user's
 * long-path choices and the directory renames in replacedItems, through which later file paths are
 * rewritten; each rename is appended to replaceInfoPath.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

namespace IxtaTo.DupArchiveExtract
{
    /// <summary>
    /// Pairs an archive-relative directory path with the random name it was created under.
    /// ExpandItems and shortenPath substitute newVal for oldVal in later paths.
    /// </summary>
    class ReplaceItem
    {
        public string oldVal;
        public string newVal;

        public ReplaceItem(string oldValue, string newValue)
        {
            this.oldVal = oldValue;
            this.newVal = newValue;
        }
    }
    class DupArchiveMiniExpander
    {
        private static Random random = new Random();

        public static void Init(string loggingFunction)
        {
            DupArchiveMiniExpander.loggingFunction = loggingFunction;
        }

        public static string loggingFunction = null;
        /// <summary>
        /// Holds the relative paths the user chose to skip with S. A later long path that contains
        /// any of them as a substring is skipped without asking.
        /// </summary>
        public static List<string> skipDirs = new List<string>();
        /// <summary>
        /// skipAll and createAll remember SA and CA for the rest of the process. LongPathHandler
        /// checks skipAll first, so it wins if both are set.
        /// </summary>
        public static bool skipAll = false;
        public static bool createAll = false;
        /// <summary>
        /// Grows only in shortenPath, when a long directory gets a new random name.
        /// </summary>
        public static List<ReplaceItem> replacedItems = new List<ReplaceItem>();
        public static List<string> unavailableDirNames = new List<string>();
        public static List<string> unavailableFileNames = new List<string>();


        /// <summary>
        /// Starts out relative to the working directory. shortenPath rewrites it under the
        /// destination the first time no file exists at this name. Since the field is static, the
        /// rewritten name stays for every later call, including the rename log in ExpandItems.
        /// </summary>
        public static string replaceInfoPath = "dup_replace_info.txt";
        public static void Log(string s, bool flush = false)
        {
        }

        /// <summary>
        /// Extracts only installer-backup.php, written as installer.php, and entries whose path
        /// contains dup-installer. Every other entry is read past so the stream stays aligned on
        /// the next marker.
        /// </summary>
        public static void ExtractInstaller(string archivePath, string destDirectory)
        {
            using BinaryReader archiveReader = new BinaryReader(File.Open(archivePath, FileMode.Open));

            // Archive Header
            var header = DupArchiveMiniHeader.ReadFromArchive(archiveReader);
            bool continueReading = true;

            var writeInfo = new DupArchiveMiniWriteInfo();
            writeInfo.destDirectory = destDirectory;
            writeInfo.isCompressed = header.isCompressed;
            writeInfo.destDirectoryLength = destDirectory.Length; // Used later when looking for unicode filenames

            while (continueReading)
            {
                int headerType = GetNextHeaderType(archiveReader);

                switch (headerType)
                {
                    case DupArchiveMiniItemHeaderType.File:
                        var fileHeader = DupArchiveMiniFileHeader.ReadFromArchive(archiveReader);

                        // This is an exact match, so a nested installer-backup.php keeps its name
                        // and is written only if its path also contains dup-installer.
                        if (fileHeader.relativePath == "installer-backup.php")
                        {
                            writeInfo.currentFileHeader = fileHeader;
                            writeInfo.currentFileHeader.relativePath = "installer.php";
                            WriteToFile(archiveReader, writeInfo);
                        }
                        else if (fileHeader.relativePath.Contains("dup-installer"))
                        {
                            writeInfo.currentFileHeader = fileHeader;
                            WriteToFile(archiveReader, writeInfo);
                        }
                        // For a file that is not written, only its header has been read. Its globs
                        // follow as <G> markers and are skipped by the Glob case.
                        break;

                    case DupArchiveMiniItemHeaderType.Directory:
                        DupArchiveMiniDirectoryHeader.ReadFromArchive(archiveReader);
                        break;

                    case DupArchiveMiniItemHeaderType.Glob:
                        // GetNextHeaderType has already consumed "<G>". Stepping back three bytes
                        // lets the glob reader see and verify its own marker; the ASCII marker
                        // takes one byte per character.
                        archiveReader.BaseStream.Seek(archiveReader.BaseStream.Position - 3, SeekOrigin.Begin);

                        //Skip glob
                        DupArchiveMiniGlobHeader.ReadFromArchive(archiveReader, true);
                        break;

                    case DupArchiveMiniItemHeaderType.None:
                        // GetNextHeaderType returns None at end of stream, which ends the loop.
                        continueReading = false;
                        break;
                }
            }
        }

        /// <summary>
        /// Alternates between two states. With no pending file header it reads the next marker.
        /// With one pending it writes that file from the globs that follow and then clears it. A
        /// pending header can also come from SeekNextFileHeader during recovery. After a C or CA
        /// choice in LongPathHandler the header is kept, so the next iteration retries the write
        /// under the shortened path.
        /// </summary>
        public static void ExpandItems(string archivePath, string destDirectory, bool ignoreErrors = false)
        {
            using BinaryReader archiveReader = new BinaryReader(File.Open(archivePath, FileMode.Open));

            // Archive Header
            var header = DupArchiveMiniHeader.ReadFromArchive(archiveReader);

            var writeInfo = new DupArchiveMiniWriteInfo();
            writeInfo.destDirectory = destDirectory;
            writeInfo.isCompressed = header.isCompressed;
            writeInfo.destDirectoryLength = destDirectory.Length; // Used later when looking for unicode filenames

            bool continueReading = true;
            long lastOffsetPos = 0;

            while (continueReading)
            {
                // Records the position before this iteration's work. With a pending header this is
                // where the file's globs begin, and recovery rescans from there.
                lastOffsetPos = archiveReader.BaseStream.Position;
                if (writeInfo.currentFileHeader != null)
                {
                    try
                    {
                        foreach (var item in replacedItems)
                        {
                            // Redirects paths under a renamed directory. With ("a/very/long",
                            // "Xy3kQ") recorded, "a/very/long/f.txt" becomes "Xy3kQ/f.txt". The
                            // test needs a trailing separator, but Replace then substitutes every
                            // occurrence of oldVal. Each rewrite is appended to replaceInfoPath as
                            // "old to new".
                            if (writeInfo.currentFileHeader.relativePath.Contains(item.oldVal + "\\") || writeInfo.currentFileHeader.relativePath.Contains(item.oldVal + "/"))
                            {
                                StreamWriter sw = new StreamWriter(replaceInfoPath, append: true);
                                var temp = writeInfo.currentFileHeader.relativePath;
                                writeInfo.currentFileHeader.relativePath = writeInfo.currentFileHeader.relativePath.Replace(item.oldVal, item.newVal);

                                sw.WriteLine(temp + " to " + writeInfo.currentFileHeader.relativePath);
                                sw.WriteLine();
                                sw.Close();
                            }
                        }
                        WriteToFile(archiveReader, writeInfo);
                        writeInfo.fileWriteCount++;

                        // Clearing the header hands the next iteration back to marker reading.
                        writeInfo.currentFileHeader = null;

                        var archiveOffset = archiveReader.BaseStream.Position;
                        var archiveSize = archiveReader.BaseStream.Length;
                        // Progress is the byte position in the archive, not the number of files
                        // written: 30 MB into a 120 MB archive shows 25.0%.
                        var percent = (archiveOffset * 100.0 / archiveSize);

                        // The leading \r returns to the start of the line, so each update
                        // overwrites the previous one.
                        Console.Write("\rCompleted {0:0.0}%", percent);
                    }
                    catch(PathTooLongException ex)
                    {
                        // The header still holds the path that failed. If LongPathHandler leaves
                        // it unchanged (S, SA or a skipDirs match), the header is dropped. After C
                        // or CA it holds a shortened path, and the next iteration retries the
                        // write.
                        string longPath = writeInfo.currentFileHeader.relativePath;
                        LongPathHandler(ref writeInfo, longPath);

                        if (writeInfo.currentFileHeader.relativePath == longPath)
                        {
                            // Skipped: the file is left out and its globs are passed over below
                            writeInfo.currentFileHeader = null;
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine();
                        // Without ignoreErrors, the failure is appended to err.txt in the
                        // destination and rethrown to Run, which ends the process. With
                        // ignoreErrors, SeekNextFileHeader rescans from lastOffsetPos. A null
                        // result with data left means a directory comes next, which the marker
                        // branch then reads.
                        Console.WriteLine("Error extracting " + writeInfo.currentFileHeader.relativePath);

                        if (!ignoreErrors)
                        {
                            StreamWriter sw = new StreamWriter(writeInfo.destDirectory + Path.DirectorySeparatorChar + "err.txt", append: true);
                            sw.WriteLine("Error extracting " + writeInfo.currentFileHeader.relativePath);
                            sw.WriteLine();
                            sw.WriteLine(ex.Message);
                            sw.Close();
                            throw ex;
                        }
                        else
                        {
                            Console.WriteLine("Attempting recovery...");
                            writeInfo.currentFileHeader = SeekNextFileHeader(archiveReader, lastOffsetPos);
                            if (writeInfo.currentFileHeader == null && archiveReader.PeekChar() == -1)
                            {
                                continueReading = false;
                            }
                        }
                    }
                }
                else
                {
                    // This branch is outside any try, so an invalid marker or a malformed header
                    // ends ExpandItems, whatever ignoreErrors says.
                    int headerType = GetNextHeaderType(archiveReader);

                    switch (headerType)
                    {
                        case DupArchiveMiniItemHeaderType.File:
                            writeInfo.currentFileHeader = DupArchiveMiniFileHeader.ReadFromArchive(archiveReader);
                            break;

                        case DupArchiveMiniItemHeaderType.Directory:
                            var dirHeader = DupArchiveMiniDirectoryHeader.ReadFromArchive(archiveReader);
                            // The target is destination, separator and relative path: "." and
                            // "wp/x" give "./wp/x" where '/' is the separator. An IOException from
                            // EnsureInsideDirectory is not caught here and reaches Run.
                            var destinationPath = String.Format("{0}{1}{2}", writeInfo.destDirectory, Path.DirectorySeparatorChar, dirHeader.relativePath);

                            try
                            {
                                EnsureInsideDirectory(writeInfo.destDirectory, destinationPath);
                                Directory.CreateDirectory(destinationPath);
                                writeInfo.directoryWriteCount++;
                            }
                            catch(PathTooLongException ex)
                            {
                                // For a directory, C creates it under a random name and records
                                // the mapping so files beneath it follow. S adds its path to
                                // skipDirs, so files beneath it are skipped when they hit the same
                                // limit.
                                LongPathHandler(ref writeInfo, dirHeader.relativePath, "dir");
                            }
                            break;

                        case DupArchiveMiniItemHeaderType.Glob:
                            // Steps back over the consumed "<G>" so the glob reader can verify it,
                            // then skips the data of a file that was dropped.
                            archiveReader.BaseStream.Seek(archiveReader.BaseStream.Position - 3, SeekOrigin.Begin);

                            //Skip glob of a skipped file
                            DupArchiveMiniGlobHeader.ReadFromArchive(archiveReader, true);
                            break;

                        case DupArchiveMiniItemHeaderType.None:
                            continueReading = false;
                            break;
                    }
                }
            }
            archiveReader.Close();
        }

        /// <summary>
        /// Decides the fate of one path that was too long. Stored choices come first: skipAll, then
        /// createAll, then a substring match in skipDirs. Otherwise it prompts until a known
        /// command is typed. Returning with writeInfo.currentFileHeader.relativePath unchanged
        /// means skip; C and CA rewrite it through shortenPath.
        /// </summary>
        public static void LongPathHandler(ref DupArchiveMiniWriteInfo writeInfo, string relativeItemPath, string type = "file")
        {
            bool isCorrectCommand = false;
            string command = "";

            if(skipAll)
            {
                return;
            }

            if(createAll)
            {
                shortenPath(ref writeInfo, relativeItemPath, type);
                return;
            }

            //Aborting directory or file
            if(skipDirs.Count > 0)
            {
                foreach(var sPath  in skipDirs)
                {
                    // This is a substring test, so skipping "a/b" also skips "a/bc/file" and
                    // "x/a/b/file".
                    if (relativeItemPath.Contains(sPath))
                    {
                        return;
                    }
                }
            }

            Console.WriteLine("Long path has been encountered while extracting the " + type);
            Console.WriteLine(relativeItemPath + " to " + String.Format("{0}{1}{2}", writeInfo.destDirectory,
                Path.DirectorySeparatorChar, relativeItemPath));

            Console.WriteLine();

            Console.WriteLine("Type S to skip this " + type + " and it's contents.");
            Console.WriteLine("Type SA to skip all long paths");
            Console.WriteLine("Type C to create a safe path and extract the " + type + " and it's contents there.");
            Console.WriteLine("Type CA to do the above for all long paths.");
            Console.WriteLine("Type Q to quit.");

            while (!isCorrectCommand)
            {
                isCorrectCommand = true;
                // ReadLine returns null when input is closed. That case is handled like Q, so the
                // prompt cannot loop forever on end of input.
                command = Console.ReadLine();

                if (command == "S")
                {
                    //This is expensive but should only run when encountering a long path
                    skipDirs.Add(relativeItemPath);
                    return;
                }
                else if(command == "SA")
                {
                    // SA leaves the loop without touching the path, so this item is skipped as
                    // well.
                    skipAll = true;
                }
                else if (command == "C")
                {
                    shortenPath(ref writeInfo, relativeItemPath, type);
                }
                else if(command == "CA")
                {
                    createAll = true;
                    shortenPath(ref writeInfo, relativeItemPath, type);
                }
                else if(command == "Q" || command == null)
                {
                    // Exit ends the whole process with code 0 in the middle of the archive. Files
                    // already written stay on disk.
                    Environment.Exit(0);
                }
                else
                {
                    Console.WriteLine("Wrong command.");
                    isCorrectCommand = false;
                }
            }
        }

        /// <summary>
        /// For a file, swaps its name in currentFileHeader.relativePath for five random
        /// alphanumerics plus the original extension. For a directory, creates it at an already
        /// recorded replacement if one applies. Otherwise it creates it under a new random
        /// top-level name and records the mapping. Every mapping is logged to replaceInfoPath as
        /// "old to new".
        /// </summary>
        public static void shortenPath(ref DupArchiveMiniWriteInfo writeInfo, string relativePath, string type)
        {
            string safeName = "";
            bool isValid = false;
            int randomDirLength = 5;
            int randomFileLength = 5;
            string combinedPath = "";

            StreamWriter sw;
            if (!File.Exists(replaceInfoPath))
            {
                replaceInfoPath = String.Format("{0}{1}{2}", writeInfo.destDirectory, Path.DirectorySeparatorChar, replaceInfoPath);
                sw = new StreamWriter(replaceInfoPath, append: true);
            }
            else
            {
                sw = new StreamWriter(replaceInfoPath, append: true);
            }

            if (type == "file")
            {
                string currentFileName = Path.GetFileName(relativePath);
                string combinedFileName = "";
                string currentExtension = Path.GetExtension(currentFileName);
                var name = writeInfo.currentFileHeader.relativePath;

                while (!isValid)
                {
                    safeName = RandomString(randomFileLength);
                    isValid = unavailableDirNames.Count == 0 || !unavailableDirNames.Contains(safeName);
                }

                combinedFileName = safeName + currentExtension;
                // Replace swaps every occurrence of the file name in the path: "docs/report.pdf"
                // with safe name "aB3x9" becomes "docs/aB3x9.pdf".
                writeInfo.currentFileHeader.relativePath = name.Replace(currentFileName, combinedFileName);

                sw.WriteLine(name + " to " + writeInfo.currentFileHeader.relativePath);
            }
            else
            {
                foreach (var item in replacedItems)
                {
                    // A directory under one already renamed is created at the renamed spot. With
                    // ("a/long", "K2p9Q"), "a/long/sub" becomes "K2p9Q/sub", and nothing new is
                    // recorded.
                    if (relativePath.Contains(item.oldVal + "\\") || relativePath.Contains(item.oldVal + "/"))
                    {
                        combinedPath = relativePath.Replace(item.oldVal, item.newVal);
                        string combinedDestination = string.Format("{0}{1}{2}", writeInfo.destDirectory,
                            Path.DirectorySeparatorChar, combinedPath);
                        EnsureInsideDirectory(writeInfo.destDirectory, combinedDestination);
                        Directory.CreateDirectory(combinedDestination);

                        sw.WriteLine(relativePath + " to " + combinedPath);
                        sw.WriteLine();
                        sw.Close();
                        return;
                    }
                }

                while (!isValid)
                {
                    safeName = RandomString(randomDirLength);
                    isValid = unavailableDirNames.Count == 0 || !unavailableDirNames.Contains(safeName);
                }
                // The whole relative path maps to one name directly under the destination, so
                // "a/b/c/deep" becomes "Xy12Z" one level down, without its parents.
                replacedItems.Add(new ReplaceItem(relativePath, safeName));

                Directory.CreateDirectory(string.Format("{0}{1}{2}", writeInfo.destDirectory,
                      Path.DirectorySeparatorChar, safeName));
                sw.WriteLine(relativePath + " to " + safeName);
                sw.WriteLine();
            }
            sw.Close();
        }

        public static string RandomString(int length)
        {
            const string chars = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";
            // Each of the length picks is uniform over the 62 letters and digits, so a
            // five-character name has 62^5, about 916 million, possible values.
            return new string(Enumerable.Repeat(chars, length)
                .Select(s => s[random.Next(s.Length)]).ToArray());
        }

        /// <summary>
        /// Runs the recovery scan from initialOffset, which must be the start of a glob header.
        /// While the next marker is &lt;G&gt; it skips whole globs using their stored sizes. If the
        /// bytes after a glob are not a marker, it steps forward one byte at a time until it finds
        /// &lt;D&gt;, &lt;F&gt; or &lt;G&gt; or reaches the end. It returns true with the reader
        /// just past a &lt;D&gt; or &lt;F&gt;, and false otherwise.
        /// </summary>
        private static bool SeekAfterSequence(BinaryReader reader, long initialOffset)
        {
            reader.BaseStream.Seek(initialOffset, SeekOrigin.Begin);
            bool isEntryNext = false;
            bool isMarkerFound = false;
            bool isGlobNext = true;
            DupArchiveMiniGlobHeader globHeader = new DupArchiveMiniGlobHeader();
            string nextMarker = "";
            long oldOffset = 0;

            System.Console.WriteLine("Searching for next file using header info.");
            while (isGlobNext)
            {
                globHeader = DupArchiveMiniGlobHeader.ReadFromArchive(reader, false);
                // storedSize bytes of glob data follow the glob header, so when the sizes are
                // intact this lands on the next marker.
                reader.BaseStream.Seek(globHeader.storedSize, SeekOrigin.Current);
                try
                {
                    oldOffset = reader.BaseStream.Position;
                    /**********try skip glob using calculated stored size******/
                    //Next should be glob or file
                    nextMarker = ReadString(reader, 3);
                    isGlobNext = nextMarker == "<G>";
                    isEntryNext = nextMarker == "<D>" || nextMarker == "<F>";

                    if (isGlobNext || isEntryNext)
                    {
                        System.Console.WriteLine("Successfully skipped scan of {0} bytes of faulty data.", globHeader.storedSize);
                    }

                    // Only an entry marker stays consumed. For <G> or unreadable bytes the
                    // position goes back, so the next glob read or the byte scan starts at those
                    // three characters.
                    if (!isEntryNext)
                    {
                        reader.BaseStream.Seek(oldOffset, SeekOrigin.Begin);
                    }
                    /**********try skip glob using calculated stored size******/

                    /*************if not valid from above, do char by char scan******/
                    if (!isGlobNext && !isEntryNext)
                    {
                        System.Console.WriteLine("Header info approach failed. Switching to char-by-char search");

                        while (!isMarkerFound)
                        {
                            try
                            {
                                // Moves one byte forward before each probe, so the first probe
                                // starts one byte past where the size-based skip failed.
                                reader.BaseStream.Seek(1, SeekOrigin.Current);
                                oldOffset = reader.BaseStream.Position;
                                nextMarker = ReadString(reader, 3);
                                isMarkerFound = nextMarker == "<D>"
                                    || nextMarker == "<F>" || nextMarker == "<G>";
                                isEntryNext = nextMarker == "<D>" || nextMarker == "<F>";
                                isGlobNext = nextMarker == "<G>";

                                if (!isEntryNext)
                                {
                                    reader.BaseStream.Seek(oldOffset, SeekOrigin.Begin);
                                }

                                Console.Write("\rScanning for next valid file. Scanned {0:0.0}% of total archive ...",
                                    (double)(oldOffset * 100L) / reader.BaseStream.Length);
                                // At end of stream the inner loop ends with no marker. isGlobNext
                                // is then false, so the outer loop stops and false is returned.
                                if (reader.BaseStream.Position >= reader.BaseStream.Length)
                                {
                                    break;
                                }
                            }
                            catch (Exception ex)
                            {
                                // Any exception, such as a decoding error where the bytes do not
                                // form three characters, restores the probe position. The loop
                                // then moves on one byte.
                                reader.BaseStream.Seek(oldOffset, SeekOrigin.Begin);
                                if (ex.Message.Contains("The output char buffer is too small"))
                                {
                                    continue;
                                }                                
                            }
                        }
                        // Resetting the flag lets a later bad glob in the same rescan run the byte
                        // scan again.
                        isMarkerFound = false;
                        System.Console.WriteLine();
                    }
                }
                catch (Exception ex)
                {
                    System.Console.WriteLine("Couldn't find next file header due to: " + ex.Message);
                }
            }

            return isEntryNext;
        }

        private static DupArchiveMiniFileHeader SeekNextFileHeader(BinaryReader archiveReader, long initialOffset)
        {
            if (SeekAfterSequence(archiveReader, initialOffset))
            {
                // Steps back over the marker that SeekAfterSequence consumed to tell <F> from <D>.
                // A file header is then parsed from just after <F>.
                archiveReader.BaseStream.Seek(-3, SeekOrigin.Current);
                if (ReadString(archiveReader, 3) == "<F>")
                {
                    return DupArchiveMiniFileHeader.ReadFromArchive(archiveReader);
                }
                // A directory is next: step back so that ExpandItems reads it
                archiveReader.BaseStream.Seek(-3, SeekOrigin.Current);
            }
            return null;
        }

        /// <summary>
        /// Read can return fewer characters than asked near the end. The rest of the new buffer
        /// stays '\0', so a short read never equals a marker.
        /// </summary>
        private static string ReadString(BinaryReader archiveReader, int length)
        {
            char[] charBuffer = new char[length];
            archiveReader.Read(charBuffer, 0, length);
            return new string(charBuffer);
        }

        /// <summary>
        /// Consumes the three-character marker and maps it to a DupArchiveMiniItemHeaderType value.
        /// At end of stream it reads nothing and returns None. Any other text throws with the
        /// current position.
        /// </summary>
        private static int GetNextHeaderType(BinaryReader archiveReader)
        {
            int nextHeaderType = DupArchiveMiniItemHeaderType.None;

            try
            {
                if (archiveReader.PeekChar() != -1)
                {
                    string headerStart = ReadString(archiveReader, 3);

                    switch (headerStart)
                    {
                        case "<D>":
                            nextHeaderType = DupArchiveMiniItemHeaderType.Directory;
                            break;
                        case "<F>":
                            nextHeaderType = DupArchiveMiniItemHeaderType.File;
                            break;
                        case "<G>":
                            nextHeaderType = DupArchiveMiniItemHeaderType.Glob;
                            break;
                        default:
                            // Reaching this throw means the stream is misaligned or corrupt. The
                            // position in the message is already past the three bad characters.
                            throw new Exception(String.Format("Invalid header marker {0}. Location:{1}", headerStart, archiveReader.BaseStream.Position));
                    }
                }
                else
                {
                    nextHeaderType = DupArchiveMiniItemHeaderType.None;
                }
            }
            catch (EndOfStreamException ex)
            {
                // No more data left to read. 
            }

            return nextHeaderType;
        }

        /// <summary>
        /// Makes both paths absolute, which resolves "." and ".." against the working directory,
        /// and gives each exactly one trailing separator, so "/out" cannot prefix "/output". Base
        /// "/srv/out" with path "/srv/out/../etc" gives root "/srv/out/" and full "/srv/etc/". That
        /// fails the ordinal prefix test and throws IOException. The base itself passes.
        /// </summary>
        private static void EnsureInsideDirectory(string baseDirectory, string path)
        {
            char[] separators = { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar };
            string root = Path.GetFullPath(baseDirectory).TrimEnd(separators) + Path.DirectorySeparatorChar;
            string full = Path.GetFullPath(path).TrimEnd(separators) + Path.DirectorySeparatorChar;

            if (!full.StartsWith(root, StringComparison.Ordinal))
            {
                throw new IOException(String.Format("Archive entry {0} lies outside of {1}", path, baseDirectory));
            }
        }

        /// <summary>
        /// Writes the current header's file under destDirectory. It first creates the parent
        /// directories, then appends globs until the written length reaches fileSize, then checks
        /// the CRC-32. A zero-size entry becomes an empty file and no glob is read.
        /// </summary>
        private static void WriteToFile(BinaryReader archiveReader, DupArchiveMiniWriteInfo writeInfo)
        {
            string destFilePath = writeInfo.GetCurrentDestFilePath();
            EnsureInsideDirectory(writeInfo.destDirectory, destFilePath);

            string parentDirectory = Path.GetDirectoryName(destFilePath);

            // File.Exists is false for a directory, so CreateDirectory runs every time. It returns
            // without error when the directory already exists.
            if (!File.Exists(parentDirectory))
            {
                //Can throw 
                Directory.CreateDirectory(parentDirectory);
            }

            if (writeInfo.currentFileHeader.fileSize > 0)
            {
                using FileStream destFileStream = File.Create(destFilePath);

                bool continueReading = false;

                do
                {
                    // Write glob to original file. Skip to disable writing
                    AppendGlobToFile(archiveReader, destFileStream, writeInfo);
                    // Compares the inflated length written so far with fileSize. A 300 KB file
                    // stored as globs of 256 KB and 44 KB stops after the second: 262144 < 307200
                    // continues, and 307200 ends the loop.
                    continueReading = destFileStream.Position < writeInfo.currentFileHeader.fileSize;
                }
                while (continueReading);

                // Close the file stream
                destFileStream.Close();

                //Validate expanded
                validateExpandedFile(writeInfo, destFilePath);
            }
            else
            {
                using (File.Create(destFilePath)) { }
            }
        }

        private static void validateExpandedFile(DupArchiveMiniWriteInfo writeInfo, string destFilePath)
        {
            // The header hash is the CRC-32 of the file; 32 zeros mean the file was not hashed
            string expectedHash = writeInfo.currentFileHeader.hash;
            if (expectedHash != "00000000000000000000000000000000")
            {
                // Crc32 comes from System.IO.Hashing. The result is formatted as eight lowercase
                // hex digits and compared as a string, so a header hash in uppercase would not
                // match. A mismatch reaches the general handler in ExpandItems, or Run from
                // ExtractInstaller, and the written file stays on disk.
                var crc = new System.IO.Hashing.Crc32();
                using (var destFileStream = File.OpenRead(destFilePath))
                {
                    crc.Append(destFileStream);
                }
                string hash = crc.GetCurrentHashAsUInt32().ToString("x8");

                if (hash != expectedHash)
                {
                    throw new Exception(String.Format("Hash of {0} is {1} but its header expects {2}", writeInfo.currentFileHeader.relativePath, hash, expectedHash));
                }
            }
        }

        /// <summary>
        /// Reads one glob header and its storedSize bytes. When the archive is compressed, each
        /// glob is inflated on its own as raw deflate data before the bytes are appended.
        /// </summary>
        private static void AppendGlobToFile(BinaryReader archiveReader, FileStream destFileStream, DupArchiveMiniWriteInfo writeInfo)
        {
            // Read next glob from archive stream
            var glob = DupArchiveMiniGlobHeader.ReadFromArchive(archiveReader, false);
            byte[] bytes = new byte[glob.storedSize];

            // Read the archive bytes. Skip ahead if write disabled
            archiveReader.Read(bytes, 0, glob.storedSize);

            if (writeInfo.isCompressed)
            {
                //Decompress the bytes for inflation
                var memStream = new MemoryStream(bytes);
                var unzippedStream = new MemoryStream();

                using (var unzip = new System.IO.Compression.DeflateStream(memStream, System.IO.Compression.CompressionMode.Decompress))
                {
                    unzip.CopyTo(unzippedStream);
                }

                bytes = unzippedStream.ToArray();
            }

            //Append uncompressed bytes to file
            destFileStream.Write(bytes, 0, bytes.Length);
        }
    }
}
