/*
 * End-to-end tests drive the patch downloader against a local HTTP server that serves each test's
 * channel folder from disk. Each test instance builds its own folder under the server root and
 * writes a config.ini pointing at its channel. It then publishes a version file and numbered zip
 * patches, and runs either the library through Run or the built console program through
 * RunProgram. Assertions read back extracted files, the CurrentVersion stored in config.ini, and
 * the captured log lines or program output. The class fixture shares one server across all tests,
 * and Dispose removes only this test's folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace solneto.Tests
{
    // One install folder per test, its channel served by the stand-in; the tests run one at a time.
    public class JobTests : IClassFixture<PatchServer>, IDisposable
    {
        /// <summary>
        /// Per-test folder under the server root; everything the test writes lives inside it, so
        /// Dispose can remove it in one call.
        /// </summary>
        private readonly string _dir;
        private readonly string _channel;
        private readonly string _baseUrl;
        private readonly string _configPath;
        private readonly string _extractPath;
        private readonly string _downloadPath;
        private readonly List<string> _log = new List<string>();

        public JobTests(PatchServer server)
        {
            // A GUID without dashes gives each test instance a unique folder name that can go into
            // the URL path unescaped.
            string name = Guid.NewGuid().ToString("N");
            _dir = Path.Combine(server.Root, name);
            _channel = Path.Combine(_dir, "channel");
            Directory.CreateDirectory(_channel);
            // The URL path mirrors the folder path under server.Root, so files written to _channel
            // are fetched from here; the trailing slash lets file names be appended directly.
            _baseUrl = $"http://127.0.0.1:{server.Port}/{name}/channel/";
            _configPath = Path.Combine(_dir, "config.ini");
            // Both folders go into config.ini with a trailing slash, as directory values.
            _extractPath = Path.Combine(_dir, "extract") + "/";
            _downloadPath = Path.Combine(_dir, "patch") + "/";
        }

        public void Dispose()
        {
            Directory.Delete(_dir, true);
        }

        private void WriteConfig(string extraSettings = "")
        {
            // RetryAttempts=2 and RetryDelayMs=0 limit a failing download to two quick attempts,
            // which Job4 relies on when it asserts there is no Attempt 3. extraSettings is
            // appended last inside the same [Settings] section, so it can add keys or repeat ones
            // already written.
            File.WriteAllText(_configPath,
                $"[Settings]\nVersionCheckUrl={_baseUrl}GSP_Version.txt\nPatchBaseUrl={_baseUrl}\n" +
                $"DownloadPath={_downloadPath}\nExtractPath={_extractPath}\nRetryAttempts=2\nRetryDelayMs=0\n{extraSettings}");
        }

        private void Latest(string versionFile)
        {
            // Tests pass either a bare number or a number followed by a tab and more text; a
            // non-numeric value makes the version check fail.
            File.WriteAllText(Path.Combine(_channel, "GSP_Version.txt"), versionFile);
        }

        /// <summary>
        /// Takes alternating entry names and texts, e.g. Zip("a.txt", "x", "b/c.txt", "y") yields
        /// two entries; an odd argument count throws on the missing text.
        /// </summary>
        private static byte[] Zip(params string[] namesAndTexts)
        {
            using (var stream = new MemoryStream())
            {
                using (var archive = new ZipArchive(stream, ZipArchiveMode.Create))
                {
                    for (int i = 0; i < namesAndTexts.Length; i += 2)
                    {
                        using (var writer = new StreamWriter(archive.CreateEntry(namesAndTexts[i]).Open()))
                            writer.Write(namesAndTexts[i + 1]);
                    }
                }
                // ToArray runs only after the archive is disposed, because the zip central
                // directory is written on dispose; reading earlier would give an incomplete zip.
                return stream.ToArray();
            }
        }

        private void Publish(int version, byte[] content)
        {
            // Tests also publish raw non-zip bytes under this name to make a patch fail.
            File.WriteAllBytes(Path.Combine(_channel, $"qualelin_GSP_patch_{version}.Zip"), content);
        }

        private string Installed(string file)
        {
            string path = Path.Combine(_extractPath, file);
            // Returns null instead of throwing, so tests can assert that a file was not installed.
            return File.Exists(path) ? File.ReadAllText(path) : null;
        }

        private string ConfiguredVersion()
        {
            return new IniFile(_configPath)["Settings", "CurrentVersion"];
        }

        private async Task<bool> Run()
        {
            // Each log line is collected in _log, so tests can count or search messages; the
            // result is the downloader's success flag.
            using (var downloader = new PatchDownloader(_configPath) { Logger = _log.Add })
                return await downloader.CheckAndDownloadPatches();
        }

        // The console program as a user starts it: solneto.dll in the install folder, no input.
        private (int ExitCode, string Output) RunProgram()
        {
            var start = new ProcessStartInfo("dotnet")
            {
                WorkingDirectory = _dir,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            };
            // The built solneto.dll sits beside the test assembly, and the working directory is
            // the test folder, which holds config.ini.
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "solneto.dll"));
            using (var process = Process.Start(start))
            {
                // Closing input at once lets the program read end of input instead of waiting on a
                // console.
                process.StandardInput.Close();
                // Output is read to the end before WaitForExit, so a full pipe cannot stall the
                // child while the test waits for it.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return (process.ExitCode, output);
            }
        }

        [Fact]
        public void Job1_ProgramUpdatesToLatestInVersionOrder_ThenHasNoUpdates()
        {
            WriteConfig();
            // No patch 2 is published, yet the run is expected to succeed.
            Latest("3\t2026-12-01\n");
            Publish(1, Zip("game.txt", "one", "data/map.txt", "map one"));
            Publish(3, Zip("game.txt", "three"));

            var (exitCode, output) = RunProgram();

            Assert.Equal(0, exitCode);
            Assert.Equal("Patch download completed successfully!", output.Trim().Split('\n').Last());
            // game.txt from patch 3 replaced patch 1's, while data/map.txt, present only in patch
            // 1, survives, showing that 1 was applied before 3.
            Assert.Equal("three", Installed("game.txt"));
            Assert.Equal("map one", Installed("data/map.txt"));
            Assert.Equal("3", ConfiguredVersion());

            // Deleting an installed file before the second run shows that nothing is extracted
            // again once the version is 3.
            File.Delete(Path.Combine(_extractPath, "game.txt"));
            (exitCode, output) = RunProgram();

            Assert.Equal(0, exitCode);
            Assert.Contains("No updates available.", output);
            Assert.Null(Installed("game.txt"));
        }

        [Fact]
        public async Task Job2_EmptyConfigIsWrittenWithDefaults_UnreadableSettingsFallBack()
        {
            // The working directory is switched to the test folder only for the constructor call
            // and restored in finally, because Environment.CurrentDirectory is shared by the whole
            // process.
            File.WriteAllText(_configPath, "");
            string workingDirectory = Environment.CurrentDirectory;
            Environment.CurrentDirectory = _dir;
            try
            {
                new PatchDownloader(_configPath).Dispose();
            }
            finally
            {
                Environment.CurrentDirectory = workingDirectory;
            }
            var config = new IniFile(_configPath);
            Assert.Equal(PatchDownloader.DefaultVersionCheckUrl, config["Settings", "VersionCheckUrl"]);
            Assert.Equal(PatchDownloader.DefaultPatchBaseUrl, config["Settings", "PatchBaseUrl"]);
            // The defaults must be written in this key order, and the Advanced section is created
            // too.
            Assert.Equal(new[] { "VersionCheckUrl", "PatchBaseUrl", "CurrentVersion", "DownloadPath", "ExtractPath",
                "MaxParallelDownloads", "RetryAttempts", "RetryDelayMs" }, config["Settings"].Keys);
            Assert.Equal("3", config["Settings", "RetryAttempts"]);
            Assert.Equal(new[] { "UserAgent", "TimeoutMs", "EnableProgressLogging" }, config["Advanced"].Keys);

            // Both values are unparsable; CurrentVersion=none still leads to patch 1 being tried,
            // and the three Attempt lines show the default of 3 retries replaced "often".
            WriteConfig("RetryAttempts=often\nCurrentVersion=none\n");
            Latest("1");
            Publish(1, new byte[] { 1, 2, 3 });

            Assert.False(await Run());
            Assert.Equal(3, _log.Count(line => line.StartsWith("Attempt ")));
        }

        [Fact]
        public async Task Job3_VersionDatWinsOverConfig_ConfigIsNotRewritten()
        {
            WriteConfig("CurrentVersion=0\n");
            string config = File.ReadAllText(_configPath);
            Directory.CreateDirectory(_extractPath);
            // Version.dat says 2 while config says 0; patches 1 and 2 are non-zip bytes, so
            // success proves that only patch 3 was applied.
            File.WriteAllText(Path.Combine(_extractPath, "Version.dat"), "2\t2026-11-01\n");
            Latest("3");
            Publish(1, new byte[] { 1 });
            Publish(2, new byte[] { 2 });
            Publish(3, Zip("game.txt", "three", "Version.dat", "3"));

            Assert.True(await Run());
            Assert.Equal("three", Installed("game.txt"));
            // config.ini must stay byte for byte the same, so CurrentVersion is not written back
            // when Version.dat supplied the version.
            Assert.Equal(config, File.ReadAllText(_configPath));
        }

        [Fact]
        public void Job4_FailedPatchStopsAtLastAppliedVersion_RerunContinues()
        {
            WriteConfig();
            // A non-numeric version file makes the program exit with 1 before any patch is
            // fetched.
            Latest("latest");
            var (exitCode, output) = RunProgram();
            Assert.Equal(1, exitCode);
            Assert.Contains("Failed to get latest version information.", output);

            Latest("3");
            Publish(1, Zip("game.txt", "one"));
            // Patch 2 is not a zip, so patch 1 applies, patch 2 fails after its two attempts, and
            // patch 3 is never reached.
            Publish(2, new byte[] { 1, 2, 3 });
            Publish(3, Zip("game.txt", "three"));
            (exitCode, output) = RunProgram();

            Assert.Equal(1, exitCode);
            Assert.Contains("Patch download failed.", output);
            Assert.Contains("Attempt 2 failed for qualelin_GSP_patch_2.Zip", output);
            Assert.DoesNotContain("Attempt 3", output);
            Assert.Equal("one", Installed("game.txt"));
            // CurrentVersion records the last applied patch, 1, so a rerun starts at 2.
            Assert.Equal("1", ConfiguredVersion());

            // With a valid patch 2 published, the rerun continues from 2 and finishes at 3.
            Publish(2, Zip("game.txt", "two"));
            (exitCode, output) = RunProgram();

            Assert.Equal(0, exitCode);
            Assert.Equal("three", Installed("game.txt"));
            Assert.Equal("3", ConfiguredVersion());
        }

        [Fact]
        public async Task Job5_CachedPatchIsUsed_IncompleteOneIsDownloadedAgain()
        {
            WriteConfig();
            Latest("2");
            Directory.CreateDirectory(_downloadPath);
            // A complete zip for patch 1 sits in the download folder while the served patch 1 is
            // one byte, so installing "cached" proves the local copy was used.
            File.WriteAllBytes(Path.Combine(_downloadPath, "qualelin_GSP_patch_1.Zip"), Zip("one.txt", "cached"));
            Publish(1, new byte[] { 1 });
            byte[] two = Zip("two.txt", "served");
            // Patch 2's local copy is the first half of the served zip; it must be discarded and
            // fetched again in full, with no .part file left behind.
            File.WriteAllBytes(Path.Combine(_downloadPath, "qualelin_GSP_patch_2.Zip"), two.Take(two.Length / 2).ToArray());
            Publish(2, two);

            Assert.True(await Run());
            Assert.Contains("Using cached qualelin_GSP_patch_1.Zip", _log);
            Assert.Contains("Discarding incomplete qualelin_GSP_patch_2.Zip", _log);
            Assert.Equal("cached", Installed("one.txt"));
            Assert.Equal("served", Installed("two.txt"));
            Assert.Equal(two, File.ReadAllBytes(Path.Combine(_downloadPath, "qualelin_GSP_patch_2.Zip")));
            Assert.Empty(Directory.GetFiles(_downloadPath, "*.part"));
        }

        [Fact]
        public async Task Job6_EntryOutsideExtractPathIsRefused()
        {
            WriteConfig();
            Latest("2");
            Publish(1, Zip("game.txt", "one"));
            // ../outside.txt resolves to the test folder, one level above the extract path; the
            // whole patch is refused, so its game.txt is not written either and the version stays
            // at 1.
            Publish(2, Zip("../outside.txt", "escaped", "game.txt", "two"));

            Assert.False(await Run());
            Assert.False(File.Exists(Path.Combine(_dir, "outside.txt")));
            Assert.Equal("one", Installed("game.txt"));
            Assert.Equal("1", ConfiguredVersion());
        }

        /// <summary>
        /// Keeps every report in arrival order for the phase assertions.
        /// </summary>
        private sealed class ProgressRecorder : IProgress<PatchProgress>
        {
            public readonly List<PatchProgress> Reports = new List<PatchProgress>();

            public void Report(PatchProgress value)
            {
                Reports.Add(value);
            }
        }

        [Fact]
        public async Task Job7_HostGetsLoggerProgressVersionsAndExtractPathOverride()
        {
            WriteConfig("CurrentVersion=0\n");
            Latest("2");
            byte[] one = Zip("one.txt", "one");
            byte[] two = Zip("two.txt", "two");
            Publish(1, one);
            Publish(2, two);
            string overridePath = Path.Combine(_dir, "host");
            var progress = new ProgressRecorder();

            // The second constructor argument replaces ExtractPath from config, so files land in
            // host rather than extract.
            using (var downloader = new PatchDownloader(_configPath, overridePath) { Logger = _log.Add, Progress = progress })
            {
                Assert.Equal(0, downloader.CurrentVersion);
                Assert.Equal(2, await downloader.GetLatestVersion());
                Assert.True(await downloader.CheckAndDownloadPatches());
            }

            Assert.Contains("All patches applied successfully!", _log);
            Assert.Equal("two", File.ReadAllText(Path.Combine(overridePath, "two.txt")));
            Assert.Null(Installed("two.txt"));
            // Reports start with Measuring and end with Extracting.
            Assert.Equal(PatchPhase.Measuring, progress.Reports.First().Phase);
            Assert.Equal(PatchPhase.Extracting, progress.Reports.Last().Phase);
            var downloading = progress.Reports.Where(report => report.Phase == PatchPhase.Downloading).ToList();
            // Every Downloading report carries the summed size of both patches as TotalBytes, so
            // progress spans the whole job, and the last one reaches 1.0.
            Assert.All(downloading, report => Assert.Equal(one.Length + two.Length, report.TotalBytes));
            Assert.Equal(1.0, downloading.Last().Fraction);
        }

        [Fact]
        public void Job8_IniSettingsAreCaseInsensitiveTrimmedAndSaved()
        {
            // Lines starting with ; or # are skipped, keys and values are trimmed, and only the
            // first = splits a line, so the URL keeps its ?x=1.
            File.WriteAllText(_configPath, "; comment\n[Settings]\n# Hidden=1\n  RetryAttempts =  4  \nUrl=http://a/?x=1\n");
            var ini = new IniFile(_configPath);
            Assert.Equal("4", ini["SETTINGS", "retryattempts"]);
            Assert.Equal("http://a/?x=1", ini["Settings", "Url"]);
            Assert.Equal(new[] { "RetryAttempts", "Url" }, ini["Settings"].Keys);

            // A differently cased section name updates the existing Settings section, and the
            // missing Advanced section is created; both must survive a save and reload.
            ini["settings", "CurrentVersion"] = "7";
            ini["Advanced", "UserAgent"] = "Host/2";
            ini.SaveToFile();

            var saved = new IniFile(_configPath);
            Assert.Equal("7", saved["Settings", "CurrentVersion"]);
            Assert.Equal("4", saved["Settings", "RetryAttempts"]);
            Assert.Equal("Host/2", saved["advanced", "useragent"]);
        }
    }
}
