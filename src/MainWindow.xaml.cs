/*
 * Runs a WPF launcher window that installs, updates, repairs, uninstalls and starts a game from
 * files listed in JSON manifests on a web server. The constructor loads or creates a JSON config
 * under AppData, fetches the server manifests, offers a launcher self-update, and compares the
 * server hash list with the hashes.json kept in the install folder to flag an update. Every
 * transfer goes through DownloadFileAsync, which streams into a Temp folder under the base
 * directory and then copies into place, while a one-second DispatcherTimer turns the shared byte
 * counters into progress text. One button drives install, cancel, launch, stop and update, chosen
 * from the flags downloadInProgress, updateAvailable, gameIsRunning and repairInProgress, and
 * UpdateInstallButton must be called after any of them changes so its label matches. A single
 * shared CancellationTokenSource aborts work and is replaced afterwards, and the config is written
 * back only when the window closes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using File = System.IO.File;
using Application = System.Windows.Application;
using Button = System.Windows.Controls.Button;
using Color = System.Windows.Media.Color;
using Control = System.Windows.Controls.Control;
using MessageBox = System.Windows.MessageBox;
namespace DorsaZa
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow
    {
        /// <summary>
        /// Shared by Get and DownloadFileAsync for every request, so all requests use one client
        /// instance.
        /// </summary>
        private static readonly HttpClient client = new HttpClient();
        /// <summary>
        /// Shared by install, update, repair and launcher downloads; once cancelled it stays
        /// cancelled, so the install and update paths swap in a new source after they unwind.
        /// </summary>
        private static CancellationTokenSource cancellationToken = new CancellationTokenSource();

        /// <summary>
        /// Server manifest: relative path, MD5 hash and size of each game file. Repair compares
        /// these hashes by exact string equality with GetMD5 output, which is lowercase hex without
        /// dashes, so manifest hashes only match in that form.
        /// </summary>
        private static List<FileHash> gameHashes = new List<FileHash>();
        /// <summary>
        /// Copy of the manifest read from hashes.json in the install folder, i.e. the list as it
        /// stood at the last completed install or update.
        /// </summary>
        private static List<FileHash> localGameHashes = new List<FileHash>();
        /// <summary>
        /// Filled by CheckForGameUpdate; the update loop removes each entry once it is downloaded
        /// or skipped, so what remains after a cancel is the unfinished part.
        /// </summary>
        private static List<FileHash> filesToUpdate = new List<FileHash>();
        /// <summary>
        /// Folder list from the server, created inside the install folder before an install
        /// downloads files.
        /// </summary>
        private static List<Folder> gameFolders = new List<Folder>();

        /// <summary>
        /// Defaults used only to create the config file on first run; LoadConfig then replaces this
        /// object with what is on disk.
        /// </summary>
        private static Config config = new Config
        {
            gameInstall = AppContext.BaseDirectory + "GameInstall",
            startOnBoot = false,
            startMinimized = false,
            gameIsInstalled = false,
            lastPlayed = DateTime.Now,
            playtime = 0,
            webServerIp = "https://downloads.example/resource/files/game/2017/"
        };

        /// <summary>
        /// Config lives in the roaming AppData folder, apart from the install folder, so
        /// uninstalling the game does not remove it.
        /// </summary>
        private static readonly string configPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) +
                                             "\\ZALSAVEL-2017-PS\\json\\config.json";
        
        /// <summary>
        /// Both stay as freshly constructed objects when the startup fetch fails, so later reads
        /// such as whatsNew or version still have an object to read.
        /// </summary>
        private static GameInfo gameInfo = new GameInfo();
        private static LauncherInfo launcherInfo = new LauncherInfo();
        /// <summary>
        /// Non-null only between a launch and the Exited handler; UpdateInstallButton treats a
        /// non-null value as a running game.
        /// </summary>
        private static Process? zalsavelProcess = null;

        /// <summary>
        /// Flags read by the click handler and UpdateInstallButton to pick what the single button
        /// does; each change must be followed by UpdateInstallButton.
        /// </summary>
        private bool downloadInProgress;
        private bool updateAvailable;
        private bool gameIsRunning;
        private bool inMainPage = true;
        /// <summary>
        /// Guards the one-time server fetch in the constructor.
        /// </summary>
        private bool justLaunched = true;
        private bool repairInProgress;

        /*
         * --       DOWNLOAD / UPDATE / REPAIR
         */
        private static long totalDownloadSize;
        /// <summary>
        /// Bytes written by DownloadFileAsync across all files of the current operation; each
        /// operation sets it back to zero when it ends or is cancelled.
        /// </summary>
        private static long downloadedAmount = 0;
        /// <summary>
        /// Bytes since the last timerTick; timerTick shows it and resets it, so it reads as a
        /// per-second rate only because that timer ticks once a second.
        /// </summary>
        private static double downloadSpeed = 0;

        /*
         * --       PLAYTIME
         */
        private static DispatcherTimer playtimeTimer = new DispatcherTimer();
        /// <summary>
        /// Rechecks for game updates every two minutes; installs stop it for their duration and
        /// restart it afterwards.
        /// </summary>
        private static DispatcherTimer updateCheckTimer = new DispatcherTimer();

        /// <summary>
        /// Compared with launcherInfo.version from the server; only a higher server value offers a
        /// self-update.
        /// </summary>
        private const int launcherVersion = 3;

        /// <summary>
        /// Order matters: folders and config come first, since the install path and server address
        /// used below come from the loaded config.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();

            // The AppData folder has to exist before the first config write below.
            if (!Directory.Exists(Path.GetDirectoryName(configPath)))
                Directory.CreateDirectory(Path.GetDirectoryName(configPath));

            // Temp holds partial downloads that DownloadFileAsync appends to before copying into
            // the install folder.
            if (!Directory.Exists(AppContext.BaseDirectory + "\\Temp"))
                Directory.CreateDirectory(AppContext.BaseDirectory + "\\Temp");

            // Both branches end in LoadConfig, which also fills the settings controls; on first
            // run the defaults are written and then read back.
            if (!File.Exists(configPath))
            {
                File.WriteAllText(configPath, JsonSerializer.Serialize(config));
                LoadConfig();
            }
            else LoadConfig();

            // An empty server address in the stored config falls back to the built-in default.
            if (string.IsNullOrEmpty(config.webServerIp)) config.webServerIp = "https://downloads.example/resource/files/game/2017/";
            
            // Only when not starting minimized is the window made visible and added to the taskbar
            // here.
            if (!config.startMinimized)
            {
                Visibility = Visibility.Visible;
                ShowInTaskbar = true;
            }
            
            // Playtime is stored in seconds and shown in hours with one decimal, e.g. 5400 seconds
            // gives 5400 / 3600 = "1.5".
            playtimeText.Text = string.Format("{0:F1}", config.playtime / 3600f) + " 小时";
            lastPlayedText.Text = config.lastPlayed.ToString();
            
            // Each tick adds one second of playtime; this timer only runs while a launched game is
            // alive.
            playtimeTimer.Interval = TimeSpan.FromSeconds(1);
            playtimeTimer.Tick += playtimeTimerTick;
            updateCheckTimer.Interval = TimeSpan.FromMinutes(2);
            updateCheckTimer.Tick += updateCheckTimerTick;
            updateCheckTimer.Start();
            
            // A folder that is missing or empty, e.g. deleted outside the launcher, clears the
            // installed flag so the button offers install again.
            if (config.gameIsInstalled && (!Directory.Exists(config.gameInstall) || !Directory.EnumerateFileSystemEntries(config.gameInstall).Any()))
            {
                config.gameIsInstalled = false;
            }

            if (config.gameIsInstalled)
            {
                repairGameBtn.IsEnabled = true;
                uninstallGameBtn.IsEnabled = true;
            }

            UpdateInstallButton();

            // Runs after the check above, so a missing folder counts as not installed; the folder
            // then exists, but empty.
            if (!Directory.Exists(config.gameInstall)) Directory.CreateDirectory(config.gameInstall);

            // Each .Result blocks the UI thread until its request ends. On failure Get returns an
            // empty string, deserializing it throws, and the catch skips the remaining manifests,
            // which keep their previous values.
            if (Application.Current.MainWindow.IsInitialized && justLaunched)
            {
                try
                {
                    gameInfo = JsonSerializer.Deserialize<GameInfo>(Get(config.webServerIp + "json/gameinfo.json").Result);
                    gameHashes = JsonSerializer.Deserialize<List<FileHash>>(Get(config.webServerIp + "json/hashes.json").Result);
                    gameFolders = JsonSerializer.Deserialize<List<Folder>>(Get(config.webServerIp + "json/folders.json").Result);
                    launcherInfo = JsonSerializer.Deserialize<LauncherInfo>(Get(config.webServerIp + "json/launcherinfo.json").Result);
                }
                catch (Exception ex)
                {
                    ShowExceptionMessage(ex);
                }
                // Uses whatever launcherInfo holds at this point, so it also runs after a failed
                // fetch.
                CheckForLauncherUpdate();
                whatsNewText.Text = gameInfo.whatsNew;
                justLaunched = false;
            }

            // The update check needs the local manifest; without hashes.json there is nothing to
            // compare against.
            if (config.gameIsInstalled && File.Exists(config.gameInstall + "\\hashes.json")) CheckForGameUpdate();
        }

        /// <summary>
        /// Skipped while any download runs, including a repair download, since both set
        /// downloadInProgress and a check would rebuild filesToUpdate mid-loop.
        /// </summary>
        private void updateCheckTimerTick(object? sender, EventArgs e)
        {
            if (!downloadInProgress && config.gameIsInstalled && File.Exists(config.gameInstall + "\\hashes.json")) CheckForGameUpdate();
        }
        
        /// <summary>
        /// Swaps the main and settings panels and highlights the matching tab button according to
        /// inMainPage.
        /// </summary>
        private void UpdatePage()
        {
            if (inMainPage)
            {
                mainMenu.Visibility = Visibility.Visible;
                settingsMenu.Visibility = Visibility.Hidden;
                mainBtn.Background = new SolidColorBrush(Color.FromRgb(33, 33, 33));
                mainBtn.Foreground = new SolidColorBrush(Colors.White);
                settingsBtn.Background = new SolidColorBrush(Colors.Transparent);
                settingsBtn.Foreground = new SolidColorBrush(Color.FromRgb(110, 119, 131));
            }
            else
            {
                mainMenu.Visibility = Visibility.Hidden;
                settingsMenu.Visibility = Visibility.Visible;
                mainBtn.Background = new SolidColorBrush(Colors.Transparent);
                mainBtn.Foreground = new SolidColorBrush(Color.FromRgb(110, 119, 131));
                settingsBtn.Background = new SolidColorBrush(Color.FromRgb(33, 33, 33));
                settingsBtn.Foreground = new SolidColorBrush(Colors.White);
            }
        }
        
        /// <summary>
        /// One handler for every button state. The blocks are tried in order (install, cancel,
        /// launch, stop, update), and install and launch return, so a click does one action; e.g.
        /// during an update only the cancel block applies, since launch needs updateAvailable false
        /// and update needs downloadInProgress false.
        /// </summary>
        private async void installBtnClick(object sender, RoutedEventArgs e)
        {
            if (!config.gameIsInstalled && !downloadInProgress)
            {
                downloadInProgress = true;
                updateCheckTimer.Stop();
                gameInstallPathBtn.IsEnabled = false;
                UpdateInstallButton();
                if (!Directory.Exists(config.gameInstall)) Directory.CreateDirectory(config.gameInstall);
                if (!Directory.Exists(AppContext.BaseDirectory + "\\Temp")) Directory.CreateDirectory(AppContext.BaseDirectory + "\\Temp");
                
                // Writing the server manifest first makes it the local manifest for later update
                // checks; a cancelled install deletes it along with the folder.
                File.WriteAllText(config.gameInstall + "\\hashes.json", JsonSerializer.Serialize(gameHashes));

                // Only folders that resolve inside the install folder are created;
                // IsInsideInstallFolder rejects paths such as "..\\x".
                for (int i = 0; i < gameFolders.Count; i++)
                {
                    if (IsInsideInstallFolder(gameFolders[i].path) &&
                        !Directory.Exists(config.gameInstall + "\\" + gameFolders[i].path))
                        Directory.CreateDirectory(config.gameInstall + "\\" + gameFolders[i].path);
                }
                
                // GetDownloadSize adds to the static total instead of setting it, so the total is
                // zeroed first.
                totalDownloadSize = 0;
                GetDownloadSize(gameHashes);
                
                // Per-operation timer for progress text, stopped on both the cancel and the
                // success path.
                var timer = new DispatcherTimer();
                timer.Interval = TimeSpan.FromSeconds(1);
                timer.Tick += timerTick;
                timer.Start();
                
                ToggleDownloadBarVisibility(true);
                // Entries whose path resolves outside the install folder are skipped without
                // download.
                for (int i = 0; i < gameHashes.Count; i++)
                {
                    if (!cancellationToken.IsCancellationRequested)
                    {
                        if (!IsInsideInstallFolder(gameHashes[i].path)) continue;
                        Console.WriteLine(gameHashes[i].path);
                        if (!await DownloadFileAsync(config.webServerIp + "files/" + gameHashes[i].path.Replace("\\", "/"),
                            config.gameInstall + "\\" + gameHashes[i].path, cancellationToken.Token))
                        {
                            // A failed or cancelled download ends the install: the same index again takes the cancel branch.
                            cancellationToken.Cancel();
                            i--;
                        }
                    }
                    else
                    {
                        // Cancel removes the whole install folder, including finished files and
                        // hashes.json, and ends with a fresh token source so the next operation is
                        // not cancelled at once.
                        timer.Stop();
                        updateCheckTimer.Start();
                        ToggleDownloadBarVisibility(false);
                        downloadedAmount = 0;
                        totalDownloadSize = 0;
                        downloadSpeed = 0;
                        downloadInProgress = false;
                        gameInstallPathBtn.IsEnabled = true;
                        UpdateInstallButton();
                        Directory.Delete(config.gameInstall, true);
                        cancellationToken = new CancellationTokenSource();

                        return;
                    }
                }

                // Success marks the game installed in memory only; SaveConfig persists it when the
                // window closes.
                timer.Stop();
                ToggleDownloadBarVisibility(false);
                updateCheckTimer.Start();
                downloadedAmount = 0;
                downloadSpeed = 0;
                totalDownloadSize = 0;
                config.gameIsInstalled = true;
                uninstallGameBtn.IsEnabled = true;
                repairGameBtn.IsEnabled = true;
                gameInstallPathBtn.IsEnabled = true;
                downloadInProgress = false;
                UpdateInstallButton();
                return;
            }
            
            // A click during install or update cancels; the loop sees it on its next pass, and
            // DownloadFileAsync stops at its next await that takes the token.
            if (downloadInProgress)
                cancellationToken.Cancel();
            
            // Launch only when installed, up to date and not already running.
            if (config.gameIsInstalled && !updateAvailable && !gameIsRunning)
            {
                try
                {
                    zalsavelProcess = new Process();
                    
                    // Executable name and arguments come from the server's gameInfo, resolved
                    // relative to the install folder.
                    zalsavelProcess.StartInfo.FileName = config.gameInstall + "\\" + gameInfo.startupExecutable;
                    zalsavelProcess.StartInfo.Arguments = gameInfo.startupArgs;
                    zalsavelProcess.Start();
                    
                    gameIsRunning = true;
                    // Exited may be raised off the UI thread, which is why ZalsavelProcessEnded
                    // checks Dispatcher.CheckAccess before touching controls.
                    zalsavelProcess.EnableRaisingEvents = true;
                    zalsavelProcess.Exited += ZalsavelProcessEnded;
                    playtimeTimer.Start();
                }
                catch (Exception ex)
                {
                    // Clearing the process field keeps UpdateInstallButton from showing the stop
                    // state after a failed start.
                    ShowExceptionMessage(ex, "游戏已崩溃！这通常可能由于你修改了游戏的某些文件，建议尝试修复游戏文件重试！");
                    zalsavelProcess = null;
                    return;
                }
                
                // lastPlayed is set at launch and again when the game exits.
                config.lastPlayed = DateTime.Now;
                lastPlayedText.Text = DateTime.Now.ToString();
                uninstallGameBtn.IsEnabled = false;
                repairGameBtn.IsEnabled = false;
                gameInstallPathBtn.IsEnabled = false;
                UpdateInstallButton();
                return;
            }
            
            // Stop path: kill the game after confirmation; the flags and buttons are reset by the
            // Exited handler, not here.
            if (gameIsRunning)
            {
                // Checking HasExited first avoids asking when the game already ended but its
                // Exited handler has not run yet.
                if (!zalsavelProcess.HasExited && System.Windows.Forms.MessageBox.Show("你确定吗？", "OG:BG 启动器",
                        System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Question) == 
                    System.Windows.Forms.DialogResult.Yes)
                {
                    try
                    {
                        zalsavelProcess.Kill();
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine(ex.Message);
                    }
                }
            }
            
            // Here gameIsRunning is still true after a kill, since only the Exited handler clears
            // it, so a stop click never starts an update.
            if (updateAvailable & !downloadInProgress & !gameIsRunning)
            {
                downloadInProgress = true;
                uninstallGameBtn.IsEnabled = false;
                repairGameBtn.IsEnabled = false;
                gameInstallPathBtn.IsEnabled = false;
                UpdateInstallButton();
                // Adds the update sizes to the total, which every earlier operation sets back to
                // zero when it finishes.
                GetDownloadSize(filesToUpdate);
                
                if (!Directory.Exists(AppContext.BaseDirectory + "\\Temp")) Directory.CreateDirectory(AppContext.BaseDirectory + "\\Temp");
                
                var timer = new DispatcherTimer();
                timer.Interval = TimeSpan.FromSeconds(1);
                timer.Tick += timerTick;
                timer.Start();

                ToggleDownloadBarVisibility(true);

                // Each handled entry (downloaded, or skipped as outside the folder) is removed and
                // i is stepped back, so the loop keeps working on index 0; e.g. three entries are
                // processed at index 0 three times, and the loop ends once the list is empty.
                for (int i = 0; i < filesToUpdate.Count; i++)
                {
                    if (!cancellationToken.IsCancellationRequested)
                    {
                        Console.WriteLine("正在更新: " + filesToUpdate[i].path);
                        // A failed or cancelled download keeps its file, and the same index again takes the cancel branch.
                        if (IsInsideInstallFolder(filesToUpdate[i].path) &&
                            !await DownloadFileAsync(config.webServerIp + "files/" + filesToUpdate[i].path.Replace("\\", "/"),
                                config.gameInstall + "\\" + filesToUpdate[i].path, cancellationToken.Token))
                            cancellationToken.Cancel();
                        else filesToUpdate.Remove(filesToUpdate[i]);
                        i--;
                    }
                    else
                    {
                        // Unlike a cancelled install, files already replaced stay, the rest stay
                        // in filesToUpdate, and updateAvailable stays true, so the button offers
                        // the update again.
                        timer.Stop();
                        ToggleDownloadBarVisibility(false);
                        downloadedAmount = 0;
                        totalDownloadSize = 0;
                        downloadSpeed = 0;
                        downloadInProgress = false;
                        uninstallGameBtn.IsEnabled = true;
                        repairGameBtn.IsEnabled = true;
                        gameInstallPathBtn.IsEnabled = true;
                        UpdateInstallButton();
                        cancellationToken = new CancellationTokenSource();
                        return;
                    }
                }
                
                timer.Stop();
                ToggleDownloadBarVisibility(false);
                downloadInProgress = false;
                updateAvailable = false;
                downloadedAmount = 0;
                downloadSpeed = 0;
                totalDownloadSize = 0;
                uninstallGameBtn.IsEnabled = true;
                repairGameBtn.IsEnabled = true;
                gameInstallPathBtn.IsEnabled = true;
                // The local manifest is rewritten only after every entry is done, so after a
                // cancel the next check again lists every file that differs from the old manifest,
                // including ones already downloaded.
                File.WriteAllText(config.gameInstall + "\\hashes.json", JsonSerializer.Serialize(gameHashes));
                UpdateInstallButton();
            }
        }

        /// <summary>
        /// Adds one second per tick and refreshes the hours text with the same seconds-to-hours
        /// formula as the constructor.
        /// </summary>
        private void playtimeTimerTick(object? sender, EventArgs e)
        {
            config.playtime++;
            playtimeText.Text = string.Format("{0:F1}", config.playtime / 3600f) + " 小时";
        }

        /// <summary>
        /// Repair checks actual file contents: it hashes every file in the install folder, compares
        /// by path and hash with the server manifest, and downloads missing or mismatched files;
        /// files not in the manifest are left in place.
        /// </summary>
        private async void repairGame(object sender, RoutedEventArgs e)
        {
            repairInProgress = true;
            // If listing the folder fails, files stays empty, so every manifest entry counts as
            // missing and the whole game is downloaded.
            string[] files = Array.Empty<string>();
            try
            {
                files = Directory.GetFiles(config.gameInstall, "*.*", SearchOption.AllDirectories);
            }
            catch (Exception ex)
            {
                ShowExceptionMessage(ex);
            }
            var installedFiles = new List<FileHash>();
            var installedFilesPaths = new List<string>();
            var filesToRepair = new List<FileHash>();
            var currentGameHashes = new List<FileHash>();
            
            // The install button stays disabled for the whole repair, so it cannot cancel or start
            // anything meanwhile.
            installBtn.IsEnabled = false;
            repairGameBtn.IsEnabled = false;
            uninstallGameBtn.IsEnabled = false;
            UpdateInstallButton();
            ToggleDownloadBarVisibility(true);
            downloadText.Text = "校验文件中...";
            
            for (int i = 0; i < files.Length; i++)
            {
                var relativePath = Path.GetRelativePath(config.gameInstall, files[i]);
                
                Console.WriteLine("获取 MD5 哈希值: " + relativePath);
                
                // Files are hashed one by one; progress is i / count * 100 after each, e.g. with
                // 50 files the 25th (i = 24) shows 48.
                installedFiles.Add(new FileHash { path = relativePath, hash = await GetMD5(files[i]) });
                downloadProgress.Value = (double)i / files.Length * 100;
            }

            // Only the root hashes.json is dropped, at its first match, so the launcher's own
            // manifest is never reported as an extra or broken file.
            for (int i = 0; i < installedFiles.Count; i++)
            {
                if (installedFiles[i].path == "hashes.json")
                {
                    installedFiles.Remove(installedFiles[i]);
                    break;
                }
            }
            
            downloadText.Text = "扫描损坏/丢失文件...";

            for (int i = 0; i < installedFiles.Count; i++)
            {
                installedFilesPaths.Add(installedFiles[i].path);
            }
            
            // Paths are compared as exact strings, so manifest paths must use the same separators
            // and casing that Path.GetRelativePath produces.
            for (int i = 0; i < gameHashes.Count; i++)
            {
                if (!installedFilesPaths.Contains(gameHashes[i].path))
                {
                    Console.WriteLine("丢失文件: " + gameHashes[i].path);
                    filesToRepair.Add(gameHashes[i]);
                }
            }
            
            // Copy of the manifest minus entries already marked missing, so those are not added to
            // filesToRepair twice.
            currentGameHashes = new List<FileHash>(gameHashes);
            
            for (int i = 0; i < filesToRepair.Count; i++)
            {
                currentGameHashes.Remove(filesToRepair[i]);
            }
            
            for (int i = 0; i < currentGameHashes.Count; i++)
            {
                int installedIndex = installedFilesPaths.IndexOf(currentGameHashes[i].path);
                // A path that still cannot be found is treated as broken too, instead of indexing
                // installedFiles with -1.
                if (installedIndex < 0 || currentGameHashes[i].hash != installedFiles[installedIndex].hash)
                {
                    Console.WriteLine(currentGameHashes[i].path + " is borked");
                    filesToRepair.Add(currentGameHashes[i]);
                }
            }

            // Nothing missing or mismatched: only a message, no download.
            if (filesToRepair.Count == 0)
            {
                MessageBox.Show("所有文件均已校验成功！", "OG:BG 启动器", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else
            {
                // Setting downloadInProgress pauses the periodic update check while files are
                // repaired.
                downloadInProgress = true;

                if (!Directory.Exists(AppContext.BaseDirectory + "\\Temp")) Directory.CreateDirectory(AppContext.BaseDirectory + "\\Temp");
                
                GetDownloadSize(filesToRepair);

                var timer = new DispatcherTimer();
                timer.Interval = TimeSpan.FromSeconds(1);
                timer.Tick += timerTick;
                timer.Start();

                // Each result is ignored: a failed file has already shown its error in
                // DownloadFileAsync, and the loop goes on with the next.
                for (int i = 0; i < filesToRepair.Count; i++)
                {
                    if (IsInsideInstallFolder(filesToRepair[i].path))
                        await DownloadFileAsync(config.webServerIp + "files/" + filesToRepair[i].path.Replace("\\", "/"),
                            config.gameInstall + "\\" + filesToRepair[i].path, cancellationToken.Token);
                }
                
                timer.Stop();
            }
            // Cleanup runs whether or not anything was downloaded, and re-enables the buttons
            // disabled above.
            ToggleDownloadBarVisibility(false);
            downloadInProgress = false;
            repairInProgress = false;
            downloadedAmount = 0;
            downloadSpeed = 0;
            totalDownloadSize = 0;
            installBtn.IsEnabled = true;
            repairGameBtn.IsEnabled = true;
            uninstallGameBtn.IsEnabled = true;
            UpdateInstallButton();
        }
        
        /// <summary>
        /// After confirmation the install folder is deleted; the installed flag is cleared even if
        /// the delete threw.
        /// </summary>
        private void uninstallGame(object sender, RoutedEventArgs e)
        {
            if (System.Windows.Forms.MessageBox.Show("你确定吗？", "OG:BG 启动器",
                    System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Question) == 
                System.Windows.Forms.DialogResult.Yes)
            {
                try
                {
                    Directory.Delete(config.gameInstall, true);
                }
                catch (Exception ex)
                {
                    ShowExceptionMessage(ex);
                }
                config.gameIsInstalled = false;
                uninstallGameBtn.IsEnabled = false;
                repairGameBtn.IsEnabled = false;
                UpdateInstallButton();
            }
        }
        
        /// <summary>
        /// async void, so callers do not wait: it fetches the server manifest, replaces gameHashes
        /// with it, and lists files that are missing on disk, absent from the local manifest, or
        /// whose server hash differs from the local manifest's. It compares manifests, not file
        /// contents; repair is what hashes files.
        /// </summary>
        private async void CheckForGameUpdate()
        {
            var serverHashes = await Get(config.webServerIp + "json/hashes.json");
            // An empty string means the request failed or returned a non-success status; the
            // current update state is then kept.
            if (string.IsNullOrEmpty(serverHashes)) return;
            gameHashes = JsonSerializer.Deserialize<List<FileHash>>(serverHashes);
            localGameHashes = JsonSerializer.Deserialize<List<FileHash>>(File.ReadAllText(config.gameInstall + "\\hashes.json"));
            // Cleared on each run so repeated checks do not add duplicates.
            filesToUpdate.Clear();
            for (int i = 0; i < gameHashes.Count; i++)
            {
                if (File.Exists(config.gameInstall + "\\" +
                                      gameHashes[i].path))
                {
                    // Looked up by exact path; e.g. a file on disk whose path is not in the local
                    // manifest gets -1 and is listed for update.
                    int localIndex = localGameHashes.FindIndex(h => h.path == gameHashes[i].path);
                    if (localIndex < 0 || gameHashes[i].hash != localGameHashes[localIndex].hash)
                        filesToUpdate.Add(gameHashes[i]);
                }
                else filesToUpdate.Add(gameHashes[i]);
            }

            // Only sets updateAvailable; the flag is cleared when an update completes.
            if (filesToUpdate.Any())
            {
                updateAvailable = true;
                UpdateInstallButton();
            }
        }
        
        /// <summary>
        /// Streams the body into Temp under the target's file name in 4096-byte chunks, then copies
        /// it to the destination and deletes the temp copy. Returns true on success and false on
        /// any failure, showing the error unless the shared source was cancelled. The temp path
        /// uses the file name only, not its folder.
        /// </summary>
        private async Task<bool> DownloadFileAsync(string url, string filename, CancellationToken token)
        {
            try
            {
                // ResponseHeadersRead returns once headers arrive, so the body is read as a stream
                // instead of being buffered whole.
                using var response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, token);
                
                // Writes below append, so a leftover temp file with the same name must be removed
                // first.
                if (File.Exists(AppContext.BaseDirectory + "\\Temp\\" + Path.GetFileName(filename)))
                    File.Delete(AppContext.BaseDirectory + "\\Temp\\" + Path.GetFileName(filename));

                // A non-success status becomes an exception that the general catch shows,
                // returning false.
                if (!response.IsSuccessStatusCode)
                {
                    throw new Exception($"尝试请求，服务器 HTTP 返回 {response.StatusCode}");
                }
                
                using (var stream = await response.Content.ReadAsStreamAsync())
                {
                    var buffer = new byte[4096];
                    var isMoreToRead = true;

                    do
                    {
                        // A read of 0 bytes marks the end of the body.
                        var read = await stream.ReadAsync(buffer, 0, buffer.Length, token);

                        if (read == 0)
                        {
                            isMoreToRead = false;
                        }
                        else
                        {
                            // The temp file is reopened in append mode for each chunk and closed
                            // again, so each chunk lands after the previous one.
                            await using (var fs = new FileStream(AppContext.BaseDirectory + "\\Temp\\" + Path.GetFileName(filename), FileMode.Append)) 
                            {
                                await fs.WriteAsync(buffer, 0, read);
                            }
                            
                            // These counters feed timerTick; both run on the UI thread because the
                            // awaits here resume on the caller's dispatcher context.
                            downloadedAmount += read;
                            downloadSpeed += read;
                        }
                    } while (isMoreToRead);
                }

                // Creates any nested folders of the destination, then the copy overwrites an
                // existing file there.
                Directory.CreateDirectory(Path.GetDirectoryName(filename));
                File.Copy(AppContext.BaseDirectory + "\\Temp\\" + Path.GetFileName(filename), filename, true);
                File.Delete(AppContext.BaseDirectory + "\\Temp\\" + Path.GetFileName(filename));
                return true;
            }
            catch (TaskCanceledException e)
            {
                // TaskCanceledException comes both from a user cancel and from an HttpClient
                // timeout; only the shared source's state tells them apart, and only the second
                // shows an error.
                if (cancellationToken.IsCancellationRequested) //user cancel
                {
                    Console.WriteLine("用户取消请求");
                }
                else
                {
                    ShowExceptionMessage(e);
                }
            }
            catch (Exception e)
            {
                ShowExceptionMessage(e);
            }
            return false;
        }

        /// <summary>
        /// The first matching branch sets the label and colours, so order decides: e.g. installed,
        /// idle, update available fails the play, install and stop branches and lands on update;
        /// during repair hashing, with no update pending, it reaches the last branch.
        /// </summary>
        private void UpdateInstallButton()
        {
            if (downloadInProgress)
            {
                installBtnText.Text = "取消安装";
                installBtn.Background = new SolidColorBrush(Color.FromRgb(201, 34, 16));
            }
            else if (config.gameIsInstalled && !gameIsRunning && !updateAvailable && !repairInProgress)
            {
                installBtnText.Text = "开始游戏";
                installBtn.Background = new SolidColorBrush(Color.FromRgb(246, 192, 0));
                installBtn.Foreground = new SolidColorBrush(Colors.Black);
            }
            else if (!downloadInProgress && !config.gameIsInstalled)
            {
                installBtnText.Text = "安装游戏";
                installBtn.Background = new SolidColorBrush(Color.FromRgb(246, 192, 0));
                installBtn.Foreground = new SolidColorBrush(Colors.Black);
            }
            else if (zalsavelProcess != null)
            {
                installBtnText.Text = "停止游戏";
                installBtn.Background = new SolidColorBrush(Color.FromRgb(201, 34, 16));
            }
            else if (updateAvailable && !downloadInProgress && !gameIsRunning)
            {
                installBtnText.Text = "更新游戏";
                installBtn.Background = new SolidColorBrush(Color.FromRgb(246, 192, 0));
                installBtn.Foreground = new SolidColorBrush(Colors.Black);
            }
            else if (repairInProgress)
            {
                installBtnText.Text = "...";
                installBtn.Background = new SolidColorBrush(Color.FromRgb(48, 48, 48));
                installBtn.Foreground = new SolidColorBrush(Color.FromRgb(110, 119, 131));
            }
        }

        /// <summary>
        /// The download bar takes the place of the playtime, last-played and misc button areas.
        /// </summary>
        private void ToggleDownloadBarVisibility(bool visible)
        {
            if (visible)
            {
                downloadBar.Visibility = Visibility.Visible;
                lastPlayed.Visibility = Visibility.Hidden;
                playtime.Visibility = Visibility.Hidden;
                miscButtons.Visibility = Visibility.Hidden;
            }
            else
            {
                downloadBar.Visibility = Visibility.Hidden;
                playtime.Visibility = Visibility.Visible;
                lastPlayed.Visibility = Visibility.Visible;
                miscButtons.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Progress is downloaded / total * 100. At a total of 1073741824 bytes (2^30) and above,
        /// sizes show in GB, below it in MB (1048576 = 2^20); e.g. 536870912 of 2147483648 bytes
        /// shows "0.5/2.0 GB". Speed is the last second's bytes / 1024 / 1024, shown as MB/s.
        /// </summary>
        private void timerTick(object? state, EventArgs args)
        {
            downloadProgress.Value = (double)downloadedAmount / totalDownloadSize * 100;

            if (totalDownloadSize >= 1073741824)
            {
                downloadText.Text = string.Format("{0:F1}", downloadedAmount / 1073741824f) + "/" + string.Format("{0:F1}", totalDownloadSize / 1073741824f) +
                                    " GB (" + string.Format("{0:F1}", downloadSpeed / 1024 / 1024) + " MB/s)";
            }
            else if (totalDownloadSize < 1073741824)
            {
                downloadText.Text = string.Format("{0:F1}", downloadedAmount / 1048576f) + "/" + string.Format("{0:F1}", totalDownloadSize / 1048576f) +
                                    " MB (" + string.Format("{0:F1}", downloadSpeed / 1024 / 1024) + " MB/s)";
            }

            // Reset so the next tick shows only the following second's bytes.
            downloadSpeed = 0;
        }

        /// <summary>
        /// Flags and the process field are reset directly; control changes are marshalled to the UI
        /// thread when Exited arrives on another thread.
        /// </summary>
        private void ZalsavelProcessEnded(object? sender, EventArgs args)
        {
            zalsavelProcess = null;
            gameIsRunning = false;
            playtimeTimer.Stop();
            config.lastPlayed = DateTime.Now;
            
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(UpdateInstallButton, DispatcherPriority.Normal);
                Dispatcher.Invoke(() => uninstallGameBtn.IsEnabled = true, DispatcherPriority.Normal);
                Dispatcher.Invoke(() => repairGameBtn.IsEnabled = true, DispatcherPriority.Normal);
                Dispatcher.Invoke(() => gameInstallPathBtn.IsEnabled = true, DispatcherPriority.Normal);
                Dispatcher.Invoke(() => lastPlayedText.Text = DateTime.Now.ToString(), DispatcherPriority.Normal);
            }
            else
            {
                UpdateInstallButton();
                lastPlayedText.Text = DateTime.Now.ToString();
                uninstallGameBtn.IsEnabled = true;
                repairGameBtn.IsEnabled = true;
                gameInstallPathBtn.IsEnabled = true;
            }
        }

        /// <summary>
        /// Resolves the path against the install folder and checks it starts with the folder plus a
        /// trailing separator, so "GameInstall2\\x" is not taken as inside "GameInstall"; e.g.
        /// "..\\x.exe" resolves outside and returns false. Case is ignored; a path that cannot be
        /// resolved returns false.
        /// </summary>
        private static bool IsInsideInstallFolder(string relativePath)
        {
            try
            {
                var basePath = Path.TrimEndingDirectorySeparator(Path.GetFullPath(config.gameInstall)) + Path.DirectorySeparatorChar;
                var fullPath = Path.GetFullPath(config.gameInstall + "\\" + relativePath);
                return fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Adds to totalDownloadSize rather than setting it; callers zero it first or rely on the
        /// previous operation's reset.
        /// </summary>
        private static void GetDownloadSize(List<FileHash> files)
        {
            for (int i = 0; i < files.Count; i++)
            {
                totalDownloadSize += files[i].size;
            }
        }

        /// <summary>
        /// When the server reports a higher version and the user agrees, update.zip is downloaded
        /// into the base directory with progress sized from launcherInfo.size; on success the
        /// updater executable is started and this app shuts down, on failure the bar and counters
        /// are reset.
        /// </summary>
        private async void CheckForLauncherUpdate()
        {
            if (launcherInfo.version > launcherVersion)
            {
                if (System.Windows.Forms.MessageBox.Show("已检测到新版本，是否更新？", "OG:BG 启动器",
                        System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Question) ==
                    System.Windows.Forms.DialogResult.Yes)
                {
                    totalDownloadSize = launcherInfo.size;
                    ToggleDownloadBarVisibility(true);
                    var timer = new DispatcherTimer();
                    timer.Interval = TimeSpan.FromSeconds(1);
                    timer.Tick += timerTick;
                    timer.Start();
                    var downloaded = await DownloadFileAsync(config.webServerIp + "launcher/update.zip", AppContext.BaseDirectory + "\\update.zip", cancellationToken.Token);
                    timer.Stop();
                    if (!downloaded)
                    {
                        ToggleDownloadBarVisibility(false);
                        downloadedAmount = 0;
                        totalDownloadSize = 0;
                        return;
                    }
                    
                    Process.Start(AppContext.BaseDirectory + "Updater\\Updater.exe");
                    Application.Current.Shutdown();
                }
            }
        }
        
        private void settingsBtnClick(object sender, RoutedEventArgs e)
        {
            inMainPage = false;
            UpdatePage();
        }

        /// <summary>
        /// A value under the current user's Run key makes Windows start the launcher at logon; the
        /// quotes keep a path with spaces intact.
        /// </summary>
        private void startOnBootChecked(object sender, RoutedEventArgs e)
        {
            using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run", true);
            key.SetValue("OG:BG Launcher", "\"" + Process.GetCurrentProcess().MainModule.FileName + "\"");
        }

        /// <summary>
        /// RegistryKey.DeleteValue(name) throws when the value is missing, so it is only deleted if
        /// present.
        /// </summary>
        private void startOnBootUnchecked(object sender, RoutedEventArgs e)
        {
            using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run", true);
            if (key.GetValueNames().Contains("OG:BG Launcher"))
                key.DeleteValue("OG:BG Launcher");
        }

        private void playBtnClick(object sender, RoutedEventArgs e)
        {
            inMainPage = true;
            UpdatePage();
        }

        /// <summary>
        /// Only an empty folder is accepted as install path; the choice goes to config and the text
        /// box, and SaveConfig later reads it back from the text box.
        /// </summary>
        private void gameInstallBtnClick(object sender, RoutedEventArgs e)
        {
            using (var dialog = new System.Windows.Forms.FolderBrowserDialog())
            {
                System.Windows.Forms.DialogResult result = dialog.ShowDialog();
                if (result == System.Windows.Forms.DialogResult.OK)
                {
                    if (!Directory.EnumerateFileSystemEntries(dialog.SelectedPath).Any())
                    {
                        config.gameInstall = dialog.SelectedPath;
                        gamePathTextBox.Text = dialog.SelectedPath;
                    }
                    else if (Directory.EnumerateFileSystemEntries(dialog.SelectedPath).Any())
                    {
                        MessageBox.Show("请选择空文件夹！", "OG:BG 启动器", MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                }
            }
        }

        /// <summary>
        /// Returns the body only for a success status and an empty string otherwise; a thrown
        /// exception also shows a connection error box. ConfigureAwait(false) lets the rest run off
        /// the UI thread, which is what lets the constructor's blocking .Result calls complete.
        /// </summary>
        private static async Task<string> Get(string url)
        {
            try
            {
                HttpResponseMessage response = await client.GetAsync(url).ConfigureAwait(false);
                string results = await response.Content.ReadAsStringAsync();
                return (response.IsSuccessStatusCode) ? results : string.Empty;
            }
            catch
            {
                MessageBox.Show("无法连接服务器，请检查网络。", "OG:BG 启动器", MessageBoxButton.OK, MessageBoxImage.Error);
                return String.Empty;
            }
        }

        /// <summary>
        /// Replaces the whole config object with the file's contents and copies the settings into
        /// their controls.
        /// </summary>
        private void LoadConfig()
        {
            config = JsonSerializer.Deserialize<Config>(File.ReadAllText(configPath));
            gamePathTextBox.Text = config?.gameInstall;
            startOnBootCheck.IsChecked = config?.startOnBoot;
            startMinimizedCheck.IsChecked = config?.startMinimized;
        }

        /// <summary>
        /// The install path is taken from the text box, so that box decides the stored path. The
        /// (bool) casts require both checkboxes to have a non-null IsChecked.
        /// </summary>
        private void SaveConfig()
        {
            config.gameInstall = gamePathTextBox.Text;
            config.startOnBoot = (bool) startOnBootCheck.IsChecked;
            config.startMinimized = (bool) startMinimizedCheck.IsChecked;
            File.WriteAllText(configPath, JsonSerializer.Serialize(config));
        }
        
        /// <summary>
        /// Lets the borderless window be dragged by holding the left mouse button on the border.
        /// </summary>
        private void Border_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if(e.LeftButton == MouseButtonState.Pressed)
                DragMove();
        }
        
        private void closeBtnClick(object sender, RoutedEventArgs e)
        {
            Application.Current.Shutdown();
        }

        private void minimizeBtnClick(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        /// <summary>
        /// SaveConfig is called only here, so playtime, last played, install state and settings are
        /// persisted only when the window closes.
        /// </summary>
        private void windowIsClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            SaveConfig();
        }

        /// <summary>
        /// Returns the MD5 as 32 lowercase hex characters without dashes, the form compared against
        /// manifest hashes during repair.
        /// </summary>
        private static async Task<string> GetMD5(string filename)
        {
            using(var md5 = MD5.Create())
            {
                using(var stream = File.OpenRead(filename))
                {
                    return BitConverter.ToString(await md5.ComputeHashAsync(stream)).Replace("-", "").ToLowerInvariant();
                }
            }
        }
        
        /// <summary>
        /// Shows the line number and method of the last frame in the exception's stack trace (the
        /// outermost method it passed through) with the message and an optional extra note; the
        /// line number reads 0 when no symbol file is available.
        /// </summary>
        private static void ShowExceptionMessage(Exception ex, string customMessage = "") 
        {
            var trace = new StackTrace(ex, true);
            var frame = trace.GetFrame(trace.FrameCount - 1);
            
            MessageBox.Show($"第 {frame.GetFileLineNumber()} 行: {frame.GetMethod()}: {ex.Message}" + System.Environment.NewLine + customMessage, "OG:BG 启动器", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
