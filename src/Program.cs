/*
 * Compares the installed version with a remote version file, downloads every missing numbered
 * patch archive concurrently with retries, and then extracts the archives into an extract
 * directory in ascending version order. Main creates a PatchDownloader, runs
 * CheckAndDownloadPatches and exits with code 1 on failure. The downloader reads its settings from
 * an INI file, which it writes with defaults when the file is missing or blank. It takes the
 * current version from Version.dat in the extract directory when that file parses, and otherwise
 * from the config. It writes the version it reached back to the config only in the second case.
 * Download tasks share per-version byte counters, and these feed throttled PatchProgress reports
 * and a locked log.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace solneto
{
    internal class Program
    {
        private static async Task Main()
        {
            Console.WriteLine("Z4 Patch Downloader v1.0");
            Console.WriteLine("=========================");
            Console.WriteLine("Initializing patch downloader...");
            // Declared outside the try so the finally can dispose whatever was constructed,
            // including nothing if the constructor threw.
            PatchDownloader downloader = null;
            try
            {
                downloader = new PatchDownloader();
                bool success = await downloader.CheckAndDownloadPatches();
                if (success)
                {
                    Console.WriteLine("\nPatch download completed successfully!");
                }
                else
                {
                    Console.WriteLine("\nPatch download failed. Please check the logs above.");
                    // Environment.Exit ends the process here, so the key-press prompt below is
                    // only reached after a successful run.
                    Environment.Exit(1);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Fatal error: " + ex.Message);
                Environment.Exit(1);
            }
            finally
            {
                downloader?.Dispose();
            }
            WaitForExit();
        }

        private static void WaitForExit()
        {
            // Skips the prompt when input is redirected, where ReadKey would fail; the catch also
            // covers hosts with no console to read from.
            if (Console.IsInputRedirected) return;
            Console.WriteLine("\nPress any key to exit...");
            try { Console.ReadKey(); } catch (InvalidOperationException) { }
        }
    }

    public enum PatchPhase { Measuring, Downloading, Extracting }

    // Running total across all patches; drives bar/percent/speed/ETA.
    public struct PatchProgress
    {
        public readonly PatchPhase Phase;
        public readonly int Version;        // patch currently being worked on
        public readonly long ReceivedBytes; // downloaded bytes so far
        public readonly long TotalBytes;    // 0 if sizes are unknown
        public readonly int FilesCompleted;
        public readonly int FilesTotal;
        public readonly double BytesPerSecond;

        public PatchProgress(
            PatchPhase phase, int version,
            long receivedBytes, long totalBytes,
            int filesCompleted, int filesTotal,
            double bytesPerSecond)
        {
            Phase = phase;
            Version = version;
            ReceivedBytes = receivedBytes;
            TotalBytes = totalBytes;
            FilesCompleted = filesCompleted;
            FilesTotal = filesTotal;
            BytesPerSecond = bytesPerSecond;
        }

        /// <summary>
        /// Uses bytes when a measured total exists, and otherwise files done out of files total,
        /// clamped to 1; e.g. TotalBytes 0 with 3 of 4 files done gives 0.75, and received bytes
        /// above the measured total still report 1.0.
        /// </summary>
        public double Fraction =>
            TotalBytes > 0
                ? Math.Min(1.0, (double)ReceivedBytes / TotalBytes)
                : (FilesTotal > 0
                    ? Math.Min(1.0, (double)FilesCompleted / FilesTotal)
                    : 0.0);
    }

    public class PatchDownloader : IDisposable
    {
        private readonly HttpClient _httpClient;
        private readonly string _configPath;
        private readonly IniFile _config;

        private readonly string _versionCheckUrl;
        private readonly string _patchBaseUrl;
        private readonly string _downloadPath;
        private readonly string _extractPath;
        /// <summary>
        /// Guaranteed to end with a directory separator, so a prefix test against it cannot match a
        /// sibling such as "extract2".
        /// </summary>
        private readonly string _extractRoot;   // normalized _extractPath, for zip-slip checks
        private readonly string _installedVersionPath;
        /// <summary>
        /// True when Version.dat parsed to a non-negative number; the config's CurrentVersion is
        /// then neither used nor updated.
        /// </summary>
        private readonly bool _versionFromInstall;
        private readonly int _currentVersion;   // our install's version
        private readonly int _maxParallelDownloads;
        private readonly int _retryAttempts;
        private readonly int _retryDelayMs;
        private readonly bool _enableProgressLogging;

        public const string DefaultPatchBaseUrl = "https://download.patchserver.example/";
        public const string DefaultVersionCheckUrl = "https://download.patchserver.example/GSP_Version.txt";
        public const string InstalledVersionFileName = "Version.dat";

        // Progress sink for log messages. Defaults to the console.
        public Action<string> Logger { get; set; }

        // Optional byte-level progress sink. Null = no byte progress.
        public IProgress<PatchProgress> Progress { get; set; }

        public int CurrentVersion => _currentVersion;

        /// <summary>
        /// Order matters here: the default config must exist before IniFile loads it, and the
        /// extract path must be resolved before Version.dat is read. Logger cannot be set until the
        /// constructor returns, so messages logged during construction always go to the console.
        /// </summary>
        public PatchDownloader(string configPath = "config.ini", string extractPathOverride = null)
        {
            _configPath = configPath;
            _httpClient = new HttpClient();

            CreateDefaultConfigIfNotExists();
            _config = new IniFile(_configPath);

            _versionCheckUrl = GetConfigValue("Settings", "VersionCheckUrl", DefaultVersionCheckUrl);
            _patchBaseUrl = GetConfigValue("Settings", "PatchBaseUrl", DefaultPatchBaseUrl);
            _downloadPath = GetConfigValue("Settings", "DownloadPath", "patch/");
            _extractPath = string.IsNullOrWhiteSpace(extractPathOverride)
                ? GetConfigValue("Settings", "ExtractPath", "extract/")
                : extractPathOverride;
            // GetFullPath resolves a relative ExtractPath against the process's current working
            // directory.
            _installedVersionPath = Path.Combine(Path.GetFullPath(_extractPath), InstalledVersionFileName);
            int installedVersion = ReadInstalledVersion();
            _versionFromInstall = installedVersion >= 0;
            _currentVersion = _versionFromInstall
                ? installedVersion
                : GetConfigInt("Settings", "CurrentVersion", 0);
            // Clamps invalid config values, e.g. MaxParallelDownloads=0 becomes 1,
            // RetryAttempts=-2 becomes 1 and a negative RetryDelayMs becomes 0.
            _maxParallelDownloads = Math.Max(1, GetConfigInt("Settings", "MaxParallelDownloads", 5));
            _retryAttempts = Math.Max(1, GetConfigInt("Settings", "RetryAttempts", 3));
            _retryDelayMs = Math.Max(0, GetConfigInt("Settings", "RetryDelayMs", 2000));
            _enableProgressLogging = GetConfigBool("Advanced", "EnableProgressLogging", true);

            // Set user agent and timeout
            _httpClient.DefaultRequestHeaders.Add("User-Agent", GetConfigValue("Advanced", "UserAgent", "SolneTo/1.0"));
            // Any TimeoutMs below one second is raised to 1000 ms; the timeout applies to each
            // request, including a whole streamed download.
            _httpClient.Timeout = TimeSpan.FromMilliseconds(Math.Max(1000, GetConfigInt("Advanced", "TimeoutMs", 30000)));

            // Both directories are created up front, so later file writes and the extract root
            // computation do not fail on a missing folder.
            Directory.CreateDirectory(_downloadPath);
            Directory.CreateDirectory(_extractPath);

            _extractRoot = Path.GetFullPath(_extractPath);
            if (!_extractRoot.EndsWith(Path.DirectorySeparatorChar.ToString()))
                _extractRoot += Path.DirectorySeparatorChar;
        }

        /// <summary>
        /// An empty or absent value falls back to the default, so "PatchBaseUrl=" behaves like a
        /// missing key.
        /// </summary>
        private string GetConfigValue(string section, string key, string defaultValue)
        {
            try
            {
                string value = _config[section, key];
                return string.IsNullOrEmpty(value) ? defaultValue : value;
            }
            catch
            {
                return defaultValue;
            }
        }

        /// <summary>
        /// Unparsable text falls back to the default; e.g. "abc" yields the default and " 7 "
        /// yields 7.
        /// </summary>
        private int GetConfigInt(string section, string key, int defaultValue)
        {
            string value = GetConfigValue(section, key, defaultValue.ToString());
            return int.TryParse(value.Trim(), out int result) ? result : defaultValue;
        }

        /// <summary>
        /// bool.TryParse accepts "true" or "false" in any case; values like "1" or "yes" fall back
        /// to the default.
        /// </summary>
        private bool GetConfigBool(string section, string key, bool defaultValue)
        {
            string value = GetConfigValue(section, key, defaultValue.ToString());
            return bool.TryParse(value.Trim(), out bool result) ? result : defaultValue;
        }

        private readonly object _logLock = new object();

        // Serializes through a lock because patches download in parallel.
        private void Log(string message)
        {
            lock (_logLock)
            {
                if (Logger != null) Logger(message);
                else Console.WriteLine(message);
            }
        }

        /// <summary>
        /// Routine per-file messages go through here so EnableProgressLogging=false silences them,
        /// while failures still go straight to Log.
        /// </summary>
        private void LogProgress(string message)
        {
            if (_enableProgressLogging)
                Log(message);
        }

        private readonly object _progressLock = new object();
        /// <summary>
        /// Each download task writes only its own version's key, and ReportProgress sums all the
        /// values to get the overall received count.
        /// </summary>
        private readonly ConcurrentDictionary<int, long> _receivedByVersion =
            new ConcurrentDictionary<int, long>();
        private long _totalBytes;
        private int _filesTotal;
        private int _filesCompleted;
        /// <summary>
        /// A value of 0 means no report has been made yet, and speed is not computed until a later
        /// report.
        /// </summary>
        private int _lastReportTick;
        private long _lastReportedBytes;
        private double _bytesPerSecond;

        // Throttled: at most 10 reports/second, so progress I/O never slows
        // the download loops.
        private void ReportProgress(int version, PatchPhase phase, bool force)
        {
            var progress = Progress;
            if (progress == null) return;
            // Environment.TickCount wraps around, so the unchecked subtractions below still give
            // the right interval across a wrap.
            int now = Environment.TickCount;
            lock (_progressLock)
            {
                // Forced reports bypass the 100 ms throttle; they are used for phase changes and
                // completed files.
                if (!force && unchecked(now - _lastReportTick) < ProgressIntervalMs)
                    return;
                long total = 0;
                foreach (long received in _receivedByVersion.Values)
                    total += received;
                double elapsed = unchecked(now - _lastReportTick) / 1000.0;
                // The first report has no baseline, so it only records the tick and byte count for
                // the next one.
                if (elapsed > 0 && _lastReportTick != 0)
                {
                    // For example, 500,000 new bytes in 0.1 s gives an instant speed of 5,000,000
                    // B/s, and with a previous speed of 4,000,000 the smoothed value becomes
                    // 4,300,000.
                    double instant = (total - _lastReportedBytes) / elapsed;
                    // Smooth the speed so ETA doesn't jump around.
                    _bytesPerSecond = _bytesPerSecond > 0
                        ? _bytesPerSecond * 0.7 + instant * 0.3
                        : instant;
                }
                _lastReportTick = now;
                _lastReportedBytes = total;
                // Reporting inside the lock keeps reports ordered and stops two tasks from
                // updating the speed baseline at once. Math.Max keeps speed non-negative, because
                // a failed attempt resets its bytes and the total can then drop.
                progress.Report(new PatchProgress(
                    phase, version, total, _totalBytes,
                    _filesCompleted, _filesTotal,
                    Math.Max(0, _bytesPerSecond)));
            }
        }

        private const int ProgressIntervalMs = 100;

        /// <summary>
        /// Replaces the version's running byte count with its measured size, so cached and
        /// unpublished patches, which read no bytes, still add up to _totalBytes. When no sizes
        /// were measured this is 0.
        /// </summary>
        private void CompleteVersion(int version, long measuredSize, PatchPhase phase)
        {
            _receivedByVersion[version] = measuredSize;
            // Interlocked because several download tasks finish concurrently.
            Interlocked.Increment(ref _filesCompleted);
            ReportProgress(version, phase, true);
        }

        private void CreateDefaultConfigIfNotExists()
        {
            // A file that exists but holds only whitespace is treated as missing and overwritten
            // with the defaults.
            bool configNeedsCreation = !File.Exists(_configPath) ||
                                      (File.Exists(_configPath) && string.IsNullOrWhiteSpace(File.ReadAllText(_configPath)));

            if (configNeedsCreation)
            {
                Log("Config file not found or empty. Creating default config.ini...");

                var defaultConfig = new StringBuilder();
                defaultConfig.AppendLine("[Settings]");
                defaultConfig.AppendLine("VersionCheckUrl=https://download.patchserver.example/GSP_Version.txt");
                defaultConfig.AppendLine("PatchBaseUrl=https://download.patchserver.example/");
                defaultConfig.AppendLine("CurrentVersion=0");
                defaultConfig.AppendLine("DownloadPath=patch/");
                defaultConfig.AppendLine("ExtractPath=extract/");
                defaultConfig.AppendLine("MaxParallelDownloads=5");
                defaultConfig.AppendLine("RetryAttempts=3");
                defaultConfig.AppendLine("RetryDelayMs=2000");
                defaultConfig.AppendLine("");
                defaultConfig.AppendLine("[Advanced]");
                defaultConfig.AppendLine("UserAgent=SolneTo/1.0");
                defaultConfig.AppendLine("TimeoutMs=30000");
                defaultConfig.AppendLine("EnableProgressLogging=true");
                // These values match the defaults the constructor passes to GetConfigValue, so the
                // file only makes them visible and editable.
                File.WriteAllText(_configPath, defaultConfig.ToString(), Encoding.UTF8);
                Log("Default config.ini created successfully!");
            }
        }

        /// <summary>
        /// Runs the phases in a fixed order: fetch the latest version, measure sizes, download
        /// everything, then apply patches in order. Any exception is logged and turned into false
        /// instead of escaping to the caller.
        /// </summary>
        public async Task<bool> CheckAndDownloadPatches()
        {
            try
            {
                Log("Checking for updates...");

                int latestVersion = await GetLatestVersion();
                if (latestVersion == -1)
                {
                    Log("Failed to get latest version information.");
                    return false;
                }

                Log($"Current version: {_currentVersion} (from {(_versionFromInstall ? InstalledVersionFileName : "[Settings]CurrentVersion")})");
                Log($"Latest version: {latestVersion}");

                // Also covers a server version lower than the local one, which is treated as up to
                // date.
                if (latestVersion <= _currentVersion)
                {
                    Log("No updates available.");
                    return true;
                }

                // For example, current 3 and latest 7 give Range(4, 4), which is the versions 4,
                // 5, 6 and 7.
                var versions = Enumerable.Range(_currentVersion + 1, latestVersion - _currentVersion).ToList();
                Log($"Checking {versions.Count} patches (v{versions.First()}-v{versions.Last()}).");

                // Measure first to show byte progress. Null when sizes can't
                // be determined — callers then see file-count progress instead.
                var sizes = await MeasurePatchSizes(versions);

                // Downloads must all finish before extraction begins, because patches are only
                // applied after every download task has returned a state.
                var states = await DownloadPatchesInParallel(versions, sizes);
                int newVersion = ApplyPatchesInOrder(versions, states);

                // Adopt every patch that was applied, even if a later one
                // failed; a rerun continues from the adopted version.
                if (newVersion > _currentVersion && !_versionFromInstall)
                    UpdateConfigVersion(newVersion);

                // A partial run returns false, so Main exits with code 1 even though some patches
                // were applied and recorded.
                bool allApplied = newVersion == latestVersion;
                Log(allApplied
                    ? "All patches applied successfully!"
                    : $"Stopped at version {newVersion}; rerun to continue from there.");
                return allApplied;
            }
            catch (Exception ex)
            {
                Log($"Error during patch download: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Resets the shared progress counters, so it must run before downloading starts. It then
        /// sends HEAD requests, bounded by MaxParallelDownloads. A 404 counts as 0 bytes. Any other
        /// failure, or a missing Content-Length, gives -1, and a single -1 makes the whole result
        /// null and leaves _totalBytes at 0.
        /// </summary>
        private async Task<Dictionary<int, long>> MeasurePatchSizes(List<int> versions)
        {
            _filesTotal = versions.Count;
            _filesCompleted = 0;
            _receivedByVersion.Clear();
            _totalBytes = 0;
            // A forced report shows the Measuring phase before any network call; an empty list
            // reports version 0.
            ReportProgress(versions.Count > 0 ? versions[0] : 0,
                PatchPhase.Measuring, true);
            var semaphore = new SemaphoreSlim(_maxParallelDownloads);

            var measurements = await Task.WhenAll(versions.Select(async version =>
            {
                await semaphore.WaitAsync();
                try
                {
                    using (var request = new HttpRequestMessage(HttpMethod.Head, GetPatchUrl(version)))
                    using (var response = await _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead))
                    {
                        if (response.StatusCode == HttpStatusCode.NotFound)
                            return new KeyValuePair<int, long>(version, 0L);
                        if (!response.IsSuccessStatusCode)
                            return new KeyValuePair<int, long>(version, -1L);
                        return new KeyValuePair<int, long>(version, response.Content.Headers.ContentLength ?? -1L);
                    }
                }
                catch
                {
                    return new KeyValuePair<int, long>(version, -1L);
                }
                finally
                {
                    semaphore.Release();
                }
            }));

            var sizes = new Dictionary<int, long>();
            long total = 0;
            foreach (var measurement in measurements)
            {
                if (measurement.Value < 0)
                {
                    LogProgress("Patch sizes are unavailable; showing progress by file count.");
                    return null;
                }
                sizes[measurement.Key] = measurement.Value;
                total += measurement.Value;
            }
            _totalBytes = total;
            // 1048576 is bytes per MiB; e.g. sizes of 10 MiB, 0 and 5 MiB log "3 patches, 15.0 MB
            // to download."
            LogProgress($"{versions.Count} patches, {total / 1048576.0:F1} MB to download.");
            return sizes;
        }

        // The install version is the first field; everything after it
        // (date, etc.) is ignored.
        private static int ParseVersionLine(string text)
        {
            // Returns -1 for empty text, and also when the first whitespace-separated field is not
            // an integer; e.g. "42\textra\n" gives 42, while "v42" gives -1.
            if (string.IsNullOrWhiteSpace(text)) return -1;
            string[] fields = text.Trim().Split(new[] { '\t', ' ', '\r', '\n' },
                StringSplitOptions.RemoveEmptyEntries);
            if (fields.Length < 1) return -1;
            return int.TryParse(fields[0], out int version) ? version : -1;
        }

        /// <summary>
        /// Any network or HTTP error is caught and returned as -1, which the caller treats as a
        /// failed check.
        /// </summary>
        public async Task<int> GetLatestVersion()
        {
            try
            {
                string content = await _httpClient.GetStringAsync(_versionCheckUrl);
                int version = ParseVersionLine(content);
                if (version < 0)
                    Log($"Unrecognized version file contents: '{content.Trim()}'");
                return version;
            }
            catch (Exception ex)
            {
                Log($"Error getting latest version: {ex.Message}");
                return -1;
            }
        }

        // Returns -1 when the file is absent or unreadable.
        private int ReadInstalledVersion()
        {
            try
            {
                if (!File.Exists(_installedVersionPath)) return -1;
                return ParseVersionLine(File.ReadAllText(_installedVersionPath));
            }
            catch (Exception ex)
            {
                Log($"Could not read {InstalledVersionFileName}: {ex.Message}");
                return -1;
            }
        }

        /// <summary>
        /// The base URL is concatenated as is, so PatchBaseUrl must end with '/'; version 12
        /// requests "…qualelin_GSP_patch_12.Zip".
        /// </summary>
        private string GetPatchUrl(int version)
        {
            return $"{_patchBaseUrl}qualelin_GSP_patch_{version}.Zip";
        }

        private string GetPatchPath(int version)
        {
            return Path.Combine(_downloadPath, $"qualelin_GSP_patch_{version}.Zip");
        }

        private enum PatchState { Ready, NotFound, Failed }

        // Downloads concurrently (bounded by MaxParallelDownloads), but never
        // extracts here — patches must be applied in version order afterwards.
        private async Task<Dictionary<int, PatchState>> DownloadPatchesInParallel(
            List<int> versions, Dictionary<int, long> measuredSizes)
        {
            // This is a separate semaphore from the one used for measuring, so each phase runs up
            // to MaxParallelDownloads requests at a time.
            var semaphore = new SemaphoreSlim(_maxParallelDownloads);
            var tasks = versions.Select(async version =>
            {
                var state = await DownloadPatchWithRetry(version, semaphore, measuredSizes);
                return new KeyValuePair<int, PatchState>(version, state);
            });
            var results = await Task.WhenAll(tasks);
            // Versions come from Enumerable.Range and are unique, so ToDictionary cannot hit a
            // duplicate key.
            return results.ToDictionary(pair => pair.Key, pair => pair.Value);
        }

        /// <summary>
        /// The semaphore slot is held across all attempts and retry delays, so a retrying patch
        /// keeps one of the parallel slots until it finishes. A 404 returns NotFound at once
        /// without retrying. Other failures are retried up to RetryAttempts times before the patch
        /// returns Failed.
        /// </summary>
        private async Task<PatchState> DownloadPatchWithRetry(
            int version, SemaphoreSlim semaphore, Dictionary<int, long> measuredSizes)
        {
            await semaphore.WaitAsync();
            if (measuredSizes == null || !measuredSizes.TryGetValue(version, out long measured))
                measured = 0;
            try
            {
                string url = GetPatchUrl(version);
                string filePath = GetPatchPath(version);
                string fileName = Path.GetFileName(filePath);

                // A cached file is reused only if it opens as a zip with at least one entry;
                // anything else is deleted and downloaded again.
                if (File.Exists(filePath))
                {
                    if (IsValidZip(filePath))
                    {
                        LogProgress("Using cached " + fileName);
                        CompleteVersion(version, measured, PatchPhase.Downloading);
                        return PatchState.Ready;
                    }
                    // Left behind by an interrupted download.
                    Log("Discarding incomplete " + fileName);
                    TryDelete(filePath);
                }

                // Download to a temp name and rename on success, so an
                // interrupted download never leaves a partial archive at the
                // final path.
                string tempPath = filePath + ".part";

                for (int attempt = 1; attempt <= _retryAttempts; attempt++)
                {
                    try
                    {
                        LogProgress($"Downloading {fileName} (attempt {attempt}/{_retryAttempts})");
                        using (var response = await _httpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead))
                        {
                            // The channel may not publish this version — skip
                            // it rather than counting it as pending work.
                            if (response.StatusCode == HttpStatusCode.NotFound)
                            {
                                LogProgress($"{fileName} is not published on this channel, skipping");
                                CompleteVersion(version, measured, PatchPhase.Downloading);
                                return PatchState.NotFound;
                            }

                            // Any other non-success status throws here; the catch below handles it
                            // and the loop retries.
                            response.EnsureSuccessStatusCode();

                            using (var contentStream = await response.Content.ReadAsStreamAsync())
                            using (var fileStream = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None, 81920, true))
                            {
                                var buffer = new byte[81920];
                                long received = 0;
                                int read;

                                while ((read = await contentStream.ReadAsync(buffer, 0, buffer.Length)) > 0)
                                {
                                    await fileStream.WriteAsync(buffer, 0, read);
                                    received += read;
                                    // Stores the running total for this attempt, not a delta, so
                                    // resetting it to 0 on failure cleanly restarts this version's
                                    // count.
                                    _receivedByVersion[version] = received;
                                    ReportProgress(version, PatchPhase.Downloading, false);
                                }
                            }
                        }

                        // Verify the zip itself rather than comparing sizes.
                        if (!IsValidZip(tempPath))
                            throw new InvalidDataException("downloaded file is not a readable archive");

                        // The old file is deleted first, because File.Move(string, string) throws
                        // if the destination already exists.
                        TryDelete(filePath);
                        File.Move(tempPath, filePath);

                        LogProgress($"Successfully downloaded {fileName}");
                        CompleteVersion(version, measured, PatchPhase.Downloading);
                        return PatchState.Ready;
                    }
                    catch (Exception ex)
                    {
                        // Removes the partial file and zeroes this version's bytes, so the overall
                        // progress drops what was discarded. The delay happens only between
                        // attempts, not after the last one.
                        TryDelete(tempPath);
                        _receivedByVersion[version] = 0;
                        Log($"Attempt {attempt} failed for {fileName}: {ex.Message}");
                        if (attempt < _retryAttempts)
                        {
                            await Task.Delay(_retryDelayMs);
                        }
                    }
                }

                Log($"Failed to download {fileName} after {_retryAttempts} attempts");
                return PatchState.Failed;
            }
            finally
            {
                semaphore.Release();
            }
        }

        // Extracts ready patches in version order; returns the new install
        // version. Stops at the first failure so the install stays coherent.
        private int ApplyPatchesInOrder(List<int> versions, Dictionary<int, PatchState> states)
        {
            // NotFound versions count as applied, so the version moves past numbers the channel
            // does not publish. For example, states 4 Ready, 5 NotFound, 6 Failed and 7 Ready
            // return 5, and 7 is never extracted.
            int applied = _currentVersion;
            foreach (int version in versions.OrderBy(v => v))
            {
                var state = states[version];
                if (state == PatchState.Failed)
                {
                    Log($"Version {version} could not be downloaded; stopping here.");
                    break;
                }
                if (state == PatchState.NotFound)
                {
                    applied = version;
                    continue;
                }

                string filePath = GetPatchPath(version);
                // A forced report marks the switch to the Extracting phase for each patch,
                // regardless of the throttle.
                ReportProgress(version, PatchPhase.Extracting, true);
                if (!ExtractZipFile(filePath, Path.GetFileName(filePath)))
                {
                    Log($"Version {version} could not be extracted; stopping here.");
                    break;
                }
                applied = version;
            }
            return applied;
        }


        /// <summary>
        /// Turns any extraction exception into false, so ApplyPatchesInOrder stops instead of
        /// aborting the whole run.
        /// </summary>
        private bool ExtractZipFile(string zipFilePath, string fileName)
        {
            try
            {
                LogProgress("Extracting " + fileName + " to " + _extractPath + "...");
                ExtractZipWithOverwrite(zipFilePath, _extractPath);
                LogProgress("Successfully extracted " + fileName);
                return true;
            }
            catch (Exception ex)
            {
                Log("Error extracting " + fileName + ": " + ex.Message);
                return false;
            }
        }

        // Overwrites existing files and rejects entries that point outside
        // the extract directory.
        private void ExtractZipWithOverwrite(string zipFilePath, string extractPath)
        {
            using (var archive = ZipFile.OpenRead(zipFilePath))
            {
                foreach (var entry in archive.Entries)
                {
                    // GetFullPath resolves ".." segments, so an entry like "../x.txt" lands
                    // outside _extractRoot and throws. Entries extracted before the rejected one
                    // stay on disk.
                    string destinationPath = Path.GetFullPath(Path.Combine(extractPath, entry.FullName));
                    if (!destinationPath.StartsWith(_extractRoot, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException("archive entry '" + entry.FullName + "' points outside the extract directory");

                    // An entry with an empty Name is a directory entry, meaning its full name ends
                    // with '/'.
                    if (string.IsNullOrEmpty(entry.Name))
                    {
                        Directory.CreateDirectory(destinationPath);
                        continue;
                    }
                    string directory = Path.GetDirectoryName(destinationPath);
                    if (!string.IsNullOrEmpty(directory))
                        Directory.CreateDirectory(directory);
                    // The true argument overwrites existing files, so each later patch replaces
                    // files from earlier ones.
                    entry.ExtractToFile(destinationPath, true);
                }
            }
        }

        /// <summary>
        /// A file whose zip structure cannot be read throws and yields false, and an archive with
        /// zero entries is also rejected.
        /// </summary>
        private static bool IsValidZip(string path)
        {
            try
            {
                using (var archive = ZipFile.OpenRead(path))
                    return archive.Entries.Count > 0;
            }
            catch
            {
                return false;
            }
        }

        private static void TryDelete(string path)
        {
            // Swallows errors so that cleanup inside a catch or before a retry never hides the
            // original failure.
            try { if (File.Exists(path)) File.Delete(path); } catch { }
        }

        private void UpdateConfigVersion(int newVersion)
        {
            try
            {
                // SaveToFile rewrites the whole config from memory, so any comment lines in
                // config.ini are removed. A failure to write is only logged.
                _config["Settings", "CurrentVersion"] = newVersion.ToString();
                _config.SaveToFile();
                Log($"Updated config to version {newVersion}");
            }
            catch (Exception ex)
            {
                Log($"Warning: Could not update config file: {ex.Message}");
            }
        }

        public void Dispose()
        {
            // Disposes the one HttpClient that every request in the downloader shares.
            _httpClient?.Dispose();
        }
    }
}
