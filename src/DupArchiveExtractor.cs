/*
 * Finds the .daf archives in the target folder, lets the user pick one when there are several, and
 * passes it to DupArchiveMiniExpander. That call either pulls out only the installer entries or
 * expands every item. Init sets the logging name before any extraction starts. Any exception
 * raised while listing or extracting lands in the catch block, which prints the message, waits for
 * Enter and exits with code 1, so a failed extraction never prints the success lines.
 */
using System;

namespace IxtaTo.DupArchiveExtract
{
    class DupArchiveExtractor
    {
        public void Run(bool onlyInstaller = false, string targetFolder = ".", bool ignoreErrors = false)
        {
            DupArchiveMiniExpander.Init("DupArchive_Installer_Extractor::log");

            try
            {
                // GetFiles matches only the top level of targetFolder. The default "." resolves
                // against the process's working directory.
                string[] fileList = System.IO.Directory.GetFiles(targetFolder, "*.daf");
                int fileIndexToExtract = 0;
                int fileCount = fileList.Length;

                if (fileCount == 0)
                {
                    System.Console.WriteLine("Error: No .daf files found in {0}.", targetFolder);
                    System.Console.WriteLine("Extractor must reside in a SUBDIRECTORY of directory containing the .daf file.");
                    System.Console.WriteLine("Example: If site files to be in /htdocs then .daf should be in /htdocs and the extractor in /htdocs/extractor.");
                    System.Console.WriteLine();
                    System.Console.WriteLine("Press any key to exit.");
                    System.Console.ReadLine();
                    // Exit ends the process here, so the else branch and the success message are
                    // never reached without an archive.
                    System.Environment.Exit(1);
                }
                else
                {
                    if (fileCount > 1)
                    {
                        System.Console.WriteLine("This folder contains the following archives:\n");

                        for (int i = 0; i < fileCount; i++)
                        {
                            System.Console.WriteLine("{0}. {1}", i + 1, System.IO.Path.GetFileName(fileList[i]));
                        }

                        System.Console.Write("\nType the number of the archive you want to extract: ");
                        // The menu is 1-based, so typing 2 selects fileList[1]. Text that is not a
                        // number makes Convert throw FormatException. A number outside
                        // 1..fileCount makes the indexer below throw. Both end in the catch block.
                        fileIndexToExtract = System.Convert.ToInt32(System.Console.ReadLine()) - 1;
                    }

                    System.Console.WriteLine();

                    string archivePath = fileList[fileIndexToExtract];
                    string archiveName = System.IO.Path.GetFileName(archivePath);

                    if (!System.Console.IsOutputRedirected)
                    {
                        System.Console.CursorVisible = false;
                    }
                    if (onlyInstaller)
                    {
                        DupArchiveMiniExpander.ExtractInstaller(archivePath, targetFolder);
                    }
                    else
                    {
                        // With ignoreErrors false, the first failing item is written to err.txt by
                        // ExpandItems and then rethrown into the catch below.
                        DupArchiveMiniExpander.ExpandItems(archivePath, targetFolder, ignoreErrors);
                    }
                    System.Console.WriteLine();
                    System.Console.WriteLine("\nSUCCCESSFUL EXTRACT.");
                    System.Console.WriteLine("ARCHIVE: {0}\n", archiveName);
                }
            }
            catch (Exception ex)
            {
                System.Console.WriteLine("Error expanding installer subdirectory:" + ex.Message);
                System.Console.ReadLine();
                System.Environment.Exit(1);
            }
        }
    }
}
