using System;
using System.IO;
using System.Diagnostics;
using System.Threading;

namespace BrineVex
{
    /// <summary>
    /// Replaces the launcher with its downloaded version and starts it again.
    /// Started by the launcher as: Updater.exe "downloaded launcher" "running launcher exe"
    /// </summary>
    static class Updater
    {
        /// <summary>
        /// 20 tries with 500 ms between them give the launcher about 9.5 seconds to exit.
        /// </summary>
        private const int COPY_ATTEMPTS = 20;
        private const int COPY_RETRY_DELAY_MS = 500;

        static void Main(string[] args)
        {
            // Expects the two paths the launcher passes. Fewer arguments throw before any file is
            // touched.
            string newLauncherPath = args[0];
            string launcherPath = args[1];

            // The launcher exits right after starting us; its exe stays locked until it has.
            for (int attempt = 1; ; attempt++)
            {
                try
                {
                    File.Copy(newLauncherPath, launcherPath, true);
                    break;
                }
                catch (Exception) when (attempt < COPY_ATTEMPTS)
                {
                    Thread.Sleep(COPY_RETRY_DELAY_MS);
                }
            }

            // Reached only after the copy succeeded, so the download is never deleted while the
            // old exe is still in place.
            File.Delete(newLauncherPath);

            ProcessStartInfo startInfo = new ProcessStartInfo();
            startInfo.FileName = launcherPath;
            startInfo.UseShellExecute = false;

            Process.Start(startInfo);
        }
    }
}
