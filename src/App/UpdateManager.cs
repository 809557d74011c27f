/*
 * Receives update instructions as JSON, either from a User's updateConfig or passed in directly,
 * and installs a new build of the service when the server's version differs.
 * ProcessUpdateConfigAsync validates type, availability, version and URL, then reads an optional
 * install time. It cancels any earlier scheduled run and either installs at once or starts a
 * background loop that checks the time every minute. Installation first waits until the
 * isCallActive delegate reports no call. It then downloads to the temp folder, optionally checks
 * SHA-256, and unpacks a ZIP to find an .exe. Finally it launches the installer silently and exits
 * the process so files can be replaced.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace ai_phone_service
{
    /// <summary>
    /// Handles automatically downloading and installing updates sent via the heartbeat response.
    /// Expects a JSON update object like:
    /// {
    ///     "type":       "update",
    ///     "available":  "true",
    ///     "version":    "1.0.114",
    ///     "url":        "https://example.com/AI-Phone-Setup-1.0.114-extended.zip",
    ///     "install_at": "2026-01-01T00:00:00Z",
    ///     "sha256":     "abc123..."
    /// }
    /// </summary>
    public class UpdateManager
    {
        // ── Dependencies ──────────────────────────────────────────────────────

        private readonly Func<bool> _isCallActive;
        /// <summary>
        /// Seconds between checks of the call-active delegate while an install is held back.
        /// </summary>
        private const int CallRetryDelaySeconds = 60;
        /// <summary>
        /// Applied as HttpClient.Timeout for the installer download.
        /// </summary>
        private const int DownloadTimeoutMinutes = 10;

        // ── State ─────────────────────────────────────────────────────────────

        private CancellationTokenSource _scheduledUpdateCts;
        /// <summary>
        /// Static, so one flag guards downloads across every UpdateManager instance. It is set
        /// before a download and cleared in DownloadAndInstallAsync's finally block.
        /// </summary>
        private static bool _isDownloading;

        // ── Constructor ───────────────────────────────────────────────────────

        public UpdateManager(Func<bool> isCallActive)
        {
            // Polled repeatedly before installing, so it should be cheap and callable from any
            // thread.
            _isCallActive = isCallActive;
        }

        // ── Public API ────────────────────────────────────────────────────────

        public async Task TestUpdateAsync()
        {
            // The install_at value here is in the past, so processing takes the immediate-install
            // path. The empty sha256 skips hash verification.
            string heartbeatResponse = @"{
            ""type"":       ""update"",
            ""available"":  ""true"",
            ""version"":    ""1.0.0.114"",
            ""url"":        ""https://updates.example/AI-Phone/builds/AI-Phone-Setup-1.0.114-extended.zip"",
            ""install_at"": ""2026-01-01T00:00:00Z"",
            //""install_at"": ""2026-05-27T08:45:00Z"",
            ""sha256"":     """"
        }";

            var config = SimpleJSON.JSONNode.Parse(heartbeatResponse);
            Logging.Log("UpdateManager: Running in TEST mode.", LogType.System);
            await ProcessUpdateConfigAsync(config);
        }

        public async Task CheckAndApplyUpdateAsync(User user)
        {
            // A missing config is logged and ignored, so callers need not check for null
            // themselves.
            if (user.updateConfig == null)
            {
                Logging.Log("UpdateManager: No update data found.", LogType.System);
                return;
            }

            await ProcessUpdateConfigAsync(user.updateConfig);
        }

        public async Task CheckAndApplyUpdateAsync(SimpleJSON.JSONNode updateConfig)
        {
            if (updateConfig == null)
            {
                Logging.Log("UpdateManager: No update data found.", LogType.System);
                return;
            }

            await ProcessUpdateConfigAsync(updateConfig);
        }

        // ── Private ───────────────────────────────────────────────────────────

        private async Task ProcessUpdateConfigAsync(SimpleJSON.JSONNode config)
        {
            // Every failure here is logged rather than thrown, so callers never see an exception
            // from processing.
            try
            {
                // Check type
                if (config["type"]?.Value != "update")
                {
                    Logging.Log("UpdateManager: Config type is not 'update', skipping.", LogType.System);
                    return;
                }

                // Check if update is available
                if (config["available"]?.Value != "true")
                {
                    Logging.Log("UpdateManager: No update available.", LogType.System);
                    return;
                }

                // Check version
                string serverVersion = config["version"]?.Value ?? "";
                // An empty or malformed version fails to parse in IsNewerVersion, which returns
                // false, so the config is treated as up to date.
                string currentVersion = Tools.GetAppVersion();

                if (!IsNewerVersion(serverVersion, currentVersion))
                {
                    Logging.Log($"UpdateManager: Up to date (current: {currentVersion}, server: {serverVersion}).", LogType.System);
                    return;
                }

                Logging.Log($"UpdateManager: Update available. Current: {currentVersion}, New: {serverVersion}.", LogType.System);

                string downloadUrl = config["url"]?.Value ?? "";
                if (string.IsNullOrWhiteSpace(downloadUrl))
                {
                    Logging.Log("UpdateManager: No download URL found.", LogType.Error);
                    return;
                }

                string sha256 = config["sha256"]?.Value ?? "";
                // The literal text "null" is treated like an absent hash, which disables
                // verification.
                if (sha256 == "null")
                {
                    sha256 = "";
                }

                // Parse install time
                DateTime installAt = DateTime.MinValue;
                // A missing or blank install_at leaves MinValue. A failed TryParse also sets
                // installAt to MinValue. Either way the install is immediate. With RoundtripKind a
                // trailing "Z" yields a UTC time, while a value without an offset stays
                // unspecified and is compared to UtcNow as is.
                if (config["install_at"] != null &&
                    !string.IsNullOrWhiteSpace(config["install_at"].Value) &&
                    !DateTime.TryParse(config["install_at"].Value, null,
                        System.Globalization.DateTimeStyles.RoundtripKind, out installAt))
                {
                    Logging.Log("UpdateManager: Could not parse install_at, installing immediately.", LogType.System);
                }

                // Cancel any previously scheduled update
                if (_scheduledUpdateCts != null)
                {
                    Logging.Log("UpdateManager: Cancelling previous scheduled update.", LogType.System);
                    // This runs only after the config passed every check above. A config that is
                    // skipped or up to date leaves an existing schedule running, while any
                    // accepted config replaces it, even one that installs immediately.
                    _scheduledUpdateCts.Cancel();
                    _scheduledUpdateCts.Dispose();
                    _scheduledUpdateCts = null;
                }

                // If install_at is now or in the past, install immediately
                if (installAt <= DateTime.UtcNow)
                {
                    // Awaited inline, so the caller waits through any call-wait and the whole
                    // download before this returns.
                    await WaitForCallAndInstallAsync(downloadUrl, sha256);
                    return;
                }

                // Schedule for later
                Logging.Log($"UpdateManager: Update scheduled for {installAt.ToLocalTime():yyyy-MM-dd HH:mm:ss}.", LogType.System);
                _scheduledUpdateCts = new CancellationTokenSource();
                // Deliberately not awaited. RunScheduledUpdateAsync catches its own exceptions, so
                // nothing escapes unobserved.
                _ = RunScheduledUpdateAsync(downloadUrl, sha256, installAt, _scheduledUpdateCts.Token);
            }
            catch (Exception ex)
            {
                Logging.Log("UpdateManager: ProcessUpdateConfig exception: " + ex.Message, LogType.Error);
            }
        }

        private async Task RunScheduledUpdateAsync(string downloadUrl, string sha256, DateTime installAt, CancellationToken ct)
        {
            try
            {
                // Poll until it's time to install, checking for cancellation
                while (!ct.IsCancellationRequested)
                {
                    // Checked once a minute, so installation starts up to about a minute late. For
                    // example, with installAt 08:45:00 and a check at 08:44:30, the next check at
                    // 08:45:30 starts the install.
                    if (DateTime.UtcNow >= installAt)
                    {
                        Logging.Log("UpdateManager: Scheduled install time reached.", LogType.System);
                        // The token reaches the call-wait delay, so a new config can still cancel
                        // while a call is active. The download itself takes no token and cannot be
                        // cancelled.
                        await WaitForCallAndInstallAsync(downloadUrl, sha256, ct);
                        return;
                    }

                    // Check every minute whether it's time
                    await Task.Delay(60000, ct);
                }

                Logging.Log("UpdateManager: Scheduled update cancelled.", LogType.System);
            }
            catch (TaskCanceledException)
            {
                Logging.Log("UpdateManager: Scheduled update cancelled.", LogType.System);
            }
            catch (Exception ex)
            {
                Logging.Log("UpdateManager: RunScheduledUpdate exception: " + ex.Message, LogType.Error);
            }
        }

        /// <summary>
        /// On the immediate path ct is default, so the wait for calls to end can last indefinitely.
        /// </summary>
        private async Task WaitForCallAndInstallAsync(string downloadUrl, string sha256, CancellationToken ct = default)
        {
            // Wait until no call is active
            while (_isCallActive())
            {
                Logging.Log("UpdateManager: Call active, waiting before applying update ...", LogType.System);
                await Task.Delay(CallRetryDelaySeconds * 1000, ct);
            }

            await DownloadAndInstallAsync(downloadUrl, sha256);
        }

        private static async Task DownloadAndInstallAsync(string downloadUrl, string sha256)
        {
            // A second request arriving while a download runs is dropped, not queued.
            if (_isDownloading)
            {
                Logging.Log("UpdateManager: Download already in progress, skipping.", LogType.System);
                return;
            }

            _isDownloading = true;

            try
            {
                // We need to determine a downloaded file path
                bool isZip = downloadUrl.EndsWith(".zip", StringComparison.OrdinalIgnoreCase);
                // A fixed temp file name, opened below with FileMode.Create, so each download
                // overwrites the previous one.
                string downloadedPath = Path.Combine(
                    Path.GetTempPath(),
                    isZip ? "AI-Phone-Setup-Update.zip" : "AI-Phone-Setup-Update.exe"
                );

                Logging.Log("UpdateManager: Downloading installer ...", LogType.System);
                Logging.Log("UpdateManager: Installer path: " + downloadedPath, LogType.System);

                using (var client = new HttpClient())
                {
                    client.Timeout = TimeSpan.FromMinutes(DownloadTimeoutMinutes);

                    // ResponseHeadersRead returns once headers arrive, letting the body stream to
                    // disk in chunks instead of being buffered in memory.
                    using (var response = await client.GetAsync(downloadUrl, HttpCompletionOption.ResponseHeadersRead))
                    {
                        // A non-success status throws, and the outer catch logs it and aborts.
                        response.EnsureSuccessStatusCode();

                        // A missing Content-Length and a zero length both count as unknown, which
                        // switches progress logging to megabytes.
                        var totalBytes = response.Content.Headers.ContentLength ?? -1L;
                        bool sizeKnown = totalBytes > 0;

                        using (var contentStream = await response.Content.ReadAsStreamAsync())
                        using (var fileStream = new FileStream(downloadedPath, FileMode.Create, FileAccess.Write, FileShare.None))
                        {
                            byte[] buffer = new byte[81920];
                            long downloadedBytes = 0;
                            int bytesRead;
                            int lastLoggedPercent = 0;
                            long lastLoggedMB = 0;

                            while ((bytesRead = await contentStream.ReadAsync(buffer, 0, buffer.Length)) > 0)
                            {
                                await fileStream.WriteAsync(buffer, 0, bytesRead);
                                downloadedBytes += bytesRead;

                                if (sizeKnown)
                                {
                                    // Logs at each 10% step. For example, with 50 MB total, 27 MB
                                    // read is 54%, which rounds down to 50 and is logged if the
                                    // last logged step was 40.
                                    int currentPercent = (int)((downloadedBytes * 100) / totalBytes);
                                    int roundedPercent = (currentPercent / 10) * 10;

                                    if (roundedPercent > lastLoggedPercent)
                                    {
                                        lastLoggedPercent = roundedPercent;
                                        Logging.Log($"UpdateManager: Downloading ... {roundedPercent}% ({downloadedBytes / 1024 / 1024} MB / {totalBytes / 1024 / 1024} MB)", LogType.System);
                                    }
                                }
                                else
                                {
                                    long currentMB = downloadedBytes / 1024 / 1024;
                                    // With unknown size, logs each time the total crosses a
                                    // multiple of 10 MB. For example, going from 9 MB to 10 MB
                                    // gives 1 > 0, so it logs.
                                    if (currentMB / 10 > lastLoggedMB / 10)
                                    {
                                        lastLoggedMB = currentMB;
                                        Logging.Log($"UpdateManager: Downloading ... {currentMB} MB", LogType.System);
                                    }
                                }
                            }
                        }
                    }
                }

                Logging.Log("UpdateManager: Download complete.", LogType.System);

                // Verify SHA256 if provided
                if (!string.IsNullOrWhiteSpace(sha256))
                {
                    Logging.Log("UpdateManager: Verifying SHA256 ...", LogType.System);
                    string actualHash;
                    using (var sha = SHA256.Create())
                    using (var fs = File.OpenRead(downloadedPath))
                    {
                        var hash = sha.ComputeHash(fs);
                        // Lowercase hex without dashes. The expected hash is lowercased too, so
                        // the comparison ignores case. A mismatch deletes the download and stops
                        // before anything is run.
                        actualHash = BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
                    }

                    if (actualHash != sha256.ToLowerInvariant())
                    {
                        Logging.Log("UpdateManager: SHA256 mismatch! Expected: " + sha256 + ", Got: " + actualHash, LogType.Error);
                        File.Delete(downloadedPath);
                        return;
                    }

                    Logging.Log("UpdateManager: SHA256 verified.", LogType.System);
                }

                string installerPath = downloadedPath;

                // If downloaded file is a ZIP, extract it and find the .exe
                if (isZip)
                {
                    Logging.Log("UpdateManager: Extracting ZIP ...", LogType.System);

                    // Named by local time to the second, so separate runs extract to separate
                    // folders. A same-second leftover is deleted first, because extraction fails
                    // if target files already exist.
                    string extractDir = Path.Combine(
                        Path.GetTempPath(),
                        "AI-Phone-Setup-Update-" + DateTime.Now.ToString("yyyyMMddHHmmss"));

                    if (Directory.Exists(extractDir))
                        Directory.Delete(extractDir, true);

                    ZipFile.ExtractToDirectory(downloadedPath, extractDir);
                    // Only the ZIP is removed. The extracted folder stays in temp.
                    File.Delete(downloadedPath);

                    // Find the .exe in the extracted contents
                    var exeFiles = Directory.GetFiles(extractDir, "*.exe", SearchOption.AllDirectories);
                    if (exeFiles.Length == 0)
                    {
                        Logging.Log("UpdateManager: No .exe found in ZIP.", LogType.Error);
                        return;
                    }

                    // Takes the first .exe that GetFiles returns, searching subfolders too. If the
                    // archive holds several, which one runs depends on that order.
                    installerPath = exeFiles[0];
                    Logging.Log("UpdateManager: Extracted installer: " + installerPath, LogType.System);
                }

                // Skip install in debug mode
                if (Config.debugMode)
                {
                    Logging.Log("UpdateManager: Skipping install in debug mode.", LogType.System);
                    return;
                }

                // Launch installer
                string dir = Tools.applicationInstallPath.TrimEnd('\\', '/');       // Prevents double backslash in Inno Setup's /DIR switch.
                // Quotes are stripped so the name cannot break out of its quoted switch. A null
                // setting becomes an empty value.
                string serviceName = Tools.GetConfigValue("ServiceName")?.Replace("\"", "");
                string arguments = $"/silent /DIR=\"{dir}\" /SERVICENAME=\"{serviceName}\"";
                Logging.Log("UpdateManager: Starting installer with args: " + arguments, LogType.System);

                var startInfo = new ProcessStartInfo
                {
                    FileName = installerPath,
                    Arguments = arguments,
                    UseShellExecute = true
                };

                Process.Start(startInfo);

                // Give the installer a moment to start, then shut down so
                // the installer can replace the files.
                await Task.Delay(2000);

                Logging.Log("UpdateManager: Shutting down service for update ...", LogType.System);
                // Ends the whole process, so nothing after this runs on the success path.
                Environment.Exit(0);
            }
            catch (Exception ex)
            {
                Logging.Log("UpdateManager: DownloadAndInstall exception: " + ex.Message, LogType.Error);
            }
            finally
            {
                // Reached on every path that returns or throws, including hash mismatch and a ZIP
                // without an .exe, so a later config can retry.
                _isDownloading = false;
            }
        }

        private static bool IsNewerVersion(string serverVersion, string currentVersion)
        {
            // Simple version comparison: just check if servers version is different.
            // Since there is no negative updating, there is otherwise no ways to rollback.
            try
            {
                var server = Version.Parse(serverVersion);
                var current = Version.Parse(currentVersion);
                return server != current;
            }
            catch
            {
                Logging.Log($"UpdateManager: Could not parse versions (server: {serverVersion}, current: {currentVersion}).", LogType.Error);
                return false;
            }
        }
    }
}
