/*
 * Runs the built viewer assembly as a separate process under mono with its test-mode switches, and
 * checks the exit codes and the files it writes. Run quotes every argument, waits up to two
 * minutes and returns the exit code. Shot places each output file in the shared Sti.Folder, where
 * the checks look for it afterwards.
 */
using System.Diagnostics;
using System.IO;
using Xunit;

namespace StiViewer.Tests
{
    /// <summary>J15: the built STIViewer.exe started with mono and the checks' arguments.</summary>
    public class CommandLineTests
    {
        static int Run(params string[] arguments)
        {
            string exe = typeof(MainForm).Assembly.Location;
            // Each argument is wrapped in double quotes and joined with spaces, so a path that
            // contains spaces still reaches the program as one argument.
            var start = new ProcessStartInfo("mono", "\"" + exe + "\" \"" + string.Join("\" \"", arguments) + "\"") { UseShellExecute = false };
            using (Process process = Process.Start(start))
            {
                // A process still running after 120000 ms fails the assertion instead of blocking
                // the test run.
                Assert.True(process.WaitForExit(120000));
                return process.ExitCode;
            }
        }

        static string Shot(string name) { return Path.Combine(Sti.Folder, name); }

        [Fact]
        public void J15_UiAboutAndThemeShots()
        {
            string file = Sti.Write("ANIM.sti", Sti.Indexed(null, Sti.Animation(2, 3, true)));
            Assert.Equal(0, Run("--ui-test", file, Shot("ui.png")));
            Assert.Equal(0, Run("--about-shot", Shot("about.png"), Shot("icons.png")));
            Assert.Equal(0, Run("--theme-shot", file, Shot("dark.png"), Shot("light.png")));
            // The about shot writes a dark and a light picture derived from the name about.png, so
            // the loop looks for about-dark.png and about-light.png and never for about.png
            // itself.
            foreach (string shot in new[] { "ui.png", "about-dark.png", "about-light.png", "icons.png", "dark.png", "light.png" })
                Assert.True(File.Exists(Shot(shot)), shot);
        }

        [Fact]
        public void J15_SelfTestPassesOnEightSamplesAndFailsOnFewer()
        {
            // Sti.Write returns the written path, and its directory becomes the sample folder that
            // the loop below fills with seven more indexed files, an animation and a large RGB
            // file.
            string data = Path.GetDirectoryName(Sti.Write("GUN07.sti", Sti.Indexed(null, Sti.Solid(8, 6, 7))));
            for (int i = 1; i < 8; i++)
                File.WriteAllBytes(Path.Combine(data, "ITEM" + i + ".sti"), Sti.Indexed(null, Sti.Solid(5 + i, 6, 20 + i)));
            File.WriteAllBytes(Path.Combine(data, "Scorpion1_EXP1.sti"), Sti.Indexed(null, Sti.Animation(8, 9, false)));
            // A 1280×960 ZLIB-packed 16-bit file, with each pixel holding x XOR y.
            File.WriteAllBytes(Path.Combine(data, "LS_TEST.sti"), Sti.Rgb16(1280, 960, (x, y) => (ushort)(x ^ y), true));
            Assert.Equal(0, Run("--self-test", data, Shot("report.txt")));
            Assert.StartsWith("PASS", File.ReadAllText(Shot("report.txt")));

            // The second run expects exit code 1 and a report that starts with FAIL, for the
            // folder returned by this write.
            string few = Path.GetDirectoryName(Sti.Write("GUN07.sti", Sti.Indexed(null, Sti.Solid(8, 6, 7))));
            Assert.Equal(1, Run("--self-test", few, Shot("few.txt")));
            Assert.StartsWith("FAIL", File.ReadAllText(Shot("few.txt")));
        }
    }
}
