/*
 * These xUnit tests copy the files of Env.Root's bin folder into a fresh temporary folder, run the
 * updater there under mono, and check what it leaves behind. A test that needs an archive builds
 * it in the "served" subfolder and calls Serve, which starts a local Python HTTP server on port
 * 8041. Update then runs the updater, and StopRfidProgram kills the program it launched. Dispose
 * kills the server, if one was started, and deletes the folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace Tests
{
    // Runs a copy of the built updater, under the tests' X display, from a folder of its own.
    public class UpdaterTests : IDisposable
    {
        /// <summary>
        /// A new random name for each instance, so tests never share files.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "updater-" + Guid.NewGuid().ToString("N"));
        private Process server;

        public UpdaterTests()
        {
            Directory.CreateDirectory(Path.Combine(folder, "served"));
            // Only top-level files are copied; subfolders of bin are not.
            foreach (string file in Directory.GetFiles(Path.Combine(Env.Root, "bin")))
                File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
        }

        // Runs the updater pointed at address until it ends, pressing its message box away; returns whether the box showed.
        private bool Update(string address)
        {
            Env.Setting(Path.Combine(folder, "TorteVik.exe.config"), "UpdateURL", address);
            ProcessStartInfo start = new ProcessStartInfo("mono", "TorteVik.exe") { WorkingDirectory = folder, UseShellExecute = false };
            // MONO_IOMAP=all makes mono match paths regardless of case and backslashes.
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            start.EnvironmentVariables["MONO_PATH"] = folder;
            start.EnvironmentVariables["XDG_CONFIG_HOME"] = Path.Combine(folder, "appdata");
            Process updater = Process.Start(start);
            bool boxShown = false;
            // Waits at most 120 times 500 ms, about a minute, and stops early once the updater
            // exits.
            for (int i = 0; i < 120 && !updater.WaitForExit(500); i++)
            {
                // xdotool prints one window id per line and a trailing newline, so one match
                // splits into 2 pieces and two matches into 3. More than 2 therefore means at
                // least two matching windows.
                if (Run("xdotool", "search --name \"BRATENIX Version Update\"").Split('\n').Length > 2)
                {
                    boxShown = true;
                    Run("xdotool", "key Return");
                }
            }
            // Fails the test if the updater is still running after the wait.
            Assert.True(updater.HasExited);
            return boxShown;
        }

        private static string Run(string program, string arguments)
        {
            // Output is read to the end before WaitForExit, so a full pipe cannot block the child.
            Process process = Process.Start(new ProcessStartInfo(program, arguments) { UseShellExecute = false, RedirectStandardOutput = true });
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return output;
        }

        // Stops the RFID program that the updater started from its folder; fails if there is none.
        private void StopRfidProgram()
        {
            // Scans the numeric /proc entries and matches on command line. Single throws when zero
            // or several processes match, and a process that vanishes mid-read counts as no match.
            int pid = Directory.GetDirectories("/proc").Select(Path.GetFileName).Where(name => name.All(char.IsDigit)).Select(int.Parse)
                .Single(id => { try { string command = File.ReadAllText("/proc/" + id + "/cmdline"); return command.Contains(folder) && command.Contains("VidyalayaRFID.exe"); } catch (IOException) { return false; } });
            Process.GetProcessById(pid).Kill();
        }

        [Fact]
        public void Update_UnpacksTheArchiveAndStartsTheRfidProgram()
        {
            File.WriteAllText(Path.Combine(folder, "served", "new1.txt"), "one");
            File.WriteAllText(Path.Combine(folder, "served", "new2.txt"), "two");
            // Builds a zip-format archive under the .rar name.
            Run("bsdtar", "--format zip -cf \"" + folder + "/served/BRATENIX.rar\" -C \"" + folder + "/served\" new1.txt new2.txt");
            Serve();

            Assert.True(Update("http://127.0.0.1:8041/BRATENIX.rar"));

            Assert.Equal("one", File.ReadAllText(Path.Combine(folder, "new1.txt")));
            Assert.Equal("two", File.ReadAllText(Path.Combine(folder, "new2.txt")));
            Assert.False(File.Exists(Path.Combine(folder, "BRATENIX.rar")));
            StopRfidProgram();
        }

        [Fact]
        public void Update_WithNoArchive_LogsTheErrorAndStillStartsTheRfidProgram()
        {
            // Nothing listens on port 8042, so the download fails.
            string[] before = Directory.GetFiles(folder);

            Assert.False(Update("http://127.0.0.1:8042/BRATENIX.rar"));

            // The log name begins with today's date in dd-MM-yyyy- form.
            string log = Path.Combine(folder, "appdata", "BRATENIX", "UpdateVersion_ErrorLog", DateTime.Now.ToString("dd-MM-yyyy-") + "ErrorVersionUpdate.log");
            Assert.Contains("- Message: Downloading Error-", File.ReadAllText(log));
            // No top-level file may be added or removed.
            Assert.Equal(before, Directory.GetFiles(folder));
            StopRfidProgram();

            // An archive that Rar.exe can't unpack is kept, and no success is shown.
            File.WriteAllText(Path.Combine(folder, "served", "BRATENIX.rar"), "not an archive");
            Serve();
            Assert.False(Update("http://127.0.0.1:8041/BRATENIX.rar"));
            Assert.Contains("- Message: Upgrading Error-", File.ReadAllText(log));
            Assert.True(File.Exists(Path.Combine(folder, "BRATENIX.rar")));
            StopRfidProgram();
        }

        private void Serve()
        {
            server = Process.Start(new ProcessStartInfo("python3", "-m http.server 8041 --bind 127.0.0.1") { WorkingDirectory = Path.Combine(folder, "served"), UseShellExecute = false });
            // Polls up to 50 times at 100 ms, about 5 seconds, and then carries on even if the
            // port is still closed.
            for (int i = 0; i < 50 && !Env.Listening(8041); i++)
                Thread.Sleep(100);
        }

        public void Dispose()
        {
            if (server != null)
                server.Kill();
            Directory.Delete(folder, true);
        }
    }
}
