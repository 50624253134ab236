using System.IO;
using System.Linq;

namespace IxtaTo.DupArchiveExtract
{
    class Program
    {
        static void Main(string[] args)
        {
            // The extractor runs from a subdirectory of the directory holding the .daf
            new DupArchiveExtractor().Run(args.Contains("--installer-only"), Path.GetFullPath(".."), args.Contains("--ignore-errors"));
        }
    }
}
