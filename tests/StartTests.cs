/*
 * The script started as the host starts it, in a folder with no helper library, and the helper
 * library check of HandlingReplacementApi.CreateAvailable.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;

using Xunit;

namespace AllCars4x4.Tests
{
    public sealed class StartTests
    {
        [Fact]
        public void WithoutHelperLibraryReportsNotActiveOnceOverManyTicks()
        {
            // Deleting the scripts folder first means the log read below holds only lines written
            // by this run.
            string scriptsDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "scripts");
            if (Directory.Exists(scriptsDir))
                Directory.Delete(scriptsDir, true);
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            try
            {
                AllCars4x4 script = new AllCars4x4();
                Assert.Equal(500, script.Interval);
                // Four ticks and an abort run, yet both the log and the captured subtitles must
                // show the not-active message exactly once.
                for (int tick = 0; tick < 4; tick++)
                    script.RaiseTick();
                script.RaiseAborted();
            }
            finally
            {
                Console.SetOut(console);
            }

            string[] lines = File.ReadAllLines(Path.Combine(scriptsDir, "AllCars4x4-4WD.log"));
            Assert.Single(lines);
            Assert.Contains("AllCars4x4 is not active. HandlingReplacement.asi was not found.", lines[0]);
            Assert.Single(Regex.Matches(output.ToString(), "AllCars4x4 is not active"));
        }

        [Fact]
        public void CreateAvailableRefusesEveryFileThatIsNotTheTestedOne()
        {
            // A unique folder under the temp path, removed in finally, keeps each case apart from
            // any files already on the machine.
            string root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(root);
            string original = Path.Combine(root, HandlingReplacementApi.OriginalLibraryFileName);
            string bundled = Path.Combine(root, HandlingReplacementApi.BundledLibraryFileName);
            string error;
            try
            {
                Assert.Null(HandlingReplacementApi.CreateAvailable(root, out error));
                Assert.StartsWith("HandlingReplacement.asi was not found.", error);

                // With only the bundled file present, its short text content gets it refused.
                File.WriteAllText(bundled, "bundled");
                Assert.Null(HandlingReplacementApi.CreateAvailable(root, out error));
                Assert.StartsWith("AllCars4x4-HandlingReplacement.asi is not the tested 1.2.0 file.", error);

                // With both present, the original alone decides and neither file is changed.
                File.WriteAllText(original, "original");
                Assert.Null(HandlingReplacementApi.CreateAvailable(root, out error));
                Assert.StartsWith("An existing HandlingReplacement.asi is present, but it is not the tested", error);
                Assert.Equal("original", File.ReadAllText(original));
                Assert.Equal("bundled", File.ReadAllText(bundled));

                // Opening the original with FileShare.None makes any other read fail, so the check
                // reports a read error. The lock is released before the folder is deleted.
                using (new FileStream(original, FileMode.Open, FileAccess.Read, FileShare.None))
                {
                    Assert.Null(HandlingReplacementApi.CreateAvailable(root, out error));
                    Assert.StartsWith("Could not read HandlingReplacement.asi: ", error);
                }
            }
            finally
            {
                Directory.Delete(root, true);
            }
        }
    }
}
