/*
 * Runs Updater.exe from the test output folder against two executable shell scripts in a fresh
 * temporary folder. It then checks that the running launcher was overwritten with the download,
 * that the download was deleted, and that the replaced launcher was started, which it proves by
 * writing a marker file.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Threading;
using Xunit;

namespace BrineVex.Tests
{
    public class UpdaterTests
    {
        [Fact]
        public void ReplacesLauncherDeletesDownloadAndStartsLauncherAgain()
        {
            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            string markPath = Path.Combine(folder, "started");
            string newLauncherPath = Path.Combine(folder, "BrineVexNew.exe");
            string launcherPath = Path.Combine(folder, "BrineVex.exe");
            string newLauncher = $"#!/bin/sh\necho started > '{markPath}'\n";
            File.WriteAllText(newLauncherPath, newLauncher);
            // The old launcher writes no marker, so the marker can only come from the copied
            // script.
            File.WriteAllText(launcherPath, "#!/bin/sh\nexit 1\n");
            Process.Start("chmod", $"+x \"{newLauncherPath}\" \"{launcherPath}\"").WaitForExit();

            // As the launcher starts it.
            ProcessStartInfo startInfo = new ProcessStartInfo();
            startInfo.FileName = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Updater.exe");
            startInfo.Arguments = $"\"{newLauncherPath}\" \"{launcherPath}\"";
            startInfo.UseShellExecute = false;
            Process updater = Process.Start(startInfo);
            // Thirty seconds exceeds the updater's longest copy retry span of 20 × 500 ms = 10 s.
            Assert.True(updater.WaitForExit(30000));

            // The updater does not wait for the launcher it starts, so poll for the marker for up
            // to 100 × 100 ms = 10 s.
            for (int i = 0; i < 100 && !File.Exists(markPath); i++)
                Thread.Sleep(100);

            Assert.Equal(newLauncher, File.ReadAllText(launcherPath));
            Assert.False(File.Exists(newLauncherPath));
            Assert.True(File.Exists(markPath));
            Directory.Delete(folder, true);
        }
    }
}
