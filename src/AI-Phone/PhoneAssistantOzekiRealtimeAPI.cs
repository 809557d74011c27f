/*
 * Runs an AI voice assistant on a SIP softphone. It loads the user configuration, registers a SIP
 * line and answers incoming calls. Caller audio is recorded and streamed to a realtime AI
 * controller, and prompt audio is played back into the call. It can also send messages by email,
 * transfer the call (blind or attended) and run MCP tool calls. Control flows from Init to
 * InitSoftPhone to RegisterAccount; an answered call goes to SetupCall, and recorder data flows
 * through DataReceived and CaptureSpeech into the AI input queue. A polling update loop, started
 * by Init, advances timers and checks call state, and many methods share flags such as
 * isTransferring, isRecording and callState.
 */
using Ozeki.Media;
using Ozeki.VoIP;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.IO;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using Ozeki.Common;
using System.Text.Json;
using ai_phone_service;
using AiVoiceBot;

/// <summary>
/// The instance handles one inbound call through the call field and one outgoing transfer leg
/// through call2. Media objects created in InitSoftPhone are reused for every call, while the
/// recorder, players and audio streamer are rebuilt per call.
/// </summary>
public class PhoneAssistantOzekiRealtimeAPI : ISoftphoneProgram
{
    /// <summary>
    /// Created in Init and linked back to this instance through SetPhoneAssistant. Every
    /// configuration value (keys, SIP account, services, transfer type, forward numbers) is read
    /// through it, so most methods need Init to have run first.
    /// </summary>
    public User user { get; set; }

    // Ozeki Phone System
    ISoftPhone softphone;
    IPhoneLine phoneLine;
    /// <summary>
    /// Filled for each incoming call from CallerID, then CallerDisplay, then a number extracted
    /// from the SIP caller ID. It is used in call logs, mail data and the recording file name.
    /// </summary>
    public string caller = "";
    IPhoneCall call = null;
    /// <summary>
    /// The outgoing leg of an attended transfer. It is hung up before a new leg is created, when a
    /// transfer fails, and when a new inbound call arrives.
    /// </summary>
    private IPhoneCall call2 = null;
    /// <summary>
    /// Last call state seen by UpdateCallState, copied at the end of each tick, so it can trail
    /// call.CallState by one update step. PlayAudio and IsCallActive test this copy rather than the
    /// live state.
    /// </summary>
    CallState callState;

    // Audio
    Microphone microphone;
    Speaker speaker;
    /// <summary>
    /// The sender, receiver and connector are created once in InitSoftPhone. SetupCall attaches
    /// them to each newly answered call.
    /// </summary>
    PhoneCallAudioSender mediaSender;
    PhoneCallAudioReceiver phoneCallAudioReceiver;
    MediaConnector connector;
    AudioQualityEnhancer audioProcessor;
    /// <summary>
    /// Per-call recorder of the caller's audio. Its DataReceived event is the only path by which
    /// caller audio reaches the AI controller.
    /// </summary>
    WaveStreamRecorder recorder;
    MP3StreamPlayback mp3Player;
    public WaveStreamPlayback wavPlayer;
    private bool senderConnected = false;
    /// <summary>
    /// Built in SetupCall around mediaSender for each call and disposed in Dispose.
    /// </summary>
    public SimpleAudioStreamer audioStreamer;

    // Components
    private MailController mailController;
    /// <summary>
    /// Holds the realtime AI session for the call: it is started after the intro, reset on answer,
    /// paused around actions and stopped on completion.
    /// </summary>
    private AIControllerRealtimeAPI aiController;
    private AudioController audioController;
    private MCPController mcpController;

    // Audio/Voice Recording
    System.IO.Stream voiceRecordingStream;
    private double recordedSeconds = 0;
    private bool isRecording = false;
    private bool isReceivingSpeech = false;
    string callRecordingFile = "";
    string voiceRecordingFile = "";
    private double maxRecordingTime = 20.0d;
    private DateTime recordingStartTime = DateTime.Now;

    // States
    private double updateTimer = 0;
    /// <summary>
    /// With 30 updates per second, Update derives an interval of 1/30 s, about 0.0333 s, for
    /// UpdateCallState.
    /// </summary>
    private int updateFPS = 30;
    double updateInterval = 1d;
    /// <summary>
    /// Cleared in Dispose; the update loop leaves its while loop on its next pass.
    /// </summary>
    private bool updateLoopIsRunning = true;
    /// <summary>
    /// Both default to false, so the local microphone and speaker are never opened and those fields
    /// stay null unless these flags are changed.
    /// </summary>
    bool useMicrophone = false;
    bool useSpeaker = false;
    private bool isTransferring = false;
    /// <summary>
    /// Set on every received audio chunk and cleared by Update after 5 s without data.
    /// wasReceivingData keeps the value UpdateCallState last acted on, so it can detect changes.
    /// </summary>
    bool isReceivingData = false;
    bool wasReceivingData = false;
    bool sendMessageEnabled = true;
    private DateTime transferStartTime = DateTime.Now;
    private string forwardNumber = "";
    bool deleteAudioFiles = true;
    private string STTService = "openAI";
    /// <summary>
    /// isReceivingDataTimer times the 5 s data timeout. validateReceivingAudioDataTimer times the
    /// 60 s silence window after which isReceivingAudioData, and with it IsCallActive, turns false.
    /// </summary>
    private double isReceivingDataTimer = 0;
    private double validateReceivingAudioDataTimer = 0;
    private bool isReceivingAudioData = false;
    bool enableAudioTest = false;
    bool waitAudioPlayed = false;
    /// <summary>
    /// Chance that a repeated wait prompt plays. Reset puts it back to
    /// playWaitAudioInitialProbability, which is 0.
    /// </summary>
    double playWaitAudioProbability = 0.5d;
    double playWaitAudioInitialProbability = 0;
    /// <summary>
    /// Audio on the current call keeps validCallExists true. The flag expires disconnectCallTime
    /// (30 s) after the last chunk, and while it is true a further incoming call may be rejected.
    /// </summary>
    bool validCallExists = false;
    double validCallTimer = 0;
    double disconnectCallTime = 30f;
    public List<CallLog> callLogs = new List<CallLog>();
    string sessionId = "";

    // Default Transfer Delay
    private float defaultTransferDelay = 1.0f;

    // MCP
    private bool isUsingMCP = false;

    /// <summary>
    /// Does no setup; Init must be awaited before the instance can take calls.
    /// </summary>
    public PhoneAssistantOzekiRealtimeAPI()
    {
    }

    /// <summary>
    /// Order matters here: configuration is loaded first, and the softphone and update loop start
    /// only when the settings validate. Exceptions are logged and swallowed, so the returned task
    /// completes even when setup failed.
    /// </summary>
    public async Task Init()
    {
        try
        {
            user = new User();
            user.SetPhoneAssistant(this);
            await user.LoadConfigAsync();
            if (user.ValidSettings())
            {
                await InitSoftPhone();
                StartUpdateLoop();
            }
            else
            {
                Logging.Log("No valid user data.", LogType.Error);
            }
        }
        catch (Exception ex)
        {
            Logging.Log("Init exception: " + ex.Message, LogType.Error);
        }
    }

    /// <summary>
    /// Builds everything a call needs: license, mail and audio controllers, the AI controller and
    /// its prompt, the intro audio, the softphone, the SIP account, media objects, and finally line
    /// registration. The license uses its own try block, so a failure there does not stop the rest
    /// of the setup.
    /// </summary>
    public async Task InitSoftPhone()
    {
        try
        {
            // Set SoftPhone License Key
            Logging.Log("SetLicense ... ", LogType.System);
            Ozeki.Common.LicenseManager.Instance.SetLicense("YOUR-OZEKI-LICENSE-ID", "YOUR-OZEKI-LICENSE-KEY");
        }
        catch (Exception ex)
        {
            Logging.Log(ex.Message, LogType.Error);
        }

        try
        {
            Logging.Log("Initializing SoftPhone ... ", LogType.System);
            Logging.Log("App-Version " + Tools.GetAppVersion(), LogType.System);

            // Init Controller
            mailController = new MailController();
            audioController = new AudioController();

            // An empty key, or the literal text "null", counts as missing. The built-in key
            // replaces it only when Config.useDefaultOpenAIKey is set; otherwise the invalid value
            // is passed on unchanged.
            string openAIKey = user.getConfigValue("OpenAI-ApiKey");
            if (string.IsNullOrWhiteSpace(openAIKey) || openAIKey == "null")
            {
                Logging.Log("OpenAI-Key invalid: " + openAIKey, LogType.Error);
                if (Config.useDefaultOpenAIKey)
                {
                    openAIKey = Config.openAIKey;
                    Logging.Log("Using default OpenAI-Key", LogType.System);
                }
            }

            // The system prompt is the configured assistant description, plus a newline and the
            // extra prompt text when that is not blank.
            string prompt = user.config["Assistant-Description"].Value;
            if (!string.IsNullOrWhiteSpace(user.promptXT))
            {
                prompt += "\n" + user.promptXT;
            }

            bool forwardingThroughOpenAITools = false;
            string mcpUrl = user.GetMCPUrl();
            // A configured MCP URL always turns on tool-based forwarding and connects the MCP
            // controller, loading its tool list, before the AI controller is built. Without one,
            // the forwarding mode comes from the user setting.
            if (!string.IsNullOrWhiteSpace(mcpUrl))
            {
                isUsingMCP = true;
                forwardingThroughOpenAITools = true;

                mcpController = new MCPController(openAIKey, mcpUrl);
                await mcpController.InitializeAsync();
                await mcpController.UpdateMCPTools();
            }
            else
            {
                isUsingMCP = false;
                forwardingThroughOpenAITools = user.GetForwardingThroughOpenAITool();
            }

            float temperature = user.GetTemperature();
            float speedOfSpeech = user.GetSpeedOfSpeech();
            string transcriptionLanguage = user.GetTranscriptionLanguage();

            // The AI controller gets this instance, so it can call back into the transfer, mail
            // and MCP methods below.
            aiController = new AIControllerRealtimeAPI(this, openAIKey, prompt, forwardingThroughOpenAITools, isUsingMCP, temperature, speedOfSpeech, transcriptionLanguage);

            // Must run after audioController is created above, because the intro text-to-speech
            // conversion goes through it.
            await LoadIntroText();

            // Softphone
            int sipPort = user.GetSIPPort();
            // The sipPort read above is not passed here; it is given to the SIPAccount constructor
            // below.
            softphone = SoftPhoneFactory.CreateSoftPhone(5000, 10000, "AI-Phone");

            SIPAccount mySIPAccount = new SIPAccount(true, user.getConfigValue("Displayname"), user.getConfigValue("SIP-Benutzername"), user.getConfigValue("SIP-Registername"), user.getConfigValue("SIP-Passwort"), user.getConfigValue("SIP-Server"), sipPort);

            string outboundProxy = user.GetOutboundProxy();
            if (!string.IsNullOrWhiteSpace(outboundProxy))
            {
                Logging.Log("Using OutboundProxy: " + outboundProxy, LogType.System);
                // When an outbound proxy is set, this account replaces the one above. The proxy
                // overload takes the proxy string in place of the port.
                mySIPAccount = new SIPAccount(true, user.getConfigValue("Displayname"), user.getConfigValue("SIP-Benutzername"), user.getConfigValue("SIP-Registername"), user.getConfigValue("SIP-Passwort"), user.getConfigValue("SIP-Server"), outboundProxy);
            }

            // Media
            if (useMicrophone)
            {
                microphone = Microphone.GetDefaultDevice();
            }
            if (useSpeaker)
            {
                this.speaker = Speaker.GetDefaultDevice();
            }
            mediaSender = new PhoneCallAudioSender();
            phoneCallAudioReceiver = new PhoneCallAudioReceiver();
            connector = new MediaConnector();

            Logging.Log("RegisterAccount on Port " + sipPort, LogType.System);
            // RegisterAccount reads softphone and the NAT settings, so it comes last.
            RegisterAccount(mySIPAccount);
        }
        catch (Exception ex)
        {
            Logging.Log(ex.Message, LogType.System);
        }
    }

    /// <summary>
    /// Builds the line configuration (NAT, transport, SRTP, keep-alive), creates the line, and
    /// subscribes handlers before registering. It then limits the audio codecs, and any exception
    /// is logged.
    /// </summary>
    private void RegisterAccount(SIPAccount account)
    {
        Logging.Log("Register account ... ", LogType.System);

        try
        {
            PhoneLineConfiguration lineConfig = new PhoneLineConfiguration(account);
            // A null result keeps the library's default NAT handling.
            Ozeki.Network.NatConfiguration natConfig = GetNatConfiguration();
            if (natConfig != null)
            {
                lineConfig.NatConfig = natConfig;
            }

            string transportType = user.GetTransportType();
            // Only the exact lowercase values tcp, udp, tls and stcp change the transport. Any
            // other text, blank, or "null" leaves the library default.
            if (!string.IsNullOrWhiteSpace(transportType) && transportType != "null")
            {
                Logging.Log("TransportType: " + transportType, LogType.System);
                if (transportType == "tcp")
                {
                    lineConfig.TransportType = Ozeki.Network.TransportType.Tcp;
                }
                else if (transportType == "udp")
                {
                    lineConfig.TransportType = Ozeki.Network.TransportType.Udp;
                }
                else if (transportType == "tls")
                {
                    lineConfig.TransportType = Ozeki.Network.TransportType.Tls;
                }
                else if (transportType == "stcp")
                {
                    lineConfig.TransportType = Ozeki.Network.TransportType.Stcp;
                }
            }

            bool useSRTP = user.UseSRTP();
            // With SRTP on, the mode is Mandatory rather than optional.
            if (useSRTP)
            {
                lineConfig.SRTPMode = Ozeki.Common.SRTPMode.Mandatory;
                Logging.Log("SRTPMode enabled", LogType.System);
            }
            else
            {
                Logging.Log("SRTPMode disabled", LogType.System);
            }

            int keepAliveInterval = user.GetKeepAliveInterval();
            // Zero or negative values disable keep-alive; positive values send SIP OPTIONS at that
            // interval.
            if (keepAliveInterval > 0)
            {
                Logging.Log("KeepAliveInterval: " + keepAliveInterval, LogType.System);
                lineConfig.KeepAliveMode = Ozeki.VoIP.KeepAliveMode.SIPOptions;
                lineConfig.KeepAliveInterval = keepAliveInterval;
            }

            phoneLine = softphone.CreatePhoneLine(lineConfig);
            // Both handlers are attached before RegisterPhoneLine, so the registration result and
            // any incoming calls are delivered from the first event.
            phoneLine.RegistrationStateChanged += new EventHandler<RegistrationStateChangedArgs>(Line_RegStateChanged);
            softphone.IncomingCall += new EventHandler<VoIPEventArgs<IPhoneCall>>(Softphone_IncomingCall);
            softphone.RegisterPhoneLine(phoneLine);

            // Runs after line creation on the shared softphone codec list.
            UpdateAudioCodecs();

        }
        catch (Exception ex)
        {
            Logging.Log("Error during SIP registration: " + ex, LogType.Error);
        }
    }

    /// <summary>
    /// TURN takes priority over STUN. Both use the TURN username and password, and blank or literal
    /// "null" values count as missing. An authenticated configuration is used only when both
    /// username and password are present, and the method returns null when neither server is
    /// configured.
    /// </summary>
    public Ozeki.Network.NatConfiguration GetNatConfiguration()
    {
        string turnServerUsername = user.GetTURNServerUsername();
        string turnServerPassword = user.GetTURNServerPassword();

        string turnServer = user.GetTURNServer();
        if (!string.IsNullOrWhiteSpace(turnServer) && turnServer != "null")
        {
            if (!string.IsNullOrWhiteSpace(turnServerUsername) && turnServerUsername != "null" && !string.IsNullOrWhiteSpace(turnServerPassword) && turnServerPassword != "null")
            {
                Logging.Log("Using TURN-Server with authentication: " + turnServer, LogType.System);
                Ozeki.Network.NatRemoteServer turnServerWithAuth = new Ozeki.Network.NatRemoteServer(turnServer, turnServerUsername, turnServerPassword);
                Ozeki.Network.NatConfiguration turnConfigWithAuth = new Ozeki.Network.NatConfiguration(Ozeki.Network.NatTraversalMethod.TURN);
                // For TURN with credentials, the server object is assigned to the StunServer
                // property and auto-detection is turned off.
                turnConfigWithAuth.StunServer = turnServerWithAuth;
                turnConfigWithAuth.AutoDetect = false;
                return turnConfigWithAuth;
            }
            Logging.Log("Using TURN-Server without authentication: " + turnServer, LogType.System);
            return new Ozeki.Network.NatConfiguration(Ozeki.Network.NatTraversalMethod.TURN, turnServer, false);
        }
        Logging.Log("No TURN-Server defined", LogType.System);

        string stunServer = user.GetSTUNServer();
        if (!string.IsNullOrWhiteSpace(stunServer) && stunServer != "null")
        {
            if (!string.IsNullOrWhiteSpace(turnServerUsername) && turnServerUsername != "null" && !string.IsNullOrWhiteSpace(turnServerPassword) && turnServerPassword != "null")
            {
                Logging.Log("Using STUN-Server with authentication: " + stunServer, LogType.System);
                Ozeki.Network.NatRemoteServer stunServerWithAuth = new Ozeki.Network.NatRemoteServer(stunServer, turnServerUsername, turnServerPassword);
                Ozeki.Network.NatConfiguration stunConfigWithAuth = new Ozeki.Network.NatConfiguration(Ozeki.Network.NatTraversalMethod.STUN);
                stunConfigWithAuth.StunServer = stunServerWithAuth;
                stunConfigWithAuth.AutoDetect = false;
                return stunConfigWithAuth;
            }
            Logging.Log("Using STUN-Server without authentication: " + stunServer, LogType.System);
            // Without credentials, the server string goes straight into the configuration
            // constructor, with the same false flag as the TURN case.
            return new Ozeki.Network.NatConfiguration(Ozeki.Network.NatTraversalMethod.STUN, stunServer, false);
        }
        Logging.Log("No STUN-Server defined", LogType.System);
        return null;
    }

    /// <summary>
    /// Logs the outcome of registration only; a failure does not trigger any retry here.
    /// </summary>
    private void Line_RegStateChanged(object sender, RegistrationStateChangedArgs e)
    {
        if (e.State == Ozeki.VoIP.RegState.Error || e.State == Ozeki.VoIP.RegState.NotRegistered)
        {
            Logging.Log("Registration failed! Please check that you are using the correct SIP credentials.", LogType.Error);
            Logging.Log(e.StatusCode.ToString() + " " + e.State, LogType.Error);
            Logging.Log(e.ReasonPhrase, LogType.Error);
            Logging.Log(e.Error.ToString(), LogType.Error);
        }
        else if (e.State == Ozeki.VoIP.RegState.RegistrationSucceeded)
        {
            Logging.Log("Registration succeeded - Online!", LogType.System);
            // The SIP-Number entry is checked for null before Value is read, because the key may
            // be absent.
            if (user.config["SIP-Number"] != null && !string.IsNullOrWhiteSpace(user.config["SIP-Number"].Value))
            {
                Logging.Log("Reachable through phone number: " + user.config["SIP-Number"].Value, LogType.System);
            }
        }
    }

    /// <summary>
    /// Rejects a new call only when both conditions hold: recent audio (validCallExists or
    /// isReceivingData), and either audio still flowing or more than one call on the line. For
    /// example, with audio last seen 12 s ago, isReceivingData false and one call on the line, the
    /// call is accepted; with two calls it is rejected, and the log suggests waiting 30 - 12 = 18
    /// s.
    /// </summary>
    private void Softphone_IncomingCall(object sender, VoIPEventArgs<IPhoneCall> e)
    {
        try
        {
            Tools.AddStatisticCount("IncomingCallsCount");
            STTService = user.GetSTTService();

            if(validCallExists || isReceivingData)
            {
                if (isReceivingData || phoneLine.PhoneCalls.Count() > 1)
                {

                    Logging.Log("Incoming call rejected, because active calls still available, call count: " + phoneLine.PhoneCalls.Count(), LogType.System);
                    Logging.Log("Wait " + (disconnectCallTime - validCallTimer) + " seconds and try again", LogType.System);
                    e?.Item?.Reject();
                    return;
                }
            }

            Logging.Log("Incoming call, phoneLine.PhoneCalls.Count: "+ phoneLine.PhoneCalls.Count(), LogType.System);

            // Any earlier call and transfer leg are hung up, and per-call state is reset, before
            // call is replaced. Reset needs audioController, so InitSoftPhone must have run.
            call?.HangUp();
            call2?.HangUp();
            Reset();

            // Each accepted call gets a new session id and empty conversation histories.
            sessionId = Guid.NewGuid().ToString();
            FlowiseAI.ClearHistory();
            N8NController.ClearHistory();

            call = e.Item;
            caller = call.DialInfo.CallerID;
            // Caller fallback chain: CallerID, then CallerDisplay, then a number extracted from
            // the SIP caller ID when that is present.
            if (string.IsNullOrWhiteSpace(caller))
            {
                caller = call.DialInfo.CallerDisplay;
            }
            if (string.IsNullOrWhiteSpace(caller) && call.DialInfo.SIPCallerID != null)
            {
                caller = Tools.ExtractPhoneNumber(call.DialInfo.SIPCallerID.ToString());
            }
            // Removing before adding means each handler is subscribed exactly once, even if the
            // same call object comes through here again. Removing a handler that was never added
            // does nothing.
            call.CallStateChanged -= CallStateChanged;
            call.CallStateChanged += new EventHandler<CallStateChangedArgs>(CallStateChanged);
            call.TransferStateChanged -= TransferStateChanged;
            call.TransferStateChanged += new EventHandler<VoIPEventArgs<TransferState>>(TransferStateChanged);
            call.CallTypeChanged -= CallTypeChanged;
            call.CallTypeChanged += new EventHandler<CallTypeEventArgs>(CallTypeChanged);
            call.Forwarding -= Forwarding;
            call.Forwarding += new EventHandler<DiversionInfo>(Forwarding);
            call.Redirected -= Redirected;
            call.Redirected += new EventHandler<RedirectionInfo>(Redirected);

            // Answering raises the Answered state, and CallStateChanged then runs SetupCall.
            call.Answer();

            Logging.Log("--------------- DialInfo ---------------", LogType.System);
            Logging.Log("Dialed: " + call.DialInfo.Dialed, LogType.System);
            Logging.Log("CallerID: " + call.DialInfo.CallerID, LogType.System);
            Logging.Log("CallerDisplay: " + call.DialInfo.CallerDisplay, LogType.System);
            Logging.Log("DialedString: " + call.DialInfo.DialedString, LogType.System);
            Logging.Log("SIPDialed: " + call.DialInfo.SIPDialed, LogType.System);
            Logging.Log("SIPCallerID: " + call.DialInfo.SIPCallerID, LogType.System);
            Logging.Log("----------------------------------------", LogType.System);
        }
        catch (Exception ex)
        {
            Logging.Log(ex.Message, LogType.System);
        }
    }

    private void Redirected(object sender, RedirectionInfo e)
    {
    }

    private void Forwarding(object sender, DiversionInfo e)
    {
    }

    private void CallTypeChanged(object sender, CallTypeEventArgs e)
    {
    }

    private void TransferStateChanged(object sender, VoIPEventArgs<TransferState> e)
    {
    }

    /// <summary>
    /// Tears down per-call recording, deletes the recording files when deleteAudioFiles is set,
    /// stops Microsoft transcription if it is running, and clears the per-call flags and logs. It
    /// relies on audioController and connector already existing.
    /// </summary>
    public void Reset()
    {
        if (recorder != null)
        {
            recorder.Stop();
            connector.Disconnect(phoneCallAudioReceiver, recorder);
            recorder.DataReceived -= DataReceived;
            recorder.Dispose();
        }
        if (voiceRecordingStream != null)
        {
            voiceRecordingStream.Close();
            voiceRecordingStream.Dispose();
        }
        if (deleteAudioFiles && System.IO.File.Exists(callRecordingFile))
        {
            System.IO.File.Delete(callRecordingFile);
        }
        if (deleteAudioFiles && System.IO.File.Exists(voiceRecordingFile))
        {
            System.IO.File.Delete(voiceRecordingFile);
        }
        if (audioController.isRecognizing && STTService == "microsoft")
        {
            audioController.StopSpeechTranscription();
        }
        waitAudioPlayed = false;
        // With waitAudioPlayed false again, the first wait prompt of the next call always plays.
        playWaitAudioProbability = playWaitAudioInitialProbability;
        isTransferring = false;
        isRecording = false;
        isReceivingSpeech = false;
        audioController.silenceTimer = 0d;

        Logging.ClearCallLogs();
    }

    /// <summary>
    /// Answered starts the call pipeline. While a transfer runs, a cancelled, redirected, missed or
    /// failed first leg counts as a failed transfer. Every state is also sent to the web log when
    /// enabled.
    /// </summary>
    private void CallStateChanged(object sender, CallStateChangedArgs e)
    {
        if (e.State == CallState.Answered)
        {
            SetupCall();
        }
        else if (isTransferring)
        {
            if (e.State == CallState.Cancelled || e.State == CallState.Redirected || e.State == CallState.Missed || e.State == CallState.Error)
            {
                TransferFailed();
            }
        }

        if (user.UseWebLog())
        {
            Logging.SendStatusLogAsync(e.State);
        }
    }

    /// <summary>
    /// The order is: clear logs and AI state, start optional devices, choose the sample rate, start
    /// a recorder fed by the call receiver, attach sender and receiver to the call, wrap the sender
    /// for streaming, then start the realtime session.
    /// </summary>
    private void SetupCall()
    {
        callLogs.Clear();
        aiController.Reset();
        audioController.silenceTimer = 0d;
        if (useMicrophone)
        {
            microphone.Start();
            connector.Connect(microphone, mediaSender);
        }

        if (useSpeaker)
        {
            speaker.Start();
            connector.Connect(phoneCallAudioReceiver, speaker);
        }

        // Either Microsoft service means 16000 Hz; otherwise 48000 Hz. The recorder format below
        // uses this rate.
        if (user.GetTTSService() == "microsoft" || STTService == "microsoft")
        {
            audioController.sampleRate = 16000;
        }
        else
        {
            audioController.sampleRate = 48000;
        }
        // File name pattern is call-<caller>-<day-month-year_hour-minute-second-millisecond>.wav
        // under the application data audio folder. The caller part passes through ToFileNamePart
        // first.
        callRecordingFile = System.IO.Path.Combine(Tools.applicationDataPath, string.Format("audio/call-{0}-{1}.wav", ToFileNamePart(caller), DateTime.Now.ToString("dd-MM-yyyy_HH-mm-ss-fff")));
        recorder = new WaveStreamRecorder(callRecordingFile, new WaveFormat(audioController.sampleRate, audioController.bitsPerSample, 1));
        recorder.DataReceived -= new EventHandler<AudioDataReceivedArgs>(this.DataReceived);
        recorder.DataReceived += new EventHandler<AudioDataReceivedArgs>(this.DataReceived);
        // Connecting and starting the recorder is what makes DataReceived fire and feed caller
        // audio onward.
        connector.Connect(phoneCallAudioReceiver, recorder);
        recorder.Start();

        mediaSender.AttachToCall(this.call);
        phoneCallAudioReceiver.AttachToCall(this.call);
        audioStreamer = new SimpleAudioStreamer(mediaSender);

        // Not awaited, so SetupCall returns while the intro plays and the session starts later.
        StartRealtimeAPIAsync();
    }

    /// <summary>
    /// Null or empty input is returned as is. Slashes, backslashes and every platform-invalid file
    /// name character become underscores. For example, "sip:100/2" gives "sip_100_2" on Windows,
    /// where ':' is invalid, and "sip:100_2" where only '/' and NUL are invalid.
    /// </summary>
    private static string ToFileNamePart(string value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return value;
        }
        char[] invalid = Path.GetInvalidFileNameChars();
        char[] chars = value.ToCharArray();
        for (int i = 0; i < chars.Length; i++)
        {
            if (chars[i] == '/' || chars[i] == '\\' || Array.IndexOf(invalid, chars[i]) >= 0)
            {
                chars[i] = '_';
            }
        }
        return new string(chars);
    }

    /// <summary>
    /// Chunks with missing data are ignored. Each valid chunk restarts the 30 s validity window
    /// before it is handed on.
    /// </summary>
    private void DataReceived(object sender, AudioDataReceivedArgs e)
    {
        if(e == null || e.Data == null || e.Data.Data == null) return;
        validCallExists = true;
        validCallTimer = 0;
        CaptureSpeech(e.Data.Data, e);
    }

    /// <summary>
    /// The receiving flags are set before the gates, so audio that is dropped still counts as
    /// traffic. Audio is discarded during a transfer, before isRecording is set after the intro,
    /// and whenever IsCallActive is false; otherwise it goes to the AI input queue.
    /// </summary>
    public void CaptureSpeech(byte[] audioBytes, AudioDataReceivedArgs e)
    {
        isReceivingData = true;
        isReceivingDataTimer = 0;

        if (isTransferring)
        {
            return;
        }

        if (!isRecording)
        {
            return;
        }

        if (!IsCallActive())
        {
            return;
        }

        AddAudioBytesToRealtimeAPIQueue(audioBytes);
    }

    public void ValidateMessage(JObject json)
    {
        // Transcript-driven forwarding runs only when outbound calling is disabled in Config.
        if (!Config.makeOutboundCalls)
        {
            ValidateMessageForwarding(json);
        }
        return;
    }

    /// <summary>
    /// Pulls a message, a forward number and an email address out of the transcript. The first
    /// match wins: message and email, then message and number, then number alone. For example, a
    /// message plus number without an email goes to SendMessageToNumber. Each action pauses the
    /// realtime API and is started without being awaited.
    /// </summary>
    public void ValidateMessageForwarding(JObject json)
    {
        string transcript = json["transcript"]?.ToString();
        Logging.Log("Validating message ...", LogType.System);
        if (!string.IsNullOrWhiteSpace(transcript))
        {
            string message = "";
            bool hasMessage = Tools.GetMessage(transcript, ref message);
            string number = "";
            bool hasNumber = Tools.GetForwardNumber(transcript, ref number);
            string email = "";
            bool hasEmail = Tools.GetEmail(transcript, ref email);

            if (hasMessage && hasEmail)
            {
                aiController.PauseRealtimeAPI();
                SendMessageToEmail(message, email);
            }
            else if (hasMessage && hasNumber)
            {
                aiController.PauseRealtimeAPI();
                SendMessageToNumber(message, number);
            }
            else if (hasNumber)
            {
                aiController.PauseRealtimeAPI();
                TransferCall(number);
            }
            else
            {
                Logging.Log("No action required", LogType.System);
            }
        }
    }

    /// <summary>
    /// Waits until the AI is neither receiving nor playing audio, plays the wait prompt, and mails
    /// the message to the address that mailController maps to the number. It then plays a
    /// confirmation or failure prompt followed by a follow-up question and unpauses the AI.
    /// </summary>
    private async Task SendMessageToNumber(string message, string number)
    {
        while (aiController.isReceivingAudio || aiController.IsPlayingWavAudio())
        {
            await Task.Delay(100);
        }
        Logging.Log("SendMessageToNumber " + message + ", Number: " + number, LogType.System);
        await Task.Delay(300);
        
        await PlayWaitAudio(true);

        // The recipient comes from GetTargetEmail for the requested number, with an empty subject.
        MailData mailData = new MailData(user, "", message, mailController.GetTargetEmail(user, number));
        mailData.CallerID = call != null && call.DialInfo != null ? call.DialInfo.CallerID : "";
        mailData.CallerDisplay = call != null && call.DialInfo != null ? call.DialInfo.CallerDisplay : "";
        if (await mailController.SendEmail(mailData))
        {
            // If the call is no longer active after a successful send, the method returns here,
            // before the confirmation prompts and before UnPauseRealtimeAPI.
            if (!IsCallActive()) return;
            await Task.Delay(300);
            await PlayAudio(Path.Combine(Tools.applicationInstallPath, "speech/die-nachricht-wurde-uebermittelt.mp3"), false);
            await Task.Delay(300);
            await PlayAudio(Path.Combine(Tools.applicationInstallPath, "speech/kann-ich-ihnen-weiter-behilflich-sein.mp3"), false);
        }
        else
        {
            await Task.Delay(300);
            await PlayAudio(Path.Combine(Tools.applicationInstallPath, "speech/die-nachricht-konnte-nicht-uebermittelt-werden.mp3"), false);
            await Task.Delay(300);
            await PlayAudio(Path.Combine(Tools.applicationInstallPath, "speech/kann-ich-ihnen-weiter-behilflich-sein.mp3"), false);
        }
        aiController.UnPauseRealtimeAPI();
    }

    /// <summary>
    /// Same sequence as SendMessageToNumber, except the email address taken from the transcript is
    /// used directly.
    /// </summary>
    private async Task SendMessageToEmail(string message, string email)
    {
        while (aiController.isReceivingAudio || aiController.IsPlayingWavAudio())
        {
            await Task.Delay(100);
        }
        Logging.Log("SendMessageToEmail " + message + ", E-Mail: " + email, LogType.System);
        await Task.Delay(300);
        await PlayWaitAudio(true);
        MailData mailData = new MailData(user, "", message, email);
        mailData.CallerID = call != null && call.DialInfo != null ? call.DialInfo.CallerID : "";
        mailData.CallerDisplay = call != null && call.DialInfo != null ? call.DialInfo.CallerDisplay : "";
        if (await mailController.SendEmail(mailData))
        {
            if (!IsCallActive()) return;
            await Task.Delay(300);
            await PlayAudio(Path.Combine(Tools.applicationInstallPath, "speech/die-nachricht-wurde-uebermittelt.mp3"), false);
            await Task.Delay(300);
            await PlayAudio(Path.Combine(Tools.applicationInstallPath, "speech/kann-ich-ihnen-weiter-behilflich-sein.mp3"), false);
        }
        else
        {
            await Task.Delay(300);
            await PlayAudio(Path.Combine(Tools.applicationInstallPath, "speech/die-nachricht-konnte-nicht-uebermittelt-werden.mp3"), false);
            await Task.Delay(300);
            await PlayAudio(Path.Combine(Tools.applicationInstallPath, "speech/kann-ich-ihnen-weiter-behilflich-sein.mp3"), false);
        }
        aiController.UnPauseRealtimeAPI();
    }

    /// <summary>
    /// Waits for AI audio to go quiet, rejects a blank destination, and logs the transfer with the
    /// spoken destination. It then maps that destination through the Forward-Numbers table. For
    /// example, "sales" with Forward-Numbers {"sales":"201"} dials 201, while an unmapped value is
    /// dialed as given. The configured transfer type picks the attended or blind path.
    /// </summary>
    public async Task TransferCall(string destination)
    {
        Logging.Log("TransferCall " + destination, LogType.System);

        while (aiController.isReceivingAudio || aiController.IsPlayingWavAudio())
        {
            await Task.Delay(100);
        }

        if (string.IsNullOrWhiteSpace(destination))
        {
            Logging.Log("Invalid number", LogType.Error);
            return;
        }
        forwardNumber = destination;

        AddCallLog("Transfer to: "+destination, caller, Action.TransferCall);

        if (user.config["Forward-Numbers"][destination] != null)
        {
            Logging.Log("Translated number: " + user.config["Forward-Numbers"][destination].Value, LogType.System);
            forwardNumber = user.config["Forward-Numbers"][destination].Value;
        }

        if (user.GetTransferType() == "AttendedTransfer")
        {
            await AttendedTransfer(forwardNumber);
        }
        else
        {
            await BlindTransfer(forwardNumber);
        }
    }

    /// <summary>
    /// The wait prompt is awaited, but the waiting music is started without await, so it is still
    /// playing when BlindTransfer is issued. The final 1 s delay only holds the returned task back.
    /// </summary>
    private async Task BlindTransfer(string destination)
    {
        Logging.Log("BlindTransfer " + destination, LogType.System);
        await Task.Delay(300);
        await PlayWaitAudio(true);
        await Task.Delay(300);
        PlayAudio(Path.Combine(Tools.applicationInstallPath, "speech/warte-musik.mp3"), false); // play waiting music
        call.BlindTransfer(destination);
        await Task.Delay(1000);
    }

    /// <summary>
    /// Optionally holds the caller, clears stray calls and starts the 30 s transfer timeout. It
    /// shows the caller's ID as the line display name and dials the target as call2. The transfer
    /// is finished or abandoned later in CallStateChanged2 or HandleTransferring.
    /// </summary>
    private async Task AttendedTransfer(string destination)
    {
        Tools.AddStatisticCount("AttendedTransferReachCount");
        Logging.Log("AttendedTransfer " + destination, LogType.System);
        await Task.Delay(300);
        await PlayWaitAudio(true);

        if (Config.holdOnAttendedTransfer)
        {
            Logging.Log("Holding current call", LogType.System);
            call.Hold();
            await Task.Delay(300);
        }
        else
        {
            await Task.Delay(300);
        }

        // hangup active calls
        await ValidateActiveCalls();

        isTransferring = true;
        transferStartTime = DateTime.Now;

        if (phoneLine.SIPAccount != null && call.DialInfo != null)
        {
            // Changing the account display name means the transfer target sees the original
            // caller's ID on the second leg.
            phoneLine.SIPAccount.DisplayName = call.DialInfo.CallerID;
        }
        Logging.Log("Creating call2, KI to Client 2: " + destination, LogType.System);
        call2 = softphone.CreateCallObject(phoneLine, destination);
        if (call2 == null)
        {
            Logging.Log("Could not create call2", LogType.Error);
            return;
        }

        call2.CallStateChanged -= CallStateChanged2;
        call2.CallStateChanged += new EventHandler<CallStateChangedArgs>(CallStateChanged2);

        bool result = call2.Start();
        Logging.Log("call2 Started: "+result, LogType.System);
    }

    /// <summary>
    /// Hangs up any existing call2. If the line holds two or more calls, it rejects and hangs up
    /// the first call that is not the current one, and stops after that one. For example, calls
    /// [call, a, b] end only a. A fixed 500 ms pause follows, and exceptions are logged.
    /// </summary>
    private async Task ValidateActiveCalls()
    {
        try
        {
            Logging.Log("Current Call count: " + phoneLine.PhoneCalls.Count(), LogType.System);
            if (call2 != null)
            {
                Logging.Log("call2 already active, HangUp ...", LogType.System);
                call2.HangUp();
            }
            int callCount = 0;
            List<IPhoneCall> existingCallList = new List<IPhoneCall>();
            foreach (IPhoneCall c in phoneLine.PhoneCalls)
            {
                callCount++;
                existingCallList.Add(c);
            }
            if (callCount >= 2)
            {
                // hangup existring call
                for (int i = 0; i < existingCallList.Count; i++)
                {
                    if (existingCallList[i] != call)
                    {
                        existingCallList[i].Reject();
                        existingCallList[i].HangUp();
                        Logging.Log("HangUp existing call", LogType.System);
                        break;
                    }
                }
            }
            await Task.Delay(500);
        }
        catch (Exception ex)
        {
            Logging.Log("ValidateActiveCalls error: " + ex.Message, LogType.Error);
        }
    }

    /// <summary>
    /// When the target answers, the AI's current turn is flushed and the legs are joined, either
    /// now or after defaultTransferDelay. Any other state is only logged unless a transfer is
    /// running, in which case failure states end it through TransferFailed.
    /// </summary>
    private void CallStateChanged2(object sender, CallStateChangedArgs e)
    {
        if (e == null)
        {
            Logging.Log("CallStateChanged2 e=null", LogType.System);
            return;
        }
        Logging.Log("CallStateChanged2 " + e.State.ToString(), LogType.System);

        if (e.State == CallState.Answered)
        {
            if (aiController != null)
            {
                aiController.FlushCurrentTurnWithActions();
            }

            // Seamless transfer: if configured delay <= 0s, transfer immediately
            float seamlessDelaySec = this.defaultTransferDelay;
            if (seamlessDelaySec <= 0f)
            {
                call.AttendedTransfer(call2);
                // Not awaited; it clears isTransferring 2 s later so the timeout check stops.
                OnAttendedTransferComplete();
                Logging.Log("Client 2 answered - now transfering client 1 to client 2", LogType.System);
                Tools.AddStatisticCount("AttendedTransferCount");
            }
            else
            {
                // Non-blocking delayed transfer
                _ = AttendedTransferAsync();
            }
        }
        else
        {
            Logging.Log("Call 2 state: " + e.State.ToString(), LogType.System);
            if (isTransferring)
            {
                if (e.State == CallState.Cancelled || e.State == CallState.Redirected || e.State == CallState.Missed || e.State == CallState.Error)
                {
                    Logging.Log("e.Error" + e.Error, LogType.Error);
                    Logging.Log("e.StatusCode" + e.StatusCode, LogType.Error);
                    if (e.Reason != null)
                    {
                        Logging.Log("e.Reason" + e.Reason, LogType.Error);
                    }
                    TransferFailed();
                }
            }
        }
    }

    /// <summary>
    /// The 2 s wait keeps isTransferring set, which keeps caller audio out of the AI while the
    /// transfer settles.
    /// </summary>
    private async Task OnAttendedTransferComplete()
    {
        // give transfer some time to complete
        await Task.Delay(2000);

        isTransferring = false;
    }

    /// <summary>
    /// Converts the delay to milliseconds, for example 1.0 s to 1000 ms or 0.25 s to 250 ms. It
    /// then joins the legs and clears isTransferring 2 s later. Exceptions are logged, because the
    /// caller discards this task.
    /// </summary>
    private async Task AttendedTransferAsync()
    {
        try
        {
            float delaySec = this.defaultTransferDelay;
            int delayMs = (int)(delaySec * 1000f);
            Logging.Log("AttendedTransfer with delay: " + delayMs + "ms", LogType.System);
            await Task.Delay(delayMs);
            call.AttendedTransfer(call2);
            await Task.Delay(2000);
            isTransferring = false;
            Logging.Log("Client 2 answered - now transfering client 1 to client 2", LogType.System);
            Tools.AddStatisticCount("AttendedTransferCount");
        }
        catch (Exception ex)
        {
            Logging.Log(ex.Message, LogType.Error);
        }
    }

    /// <summary>
    /// True while either the MP3 player or the WAV player is streaming.
    /// </summary>
    public bool AudioIsStreaming()
    {
        if (mp3Player != null && mp3Player.IsStreaming ||
            wavPlayer != null && wavPlayer.IsStreaming)
        {
            return true;
        }
        return false;
    }

    /// <summary>
    /// The first call after Reset always plays, because waitAudioPlayed is false, and then sets the
    /// probability to 0. The next call then skips, since NextDouble is never below 0, and sets the
    /// probability to 1, so the call after that plays. Without forcePlay, prompts therefore
    /// alternate play, skip, play. Passing forcePlay plays regardless and leaves the probability as
    /// it is.
    /// </summary>
    public async Task PlayWaitAudio(bool shouldAwait, bool forcePlay = false)
    {
        double randomValue = new Random().NextDouble();
        if (!waitAudioPlayed || randomValue < playWaitAudioProbability)
        {
            forcePlay = true;
            waitAudioPlayed = true;
            playWaitAudioProbability = 0;
        }

        if (forcePlay)
        {
            if (shouldAwait)
            {
                // Awaiting makes the caller wait until the prompt ends; the other branch starts it
                // and returns at once.
                await PlayAudio(Path.Combine(Tools.applicationInstallPath, "speech/einen-moment-bitte.mp3"), false);
            }
            else
            {
                PlayAudio(Path.Combine(Tools.applicationInstallPath, "speech/einen-moment-bitte.mp3"), false);
            }
        }
        else
        {
            playWaitAudioProbability = 1;
        }
    }

    /// <summary>
    /// Resolves the voice-specific file and stops an already streaming player of the same type. It
    /// then plays the file through mediaSender and polls every 100 ms while callState is InCall, so
    /// playback is cut off at once when the cached state is anything else. A missing file is only
    /// logged.
    /// </summary>
    public async Task PlayAudio(string file, bool startRecording = true)
    {
        string fileToSpeak = GetSpeechFile(file);
        if (File.Exists(fileToSpeak))
        {
            Logging.Log("Playing Audio: " + Path.GetFileName(fileToSpeak), LogType.System);
            string extension = Path.GetExtension(fileToSpeak);
            // Matching is case-sensitive, so a file ending in .MP3 matches neither branch and
            // nothing is played.
            if (extension.Contains(".mp3"))
            {
                if (mp3Player != null && mp3Player.IsStreaming)
                {
                    mp3Player.Stop();
                    await Task.Delay(300);
                }

                mp3Player = new MP3StreamPlayback(fileToSpeak);
                connector.Connect(mp3Player, mediaSender);
                mp3Player.Start();

                while (callState == CallState.InCall && mp3Player.IsStreaming)
                {
                    await Task.Delay(100);
                }
                // Stop, disconnect and dispose run after every playback, so each player instance
                // plays only once.
                mp3Player.Stop();
                connector.Disconnect(mp3Player, mediaSender);
                mp3Player.Dispose();
                await Task.Delay(100);
            }
            else if (extension.Contains(".wav"))
            {
                if (wavPlayer != null && wavPlayer.IsStreaming)
                {
                    wavPlayer.Stop();
                    await Task.Delay(300);
                }

                wavPlayer = new WaveStreamPlayback(fileToSpeak);
                connector.Connect(wavPlayer, mediaSender);
                wavPlayer.Start();

                while (callState == CallState.InCall && wavPlayer.IsStreaming)
                {
                    await Task.Delay(100);
                }
                wavPlayer.Stop();
                connector.Disconnect(wavPlayer, mediaSender);
                wavPlayer.Dispose();
                await Task.Delay(100);
            }
        }
        else
        {
            Logging.Log("Audio file not exists: " + fileToSpeak, LogType.Error);
        }
    }

    public string GetSpeechFile(string filePath)
    {
        if (filePath.Contains("einen-moment-bitte"))
        {
            return GetWaitSpeechFile(filePath);
        }

        string ttsService = user.GetTTSService();
        string file = filePath;
        string fileName = Path.GetFileNameWithoutExtension(file);
        string folder = Path.GetDirectoryName(file);
        if (ttsService == "openAI")
        {
            file = Path.Combine(folder, "Nova", fileName + ".mp3");
        }
        else if (!audioController.convertWavToMP3)
        {
            file = Path.Combine(folder, "KatjaWAV", fileName + ".wav");
        }
        else
        {
            file = Path.Combine(folder, "KatjaMP3", fileName + ".mp3");
        }

        if (File.Exists(file))
        {
            return file;
        }
        else
        {
            return filePath;
        }
    }

    /// <summary>
    /// Collects up to ten numbered variants, warte-1 to warte-10. For each number it takes the
    /// voice subfolder file, or falls back to the parent folder's MP3 with the same number, then
    /// returns one at random. For example, Nova holding warte-1 and warte-2 plus a parent warte-3
    /// gives three candidates. With no variants, the given path is returned.
    /// </summary>
    public string GetWaitSpeechFile(string filePath)
    {
        List<string> filePaths = new List<string>();
        string ttsService = user.GetTTSService();
        string folder = Path.GetDirectoryName(filePath);
        string customFile;
        if (ttsService == "openAI")
        {
            string subFolder = Path.Combine(folder, "Nova");
            for (int i = 1; i <= 10; i++)
            {
                customFile = Path.Combine(subFolder, "warte-" + i + ".mp3");
                if (File.Exists(customFile))
                {
                    filePaths.Add(customFile);
                }
                else
                {
                    customFile = Path.Combine(folder, "warte-" + i + ".mp3");
                    if (File.Exists(customFile))
                    {
                        filePaths.Add(customFile);
                    }
                }
            }
        }
        else if (!audioController.convertWavToMP3)
        {
            string subFolder = Path.Combine(folder, "KatjaWAV");
            for (int i = 1; i <= 10; i++)
            {
                customFile = Path.Combine(subFolder, "warte-" + i + ".wav");
                if (File.Exists(customFile))
                {
                    filePaths.Add(customFile);
                }
                else
                {
                    customFile = Path.Combine(folder, "warte-" + i + ".mp3");
                    if (File.Exists(customFile))
                    {
                        filePaths.Add(customFile);
                    }
                }
            }
        }
        else
        {
            string subFolder = Path.Combine(folder, "KatjaMP3");
            for (int i = 1; i <= 10; i++)
            {
                customFile = Path.Combine(subFolder, "warte-" + i + ".mp3");
                if (File.Exists(customFile))
                {
                    filePaths.Add(customFile);
                }
                else
                {
                    customFile = Path.Combine(folder, "warte-" + i + ".mp3");
                    if (File.Exists(customFile))
                    {
                        filePaths.Add(customFile);
                    }
                }
            }
        }

        if (filePaths.Count > 0)
        {
            Random random = new Random();
            int randomIndex = random.Next(filePaths.Count);
            return filePaths[randomIndex];
        }
        else
        {
            return filePath;
        }
    }

    /// <summary>
    /// A call counts as active only when the cached state is InCall and audio has not been missing
    /// for more than the 60 s silence window tracked in Update.
    /// </summary>
    public bool IsCallActive()
    {
        if (callState == CallState.InCall && isReceivingAudioData)
        {
            return true;
        }
        return false;
    }

    /// <summary>
    /// Runs for the whole instance lifetime, about every 8 ms, and passes the elapsed seconds to
    /// Update. For example, 10 ms elapsed gives a deltaTime of 0.010. Adding the measured span back
    /// to previousUpdateTime keeps the clock aligned without drift.
    /// </summary>
    private async void StartUpdateLoop()
    {
        DateTime previousUpdateTime = DateTime.Now;
        while (this.updateLoopIsRunning)
        {
            TimeSpan timeSinceLastUpdate = DateTime.Now - previousUpdateTime;
            previousUpdateTime += timeSinceLastUpdate;
            var deltaTime = timeSinceLastUpdate.TotalMilliseconds / 1000d;
            Update(deltaTime);
            await Task.Delay(8);
        }
    }

    /// <summary>
    /// Ages three timers: call validity expires after 30 s without data, isReceivingData after 5 s,
    /// and isReceivingAudioData after 60 s of silence. The silence timer does not advance while a
    /// prompt is playing. It then runs UpdateCallState at fixed 1/30 s steps: a 0.05 s delta runs
    /// one step and carries about 0.0167 s forward.
    /// </summary>
    private void Update(double deltaTime)
    {
        if (validCallExists)
        {
            validCallTimer += deltaTime;
            if (validCallTimer > disconnectCallTime)
            {
                validCallExists = false;
            }
        }

        if (isReceivingData)
        {
            isReceivingDataTimer += deltaTime;
            if (isReceivingDataTimer > 5)
            {
                isReceivingData = false;
            }
            // While data flows the silence timer is held at zero, so only real silence counts
            // toward the 60 s limit.
            validateReceivingAudioDataTimer = 0;
            isReceivingAudioData = true;
        }
        else
        {
            if ((mp3Player == null || !mp3Player.IsStreaming) && (wavPlayer == null || !wavPlayer.IsStreaming))
            {
                validateReceivingAudioDataTimer += deltaTime;
            }
            if (validateReceivingAudioDataTimer > 60)
            {
                validateReceivingAudioDataTimer = 0;
                isReceivingAudioData = false;
            }
        }

        updateTimer += deltaTime;
        updateInterval = 1d / updateFPS;
        if (updateInterval > 0)
        {
            while (this.updateTimer >= updateInterval)
            {
                updateTimer -= updateInterval;

                // No per-tick call handling happens before the first call has arrived.
                if(call != null)
                {
                    UpdateCallState();
                }
            }
        }
    }

    /// <summary>
    /// Reacts when the call state or the receiving flag has changed since the last tick. callState
    /// still holds the previous tick's value until the last line. On Completed it stops the AI
    /// session, updates user data, and sends the call logs to the web log or saves them locally.
    /// </summary>
    public void UpdateCallState()
    {
        if (call.CallState != callState || isReceivingData != wasReceivingData)
        {
            if (call.CallState.ToString() == "Completed")
            {
                isReceivingData = false;
            }
            wasReceivingData = isReceivingData;
            if (callState == CallState.InCall)
            {
                validateReceivingAudioDataTimer = 0;
                isReceivingAudioData = true;
            }
            Logging.Log("Call state: " + call.CallState.ToString(), LogType.System);

            if (call.CallState.ToString() == "Completed")
            {
                aiController.StopRealtimeAPI();
                user.UpdateUserData();
                if (user.UseWebLog())
                {
                    Logging.SendAllCallLogsAsync(callLogs);
                }
                else
                {
                    Logging.SaveCallLogsAsync(callLogs);
                }
            }
        }

        // Checked every tick, so a stalled transfer is noticed within about 1/30 s of crossing its
        // timeout.
        if (isTransferring)
        {
            HandleTransferring();
        }

        callState = call.CallState;
    }

    /// <summary>
    /// Uses wall-clock time since the transfer started: more than 30 s ends it as failed.
    /// </summary>
    private void HandleTransferring()
    {
        double transferTime = (DateTime.Now - transferStartTime).TotalSeconds;
        if (transferTime > 30)
        {
            Logging.Log("Transfer timeout", LogType.Error);
            TransferFailed();
        }
    }

    /// <summary>
    /// The guard and the early clearing of isTransferring, done before any await, make repeated
    /// failure signals run this only once. Caller audio is ignored while the fallback prompts play.
    /// It hangs up the second leg and unholds the caller if needed, then either tells the AI the
    /// contact did not answer or plays the unavailable prompt and offers to leave a message.
    /// Recording then resumes.
    /// </summary>
    private async Task TransferFailed()
    {
        if (!isTransferring) return;

        Tools.AddStatisticCount("AttendedTransferFailedCount");
        Logging.Log("TransferFailed", LogType.Error);

        isRecording = false;
        isTransferring = false;

        if (call2 != null)
        {
            call2.HangUp();
        }

        if (Config.holdOnAttendedTransfer)
        {
            Logging.Log("Unhold current call", LogType.System);
            if (call != null)
            {
                call.Unhold();
            }
            await Task.Delay(300);
        }

        if (IsCallActive())
        {
            if (aiController.GetForwardingThroughOpenAITools())
            {
                await aiController.OnContactPersonDidNotAnswer();
            }
            else
            {
                aiController.AddDialogMessage("Assistant", "Der gewünschte Gesprächspartner ist zur Zeit nicht erreichbar.");
                await PlayAudio(Path.Combine(Tools.applicationInstallPath, "speech/der-gewuenschte-gespraechspartner-ist-nicht-erreichbar.mp3"));
                // The leave-a-message prompt is offered only when valid mail settings exist.
                if (mailController.HasValidMailData(user))
                {
                    aiController.AddDialogMessage("Assistant", "Soll ich ihm eine Nachricht hinterlassen?");
                    await PlayAudio(Path.Combine(Tools.applicationInstallPath, "speech/soll-ich-ihm-eine-nachricht-hinterlassen.mp3"));
                }
                aiController.UnPauseRealtimeAPI();
            }
        }
        isRecording = true;
    }

    /// <summary>
    /// Disables every audio codec except PCMA, PCMU and G729; codecs of other media types are left
    /// unchanged.
    /// </summary>
    void UpdateAudioCodecs()
    {
        foreach (CodecInfo codec in softphone.Codecs)
        {
            if (codec.MediaType == CodecMediaType.Audio && codec.CodecName != "PCMA" && codec.CodecName != "PCMU" && codec.CodecName != "G729")
            {
                softphone.DisableCodec(codec.PayloadType);
            }
        }
    }

    /// <summary>
    /// Regenerates the intro audio through text-to-speech only when the configured intro text is
    /// not blank and differs from the text saved in prefs. Prefs are updated only when the audio
    /// file exists after conversion, so a failed conversion is retried at the next start.
    /// </summary>
    public async Task LoadIntroText()
    {
        try
        {
            string introText = user.getConfigValue("Assistant-Intro");
            string introTextPrefs = Tools.GetPrefs("Assistant-Intro");
            if (!string.IsNullOrWhiteSpace(introText) && introText != introTextPrefs)
            {
                Logging.Log("Updating assistant intro speech ...", LogType.System);
                string audioFilePath = Path.Combine(Tools.applicationDataPath, "introAudio.mp3");
                if (audioController != null)
                {
                    await audioController.ConvertTextToSpeechAsync(introText, audioFilePath, user);
                    if (File.Exists(audioFilePath))
                    {
                        Tools.SavePrefs("Assistant-Intro", introText);
                        Logging.Log("Assistant intro speech updated!", LogType.System);
                    }
                }
                else
                {
                    Logging.Log("Could not update introAudio, no audioController");
                }
            }
            else if (introText == introTextPrefs)
            {
                Logging.Log("Assistant-Intro is up to date", LogType.System);
            }
        }
        catch (Exception ex)
        {
            Logging.Log(ex.Message, LogType.Error);
        }
    }

    /// <summary>
    /// Converts each default prompt text into a file in a fixed directory. The texts and fileNames
    /// lists are paired by index, so they must keep the same length and order.
    /// </summary>
    public async Task UpdateDefaultVoiceTexts()
    {
        try
        {
            List<string> texts = new List<string>();
            texts.Add("Der gewünschte Gesprächspartner ist zurzeit nicht erreichbar.");
            texts.Add("Die Nachricht konnte aufgrund von technischen Problemen leider nicht übermittelt werden.");
            texts.Add("Die Nachricht wurde übermittelt.");
            texts.Add("Die Nachricht wurde versendet");
            texts.Add("Einen Moment bitte.");
            texts.Add("Entschuldige, ich konnte deine Anfrage nicht verstehen. Versuche es nochmal.");
            texts.Add("Kann ich ihnen weiter behilflich sein?");
            texts.Add("Soll ich ihm eine Nachricht hinterlassen?");
            List<string> fileNames = new List<string>()
            {
                { "der-gewuenschte-gespraechspartner-ist-nicht-erreichbar" },
                { "die-nachricht-konnte-nicht-uebermittelt-werden" },
                { "die-nachricht-wurde-uebermittelt" },
                { "die-nachricht-wurde-versendet" },
                { "einen-moment-bitte" },
                { "entschuldige-ich-konnte-deine-anfrage-nicht-verstehen" },
                { "kann-ich-ihnen-weiter-behilflich-sein" },
                { "soll-ich-ihm-eine-nachricht-hinterlassen" }
            };
            for (int i = 0; i < texts.Count; i++)
            {
                string filePath = "C:\\Users\\Demo User\\Documents\\Development\\_GitHub\\AI-Phone\\ai-phone\\AI-Phone\\speech\\KatjaMP3\\" + fileNames[i] + ".wav";
                await audioController.ConvertTextToSpeech(texts[i], filePath);
            }
        }
        catch (Exception ex)
        {
            Logging.Log(ex.Message, LogType.Error);
        }
    }

    /// <summary>
    /// Hangs up answered or in-progress calls and detaches handlers. It unregisters the line only
    /// when registration succeeded, then disposes media, softphone, recorder, players, controllers
    /// and user, and stops the update loop. Everything runs in one try block, so an exception skips
    /// all the steps after it.
    /// </summary>
    public void Dispose()
    {
        try
        {
            if (this.call != null)
            {
                if (this.call.CallState == CallState.Answered || this.call.CallState == CallState.InCall)
                {
                    this.call.HangUp();
                }
                this.call.CallStateChanged -= CallStateChanged;
                this.call.TransferStateChanged -= TransferStateChanged;
                this.call.CallTypeChanged -= CallTypeChanged;
                this.call.Forwarding -= Forwarding;
                this.call.Redirected -= Redirected;
                this.call = null;
            }

            if (this.call2 != null)
            {
                if (this.call2.CallState == CallState.Answered || this.call2.CallState == CallState.InCall)
                {
                    this.call2.HangUp();
                }
                this.call2.CallStateChanged -= CallStateChanged2;
                this.call2.TransferStateChanged -= TransferStateChanged;
                this.call2.CallTypeChanged -= CallTypeChanged;
                this.call2.Forwarding -= Forwarding;
                this.call2.Redirected -= Redirected;
                this.call2 = null;
            }

            if (this.phoneLine != null)
            {
                if (this.phoneLine.RegState == RegState.RegistrationSucceeded && this.softphone != null)
                {
                    this.softphone.UnregisterPhoneLine(phoneLine);
                }
                this.phoneLine.RegistrationStateChanged -= Line_RegStateChanged;
                this.phoneLine.Dispose();
                this.phoneLine = null;
            }

            if (this.microphone != null)
            {
                this.microphone.Stop();
                this.microphone.Dispose();
                this.microphone = null;
            }

            if (this.speaker != null)
            {
                speaker.Stop();
                speaker.Dispose();
                speaker = null;
            }

            if (this.mediaSender != null)
            {
                this.mediaSender.Detach();
                this.mediaSender.Dispose();
                this.mediaSender = null;
            }

            if (this.phoneCallAudioReceiver != null)
            {
                this.phoneCallAudioReceiver.Detach();
                this.phoneCallAudioReceiver.Dispose();
                this.phoneCallAudioReceiver = null;
            }

            if (this.connector != null)
            {
                this.connector.Dispose();
                this.connector = null;
            }

            if (this.softphone != null)
            {
                this.softphone.IncomingCall -= Softphone_IncomingCall;
                this.softphone.Close();
                this.softphone = null;
            }

            if (this.recorder != null)
            {
                this.recorder.Stop();
                this.recorder.DataReceived -= this.DataReceived;
                this.recorder.Dispose();
                this.recorder = null;
            }

            if (mp3Player != null)
            {
                this.mp3Player.Stop();
                this.mp3Player.Dispose();
                this.mp3Player = null;
            }

            if (wavPlayer != null)
            {
                this.wavPlayer.Stop();
                this.wavPlayer.Dispose();
                this.wavPlayer = null;
            }

            if (this.voiceRecordingStream != null)
            {
                this.voiceRecordingStream.Close();
                this.voiceRecordingStream.Dispose();
                this.voiceRecordingStream = null;
            }

            if (aiController != null)
            {
                aiController.Dispose();
            }

            if (mailController != null)
            {
                mailController = null;
            }

            if (audioController != null)
            {
                // The audio controller's loop flag is cleared before its speech resources are
                // disposed.
                audioController.updateLoopIsRunning = false;
                if (audioController.pushAudioInputStream != null)
                {
                    audioController.pushAudioInputStream.Dispose();
                }
                if (audioController.audioConfig != null)
                {
                    audioController.audioConfig.Dispose();
                }
                if (audioController.speechRecognizer != null)
                {
                    audioController.speechRecognizer.Dispose();
                }
                audioController = null;
            }

            if (user != null)
            {
                user.Dispose();
                user = null;
            }

            if (audioStreamer != null)
            {
                audioStreamer.Dispose();
            }

            updateLoopIsRunning = false;
        }
        catch (Exception ex)
        {
            Logging.Log("Dispose error: " + ex.Message, LogType.Error);
        }
    }

    /// <summary>
    /// Ready means the softphone and line exist and the line is currently registered.
    /// </summary>
    public bool IsSoftphoneReady()
    {
        if (softphone == null || phoneLine == null)
        {
            return false;
        }
        if (phoneLine.RegState != RegState.RegistrationSucceeded)
        {
            return false;
        }
        return true;
    }

    /// <summary>
    /// Adds received audio data store input queue
    /// </summary>
    /// <param name="audioBytes"></param>
    public void AddAudioBytesToRealtimeAPIQueue(byte[] audioBytes)
    {
        // Audio that arrives before InitSoftPhone has created the controller is logged and
        // dropped.
        if (aiController == null)
        {
            Logging.Log("aiController is not set! ", LogType.Error);
            return;
        }

        aiController.AddAudioBytesToInputQueue(audioBytes);
    }

    /// <summary>
    /// Records a log entry for an explicit caller number; the action enum is stored by its name.
    /// </summary>
    public void AddCallLog(string logData, string caller, Action action)
    {
        string actionText = action.ToString();

        CallLog callLog = new CallLog()
        {
            caller_number = caller,
            text = logData,
            action = actionText
        };
        callLogs.Add(callLog);
    }

    /// <summary>
    /// Same as above, but uses the caller of the current call.
    /// </summary>
    public void AddCallLog(string logData, Action action)
    {
        string actionText = action.ToString();
        CallLog callLog = new CallLog()
        {
            caller_number = caller,
            text = logData,
            action = actionText
        };
        callLogs.Add(callLog);
    }

    /// <summary>
    /// The transcript is always written to the log, but only non-blank text is stored as a bot
    /// response entry.
    /// </summary>
    public void AddCallLog(JObject json)
    {
        string text = json["transcript"]?.ToString();
        Logging.Log("Assistant: " + text, LogType.STT);
        if (!string.IsNullOrWhiteSpace(text))
        {
            AddCallLog(text, Action.BotResponseText);
        }
    }

    //==================================== Realtime API ====================================
    public async Task StartRealtimeAPIAsync()
    {
        // The session starts 1 s before the intro's measured length, with a minimum of zero. For
        // example, a 4.5 s intro starts the AI after 3.5 s, and a 0.6 s intro or a missing intro
        // starts it immediately. PlayIntroAudio is not awaited and waits 1 s itself before
        // playing.
        Logging.Log("StartRealtimeAPIAsync", LogType.System);
        if (aiController == null)
        {
            Logging.Log("aiController is not set! ", LogType.Error);
            return;
        }

        double introDurationSec = GetIntroAudioDurationSeconds();
        double recognitionStartDelaySec = introDurationSec - 1.0;
        if (recognitionStartDelaySec < 0.0)
        {
            recognitionStartDelaySec = 0.0;
        }

        PlayIntroAudio();

        if (introDurationSec > 0.0)
        {
            Logging.Log("Waiting for intro audio to finish: " + introDurationSec + " seconds", LogType.System);
            await Task.Delay((int)(recognitionStartDelaySec * 1000.0));
        }

        // isRecording is set only now, so CaptureSpeech ignores caller audio during the delay
        // above.
        aiController.StartRealtimeAPI(0);
        isRecording = true;
        Logging.Log("State: " + callState.ToString() + ", isReceivingAudioData: " + isReceivingAudioData, LogType.System);
    }

    /// <summary>
    /// Looks for the intro in the same order as PlayIntroAudio: data folder MP3, then data folder
    /// WAV, then the installed speech MP3. The length is read with NAudio, and a missing file,
    /// another extension or a read error gives 0.
    /// </summary>
    public double GetIntroAudioDurationSeconds()
    {
        string audioFilePath = Path.Combine(Tools.applicationDataPath, "introAudio.mp3");
        if (!File.Exists(audioFilePath))
        {
            audioFilePath = Path.Combine(Tools.applicationDataPath, "introAudio.wav");
        }
        if (!File.Exists(audioFilePath))
        {
            audioFilePath = Path.Combine(Tools.applicationInstallPath, "speech/introAudio.mp3");
        }

        if (!File.Exists(audioFilePath))
        {
            return 0.0;
        }

        string extension = Path.GetExtension(audioFilePath).ToLowerInvariant();
        try
        {
            if (extension == ".wav")
            {
                using (NAudio.Wave.WaveFileReader reader = new NAudio.Wave.WaveFileReader(audioFilePath))
                {
                    return reader.TotalTime.TotalSeconds;
                }
            }
            if (extension == ".mp3")
            {
                using (NAudio.Wave.Mp3FileReader mp3Reader = new NAudio.Wave.Mp3FileReader(audioFilePath))
                {
                    return mp3Reader.TotalTime.TotalSeconds;
                }
            }
        }
        catch
        {
        }
        return 0.0;
    }

    /// <summary>
    /// Waits 1 s after answering, then plays the first intro file found in the same search order
    /// used for the duration.
    /// </summary>
    public async Task PlayIntroAudio()
    {
        Logging.Log("PlayIntroAudio", LogType.System);
        string audioFilePath = Path.Combine(Tools.applicationDataPath, "introAudio.mp3");
        if (!File.Exists(audioFilePath))
        {
            audioFilePath = Path.Combine(Tools.applicationDataPath, "introAudio.wav");
        }
        if (!File.Exists(audioFilePath))
        {
            audioFilePath = Path.Combine(Tools.applicationInstallPath, "speech/introAudio.mp3");
        }
        await Task.Delay(1000);
        await PlayAudio(audioFilePath);
    }

    //========================== MCP ==========================

    public string GetToolsFromMCP()
    {
        // Returns an empty tool list when no MCP URL was configured.
        if(mcpController == null)
        {
            Logging.Log("MCPController is not initialized", 0, LogType.Error);
            return "";
        }
        return mcpController.GetListOfTools();
    }

    /// <summary>
    /// Tool variant of message sending: it waits for AI audio to stop and plays the wait prompt
    /// directly. The current caller fills both caller fields, and the AI is always unpaused. The
    /// result is returned so the AI can report success or failure.
    /// </summary>
    public async Task<bool> SendMessageToEmailThroughTools(string message, string email, string subject = "")
    {
        while (aiController.isReceivingAudio || aiController.IsPlayingWavAudio())
        {
            await Task.Delay(100);
        }
        Logging.Log("SendMessage " + message + ", E-Mail: " + email, 0, LogType.System);

        await Task.Delay(300);
        await PlayAudio(Path.Combine(Tools.applicationInstallPath, "speech/einen-moment-bitte.mp3"), false);

        MailData mailData = new MailData(user, subject, message, email);
        mailData.CallerID = caller;
        mailData.CallerDisplay = caller;
        bool success = await mailController.SendEmail(mailData);
        Logging.Log("SendMessage, success: " + success, 0, LogType.System);

        aiController.UnPauseRealtimeAPI();
        return success;
    }

    /// <summary>
    /// Returns false at once when the call is not active, because the loop body returns on its
    /// first pass. Otherwise it waits for AI audio to stop and maps the destination through
    /// Forward-Numbers, checking that the table exists. It returns the result of starting the
    /// attended or blind transfer.
    /// </summary>
    public async Task<bool> TransferCallThroughTools(string destination)
    {
        bool result = false;
        while (!IsCallActive())
        {
            return result;
        }
        while (aiController.isReceivingAudio || aiController.IsPlayingWavAudio())
        {
            await Task.Delay(100);
        }

        Logging.Log("TransferCall " + destination, 0, LogType.System);

        if (string.IsNullOrWhiteSpace(destination))
        {
            Logging.Log("Invalid number", 0, LogType.Error);
            return false;
        }
        string forwardNumber = destination;
        if (user.config["Forward-Numbers"] != null && user.config["Forward-Numbers"][destination] != null)
        {
            Logging.Log("Translated number: " + user.config["Forward-Numbers"][destination].Value, 0, LogType.System);
            forwardNumber = user.config["Forward-Numbers"][destination].Value;
        }

        if (user.GetTransferType() == "AttendedTransfer")
        {
            return await AttendedTransferThroughTools(forwardNumber);
        }
        else
        {
            return await BlindTransferThroughTools(forwardNumber);
        }
    }

    /// <summary>
    /// Marks the transfer as running before holding the caller and clearing stray calls. The return
    /// value only says whether dialing started; whether the target answers is handled later in
    /// CallStateChanged2.
    /// </summary>
    private async Task<bool> AttendedTransferThroughTools(string destination)
    {
        Tools.AddStatisticCount("AttendedTransferReachCount");
        Logging.Log("AttendedTransfer " + destination, 0, LogType.System);
        await Task.Delay(300);

        await PlayWaitAudio(true);
        await Task.Delay(300);

        isTransferring = true;
        transferStartTime = DateTime.Now;

        if (Config.holdOnAttendedTransfer)
        {
            Logging.Log("Holding current call", LogType.System);
            call.Hold();
            await Task.Delay(300);
        }
        else
        {
            await Task.Delay(300);
        }

        // hangup active calls
        await ValidateActiveCalls();

        if (phoneLine.SIPAccount != null && call.DialInfo != null)
        {
            phoneLine.SIPAccount.DisplayName = call.DialInfo.CallerID;
        }
        Logging.Log("Creating call2, KI to Client 2: " + destination, LogType.System);
        call2 = softphone.CreateCallObject(phoneLine, destination);
        if (call2 == null)
        {
            Logging.Log("Could not create call2", LogType.Error);
            return false;
        }

        call2.CallStateChanged -= CallStateChanged2;
        call2.CallStateChanged += new EventHandler<CallStateChangedArgs>(CallStateChanged2);

        bool success = call2.Start();
        Logging.Log("call2 Started: " + success, LogType.System);

        return success;
    }

    /// <summary>
    /// Returns true once the blind transfer is issued, without waiting for any transfer result.
    /// </summary>
    public async Task<bool> BlindTransferThroughTools(string destination)
    {
        Logging.Log("BlindTransfer " + destination, 0, LogType.System);
        await Task.Delay(300);
        await PlayWaitAudio(true);
        await Task.Delay(300);
        call.BlindTransfer(destination);
        return true;
    }

    /// <summary>
    /// Expects input of the form methodName{json}. The answer is returned as text for the AI, and
    /// blank or unparsed input gives an empty string.
    /// </summary>
    public async Task<string> AskMCPWithShortAudio(string methodWithParameters)
    {
        if (string.IsNullOrWhiteSpace(methodWithParameters))
        {
            return "";
        }

        Logging.Log("AskMCP: " + methodWithParameters, 0, LogType.System);

        if (mcpController == null)
        {
            Logging.Log("MCPController is not initialized", 0, LogType.Error);
            return "";
        }

        string result = "";

        // Try to extract method name and parameters if it's in JSON format
        int jsonStart = methodWithParameters.IndexOf('{');
        // The brace must not be the first character, and the text must end with '}'. For example,
        // get_weather{"city":"Berlin"} gives the method get_weather with parameters
        // {"city":"Berlin"}. Input without a method name falls through and returns an empty
        // result.
        if (jsonStart > 0 && methodWithParameters.EndsWith("}"))
        {
            // If we have a JSON object with parameters, extract the method name and parameters
            string methodName = methodWithParameters.Substring(0, jsonStart);
            // The parameters are deserialized, serialized again and parsed into a JsonElement
            // object for CallToolAsync. Invalid JSON throws JsonException out of this method.
            string jsonString = methodWithParameters.Substring(jsonStart);

            // The parameters as key-value pairs
            var parameterDictionary = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(jsonString);

            // Convert the dictionary to JSON string
            string parametersJson = JsonSerializer.Serialize(parameterDictionary);

            // Parse the JSON string into a JsonElement
            JsonElement jsonObject = JsonSerializer.Deserialize<JsonElement>(parametersJson);

            Logging.Log("Method: " + methodName, LogType.System);
            Logging.Log("Parameters: " + parametersJson, LogType.System);
            AddCallLog("Calling MCP Server - Method: " + methodName + ", Parameters: " + parametersJson, caller, Action.MCPCall);

            // The wait prompt, played after AI audio goes quiet, runs alongside the MCP call.
            // WhenAll returns the answer only after both have finished.
            Task waitMusicTask = Task.Run(async () =>
            {
                while (aiController.isReceivingAudio || aiController.IsPlayingWavAudio())
                {
                    await Task.Delay(100);
                }
                await PlayAudio(Path.Combine(Tools.applicationInstallPath, "speech/einen-moment-bitte.mp3"), false);
            });

            Task<string> mcpTask = mcpController.CallToolAsync(methodName, jsonObject);
            await Task.WhenAll(waitMusicTask, mcpTask);
            string answer = await mcpTask;

            // An empty answer is replaced by a fixed error text, so the AI always gets a reply to
            // speak.
            if (!string.IsNullOrWhiteSpace(answer))
            {
                result = answer;
            }
            else
            {
                Logging.Log("MCP did not return an answer", 0, LogType.Error);
                return "MCP did not return an answer";
            }
        }
        Logging.Log("MCP answer: " + result, 0, LogType.System);
        return result;
    }
}
