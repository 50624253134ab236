/*
 * Builds .daf archives in memory, saves them into a temporary site directory and runs the built
 * extractor as a separate dotnet process from that site's extractor subdirectory, with the user's
 * answers given on standard input. Each test then checks the files written under the site, the
 * exit code and the printed output. The cases cover compressed and plain archives, installer-only
 * extraction, choosing among several archives, a missing archive, entries pointing outside the
 * site, broken hashes and header markers with and without --ignore-errors, and over-long paths.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Hashing;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace IxtaTo.DupArchiveExtract.Tests
{
    // Writes a .daf archive: text headers, each file's data in globs of at most 4 bytes
    class Daf
    {
        /// <summary>
        /// Holds the whole archive; Save copies it out, and later calls would keep appending to the
        /// same bytes.
        /// </summary>
        private readonly MemoryStream bytes = new MemoryStream();
        /// <summary>
        /// Set once in the constructor, so one archive never mixes deflated and plain globs, and
        /// the header's C flag always matches them.
        /// </summary>
        private readonly bool compressed;

        public Daf(bool compressed = true)
        {
            this.compressed = compressed;
            Write(Encoding.UTF8.GetBytes($"<A><V>1.0.0</V><C>{(compressed ? "true" : "false")}</C></A>"));
        }

        /// <summary>
        /// Eight lowercase hex digits of the CRC-32 over the UTF-8 bytes, the form both file and
        /// glob headers use.
        /// </summary>
        public static string Crc(string text) => Crc32.HashToUInt32(Encoding.UTF8.GetBytes(text)).ToString("x8");

        public Daf Dir(string path)
        {
            // A directory entry has no size, hash or data after it.
            Write(Encoding.UTF8.GetBytes($"<D><MT>1700000000</MT><P>755</P><RPL>{Encoding.UTF8.GetByteCount(path)}</RPL><RP>{path}</RP></D>"));
            return this;
        }

        // hash: the header's hash, by default the CRC-32 of text
        public Daf File(string path, string text, string hash = null)
        {
            byte[] data = Encoding.UTF8.GetBytes(text);
            // RPL is the UTF-8 byte count, not the character count: "ünï.txt" gives 9 bytes for 7
            // characters.
            Write(Encoding.UTF8.GetBytes($"<F><FS>{data.Length}</FS><MT>1700000000</MT><P>644</P><HA>{hash ?? Crc(text)}</HA><RPL>{Encoding.UTF8.GetByteCount(path)}</RPL><RP>{path}</RP></F>"));

            // "spans several globs" is 19 bytes, giving globs of 4, 4, 4, 4 and 3; an empty text
            // writes no glob at all.
            for (int offset = 0; offset < data.Length; offset += 4)
            {
                byte[] chunk = data.Skip(offset).Take(4).ToArray();
                byte[] stored = compressed ? Deflate(chunk) : chunk;
                // OS is the chunk's own length, SS the length actually stored after it, and HA the
                // CRC-32 of the uncompressed chunk.
                Write(Encoding.UTF8.GetBytes($"<G><OS>{chunk.Length}</OS><SS>{stored.Length}</SS><HA>{Crc32.HashToUInt32(chunk):x8}</HA></G>"));
                Write(stored);
            }
            return this;
        }

        public void Save(string path) => System.IO.File.WriteAllBytes(path, bytes.ToArray());

        private void Write(byte[] data) => bytes.Write(data, 0, data.Length);

        private static byte[] Deflate(byte[] data)
        {
            var stored = new MemoryStream();
            // Disposing the DeflateStream writes its final block, so ToArray must come after the
            // using block.
            using (var deflate = new System.IO.Compression.DeflateStream(stored, System.IO.Compression.CompressionLevel.Optimal))
            {
                deflate.Write(data, 0, data.Length);
            }
            return stored.ToArray();
        }
    }

    public class ExtractorTests : IDisposable
    {
        // <root>/site holds the archive, the extractor starts in <root>/site/extractor
        private readonly string root = Directory.CreateTempSubdirectory("daf").FullName;
        /// <summary>
        /// Main extracts into the parent of its working directory, which is why the process starts
        /// one level below Site.
        /// </summary>
        private string Site => Path.Combine(root, "site");

        /// <summary>
        /// CreateDirectory also makes root's site directory on the way to extractor.
        /// </summary>
        public ExtractorTests() => Directory.CreateDirectory(Path.Combine(Site, "extractor"));

        /// <summary>
        /// Removes everything under root, including anything a test lets escape from Site.
        /// </summary>
        public void Dispose() => Directory.Delete(root, true);

        private string Read(string relativePath) => File.ReadAllText(Path.Combine(Site, relativePath));

        private bool Exists(string relativePath) => File.Exists(Path.Combine(Site, relativePath));

        // Starts the built extractor in <site>/extractor, as a user would, with what they type
        private (int exitCode, string output) Run(string input, params string[] args)
        {
            var start = new ProcessStartInfo("dotnet")
            {
                WorkingDirectory = Path.Combine(Site, "extractor"),
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            };
            // Runs the extractor assembly copied beside the test binaries.
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "DupArchiveExtractor.dll"));
            args.ToList().ForEach(start.ArgumentList.Add);

            using var process = Process.Start(start);
            // Output is read before input is written, so a full output pipe cannot stall the
            // extractor while the test waits.
            var output = process.StandardOutput.ReadToEndAsync();
            process.StandardInput.Write(input);
            // Closing input tells the extractor that no more answers will come; the closed-input
            // test depends on this.
            process.StandardInput.Close();

            // On timeout the whole process tree is killed first, so the failed assertion leaves
            // nothing running.
            bool ended = process.WaitForExit(30000);
            if (!ended)
            {
                process.Kill(true);
            }
            Assert.True(ended, "the extractor did not end");
            return (process.ExitCode, output.Result);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void ExtractsEveryDirectoryAndFile(bool compressed)
        {
            new Daf(compressed)
                .Dir("d")
                .Dir("d/sub")
                .File("d/f.txt", "spans several globs")
                .File("top.txt", "top", "00000000000000000000000000000000")
                .File("empty.txt", "")
                .File("ünï.txt", "ütf")
                .Save(Path.Combine(Site, "site.daf"));
            // A longer existing top.txt checks that extraction replaces the whole file rather than
            // overwriting only its start.
            File.WriteAllText(Path.Combine(Site, "top.txt"), "an older and longer top.txt");

            // With a single archive the extractor needs no answer.
            var (exitCode, output) = Run("");

            Assert.Equal(0, exitCode);
            Assert.True(Directory.Exists(Path.Combine(Site, "d", "sub")));
            Assert.Equal("spans several globs", Read("d/f.txt"));
            Assert.Equal("top", Read("top.txt"));
            Assert.Equal("", Read("empty.txt"));
            Assert.Equal("ütf", Read("ünï.txt"));
            Assert.Contains("Completed 100.0%", output);
            Assert.Contains("SUCCCESSFUL EXTRACT.", output);
            Assert.Contains("ARCHIVE: site.daf", output);
        }

        [Fact]
        public void InstallerOnlyExtractsInstallerFiles()
        {
            new Daf()
                .File("installer-backup.php", "<?php installer")
                .Dir("wp-content")
                .File("wp-content/index.php", "<?php site")
                .Dir("dup-installer")
                .File("dup-installer/main.php", "<?php main")
                .File("dup-installer/lib/empty.php", "")
                .File("readme.txt", "site")
                .Save(Path.Combine(Site, "site.daf"));

            // installer-backup.php is expected as installer.php, and only dup-installer entries
            // besides it.
            var (_, output) = Run("", "--installer-only");

            Assert.Contains("SUCCCESSFUL EXTRACT.", output);
            Assert.Equal("<?php installer", Read("installer.php"));
            Assert.Equal("<?php main", Read("dup-installer/main.php"));
            var written = Directory.GetFiles(Site, "*", SearchOption.AllDirectories).Select(f => Path.GetRelativePath(Site, f)).OrderBy(f => f);
            // No directory entry exists for dup-installer/lib, so the extractor must create it for
            // empty.php.
            Assert.Equal(new[] { "dup-installer/lib/empty.php", "dup-installer/main.php", "installer.php", "site.daf" }, written);
            Assert.False(Directory.Exists(Path.Combine(Site, "wp-content")));
        }

        [Fact]
        public void AsksWhichArchiveWhenThereAreSeveral()
        {
            new Daf().File("first.txt", "1").Save(Path.Combine(Site, "first.daf"));
            new Daf().File("second.txt", "2").Save(Path.Combine(Site, "second.daf"));

            // Which archive is listed as number 2 is not assumed; the output decides which file
            // must exist.
            var (_, output) = Run("2\n");

            string chosen = Regex.Match(output, @"^2\. (\w+)\.daf$", RegexOptions.Multiline).Groups[1].Value;
            string other = chosen == "first" ? "second" : "first";
            Assert.Matches(@"(?m)^1\. \w+\.daf$", output);
            Assert.True(Exists(chosen + ".txt"));
            Assert.False(Exists(other + ".txt"));
            Assert.Contains("ARCHIVE: " + chosen + ".daf", output);
        }

        [Fact]
        public void NoArchiveShowsTheLayoutAndExitsWithOne()
        {
            // Site holds no .daf, so the extractor reports the expected layout and exits with 1.
            var (exitCode, output) = Run("\n");

            Assert.Equal(1, exitCode);
            Assert.Contains("Error: No .daf files found in " + Site + ".", output);
            Assert.Contains("Extractor must reside in a SUBDIRECTORY of directory containing the .daf file.", output);
        }

        [Fact]
        public void KeepsEntriesInsideTheSite()
        {
            // "../evil.txt" would resolve to root, one level above Site.
            new Daf().File("../evil.txt", "evil").Save(Path.Combine(Site, "site.daf"));

            var (_, output) = Run("\n");

            // The entry is refused, recorded in err.txt, and the run does not report success.
            Assert.False(File.Exists(Path.Combine(root, "evil.txt")));
            Assert.Matches(@"Archive entry .*evil\.txt lies outside of " + Regex.Escape(Site), output);
            Assert.Contains("../evil.txt", Read("err.txt"));
            Assert.DoesNotContain("SUCCCESSFUL EXTRACT.", output);
        }

        /// <summary>
        /// Uncompressed, so each file's stored bytes are its own text; every glob hash matches its
        /// chunk, while bad.txt and worse.txt carry the file hash of "bad data", so only the
        /// whole-file check fails.
        /// </summary>
        private void SaveArchiveWithBrokenFile() => new Daf(false)
            .File("a.txt", "first")
            .File("bad.txt", "bXd data", Daf.Crc("bad data"))
            .File("c.txt", "third")
            .File("worse.txt", "bXd data", Daf.Crc("bad data"))
            .Dir("d")
            .File("d/e.txt", "fifth")
            .Save(Path.Combine(Site, "site.daf"));

        [Fact]
        public void StopsAtFileThatFailsItsHash()
        {
            SaveArchiveWithBrokenFile();

            var (_, output) = Run("\n");

            Assert.Contains("Error extracting bad.txt", output);
            Assert.Matches("Error expanding installer subdirectory:.*bad\\.txt", output);
            Assert.Contains("bad.txt", Read("err.txt"));
            Assert.Equal("first", Read("a.txt"));
            // The run stops at bad.txt: a.txt before it is written, c.txt after it is not.
            Assert.False(Exists("c.txt"));
        }

        [Fact]
        public void IgnoreErrorsGoesOnPastBrokenFile()
        {
            SaveArchiveWithBrokenFile();

            // Both broken files are passed, and later directory and file entries are still
            // written.
            var (_, output) = Run("", "--ignore-errors");

            Assert.Contains("Error extracting bad.txt", output);
            Assert.Contains("Attempting recovery...", output);
            Assert.Equal("third", Read("c.txt"));
            Assert.Equal("fifth", Read("d/e.txt"));
            Assert.Contains("SUCCCESSFUL EXTRACT.", output);
        }

        [Fact]
        public void ReportsACorruptHeaderMarker()
        {
            string archive = Path.Combine(Site, "site.daf");
            new Daf(false).File("a.txt", "first").File("c.txt", "third").Save(archive);
            string text = File.ReadAllText(archive);
            // The archive is plain ASCII, so editing it as text keeps its byte layout; the last
            // "<F>" is c.txt's header.
            int marker = text.LastIndexOf("<F>");
            File.WriteAllText(archive, text.Remove(marker, 3).Insert(marker, "<X>"));

            var (_, output) = Run("\n");

            Assert.Contains("Invalid header marker <X>", output);
            Assert.DoesNotContain("SUCCCESSFUL EXTRACT.", output);
        }

        // Linux takes names of at most 255 bytes
        private static readonly string LongName = new string('x', 296) + ".txt";

        [Fact]
        public void LongPathAnsweredCIsWrittenUnderASafeName()
        {
            new Daf().File(LongName, "long data").File("b.txt", "b").Save(Path.Combine(Site, "site.daf"));

            // "C" asks for the entry to be written under a replacement name.
            var (_, output) = Run("C\n");

            Assert.Contains("Long path has been encountered while extracting the file", output);
            // dup_replace_info.txt records the change as "<long name> to <safe name>", so the text
            // after " to " is the new name.
            string safeName = Read("dup_replace_info.txt").Split(LongName + " to ")[1].Trim();
            Assert.Matches(@"^\w{5}\.txt$", safeName);
            Assert.Equal("long data", Read(safeName));
            Assert.Equal("b", Read("b.txt"));
        }

        [Fact]
        public void LongPathAnsweredSIsLeftOut()
        {
            string longDir = new string('y', 300);
            new Daf()
                .Dir(longDir)
                .File(longDir + "/inside.txt", "inside")
                .File(LongName, "long data")
                .File("b.txt", "b")
                .Save(Path.Combine(Site, "site.daf"));

            // Each "S" answers one long-path prompt by leaving that entry out.
            var (_, output) = Run("S\nS\n");

            // one prompt for the directory, none for the file inside it, one for the long file
            Assert.Equal(2, Regex.Matches(output, "Long path has been encountered").Count);
            Assert.Equal("b", Read("b.txt"));
            Assert.Contains("SUCCCESSFUL EXTRACT.", output);
            // Only top-level files are listed: the long file is not written and no other file
            // appears beside b.txt.
            Assert.Equal(new[] { "b.txt", "site.daf" }, Directory.GetFiles(Site).Select(Path.GetFileName).OrderBy(f => f));
        }

        [Fact]
        public void LongPathQuitsWhenInputIsClosed()
        {
            new Daf().File(LongName, "long data").File("b.txt", "b").Save(Path.Combine(Site, "site.daf"));

            // Input is empty and closed at the first long-path prompt.
            var (_, output) = Run("");

            // The extractor must quit rather than repeat the prompt, so b.txt after the long file
            // is never written.
            Assert.DoesNotContain("Wrong command.", output);
            Assert.False(Exists("b.txt"));
        }
    }
}
