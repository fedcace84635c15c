using System;
using System.Windows;
using System.IO;
using System.Collections.Generic;
using System.Windows.Controls;
using System.Net.Http;
using Newtonsoft.Json;
using System.Threading.Tasks;
using System.Diagnostics;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Navigation;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using SharpCompress.Archives;
using SharpCompress.Archives.Rar;

namespace BrineVex
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
    }

    /// <summary>
    /// One entry of the update manifest: url is downloaded and written to path, and a path ending
    /// in .rar is also unpacked into its own directory by DownloadAndInstallUpdate.
    /// </summary>
    public class UpdateFileInfo
    {
        public string url { get; set; }
        public string path { get; set; }
    }

    /// <summary>
    /// Launcher entry of the manifest; when version differs from the locally recorded launcher
    /// version, CheckForUpdates downloads url and hands the new executable to Updater.exe.
    /// </summary>
    public class LauncherInfo
    {
        public string version { get; set; }
        public string url { get; set; }
    }

    /// <summary>
    /// Player counts of one server, shown as "numplayers / maxplayers" in the online labels.
    /// </summary>
    public class ServerInfo
    {
        public string name { get; set; }
        public int numplayers { get; set; }
        public int maxplayers { get; set; }
    }

    /// <summary>
    /// Wrapper around the server status JSON; GetServerInfo throws InvalidDataException when
    /// response is absent.
    /// </summary>
    public class ApiResponse
    {
        public ServerInfo response { get; set; }
    }

    /// <summary>
    /// Local version record, kept as indented JSON in version.txt by ReadLocalVersions and
    /// UpdateLocalVersions.
    /// </summary>
    public class LocalVersion
    {
        public string GameVersion { get; set; }
        public string LauncherVersion { get; set; }
    }

    /// <summary>
    /// Root of the manifest JSON at UPDATE_URL; servers maps the keys "main" and "combat" to the
    /// status URLs read by FetchServerData.
    /// </summary>
    public class VersionInfo
    {
        public string version { get; set; }
        public UpdateFileInfo[] files { get; set; }
        public LauncherInfo launcher { get; set; }
        public Dictionary<string, string> servers { get; set; }
    }

    public partial class MainWindow : Window
    {
        /// <summary>
        /// One static client reused for the manifest, file downloads and server status requests.
        /// </summary>
        private static readonly HttpClient client = new HttpClient();
        /// <summary>
        /// Shown as the launcher version and also used as the default for both versions in
        /// version.txt, and for the launcher version when the manifest has no launcher entry.
        /// </summary>
        private const string VERSION = "1.0.0";
        private const string UPDATE_URL = "https://updates.example/version.json";
        public string Version { get; private set; }
        /// <summary>
        /// Either "9" or "11", appended to the -force-d3d launch argument.
        /// </summary>
        private string selectedDirectX = "11";
        /// <summary>
        /// Manifest from the last CheckForUpdates or the first FetchServerData; FetchServerData
        /// downloads it only while this is null, so its server URLs change only when a check
        /// refreshes it.
        /// </summary>
        private VersionInfo currentVersionInfo;
        private Process gameProcess;
        private DispatcherTimer onlineUpdateTimer;
        private DispatcherTimer gameProcessMonitorTimer;
        /// <summary>
        /// Files chosen by the last CHECK click and consumed by the next UPDATE click.
        /// </summary>
        private List<UpdateFileInfo> filesToDownload;

        /// <summary>
        /// Startup stops before any handler or timer is set up when Updater.exe is missing beside
        /// the launcher, since the launcher's self-update hands off to it.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();

            string updaterPath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Updater.exe");
            if (!File.Exists(updaterPath))
            {
                MessageBox.Show("Не найден файл Updater.exe. Лаунчер не может работать без этого файла.", "CALYPSO MOD");
                Environment.Exit(0);
                return;
            }

            MouseLeftButtonDown += (s, e) => { if (e.ChangedButton == MouseButton.Left) DragMove(); };
            if (MinimizeButton != null)
                MinimizeButton.MouseLeftButtonDown += (s, e) => WindowState = WindowState.Minimized;
            if (CloseButton != null)
                CloseButton.MouseLeftButtonDown += (s, e) => Close();
            // Makes the window its own binding source so bindings to Version resolve.
            DataContext = this;
            Version = VERSION;

            // The button text is also the launcher's state: CHECK leads to UPDATE or LAUNCH,
            // LAUNCH to CLOSE, and Button_StartGame_Click branches on these exact strings.
            TextBlock_StartGame.Text = "CHECK";
            Button_StartGame.IsEnabled = true;
            filesToDownload = new List<UpdateFileInfo>();

            onlineUpdateTimer = new DispatcherTimer();
            onlineUpdateTimer.Interval = TimeSpan.FromMinutes(1);
            // Errors are swallowed so a failed status request leaves the labels at their previous
            // values without a message.
            onlineUpdateTimer.Tick += async (s, e) => { try { await FetchServerData(); } catch (Exception) { } };
            onlineUpdateTimer.Start();

            gameProcessMonitorTimer = new DispatcherTimer();
            gameProcessMonitorTimer.Interval = TimeSpan.FromSeconds(1);
            // Created here but started only after the game is launched.
            gameProcessMonitorTimer.Tick += GameProcessMonitor_Tick;

            // The first status fetch runs on a pool thread, which is why FetchServerData writes
            // the labels through the dispatcher.
            Task.Run(async () => await FetchServerData());
        }

        private void DirectXSelector_MouseDown(object sender, MouseButtonEventArgs e)
        {
            DirectXPopup.IsOpen = !DirectXPopup.IsOpen;
        }

        private void DirectX9_Click(object sender, RoutedEventArgs e)
        {
            selectedDirectX = "9";
            DirectXVersion.Text = "DX9";
            DirectXPopup.IsOpen = false;
        }

        private void DirectX11_Click(object sender, RoutedEventArgs e)
        {
            selectedDirectX = "11";
            DirectXVersion.Text = "DX11";
            DirectXPopup.IsOpen = false;
        }

        /// <summary>
        /// When the game exits by itself the button returns to LAUNCH; killing it through CLOSE
        /// returns it to CHECK instead.
        /// </summary>
        private void GameProcessMonitor_Tick(object sender, EventArgs e)
        {
            if (gameProcess != null && gameProcess.HasExited)
            {
                gameProcess = null;
                TextBlock_StartGame.Text = "LAUNCH";
                gameProcessMonitorTimer.Stop();
            }
        }

        /// <summary>
        /// Disables the button while working and re-enables it on each exit path. CLOSE kills the
        /// game, CHECK runs CheckForUpdates, UPDATE installs the chosen files, LAUNCH starts the
        /// client; CHECK and UPDATE return early, so launching always takes a separate click.
        /// </summary>
        private async void Button_StartGame_Click(object sender, RoutedEventArgs e)
        {
            Button_StartGame.IsEnabled = false;

            if (TextBlock_StartGame.Text == "CLOSE" && gameProcess != null && !gameProcess.HasExited)
            {
                gameProcess.Kill();
                gameProcess = null;
                TextBlock_StartGame.Text = "CHECK";
                Button_StartGame.IsEnabled = true;
                gameProcessMonitorTimer.Stop();
                return;
            }

            try
            {
                if (TextBlock_StartGame.Text == "CHECK")
                {
                    // The returned list replaces the stored one, so UPDATE installs only what this
                    // check selected.
                    var (needsUpdate, downloadFiles) = await CheckForUpdates();
                    filesToDownload = downloadFiles;
                    TextBlock_StartGame.Text = needsUpdate ? "UPDATE" : "LAUNCH";
                    Button_StartGame.IsEnabled = true;
                    return;
                }

                if (TextBlock_StartGame.Text == "UPDATE")
                {
                    await DownloadAndInstallUpdate(filesToDownload);
                    TextBlock_StartGame.Text = "LAUNCH";
                    Button_StartGame.IsEnabled = true;
                    return;
                }
            }
            catch (Exception ex)
            {
                // A failed check leaves the text at CHECKING, set by CheckForUpdates, so it is put
                // back to CHECK to allow another try; a failed install keeps UPDATE so the next
                // click retries it.
                MessageBox.Show($"Ошибка при обновлении: {ex.Message}", "CALYPSO MOD");
                if (TextBlock_StartGame.Text == "CHECKING")
                    TextBlock_StartGame.Text = "CHECK";
            }

            // Reached with LAUNCH only when that was the text on entry, because the CHECK and
            // UPDATE branches return and the error path leaves CHECK or UPDATE.
            if (TextBlock_StartGame.Text == "LAUNCH")
            {
                // Resolved against the current working directory rather than the launcher's base
                // directory.
                string clientPath = System.IO.Path.Combine(Environment.CurrentDirectory, "RustClient.exe");
                if (File.Exists(clientPath))
                {
                    // With the default selection the arguments end in "-force-d3d11"; after
                    // choosing DX9 they end in "-force-d3d9".
                    ProcessStartInfo startInfo = new ProcessStartInfo
                    {
                        FileName = clientPath,
                        Arguments = $"-show-screen-selector -force-d3d{selectedDirectX}",
                        UseShellExecute = true
                    };

                    // The process is kept so CLOSE, the monitor timer and OnClosed can check or
                    // kill it.
                    gameProcess = Process.Start(startInfo);
                    TextBlock_StartGame.Text = "CLOSE";
                    gameProcessMonitorTimer.Start();
                }
                else
                {
                    MessageBox.Show("Game executable not found", "CALYPSO MOD");
                    TextBlock_StartGame.Text = "LAUNCH";
                }
            }

            Button_StartGame.IsEnabled = true;
        }

        /// <summary>
        /// Reads the whole response into memory, creates the target's parent directory, then writes
        /// the file, replacing any existing one.
        /// </summary>
        private async Task DownloadFileAsync(string url, string destinationPath)
        {
            byte[] fileBytes = await client.GetByteArrayAsync(url);
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(destinationPath));
            File.WriteAllBytes(destinationPath, fileBytes);
        }

        /// <summary>
        /// Every file entry goes through PathInFolder, so an entry key resolving outside
        /// extractPath throws instead of writing. On any error a message is shown and the exception
        /// is rethrown, so the caller also reports it and the version record is not updated.
        /// </summary>
        private void ExtractRarArchive(string rarFilePath, string extractPath)
        {
            try
            {
                using (RarArchive archive = RarArchive.Open(rarFilePath))
                {
                    foreach (RarArchiveEntry entry in archive.Entries)
                    {
                        // Directory entries are skipped; folders are created from each file's own
                        // destination path.
                        if (!entry.IsDirectory)
                        {
                            string destinationPath = PathInFolder(extractPath, entry.Key);
                            string destinationDirectory = System.IO.Path.GetDirectoryName(destinationPath);

                            if (!string.IsNullOrEmpty(destinationDirectory) && !Directory.Exists(destinationDirectory))
                            {
                                Directory.CreateDirectory(destinationDirectory);
                            }

                            using (var entryStream = entry.OpenEntryStream())
                            {
                                using (var fileStream = File.Create(destinationPath))
                                {
                                    entryStream.CopyTo(fileStream);
                                }
                            }
                        }
                    }
                }

                // Runs after the using block has disposed the archive, releasing its file before
                // deletion; reached only when all entries were extracted.
                if (File.Exists(rarFilePath))
                {
                    File.Delete(rarFilePath);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Ошибка при распаковке архива: {ex.Message}", "CALYPSO MOD");
                throw;
            }
        }

        /// <summary>
        /// Resolves path under folder and throws when the result lies outside it; folder is
        /// combined with the current directory, and an absolute folder replaces it. The root gets
        /// exactly one trailing separator so a sibling such as "game2" can't pass the prefix test
        /// for "game". Example: folder "game" and path "..\x.dll" resolve next to "game", fail the
        /// case-insensitive prefix check, and throw.
        /// </summary>
        private static string PathInFolder(string folder, string path)
        {
            string root = System.IO.Path.GetFullPath(System.IO.Path.Combine(Environment.CurrentDirectory, folder)).TrimEnd(System.IO.Path.DirectorySeparatorChar) + System.IO.Path.DirectorySeparatorChar;
            string fullPath = System.IO.Path.GetFullPath(System.IO.Path.Combine(root, path));
            if (!fullPath.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException($"Путь выходит за пределы папки: {path}");
            return fullPath;
        }

        private string GetVersionFilePath()
        {
            return System.IO.Path.Combine(Environment.CurrentDirectory, "RustClient_Data", "BepInEx", "version.txt");
        }

        /// <summary>
        /// Always returns a record and creates the directory if needed. Missing file: defaults from
        /// VERSION are written and returned. JSON content is parsed. Any other text is taken as the
        /// game version and the file is rewritten as JSON; for example "1.2.3" becomes GameVersion
        /// "1.2.3" with LauncherVersion "1.0.0".
        /// </summary>
        private LocalVersion ReadLocalVersions()
        {
            string versionPath = GetVersionFilePath();
            string bepinexDirectory = System.IO.Path.GetDirectoryName(versionPath);

            if (!string.IsNullOrEmpty(bepinexDirectory) && !Directory.Exists(bepinexDirectory))
            {
                Directory.CreateDirectory(bepinexDirectory);
            }

            if (!File.Exists(versionPath))
            {
                LocalVersion defaultVersions = new LocalVersion
                {
                    GameVersion = VERSION,
                    LauncherVersion = VERSION
                };
                string json = JsonConvert.SerializeObject(defaultVersions, Formatting.Indented);
                File.WriteAllText(versionPath, json);
                return defaultVersions;
            }

            string fileContent = File.ReadAllText(versionPath).Trim();

            // A null deserialization result falls back to defaults without rewriting the file.
            if (fileContent.StartsWith("{"))
            {
                return JsonConvert.DeserializeObject<LocalVersion>(fileContent) ?? new LocalVersion { GameVersion = VERSION, LauncherVersion = VERSION };
            }
            else
            {
                LocalVersion newVersions = new LocalVersion
                {
                    GameVersion = fileContent,
                    LauncherVersion = VERSION
                };
                string json = JsonConvert.SerializeObject(newVersions, Formatting.Indented);
                File.WriteAllText(versionPath, json);
                return newVersions;
            }
        }

        /// <summary>
        /// Read-modify-write of the record; a null argument keeps that field, and the file is
        /// created with defaults first if absent.
        /// </summary>
        private void UpdateLocalVersions(string gameVersion = null, string launcherVersion = null)
        {
            LocalVersion versions = ReadLocalVersions();

            if (gameVersion != null)
                versions.GameVersion = gameVersion;

            if (launcherVersion != null)
                versions.LauncherVersion = launcherVersion;

            string json = JsonConvert.SerializeObject(versions, Formatting.Indented);
            File.WriteAllText(GetVersionFilePath(), json);
        }

        /// <summary>
        /// Fetches and caches the manifest. A launcher version mismatch takes priority: the new
        /// executable goes to the temp folder, the record is updated, Updater.exe gets the temp
        /// path and the running executable's path, and the process exits. Otherwise a game version
        /// mismatch selects all manifest files, and a match selects only those missing under the
        /// base directory.
        /// </summary>
        private async Task<(bool needsUpdate, List<UpdateFileInfo> filesToDownload)> CheckForUpdates()
        {
            TextBlock_StartGame.Text = "CHECKING";

            var localVersions = ReadLocalVersions();
            var filesToDownload = new List<UpdateFileInfo>();

            string jsonResponse = await client.GetStringAsync(UPDATE_URL);
            var versionInfo = JsonConvert.DeserializeObject<VersionInfo>(jsonResponse);
            currentVersionInfo = versionInfo;

            if (versionInfo.launcher != null && versionInfo.launcher.version != localVersions.LauncherVersion)
            {
                string tempPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "BrineVexNew.exe");

                await DownloadFileAsync(versionInfo.launcher.url, tempPath);
                // The new launcher version is recorded before the handoff, so the next start
                // compares against it.
                UpdateLocalVersions(launcherVersion: versionInfo.launcher.version);

                string currentExePath = Process.GetCurrentProcess().MainModule.FileName;
                string updaterPath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Updater.exe");

                if (!File.Exists(updaterPath))
                {
                    MessageBox.Show("Не найден файл Updater.exe. Обновление лаунчера невозможно.", "CALYPSO MOD");
                    return (false, filesToDownload);
                }

                ProcessStartInfo startInfo = new ProcessStartInfo();
                startInfo.FileName = updaterPath;
                // Both paths are quoted so paths with spaces arrive as single arguments.
                startInfo.Arguments = $"\"{tempPath}\" \"{currentExePath}\"";
                startInfo.UseShellExecute = false;

                Process.Start(startInfo);
                // Environment.Exit ends the process, so the return below is never reached at run
                // time.
                Environment.Exit(0);

                return (false, filesToDownload);
            }

            // Plain string inequality, so any difference triggers an update; "1.0.0" against
            // "1.0.1" does, and so does a downgrade.
            bool needUpdate = localVersions.GameVersion != versionInfo.version;

            if (needUpdate)
            {
                filesToDownload.AddRange(versionInfo.files);
            }
            else
            {
                // Repair case: each manifest file missing on disk is added, which also turns
                // needUpdate on.
                foreach (var file in versionInfo.files)
                {
                    string filePath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file.path);
                    if (!File.Exists(filePath))
                    {
                        needUpdate = true;
                        filesToDownload.Add(file);
                    }
                }
            }

            TextBlock_StartGame.Text = needUpdate ? "UPDATE" : "LAUNCH";
            return (needUpdate, filesToDownload);
        }

        /// <summary>
        /// Fetches the manifest again so the recorded version matches what is installed now. Every
        /// path is validated first, deletes happen only on a version change, then each file is
        /// downloaded in order and .rar files are unpacked. The record is written only if the list
        /// was non-empty.
        /// </summary>
        private async Task DownloadAndInstallUpdate(List<UpdateFileInfo> filesToDownload)
        {
            string jsonResponse = await client.GetStringAsync(UPDATE_URL);
            var versionInfo = JsonConvert.DeserializeObject<VersionInfo>(jsonResponse);
            var localVersions = ReadLocalVersions();
            // The result is discarded; the call is made so any path escaping the current directory
            // throws before anything is deleted or downloaded.
            filesToDownload.ForEach(fileInfo => PathInFolder(Environment.CurrentDirectory, fileInfo.path));

            // Old files are removed only on a real version change with a non-empty local version,
            // not when repairing missing files.
            if (localVersions.GameVersion != versionInfo.version && !string.IsNullOrEmpty(localVersions.GameVersion))
            {
                foreach (var fileInfo in filesToDownload)
                {
                    if (File.Exists(fileInfo.path))
                    {
                        File.Delete(fileInfo.path);
                    }
                }
            }

            foreach (var fileInfo in filesToDownload)
            {
                string directory = System.IO.Path.GetDirectoryName(fileInfo.path);
                if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                await DownloadFileAsync(fileInfo.url, fileInfo.path);

                // Extension test is case-insensitive, so ".RAR" is unpacked too; the archive is
                // deleted after extraction.
                if (System.IO.Path.GetExtension(fileInfo.path).ToLower() == ".rar")
                {
                    string extractPath = System.IO.Path.GetDirectoryName(fileInfo.path);
                    ExtractRarArchive(fileInfo.path, extractPath);
                }
            }

            // An empty list leaves the record unchanged, though the success message is still
            // shown.
            if (filesToDownload.Count > 0)
            {
                UpdateLocalVersions(gameVersion: versionInfo.version, launcherVersion: versionInfo.launcher?.version ?? VERSION);
            }

            MessageBox.Show("Обновление успешно установлено!", "CALYPSO MOD");
        }

        /// <summary>
        /// Opens the community link; the three handlers below do the same for their own links.
        /// </summary>
        private void Button_Discord_MouseDown(object sender, MouseButtonEventArgs e)
        {
            Process.Start("https://community.example/discord");
        }

        private void Button_VK_MouseDown(object sender, MouseButtonEventArgs e)
        {
            Process.Start("https://community.example/vk");
        }

        private void Button_Shop_MouseDown(object sender, MouseButtonEventArgs e)
        {
            Process.Start("https://shop.example/");
        }

        private void Button_Telegram_MouseDown(object sender, MouseButtonEventArgs e)
        {
            Process.Start("https://community.example/telegram");
        }

        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            // Shell execution hands the link to the default handler, and marking the event handled
            // stops the hyperlink navigating itself.
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
            e.Handled = true;
        }

        /// <summary>
        /// Loads the manifest lazily, then queries "main" and "combat" one after the other; an
        /// exception from the first query skips the second. Label updates go through the dispatcher
        /// because this may run on a pool thread.
        /// </summary>
        private async Task FetchServerData()
        {
            if (currentVersionInfo == null)
            {
                string jsonResponse = await client.GetStringAsync(UPDATE_URL);
                currentVersionInfo = JsonConvert.DeserializeObject<VersionInfo>(jsonResponse);
            }

            if (currentVersionInfo?.servers?.ContainsKey("main") == true)
            {
                var serverInfo = await GetServerInfo(currentVersionInfo.servers["main"]);

                Application.Current.Dispatcher.Invoke(() =>
                {
                    MainServerOnline.Text = $"{serverInfo.numplayers} / {serverInfo.maxplayers}";
                });
            }

            if (currentVersionInfo?.servers?.ContainsKey("combat") == true)
            {
                var serverInfo = await GetServerInfo(currentVersionInfo.servers["combat"]);

                Application.Current.Dispatcher.Invoke(() =>
                {
                    CombatServerOnline.Text = $"{serverInfo.numplayers} / {serverInfo.maxplayers}";
                });
            }
        }

        /// <summary>
        /// A non-success status throws from EnsureSuccessStatusCode; a body without response throws
        /// InvalidDataException.
        /// </summary>
        private static async Task<ServerInfo> GetServerInfo(string url)
        {
            var response = await client.GetAsync(url);
            response.EnsureSuccessStatusCode();
            string jsonResponse = await response.Content.ReadAsStringAsync();
            return JsonConvert.DeserializeObject<ApiResponse>(jsonResponse)?.response ?? throw new InvalidDataException("В ответе сервера нет поля response");
        }

        /// <summary>
        /// Fades the window out on minimize and in on restore over 0.2 seconds each; a maximized
        /// state is left alone.
        /// </summary>
        protected override void OnStateChanged(EventArgs e)
        {
            base.OnStateChanged(e);

            if (WindowState == WindowState.Minimized)
            {
                DoubleAnimation fadeOutAnimation = new DoubleAnimation
                {
                    From = 1,
                    To = 0,
                    Duration = TimeSpan.FromSeconds(0.2)
                };
                fadeOutAnimation.Completed += (s, _) => base.OnStateChanged(e);
                this.BeginAnimation(Window.OpacityProperty, fadeOutAnimation);
            }
            else if (WindowState == WindowState.Normal)
            {
                // Opacity starts at zero so the restored window doesn't show fully before the
                // fade-in begins.
                this.Opacity = 0;
                DoubleAnimation fadeInAnimation = new DoubleAnimation
                {
                    From = 0,
                    To = 1,
                    Duration = TimeSpan.FromSeconds(0.2)
                };
                this.BeginAnimation(Window.OpacityProperty, fadeInAnimation);
            }
        }

        /// <summary>
        /// Stops both timers and kills a still-running game, so closing the launcher also ends the
        /// game it started.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);

            if (onlineUpdateTimer != null)
                onlineUpdateTimer.Stop();

            if (gameProcessMonitorTimer != null)
                gameProcessMonitorTimer.Stop();

            if (gameProcess != null && !gameProcess.HasExited)
            {
                gameProcess.Kill();
            }
        }
    }
}
