using System;
using System.IO;
using Xunit;

// Tests change the working directory, environment and the per-user registry: one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RaldaLia.PCBoosterPro.Tests
{
    /// <summary>
    /// Finds the repository's stubs/ folder and makes a scratch folder that a test works in.
    /// </summary>
    internal static class Stubs
    {
        public static string Folder
        {
            get
            {
                string directory = AppDomain.CurrentDomain.BaseDirectory;
                while (directory != null && !File.Exists(Path.Combine(directory, "stubs", "dism.exe"))) directory = Path.GetDirectoryName(directory);
                return Path.Combine(directory, "stubs");
            }
        }

        /// <summary>
        /// A folder outside the temp folder, which the junk scan reads as a whole: under the
        /// user's home, so it stays outside temp even when the checkout lies in temp.
        /// </summary>
        public static string NewProfile()
        {
            string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".pcbooster-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }

        public static string NewScratch()
        {
            string path = Path.Combine(Path.GetTempPath(), "pcbooster-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }
    }
}
