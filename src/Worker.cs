/*
 * Runs as the hosted background service that starts and supervises the phone program. At start it
 * may wait, then clears app data after a version change and loads the user configuration from the
 * backend or a local file. It picks a program type name from that configuration, creates that type
 * by reflection and initializes it. A loop then checks every minute whether the softphone is ready
 * and rebuilds it when it is not. The chosen name lives in Config.programType and is shared by
 * SetProgramType, LoadProgram and the restart loop, so selection must run before loading.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

namespace ai_phone_service
{

    public class Worker : BackgroundService
    {
        private readonly ILogger<Worker> _logger;

        /// <summary>
        /// The running program instance. It is null before the first load, after a failed load, and
        /// between Dispose and the next load in the restart loop.
        /// </summary>
        ISoftphoneProgram? program;

        public Worker(ILogger<Worker> logger)
        {
            try
            {
                _logger = logger;
                _logger.LogInformation("Worker constructor called");
            }
            catch (Exception)
            {
            }
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            try
            {
                // With a debugger attached, debug mode is forced on, which also skips the start
                // delay below.
                if (Debugger.IsAttached)
                {
                    Config.debugMode = true;
                    Logging.Log("Debug mode enabled", LogType.System);
                }

                if (!Config.debugMode)
                {
                    // The loop body runs once. The timer starts at 1, the 10-second delay passes,
                    // and the timer drops to -9, so the start waits about ten seconds unless
                    // cancelled.
                    for (var timer = 1.0f; timer > 0 && !stoppingToken.IsCancellationRequested; timer -= 10)
                    {
                        _logger.LogInformation($"Waiting to start main logic. Time left: {timer} seconds.");
                        await Task.Delay(10 * 1000, stoppingToken);
                    }
                }

                await Init(stoppingToken);
            
                // Keeps ExecuteAsync alive until the service stops, while the check loop started
                // in Init runs alongside it.
                while (!stoppingToken.IsCancellationRequested)
                {
                    await Task.Delay(1000, stoppingToken);
                }
            }
            catch (TaskCanceledException)
            {
                // A cancelled start delay or keep-alive delay ends up here and finishes the method
                // with only a warning.
                _logger.LogWarning("Task was canceled. It is expected if the service is stopping.");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Unhandled exception in ExecuteAsync.");
                // Rethrowing lets the host see the failure after it has been logged.
                throw;
            }
            finally
            {
                _logger.LogInformation("ExecuteAsync ended at: {time}", DateTimeOffset.Now);
            }
        }

        protected async Task Init(CancellationToken stoppingToken)
        {
            try
            {
                // The order matters: data is cleared first, then the program type is chosen, then
                // the program is created from that type.
                ClearAppData();
                
                await LoadUserData();
                
                LoadProgram();

                // The returned task is not awaited, so Init returns once the first one-minute
                // delay begins, and the check loop continues in the background.
                ValidateSoftphoneRunning(stoppingToken);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error occurred during initialization.");
                throw;
            }
        }

        protected void ClearAppData()
        {
            var storedVersion = Tools.GetPrefs("AppVersion", "");

            // The assembly version is compared as text with the stored one, and any difference
            // triggers the clearing.
            var currentVersion = this.GetType().Assembly.GetName().Version.ToString();

            if (storedVersion != currentVersion)
            {
                Logging.Log("Clearing AppData, new App-Version: " + currentVersion, LogType.System);

                // Clear old AppData and stats
                string[] files = Directory.GetFiles(Tools.applicationDataPath);

                foreach (var file in files)
                {
                    // Files whose name without extension is guid are kept, whatever their
                    // extension.
                    if (Path.GetFileNameWithoutExtension(file) != "guid")
                    {
                        File.Delete(file);
                    }
                }

                // The version is saved after the deletions, so it is recorded once clearing is
                // done and the clearing runs only once per version.
                Tools.SavePrefs("AppVersion", currentVersion);

                Tools.AddStatisticCount("AppStartCount");
            }
        }

        public async Task LoadUserData()
        {
            Logging.Log("Checking which SoftphoneProgram to use ...", LogType.System);

            var url = "";
            var userKey = Tools.GetUserKey();
            var apiURL = Config.GetApiURL();

            if (!string.IsNullOrWhiteSpace(userKey))
            {
                url = apiURL + userKey;
            }

            // Without a user key nothing is fetched, and the choice rests on user-config.json in
            // the install folder.
            if (string.IsNullOrWhiteSpace(userKey))
            {
                Logging.Log("No userKey, loading local user-config.json", LogType.System);
                await LoadLocalConfig();
                return;
            }

            try
            {
                using HttpClient httpClient = new();

                using (var request = new HttpRequestMessage(HttpMethod.Get, url))
                {
                    request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

                    var uri = new Uri(url);

                    request.Headers.Host = uri.Host;

                    var response = await httpClient.SendAsync(request);

                    response.EnsureSuccessStatusCode();

                    string content = await response.Content.ReadAsStringAsync();

                    // The backend reply is parsed here, and the result drives the program type
                    // choice.
                    var userData = SimpleJSON.JSONNode.ParseAndPopulateConfig(content);

                    SetProgramType(userData);
                }
            }
            catch (Exception ex)
            {
                // Failures are logged and swallowed, so Config.programType keeps whatever value it
                // had and LoadProgram still runs with it.
                Logging.Log("LoadUserData exception: " + ex.Message, LogType.Error);
            }
        }

        public async Task LoadLocalConfig()
        {
            try
            {
                var path = Path.Combine(Tools.applicationInstallPath, "user-config.json");

                if (File.Exists(path))
                {
                    var config = SimpleJSON.JSONNode.Parse(File.ReadAllText(path));

                    if (config != null)
                    {
                        SetProgramType(config);
                    }
                }
                else
                {
                    Logging.Log("No local user-config.json found", LogType.System);
                }
            }
            catch (Exception ex)
            {
                Logging.Log("LoadLocalConfig exception: " + ex.Message, LogType.Error);
            }
        }

        public void SetProgramType(SimpleJSON.JSONNode config)
        {
            try
            {
                // FlowiseAssistant wins over everything else: once it is set, the config is not
                // consulted.
                if (Config.programType == "FlowiseAssistant")
                {
                    Config.programType = "FlowiseAssistant";
                    return;
                }

                // Realtime is on if the global setting, either spelling of the key in this config,
                // or an already chosen realtime type says so.
                bool useRealtimeAPI = Config.UseRealtimeAPI() || UseRealtimeAPI(config) || Config.programType == "PhoneAssistantRealtimeAPI";

                // For outbound calls only the realtime flag counts, giving
                // PhoneAssistantRealtimeAPI or PhoneAssistant, and the SDK, transport and TURN
                // keys are ignored.
                if (Config.makeOutboundCalls)
                {
                    if (useRealtimeAPI)
                    {
                        Config.programType = "PhoneAssistantRealtimeAPI";
                    }
                    else
                    {
                        Config.programType = "PhoneAssistant";
                    }
                    return;
                }

                if (useRealtimeAPI)
                {
                    // If the SDK is set to PortSIP, use the PortSIP version of the program
                    if (config["SDK"] != null)
                    {
                        // With realtime on, only the SDK key decides. An SDK value other than
                        // PortSIP or Ozeki, or no SDK key at all, leaves the program type as it
                        // was.
                        if (config["SDK"].Value == "PortSIP")
                        {
                            Logging.Log("SDK is set to PortSIP, using PhoneAssistantRealtimeAPI (PortSIP SDK)", LogType.System);
                            Config.programType = "PhoneAssistantRealtimeAPI";
                        }
                        else if (config["SDK"].Value == "Ozeki")
                        {
                            Logging.Log("SDK is set to Ozeki, using PhoneAssistantOzekiRealtimeAPI (Ozeki SDK)", LogType.System);
                            Config.programType = "PhoneAssistantOzekiRealtimeAPI"; 
                        }
                    }
                }
                else
                {
                    // A null config leaves the type unchanged. Otherwise the checks below are
                    // tried in order: tls transport picks PhoneAssistant, then a TURN server under
                    // either key spelling picks PhoneAssistantOzeki, then the SDK key decides. For
                    // example, tls with a TURN server set still gives PhoneAssistant.
                    if (config == null)
                        return;

                    // If the TransportType is set to tls, use the PortSIP version of the program
                    if (config["TransportType"] != null && config["TransportType"].Value == "tls")
                    {
                        Logging.Log("TransportType is tls, using PhoneAssistant (PortSIP SDK)", LogType.System);
                        Config.programType = "PhoneAssistant";
                    }
                    // If the TURN server is set, use the Ozeki version of the program
                    else if (HasConfigValue(config, "TURN_Server") || HasConfigValue(config, "TURN-Server"))
                    {
                        Logging.Log("TURN_Server is set, using PhoneAssistantOzeki (Ozeki SDK)", LogType.System);
                        Config.programType = "PhoneAssistantOzeki";
                    }
                    // Otherwise the SDK setting decides which version of the program is used
                    else if (config["SDK"] != null)
                    {
                        if (config["SDK"].Value == "PortSIP")
                        {
                            Logging.Log("SDK is set to PortSIP, using PhoneAssistant (PortSIP SDK)", LogType.System);
                            Config.programType = "PhoneAssistant";
                        }
                        else if (config["SDK"].Value == "Ozeki")
                        {
                            Logging.Log("SDK is set to Ozeki, using PhoneAssistantOzeki (Ozeki SDK)", LogType.System);
                            Config.programType = "PhoneAssistantOzeki";
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are logged, and the program type stays as it was set so far.
                Logging.Log("SetProgramType exception " + ex.Message, LogType.Error);
            }
        }

        public bool UseRealtimeAPI(SimpleJSON.JSONNode config)
        {
            if (config == null)
                return false;

            try
            {
                // Each spelling counts only when its value is exactly the text true, so True or 1
                // do not switch realtime on.
                if (config["UseRealtimeAPI"] != null && !string.IsNullOrWhiteSpace(config["UseRealtimeAPI"].Value) && config["UseRealtimeAPI"].Value != "null" && config["UseRealtimeAPI"].Value == "true")
                {
                    return true;
                }else if (config["useRealtimeAPI"] != null && !string.IsNullOrWhiteSpace(config["useRealtimeAPI"].Value) && config["useRealtimeAPI"].Value != "null" && config["useRealtimeAPI"].Value == "true")
                {
                    return true;
                }else if (Config.UseRealtime(config))
                {
                    // When neither key is true, Config.UseRealtime decides from the same config.
                    return true;
                }
            }
            catch (Exception ex)
            {
                Logging.Log("Could not get UseRealtimeAPI info from user data: " + ex.Message, LogType.Error);
            }

            return false;
        }

        public bool HasConfigValue(SimpleJSON.JSONNode config, string id)
        {
            if (config == null)
                return false;

            // A key counts as set only when it is present, not blank and not the literal text
            // null.
            if (config[id] != null && !string.IsNullOrWhiteSpace(config[id].Value) && config[id].Value != "null")
            {
                return true;
            }

            return false;
        }

        public void LoadProgram()
        {
            try
            {
                var assembly = System.Reflection.Assembly.GetExecutingAssembly();

                // The name is resolved with Assembly.GetType, so it must match a type's full name
                // in this assembly. The created object must implement ISoftphoneProgram, or the
                // cast throws and the catch logs it.
                var type = assembly.GetType(Config.programType);

                if (type != null)
                {
                    Logging.Log("Program " + type + " loaded", LogType.System);

                    // A new eight-character id, taken from the start of a new GUID in hex, is made
                    // on each load, so every restart sends status under a different serviceId.
                    Config.serviceId = Guid.NewGuid().ToString("N").Substring(0, 8);

                    program = (ISoftphoneProgram?)Activator.CreateInstance(type);
                    // Init is called right after creation. If it throws, the program stays
                    // assigned, and the restart loop later checks its readiness.
                    program?.Init();
                }
                else
                {
                    Logging.Log("ISoftphoneProgram could not be found " + Config.programType, LogType.Error);
                }
            }
            catch (Exception ex)
            {
                Logging.Log("MainWindow error: " + ex.Message, LogType.Error);
            }
        }

        public async Task ValidateSoftphoneRunning(CancellationToken stoppingToken)
        {
            // Periodically validate that the SoftphoneProgram is running, until the service stops
            while (!stoppingToken.IsCancellationRequested)
            {
                // Each check comes one minute after the previous one. Cancelling the token makes
                // this delay throw outside the try, which ends the loop.
                await Task.Delay(60 * 1000, stoppingToken);

                try
                {
                    if (program != null)
                    {
                        var isReady = program.IsSoftphoneReady();

                        if (isReady == false)
                        {
                            Logging.Log("Restarting SoftphoneProgram ... ", LogType.System);

                            // The old instance is disposed and cleared before the user data is
                            // fetched again, so a changed configuration can pick a different
                            // program type.
                            program.Dispose();
                            program = null;

                            await this.LoadUserData();

                            // Restart the SoftphoneProgram
                            this.LoadProgram();
                        }
                    }
                    else
                    {
                        // When no program exists, for example after a failed load, only
                        // LoadProgram is retried, using the program type chosen earlier.
                        Logging.Log("Restarting SoftphoneProgram ... ", LogType.System);

                        // Restart the SoftphoneProgram
                        this.LoadProgram();
                    }
                }
                catch (Exception ex)
                {
                    // Exceptions are caught per round, so one failed restart does not stop later
                    // checks.
                    Logging.Log("ValidateSoftphoneRunning exception: " + ex.Message, LogType.Error);
                }
            }
        }
    }
}
