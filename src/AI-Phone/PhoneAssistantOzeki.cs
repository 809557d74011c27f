/*
 * Runs an automated phone assistant on the Ozeki VoIP SDK. Init loads the user configuration,
 * builds the softphone, registers one SIP line and starts a polling loop; each incoming call is
 * answered, and once it is answered its audio flows through a MediaConnector into a
 * WaveStreamRecorder. The recorder's DataReceived handler either writes each utterance to a wav
 * file for AIController to transcribe or streams it to AudioController's recognizer, depending on
 * STTService. When an utterance ends, OnRecordingEnd gets the text and SendForwardRequest gets an
 * answer from FlowiseAI, N8NController or a chat completion, speaks it through PlayAudio, and may
 * send a message or transfer the call based on markers parsed from the answer. Shared flags
 * (isRecording, isReceivingSpeech, isTransferring, callState) gate each stage. Update, driven by
 * StartUpdateLoop, ages the timers behind those flags and copies the SDK call state into
 * callState, which IsCallActive and PlayAudio depend on.
 */
using Ozeki.Common;
using Ozeki.Media;
using Ozeki.Network;
using Ozeki.VoIP;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

/// <summary>
/// Holds one answered call in call and the outgoing leg of an attended transfer in call2; a newly
/// accepted incoming call hangs up both before taking their place.
/// </summary>
public class PhoneAssistantOzeki : ISoftphoneProgram {
    private ISoftPhone softphone;
    private IPhoneLine phoneLine;
    /// <summary>
    /// The caller's call; set in Softphone_IncomingCall and used by SetupCall, the transfer methods
    /// and UpdateCallState.
    /// </summary>
    private IPhoneCall call;
    /// <summary>
    /// Second leg created by AttendedTransfer toward the transfer target; its states go to
    /// CallStateChanged2 instead of CallStateChanged.
    /// </summary>
    private IPhoneCall call2;
    /// <summary>
    /// Copy of call.CallState that UpdateCallState refreshes at the end of each tick, so it can lag
    /// the SDK by one tick; IsCallActive and the PlayAudio wait loops read this copy, not the live
    /// state.
    /// </summary>
    private CallState callState;
    public User user { get; set; }

    private Microphone microphone;
    private Speaker speaker;
    /// <summary>
    /// Single sender reused for every call: SetupCall attaches it to the new call, and PlayAudio
    /// connects each player to it for the duration of one file.
    /// </summary>
    private PhoneCallAudioSender mediaSender;
    /// <summary>
    /// Single receiver reused for every call; SetupCall connects it to the recorder, and to the
    /// speaker when useSpeaker is set.
    /// </summary>
    private PhoneCallAudioReceiver phoneCallAudioReceiver;
    private MediaConnector connector;
    private AudioQualityEnhancer audioProcessor;

    /// <summary>
    /// Recorder created per call in SetupCall and torn down in Reset; its DataReceived event is the
    /// only entry point for caller audio into the speech pipeline.
    /// </summary>
    private WaveStreamRecorder recorder;
    /// <summary>
    /// mp3 and wav playback use separate players, and AudioIsStreaming and Update treat either one
    /// streaming as playback in progress.
    /// </summary>
    private MP3StreamPlayback mp3Player;
    private WaveStreamPlayback wavPlayer;
    private MailController mailController;
    private AIController aiController;
    private AudioController audioController;

    /// <summary>
    /// Open file stream of the utterance currently being captured on the non-microsoft path;
    /// replaced at the start of each utterance and closed before transcription.
    /// </summary>
    private Stream voiceRecordingStream;

    private string caller = "";
    /// <summary>
    /// Full-call recording path; deleted by Reset when deleteAudioFiles is set.
    /// </summary>
    private string callRecordingFile = "";
    /// <summary>
    /// Path of the latest single-utterance wav, sent to ConvertSpeechToText and then deleted when
    /// deleteAudioFiles is set.
    /// </summary>
    private string voiceRecordingFile = "";
    /// <summary>
    /// Seconds cap for one utterance: once recordedSeconds reaches 20 the utterance is treated as
    /// ended even while audio is still detected.
    /// </summary>
    private double maxRecordingTime = 20f;
    /// <summary>
    /// Start time of the current utterance; read only while isReceivingSpeech is true, otherwise
    /// recordedSeconds is forced to 0.
    /// </summary>
    private DateTime recordingStartTime = DateTime.Now;
    /// <summary>
    /// Update derives its step as 1.0 / 30 ≈ 0.0333 s, so UpdateCallState runs about 30 times per
    /// second of elapsed time.
    /// </summary>
    private int updateFPS = 30;
    private double recordedSeconds;
    /// <summary>
    /// Gate for speech intake: true only between the end of a prompt and the end of the next
    /// utterance; OnRecordingEnd clears it and PlayAudio or OnRecordingEnd sets it again.
    /// </summary>
    private bool isRecording = false;
    /// <summary>
    /// True while an utterance is in progress; the true-to-false transition is what triggers
    /// OnRecordingEnd.
    /// </summary>
    private bool isReceivingSpeech = false;
    /// <summary>
    /// Accumulator of elapsed seconds that Update drains in fixed steps of updateInterval.
    /// </summary>
    private double updateTimer;
    private double updateInterval = 1.0;
    /// <summary>
    /// Keeps StartUpdateLoop running; Dispose clears it and the loop stops on its next check.
    /// </summary>
    private bool updateLoopIsRunning = true;

    /// <summary>
    /// Both are off by default; when set, InitSoftPhone opens the default devices and SetupCall
    /// connects the microphone to the sender and the receiver to the speaker.
    /// </summary>
    private bool useMicrophone = false;
    private bool useSpeaker = false;
    /// <summary>
    /// While true, caller audio is dropped, and failure states on either call leg or a 30 second
    /// timeout lead to TransferFailed.
    /// </summary>
    private bool isTransferring;
    /// <summary>
    /// Set on every audio packet and cleared by Update 5 seconds after the last one, or by
    /// UpdateCallState when the call completes; a new incoming call is rejected while it is true.
    /// </summary>
    private bool isReceivingData;
    /// <summary>
    /// Value of isReceivingData last seen by UpdateCallState; a difference between the two makes
    /// UpdateCallState run its state-change block.
    /// </summary>
    private bool wasReceivingData;
    private bool sendMessageEnabled = true; // allow key press B for sending message and after attended transfer failed
    /// <summary>
    /// When true, call recordings, utterance files and generated answer audio are deleted once they
    /// are no longer needed.
    /// </summary>
    private bool deleteAudioFiles = true;
    /// <summary>
    /// Seconds since the last audio packet; reset by CaptureSpeech and RecognizeSpeech and compared
    /// against 5.0 in Update.
    /// </summary>
    private double isReceivingDataTimer = 0.0;
    /// <summary>
    /// Start of the current attended transfer; HandleTransferring fails the transfer 30 seconds
    /// after this.
    /// </summary>
    private DateTime transferStartTime = DateTime.Now;

    /// <summary>
    /// Counts seconds without audio packets, ignoring time spent playing audio; past 60 seconds it
    /// clears isReceivingAudioData, which makes IsCallActive return false.
    /// </summary>
    private double validateReceivingAudioDataTimer = 0.0;
    private bool isReceivingAudioData = false;
    /// <summary>
    /// Resolved transfer destination, after translation through the Forward-Numbers configuration.
    /// </summary>
    private string forwardNumber = "";
    /// <summary>
    /// "microsoft" selects the streaming RecognizeSpeech path; any other value selects the
    /// file-based CaptureSpeech path. Re-read from the user settings on each incoming call.
    /// </summary>
    private string STTService = "openAI";
    /// <summary>
    /// New GUID per call, passed to FlowiseAI and N8NController so requests from one call share a
    /// session.
    /// </summary>
    private string sessionId = "";

    /// <summary>
    /// When true, the end of speech is decided only by a 30 second cap and not by audio detection.
    /// </summary>
    private bool enableAudioTest = false;

    /// <summary>
    /// Set by every DataReceived packet and cleared by Update after disconnectCallTime (30) seconds
    /// without packets; together with the line's call count it decides whether a new incoming call
    /// is rejected.
    /// </summary>
    private bool validCallExists;
    private double validCallTimer;
    private double disconnectCallTime = 30.0;
    /// <summary>
    /// Seconds to wait after call2 answers before joining the legs; 1f gives a 1000 ms delay in
    /// AttendedTransferAsync, and a value of 0 or less transfers at once in CallStateChanged2.
    /// </summary>
    private float defaultTransferDelay = 1f;

    public PhoneAssistantOzeki() {

    }

    /// <summary>
    /// Order matters: the User is created and linked back to this instance, its configuration is
    /// loaded and validated, and only then are the softphone built and the update loop started. Any
    /// exception is logged and not rethrown.
    /// </summary>
    public async Task Init() {
        try {
            user = new User();
            user.SetPhoneAssistant(this);
            await user.LoadConfigAsync();
            // With invalid settings nothing is registered and the update loop never starts, so no
            // calls are handled.
            if (user.ValidSettings()) {
                await InitSoftPhone();
                StartUpdateLoop();
            } else {
                Logging.Log("No valid user data.", LogType.Error);
            }
        } catch (Exception ex) {
            Logging.Log("Init exception: " + ex.Message, LogType.Error);
        }
    }

    /// <summary>
    /// Builds the controllers, the SIP account and the shared media objects, then registers the
    /// line. The controllers must exist before LoadIntroText and before any call arrives, since
    /// Reset and SetupCall use them unconditionally.
    /// </summary>
    public async Task InitSoftPhone() {

        try {
            Logging.Log("SetLicense ... ", LogType.System);
            // Kept in its own try so a licensing error is logged and setup still continues.
            LicenseManager.Instance.SetLicense("OZSDK-LICENSE-ID-PLACEHOLDER", "OZSDK-LICENSE-KEY-PLACEHOLDER");
        } catch (Exception ex) {
            Logging.Log(ex.Message, LogType.Error);
        }

        try {
            Logging.Log("Initializing SoftPhone ... ", LogType.System);
            Logging.Log("App-Version " + Tools.GetAppVersion(), LogType.System);

            mailController = new MailController();
            audioController = new AudioController();

            // The literal text "null" is treated like a missing key, as are empty and whitespace
            // values.
            string openAIKey = user.getConfigValue("OpenAI-ApiKey");
            if (string.IsNullOrWhiteSpace(openAIKey) || openAIKey == "null") {
                Logging.Log("OpenAI-Key invalid: " + openAIKey, LogType.Error);
                // The configured fallback key is used only when Config.useDefaultOpenAIKey allows
                // it; otherwise the invalid value is passed on as is.
                if (Config.useDefaultOpenAIKey) {
                    openAIKey = Config.openAIKey;
                    Logging.Log("Using default OpenAI-Key", LogType.System);
                }
            }
            aiController = new AIController(openAIKey, user);
            // Must finish before LoadIntroText, which passes aiController to the text-to-speech
            // conversion.
            await aiController.Init();

            await LoadIntroText();

            int sipPort = user.GetSIPPort();
            // 5000 and 10000 are the port range passed to the SDK for this softphone.
            softphone = SoftPhoneFactory.CreateSoftPhone(5000, 10000, "AI-Phone"); //For SIP information exchanging and UDP protocol.
            // Default account: registration enabled, credentials and server from the
            // configuration, and the port from GetSIPPort.
            SIPAccount account = new SIPAccount(true,
                                                user.getConfigValue("Displayname"),
                                                user.getConfigValue("SIP-Benutzername"),
                                                user.getConfigValue("SIP-Registername"),
                                                user.getConfigValue("SIP-Passwort"),
                                                user.getConfigValue("SIP-Server"),
                                                sipPort
            );

            string outboundProxy = user.GetOutboundProxy();
            // A configured outbound proxy replaces the account; this constructor takes the proxy
            // string in place of sipPort, so the configured port is not passed in that case.
            if (!string.IsNullOrWhiteSpace(outboundProxy)) {
                Logging.Log("Using OutboundProxy: " + outboundProxy, LogType.System);
                account = new SIPAccount(true,
                                    user.getConfigValue("Displayname"),
                                    user.getConfigValue("SIP-Benutzername"),
                                    user.getConfigValue("SIP-Registername"),
                                    user.getConfigValue("SIP-Passwort"),
                                    user.getConfigValue("SIP-Server"),
                                    outboundProxy
                );
            }

            if (useMicrophone) {
                microphone = Microphone.GetDefaultDevice();
            }
            if (useSpeaker) {
                speaker = Speaker.GetDefaultDevice();
            }

            // Created once and reused for every call; SetupCall attaches them to each answered
            // call and connects them through connector.
            mediaSender = new PhoneCallAudioSender();
            phoneCallAudioReceiver = new PhoneCallAudioReceiver(); //receives packets from an attached IOzPhoneCall object and write out the contained data to an attached Stream object
            connector = new MediaConnector();

            Logging.Log("RegisterAccount on Port " + sipPort.ToString(), LogType.System);
            RegisterAccount(account);
        } catch (Exception ex) {
            // Any setup error, including a failed registration setup, is only logged with
            // LogType.System.
            Logging.Log(ex.Message, LogType.System);
        }
    }


    /// <summary>
    /// Register an account to the softphone program. The account can be registered locally or with external - NAT - address.
    /// </summary>
    /// <param name="account">The SIP account</param>
    private void RegisterAccount(SIPAccount account) {
        Logging.Log("Register account ... ", LogType.System);
        // Builds the line configuration from the user settings, creates and registers the line,
        // and leaves registration results to Line_RegStateChanged.
        try {
            //Use this class when you need to customize phone line.
            PhoneLineConfiguration phoneLineConfig = new PhoneLineConfiguration(account);

            // Null means neither a TURN nor a STUN server is configured, and the SDK default is
            // kept.
            NatConfiguration natConfig = GetNatConfiguration();
            if (natConfig != null) {
                phoneLineConfig.NatConfig = natConfig;
            }

            // Only the exact lowercase values tcp, udp, tls and stcp are mapped; any other value
            // leaves the SDK default transport.
            string transportType = user.GetTransportType();
            if (!string.IsNullOrWhiteSpace(transportType) && transportType != "null") {
                Logging.Log("TransportType: " + transportType, LogType.System);
                if (transportType == "tcp") {
                    phoneLineConfig.TransportType = TransportType.Tcp;
                } else if (transportType == "udp") {
                    phoneLineConfig.TransportType = TransportType.Udp;
                } else if (transportType == "tls") {
                    phoneLineConfig.TransportType = TransportType.Tls;
                } else if (transportType == "stcp") {
                    phoneLineConfig.TransportType = TransportType.Stcp;
                }
            }

            bool srtp = user.UseSRTP();
            if (srtp) {
                // Mandatory means calls are set up only with encrypted media while this option is
                // on.
                phoneLineConfig.SRTPMode = SRTPMode.Mandatory; /* use SRTP - secure audio */
                Logging.Log("SRTPMode enabled", LogType.System);
            } else {
                Logging.Log("SRTPMode disabled", LogType.System);
            }

            int keepAliveInterval = user.GetKeepAliveInterval();
            // Zero or negative values leave keep-alive at the SDK default; a positive value
            // enables RFC 5626 keep-alive with that interval.
            if (keepAliveInterval > 0) {
                Logging.Log("KeepAliveInterval: " + keepAliveInterval.ToString(), LogType.System);
                phoneLineConfig.KeepAliveMode = KeepAliveMode.Rfc5626;
                phoneLineConfig.KeepAliveInterval = keepAliveInterval;
            }

            phoneLine = softphone.CreatePhoneLine(phoneLineConfig);
            // Both handlers are attached before RegisterPhoneLine so the first registration state
            // change and any early incoming call are seen.
            phoneLine.RegistrationStateChanged += Line_RegStateChanged;
            softphone.IncomingCall += Softphone_IncomingCall;
            softphone.RegisterPhoneLine(phoneLine);

            // Runs after the line exists and narrows the audio codecs to the three listed in
            // UpdateAudioCodecs.
            UpdateAudioCodecs();
        } catch (Exception ex) {
            Logging.Log("Error during SIP registration: " + ex, LogType.Error);
        }
    }

    /// <summary>
    /// TURN takes precedence over STUN, and the first configured server is returned; the TURN
    /// username and password are also used to authenticate a STUN server. Example: no TURN server,
    /// a STUN server set and TURN credentials present gives a STUN configuration built with those
    /// credentials. Returns null when neither server is set.
    /// </summary>
    public NatConfiguration GetNatConfiguration() {
        string turnUser = user.GetTURNServerUsername();
        string turnPw = user.GetTURNServerPassword();
        string turnServer = user.GetTURNServer();
        if (!string.IsNullOrWhiteSpace(turnServer) && turnServer != "null") {
            if (!string.IsNullOrWhiteSpace(turnUser) && turnUser != "null" && !string.IsNullOrWhiteSpace(turnPw) && turnPw != "null") {
                Logging.Log("Using TURN-Server with authentication: " + turnServer, LogType.System);
                NatRemoteServer turnServerConfig = new NatRemoteServer(turnServer, turnUser, turnPw); 
                // Authenticated servers use explicit configuration with AutoDetect disabled;
                // unauthenticated ones use the three-argument constructor with false as its last
                // argument.
                NatConfiguration natConfigWithUserName = new NatConfiguration(NatTraversalMethod.TURN); 
                natConfigWithUserName.StunServer = turnServerConfig; 
                natConfigWithUserName.AutoDetect = false;
                return natConfigWithUserName;
            } else {
                Logging.Log("Using TURN-Server without authentication: " + turnServer, LogType.System);
                return new NatConfiguration(NatTraversalMethod.TURN, turnServer, false);
            } 
        } else {
            Logging.Log("No TURN-Server defined", LogType.System);
        }

        string stunServer = user.GetSTUNServer();
        if (!string.IsNullOrWhiteSpace(stunServer) && stunServer != "null") {
            if (!string.IsNullOrWhiteSpace(turnUser) && turnUser != "null" && !string.IsNullOrWhiteSpace(turnPw) && turnPw != "null") {
                Logging.Log("Using STUN-Server with authentication: " + stunServer, LogType.System);
                NatRemoteServer stunServerConfig = new NatRemoteServer(stunServer, turnUser, turnPw);
                NatConfiguration stunNatConfigWithUserName = new NatConfiguration(NatTraversalMethod.STUN);
                stunNatConfigWithUserName.StunServer = stunServerConfig;
                stunNatConfigWithUserName.AutoDetect = false;
                return stunNatConfigWithUserName;
            } else {
                Logging.Log("Using STUN-Server without authentication: " + stunServer, LogType.System);
                return new NatConfiguration(NatTraversalMethod.STUN, stunServer, false);
            } 
        } else {
            Logging.Log("No STUN-Server defined", LogType.System);
        }

        return null;
    }

    /// <summary>
    /// Detection of registration state changes.
    /// </summary>
    private void Line_RegStateChanged(object sender, RegistrationStateChangedArgs e) {
        // Both Error and NotRegistered are reported as failed registrations, logging status code,
        // state, reason phrase and error.
        if (e.State == RegState.Error || e.State == RegState.NotRegistered) {
            Logging.Log($"Registration failed! " +
                $"Please check that you are using the correct SIP credentials.", LogType.Error);
            Logging.Log(e.StatusCode + " " + e.State.ToString(), LogType.Error);
            Logging.Log(e.ReasonPhrase, LogType.Error);
            Logging.Log(e.Error.ToString(), LogType.Error);
        } else if (e.State == RegState.RegistrationSucceeded) {
            Logging.Log($"Registration succeeded - Online!", LogType.System);
            // The indexer result is checked for null first, since the SIP-Number entry may be
            // absent from the configuration.
            if (user.config["SIP-Number"] != null && !string.IsNullOrWhiteSpace(user.config["SIP-Number"].Value)) {
                Logging.Log("Reachable through phone number: " + user.config["SIP-Number"].Value, LogType.System);
            }
        }
    }

    /// <summary>
    /// This function is executed when an incoming call arrives. Call routing rule is also defined here to either accept or reject the call, 
    /// also assigning an event handler to report of changes in call state
    /// </summary>
    private void Softphone_IncomingCall(object sender, VoIPEventArgs<IPhoneCall> e) {
        // Only one conversation is served at a time; an accepted call replaces any previous call,
        // resets per-call state and is answered immediately, and SetupCall then runs when its
        // state becomes Answered.
        try {

            // Counted before the busy check, so rejected calls are counted too.
            Tools.AddStatisticCount("IncomingCallsCount");
            // Read per call so a changed setting applies from the next call; the value is also
            // used by Reset just below.
            STTService = user.GetSTTService();

            // validate active calls
            if (validCallExists || isReceivingData) {
                // Rejects when audio packets arrived within the last 5 seconds, or when a recent
                // call exists and the line holds more than one call (the new one included).
                // Example: packets stopped 6 seconds ago and the line shows one call, so the call
                // is accepted.
                if (isReceivingData || phoneLine.PhoneCalls.Count() > 1) {
                    Logging.Log("Incoming call rejected, because active calls still available, call count: " + phoneLine.PhoneCalls.Count().ToString(), LogType.System);
                    // Shows the remaining part of the 30 second window, for example 30 - 12 = 18
                    // seconds when the last packet was 12 seconds ago.
                    Logging.Log("Wait " + (disconnectCallTime - validCallTimer).ToString() + " seconds and try again", LogType.System);
                    if (e != null && e.Item != null) {
                        e.Item.Reject();
                    }
                    return;
                }
            }

            Logging.Log("Incoming call, phoneLine.PhoneCalls.Count: " + phoneLine.PhoneCalls.Count().ToString(), LogType.System);

            // Leftover legs are hung up before Reset clears the per-call state.
            if (call != null) {
                call.HangUp();
            }
            if (call2 != null) {
                call2.HangUp();
            }

            Reset();

            // A fresh session and cleared chat histories keep one caller's conversation out of the
            // next call.
            sessionId = Guid.NewGuid().ToString();
            FlowiseAI.ClearHistory();
            N8NController.ClearHistory();

            call = e.Item;
            // Caller id falls back from CallerID to CallerDisplay, then to a number extracted from
            // SIPCallerID; the result names the recording files and tags the call log.
            caller = call.DialInfo.CallerID;
            if (string.IsNullOrWhiteSpace(caller)) {
                caller = call.DialInfo.CallerDisplay;
            }
            if (string.IsNullOrWhiteSpace(caller) && call.DialInfo.SIPCallerID != null) {
                caller = Tools.ExtractPhoneNumber("" + call.DialInfo.SIPCallerID);
            }
            // Removing each handler before adding it means the same call object never gets a
            // handler twice.
            call.CallStateChanged -= this.CallStateChanged;
            call.CallStateChanged += CallStateChanged; /* Even we must be aware of different call state. */
            /* The transfer status is also important. */
            call.TransferStateChanged -= this.TransferStateChanged;
            call.TransferStateChanged += TransferStateChanged;
            /* If the other participant put us on hold, or retrieve from it we should also know. */
            call.CallTypeChanged -= this.CallTypeChanged;
            call.CallTypeChanged += CallTypeChanged;
            /* if User Agent supports SIP forwarding (302 status handling) then this event is occured */
            call.Forwarding -= this.Forwarding;
            call.Forwarding += Forwarding;
            /* this event is occured if the call party is redirected e.g. through a call-forwarding services */
            call.Redirected -= this.Redirected;
            call.Redirected += Redirected;
            // Answering leads to the Answered state, where CallStateChanged runs SetupCall.
            call.Answer();

            Logging.Log("--------------- DialInfo ---------------", LogType.System);
            Logging.Log("Dialed: " + call.DialInfo.Dialed, LogType.System);
            Logging.Log("CallerID: " + call.DialInfo.CallerID, LogType.System);
            Logging.Log("CallerDisplay: " + call.DialInfo.CallerDisplay, LogType.System);
            Logging.Log("DialedString: " + call.DialInfo.DialedString, LogType.System);
            Logging.Log("SIPDialed: " + call.DialInfo.SIPDialed, LogType.System);
            Logging.Log("SIPCallerID: " + call.DialInfo.SIPCallerID, LogType.System);
            Logging.Log("----------------------------------------", LogType.System);

        } catch (Exception ex) {
            Logging.Log(ex.Message, LogType.System);
        }
    }

    /// <summary>
    /// The redirect, forwarding, call-type and transfer-state handlers are subscribed but take no
    /// action.
    /// </summary>
    private void Redirected(object sender, RedirectionInfo e) {
    }
    private void Forwarding(object sender, DiversionInfo e) {
    }

    private void CallTypeChanged(object sender, CallTypeEventArgs e) {
    }

    private void TransferStateChanged(object sender, VoIPEventArgs<TransferState> e) {
    }

    /// <summary>
    /// Reset call variables to default
    /// </summary>
    public void Reset() {
        // Stops the recorder, disconnects it from the receiver and unsubscribes before disposing
        // it, so no further packets reach DataReceived from the old recorder.
        if (recorder != null) {
            recorder.Stop();
            connector.Disconnect(phoneCallAudioReceiver, recorder);
            recorder.DataReceived -= DataReceived;
            recorder.Dispose();
        }
        if (voiceRecordingStream != null) {
            voiceRecordingStream.Close();
            voiceRecordingStream.Dispose();
        }
        // File.Exists returns false for the empty initial paths, so the first Reset deletes
        // nothing.
        if (deleteAudioFiles && File.Exists(callRecordingFile)) {
            File.Delete(callRecordingFile);
        }
        if (deleteAudioFiles && File.Exists(voiceRecordingFile)) {
            File.Delete(voiceRecordingFile);
        }
        // Only the microsoft path keeps a running transcription that must be stopped between
        // calls.
        if (audioController.isRecognizing && STTService == "microsoft") {
            audioController.StopSpeechTranscription();
        }
        // Sets the probability to its initial 0.0 with waitAudioPlayed false, so the next
        // PlayWaitAudio plays because of waitAudioPlayed alone.
        waitAudioPlayed = false;
        playWaitAudioProbability = playWaitAudioInitialProbability;
        isTransferring = false;
        isRecording = false;
        isReceivingSpeech = false;
        audioController.silenceTimer = 0.0;
        // An empty thread id starts a new assistant conversation for the next call.
        aiController.assistantThreadId = "";
        // Clears the per-call log, so call logs must already be saved or sent, which
        // UpdateCallState does when a call completes.
        Logging.ClearCallLogs();
    }

    /* This function is executed when the call state changes. You can check
     * the current state in the args parameter. If the call is ended you can remove event
     * handlers */
    private void CallStateChanged(object sender, CallStateChangedArgs e) {

        // Answered starts the call pipeline. During an attended transfer, failure states on the
        // first leg also end the transfer through TransferFailed.
        if (e.State == CallState.Answered) {
            SetupCall();
        }
        else if (isTransferring) {
            if (e.State == CallState.Busy || e.State == CallState.RequestFailure || e.State == CallState.ServerFailure || e.State == CallState.GlobalFailure) {
                TransferFailed();
            }
        }
        // Each state change is also sent to the web log when it is enabled, including Answered.
        if (user.UseWebLog()) {
            Logging.SendStatusLogAsync(e.State);
        }
    }

    private void SetupCall() {
        // Clears dialog state and the silence timer so the new call starts with no leftover
        // context.
        aiController.Reset();
        audioController.silenceTimer = 0.0;

        if (useMicrophone) {
            microphone.Start();
            connector.Connect(microphone, mediaSender);
        }
        if (useSpeaker) {
            speaker.Start();
            connector.Connect(phoneCallAudioReceiver, speaker);
        }

        // The chosen rate is also used for the recorder format just below, so the call recording
        // uses the same rate the speech services receive.
        if (user.GetTTSService() == "microsoft" || STTService == "microsoft") {
            audioController.sampleRate = 16000; /* needed for microsoft:azure stt - recognition is buggy with 48000 and aborts after some time */
        } else {
            audioController.sampleRate = 48000;
        }
        // Names the file from the sanitized caller and a timestamp with milliseconds, so two calls
        // from the same caller get different files; a caller of "a/b" becomes "a_b".
        callRecordingFile = Path.Combine(Tools.applicationDataPath, string.Format("audio/call-{0}-{1}.wav", ToFileNamePart(caller), DateTime.Now.ToString("dd-MM-yyyy_HH-mm-ss-fff")));
        // Mono format at the controller's sample rate and bit depth.
        recorder = new WaveStreamRecorder(callRecordingFile, new WaveFormat(audioController.sampleRate, audioController.bitsPerSample, 1));
        recorder.DataReceived -= DataReceived;
        recorder.DataReceived += DataReceived; //event is fired when participant received data from party in raw byte format
        connector.Connect(phoneCallAudioReceiver, recorder);
        // Start followed by Pause leaves the recorder open but paused; it resumes through
        // PlayAudio's startRecording step after the intro, or just below when volume calibration
        // is on.
        recorder.Start();
        recorder.Pause();

        // Attaching to the new call routes playback into the call and the call's incoming audio
        // into connector.
        mediaSender.AttachToCall(call);
        phoneCallAudioReceiver.AttachToCall(call); //receives packets from an attached IOzPhoneCall object and write out the contained data to an attached Stream object

        // The intro falls back from introAudio.mp3 in the data folder to introAudio.wav there,
        // then to the copy in the install folder.
        string audioFilePath = Path.Combine(Tools.applicationDataPath, "introAudio.mp3");
        if (!File.Exists(audioFilePath)) {
            audioFilePath = Path.Combine(Tools.applicationDataPath, "introAudio.wav");
        }
        if (!File.Exists(audioFilePath)) {
            audioFilePath = Path.Combine(Tools.applicationInstallPath, "speech/introAudio.mp3");
        }
        // The intro starts 500 ms later on a continuation that is not awaited; PlayAudio's default
        // startRecording=true sets isRecording and starts the recorder once the intro has
        // finished.
        Task.Delay(500).ContinueWith(t => PlayAudio(audioFilePath));

        // Defaults to "true" when the preference is absent; the recorder then runs during the
        // intro so InitVoiceVolume can calibrate, while isRecording stays false and CaptureSpeech
        // drops the audio after updating its flags.
        bool calcVolume = Tools.GetPrefs("CalcVolumeThreshold", "true") == "true";
        if (calcVolume && recorder != null) {
            recorder.Start();
            audioController.InitVoiceVolume();
        }
    }

    /// <summary>
    /// This event is fired when participant received data from party in raw byte format
    /// </summary>
    /// <param name="sender">The player who sent the data in raw byte format.</param>
    /// <param name="e">The audio data received from the party in the call. (WaveIn for Microphone, WaveOut for Speaker)</param>
    private void DataReceived(object sender, AudioDataReceivedArgs e) {
        // Packets without a payload are ignored and do not count as call activity.
        if (e == null || e.Data == null || e.Data.Data == null) {
            return;
        }

        // Every payload refreshes the 30 second window that Softphone_IncomingCall checks before
        // accepting a new call.
        validCallExists = true;
        validCallTimer = 0.0;

        // microsoft streams bytes to the recognizer; any other service buffers samples into a wav
        // file.
        if (STTService == "microsoft") {
            RecognizeSpeech(e.Data.Data, e);
        } else {
            CaptureSpeech(e.Data.Data, e);
        }
    }

    /// <summary>
    /// Capture speech for openai whisper speech to text processing
    /// </summary>
    /// <param name="audioBytes">Audio bytes from caller</param>
    /// <param name="e">Audio data received args</param>
    public void CaptureSpeech(byte[] audioBytes, AudioDataReceivedArgs e) { /* to record only the other side of the phone call */

        // Set before the gates below, so packets that are ignored still count as live audio for
        // Update and UpdateCallState.
        isReceivingData = true;
        isReceivingDataTimer = 0.0;

        // Gates in order: no capture during a transfer, none while a prompt is being prepared or
        // played (isRecording false), and none unless IsCallActive.
        if (isTransferring) {
            return;
        }

        if (!isRecording) {
            return;
        }

        if (!IsCallActive()) {
            return;
        }

        // Seconds since the current utterance began; forced to 0 when no utterance is running, so
        // an old start time cannot end a new utterance at once. Example: the last utterance began
        // 40 s ago, a new packet gives 0, which is below the 20 s cap.
        recordedSeconds = (DateTime.Now - recordingStartTime).TotalSeconds;

        if (!isReceivingSpeech) {
            recordedSeconds = 0;
        }

        // The detector receives both the float samples and the raw bytes of the same packet.
        float[] sample = Ozeki.Common.Converters.ToFloatArray(e.Data.Data);

        bool audioDetected = audioController.AudioDetected(sample, audioBytes);
        // Speech stays active only while audio is detected and the cap is not reached; an
        // utterance at 20.3 s ends even if the caller keeps talking.
        bool isActiveSpeech = audioDetected && (recordedSeconds < maxRecordingTime);
        if (enableAudioTest) {
            isActiveSpeech = recordedSeconds < 30;
        }

        if (isActiveSpeech) {

            // First active packet of an utterance: note the start time, dispose any previous
            // stream and open a new uniquely named wav file.
            if (!isReceivingSpeech) {
                Logging.Log("Capturing voice ...", LogType.System);
                Logging.Log("Format: " + e.Data.Format.ToString() + " " + e.Data.MediaType.ToString(), LogType.System);
                recordingStartTime = DateTime.Now;
                if (voiceRecordingStream != null) {
                    voiceRecordingStream.Dispose();
                }
                voiceRecordingFile = Path.Combine(Tools.applicationDataPath, string.Format("audio/voice-{0}-{1}.wav", ToFileNamePart(caller), DateTime.Now.ToString("dd-MM-yyyy_HH-mm-ss-fff")));
                voiceRecordingStream = new FileStream(voiceRecordingFile, FileMode.OpenOrCreate, FileAccess.ReadWrite);
            }

            isReceivingSpeech = true;

            // Appends this packet's samples to the open utterance file.
            audioController.AppendWaveData(sample, voiceRecordingStream);
        } else {

            // The end of an utterance starts OnRecordingEnd without awaiting it; it clears
            // isRecording before its first await, so later packets stop at the isRecording gate.
            if (isReceivingSpeech) {
                OnRecordingEnd();
            }
            isReceivingSpeech = false;
        }
    }

    /// <summary>
    /// Turn a caller identifier into a single file name component
    /// </summary>
    private static string ToFileNamePart(string value) {
        // Null or empty input becomes an empty string, which leaves only the timestamp to tell
        // file names apart.
        if (string.IsNullOrEmpty(value)) {
            return "";
        }
        char[] invalid = Path.GetInvalidFileNameChars();
        // Replaces each invalid file-name character, and both slash kinds, with '_'; "a/b\c"
        // becomes "a_b_c".
        return new string(value.Select(c => invalid.Contains(c) || c == '/' || c == '\\' ? '_' : c).ToArray());
    }

    /// <summary>
    /// Recognize speech for azure speech to text processing
    /// </summary>
    /// <param name="audioBytes">Audio bytes from caller</param>
    /// <param name="e">Audio data received args</param>
    public void RecognizeSpeech(byte[] audioBytes, AudioDataReceivedArgs e) { /* to record only the other side of the phone call */

        // Same gates as CaptureSpeech, but the audio goes to the recognizer as raw bytes and the
        // end of speech depends on recognized text.
        isReceivingData = true;
        isReceivingDataTimer = 0.0;

        if (isTransferring) {
            return;
        }

        if (!isRecording) {
            return;
        }

        if (!IsCallActive()) {
            return;
        }

        // The first packet after the gates only starts transcription and is not appended; later
        // packets are fed into the running recognizer.
        if (!audioController.isRecognizing) {
            Logging.Log("Format: " + e.Data.Format.ToString() + " " + e.Data.MediaType.ToString(), LogType.System);
            audioController.StartSpeechTranscription();
        } else {
            audioController.AppendSpeechData(audioBytes);
        }

        // Nothing is timed until the recognizer has produced interim text; the first packet with
        // text only marks the utterance start and returns.
        if (audioController.recognizedTextTmp != "") {

            if (!isReceivingSpeech) {
                isReceivingSpeech = true;
                recordingStartTime = DateTime.Now;
                return;
            }

            // Same end rule as CaptureSpeech, using SpeechDetected: the utterance ends when no
            // speech is detected or 20 seconds have passed.
            recordedSeconds = (DateTime.Now - recordingStartTime).TotalSeconds;
            bool audioDetected = audioController.SpeechDetected();
            bool isActiveSpeech = audioDetected && (recordedSeconds < maxRecordingTime);
            if (enableAudioTest) {
                isActiveSpeech = recordedSeconds < 30;
            }

            if (!isActiveSpeech) {
                OnRecordingEnd();
                isReceivingSpeech = false;
            }
        }
    }

    /// <summary>
    /// Recording finished yet, send data to openai 
    /// </summary>
    async Task OnRecordingEnd() {

        // Turns one finished utterance into text, gets and plays a reply, then reopens intake if
        // the call is still active. An exception anywhere is logged, and recording is still
        // resumed for an active call.
        Logging.Log("Recording ended", LogType.System); /* if in operation, and there has been a break of x seconds in the speech */

        // Clearing isRecording first stops new audio from entering either speech path while the
        // reply is being produced.
        isRecording = false;

        if (recorder != null) {
            recorder.Pause();
        }

        try {
            string voiceInputText = "";

            if (STTService == "microsoft") {
                // The wait phrase is started without awaiting so it plays while transcription
                // stops; the loop below then waits for playback to end before the reply is
                // prepared.
                await PlayWaitAudio(false); /* play during speech recognition */
                await Task.Delay(50);
                await audioController.StopSpeechTranscription();
                while (AudioIsStreaming()) {
                    await Task.Delay(50);
                }

                // Returns early when the call has ended, leaving isRecording false.
                if (!IsCallActive()) {
                    return;
                }

                voiceInputText = audioController.recognizedText;
                Logging.AddCallLog(voiceInputText, caller, Action.UserRecognizedText);
            } else {

                if (!IsCallActive()) {
                    return;
                }

                // The utterance file is closed first so ConvertSpeechToText reads a complete file.
                if (voiceRecordingStream != null) {
                    voiceRecordingStream.Close();
                    voiceRecordingStream.Dispose();
                }
                await PlayWaitAudio(false); /* play during speech recognition */
                await Task.Delay(50);

                voiceInputText = await aiController.ConvertSpeechToText(voiceRecordingFile);
                Logging.AddCallLog(voiceInputText, caller, Action.UserRecognizedText);

                // Waits for the wait phrase to finish so the reply does not start over it.
                while (AudioIsStreaming()) {
                    await Task.Delay(50);
                }

                if (deleteAudioFiles && File.Exists(voiceRecordingFile)) {
                    File.Delete(voiceRecordingFile);
                }

                if (!IsCallActive()) {
                    return;
                }
            }

            // Transcripts containing either of two fixed phrases are treated as invalid and
            // handled like empty text.
            bool isInvalid = voiceInputText.Contains("Untertitel im Auftrag des ZDF") || voiceInputText.Contains("Copyright WDR 2021");

            if (!string.IsNullOrWhiteSpace(voiceInputText) && !isInvalid) {
                await SendChatRequest(voiceInputText);
            } else {
                // Passes startRecording false; intake is reopened at the end of this method
                // instead.
                await PlayAudio(Path.Combine(Tools.applicationInstallPath, "speech/entschuldige-ich-konnte-deine-anfrage-nicht-verstehen.mp3"), false);
            }
        } catch (Exception e) {
            Logging.Log("OnRecordingEnd exception: " + e.Message, LogType.Error);
        }

        // If the call ended during processing, intake stays closed; the next call reopens it
        // through the intro playback.
        if (!IsCallActive()) {
            return;
        }

        isRecording = true;
        if (recorder != null) {
            recorder.Start();
        }
    }

    /// <summary>
    /// Send chat request for response generation
    /// </summary>
    /// <param name="text">User question</param>
    async Task SendChatRequest(string text) {
        // Every recognized utterance takes the SendForwardRequest route; SendFlowiseRequest and
        // SendQuestionRequest are not reached from here.
        await SendForwardRequest(text);
    }

    /// <summary>
    /// Sends the text to the configured Flowise URL with this call's session, speaks a non-empty
    /// answer and deletes the generated audio, checking that the call is still active after each
    /// slow step.
    /// </summary>
    public async Task SendFlowiseRequest(string text) {
        try {
            string url = user.GetFlowiseURL();
            Logging.Log("SendFlowiseRequest: " + url, LogType.System);
            string answer = await FlowiseAI.SendRequest(text, sessionId, url);

            if (!IsCallActive()) {
                return;
            }

            if (!string.IsNullOrWhiteSpace(answer)) {

                string audioFilePath = await audioController.ConvertTextToSpeech(answer, aiController, user);
                if (!IsCallActive()) {
                    return;
                }
                await PlayAudio(audioFilePath, false);
                if (deleteAudioFiles && File.Exists(audioFilePath)) {
                    File.Delete(audioFilePath);
                }

                if (!IsCallActive()) {
                    return;
                }

                Logging.Log("Listening ...", LogType.System);
            }
        } catch (Exception ex) {
            Logging.Log("Error SendChatRequest", LogType.Error);
            Logging.Log(ex.ToString(), LogType.Error);
        }
    }

    public async Task SendLocalAiRequest(string text) {
        try {
            string url = user.GetLocalAiURL();
            Logging.Log("SendLocalAiRequest: " + url, LogType.System);
        } catch (Exception ex) {
            Logging.Log("Error SendChatRequest", LogType.Error);
            Logging.Log(ex.ToString(), LogType.Error);
        }
    }

    /// <summary>
    /// Uses the knowledge prompt when UseKnowledge is true, otherwise the assistant when
    /// UseAssistant is true; with neither, the answer stays empty and nothing is played.
    /// </summary>
    public async Task SendQuestionRequest(string text) {

        try {
            string answer = "";

            /* KnowledgePrompt */
            if (aiController.UseKnowledge()) {
                text = await aiController.AddKnowledge(text);
                answer = await aiController.CreateChatCompletion(user, text, true, true);
            }

            /* Assistant */
            else if (aiController.UseAssistant()) {
                // Reads Assistant-Description with no null check on the configuration entry.
                answer = await aiController.AskAssistant(text, user.config["Assistant-Description"].Value);
            }

            if (!IsCallActive()) {
                return;
            }

            if (!string.IsNullOrWhiteSpace(answer)) {

                // Logged before text-to-speech, so the answer is kept even if the caller hangs up
                // during synthesis.
                Logging.AddCallLog(answer, caller, Action.BotResponseText);

                string audioFilePath = await audioController.ConvertTextToSpeech(answer, aiController, user);
                if (!IsCallActive()) {
                    return;
                }
                await PlayAudio(audioFilePath, false);
                if (deleteAudioFiles && File.Exists(audioFilePath)) {
                    File.Delete(audioFilePath);
                }

                Logging.Log("Listening ...", LogType.System);
            }

        } catch (Exception ex) {
            Logging.Log("Error SendChatRequest", LogType.Error);
            Logging.Log(ex.ToString(), LogType.Error);
        }
    }

    async Task SendForwardRequest(string text) {

        try {

            /* Prepare message for backend */
            Logging.Log("SendForwardRequest ...", LogType.System);
            string message = text;
            // The enriched message is used only for the chat completion route; FlowiseAI and
            // N8NController receive the raw text.
            if (Config.sendUserRequestToBackend) {
                message = await user.GetRequestMessage(text, aiController);
            }

            /* Fetch response from chat-bot */
            string answer = "";
            string flowiseUrl = user.GetFlowiseURL();
            string n8nUrl = user.GetN8nURL();
            // Route precedence: a Flowise URL wins over an N8N URL, and the chat completion is
            // used only when both are empty.
            if (!string.IsNullOrWhiteSpace(flowiseUrl)) {
                Logging.Log("Sending request to Flowise URL: " + flowiseUrl, LogType.System);
                answer = await FlowiseAI.SendRequest(text, sessionId, flowiseUrl);
            } else if (!string.IsNullOrWhiteSpace(n8nUrl)) {
                Logging.Log("Sending request to N8N URL: " + n8nUrl, LogType.System);
                answer = await N8NController.SendRequest(text, sessionId, n8nUrl);
            } else {
                Logging.Log("Sending request to ChatGPT", LogType.System);
                answer = await aiController.CreateChatCompletion(user, message, true, true);
            }

            if (!IsCallActive()) {
                return;
            }

            if (!string.IsNullOrWhiteSpace(answer)) {

                /* Handle response for user */
                Logging.AddCallLog(answer, caller, Action.BotResponseText);

                string mailMessage = "";
                // A message marker counts only while sendMessageEnabled is true; the marker text
                // is taken into mailMessage.
                bool isValidMail = Tools.GetMessage(answer, ref mailMessage) && sendMessageEnabled;
                string botMessageWithoutBrackets = answer;
                if (isValidMail) {
                    // For a message, the bracketed message content is removed so only the
                    // remaining text is spoken.
                    botMessageWithoutBrackets = Tools.GetMessageWithoutBrackets(answer); /* remove message content from text for voice */
                }

                /* Convert bot response to speech and play audio */
                string audioFilePath = await audioController.ConvertTextToSpeech(botMessageWithoutBrackets, aiController, user);
                if (!IsCallActive()) {
                    return;
                }
                await PlayAudio(audioFilePath, false);
                if (deleteAudioFiles && File.Exists(audioFilePath)) {
                    File.Delete(audioFilePath);
                }

                if (!IsCallActive()) {
                    return;
                }

                // This local value shadows the field; TransferCall sets the field with the
                // translated destination.
                string forwardNumber = "";
                bool hasValidForwardNumber = Tools.GetForwardNumber(answer, ref forwardNumber);

                string targetEmail = "";
                bool hasValidEmail = Tools.GetEmail(answer, ref targetEmail);

                // Example: an answer containing a message, an email address and a number sends to
                // the email; a message with only a number sends to that number's address; a number
                // alone transfers the call; anything else keeps listening.
                if (isValidMail && hasValidEmail) {
                    await SendMessageToEmail(mailMessage, targetEmail);
                } else if (isValidMail && hasValidForwardNumber) {
                    await SendMessageToNumber(mailMessage, forwardNumber);
                } else if (hasValidForwardNumber) { /* Forward here */
                    await TransferCall(forwardNumber);
                } else {
                    Logging.Log("Listening ...", LogType.System);
                }
            }
        } catch (Exception ex) {
            Logging.Log("Error SendChatRequest", LogType.Error);
            Logging.Log(ex.ToString(), LogType.Error);
        }
    }

    private async Task SendMessageToNumber(string message, string number) {
        // Looks up the address for the number with mailController.GetTargetEmail, sends the
        // message with the caller's details and plays a success or failure prompt followed by a
        // follow-up question.
        Logging.Log("SendMessageToNumber " + message + ", Number: " + number, LogType.System);

        await Task.Delay(300);
        // Awaited, so the wait phrase finishes before the mail is sent.
        await PlayWaitAudio(true);
        MailData mailData = new MailData(user, "", message, mailController.GetTargetEmail(user, number));
        // Caller fields become empty strings when the call or its dial info is missing.
        mailData.CallerID = (call != null && call.DialInfo != null) ? call.DialInfo.CallerID : "";
        mailData.CallerDisplay = (call != null && call.DialInfo != null) ? call.DialInfo.CallerDisplay : "";

        // Both prompts use startRecording false, so listening resumes only when OnRecordingEnd
        // reopens intake; only the success branch checks IsCallActive before playing.
        if (await mailController.SendEmail(mailData)) {
            if (!IsCallActive()) {
                return;
            }
            await Task.Delay(300);
            await PlayAudio(Path.Combine(Tools.applicationInstallPath, "speech/die-nachricht-wurde-uebermittelt.mp3"), false);
            await Task.Delay(300);
            await PlayAudio(Path.Combine(Tools.applicationInstallPath, "speech/kann-ich-ihnen-weiter-behilflich-sein.mp3"), false);
        } else {
            await Task.Delay(300);
            await PlayAudio(Path.Combine(Tools.applicationInstallPath, "speech/die-nachricht-konnte-nicht-uebermittelt-werden.mp3"), false);
            await Task.Delay(300);
            await PlayAudio(Path.Combine(Tools.applicationInstallPath, "speech/kann-ich-ihnen-weiter-behilflich-sein.mp3"), false);
        }
    }

    private async Task SendMessageToEmail(string message, string email) {
        // Same flow as SendMessageToNumber, but the message goes to the given address without a
        // lookup.
        Logging.Log("SendMessageToEmail " + message + ", E-Mail: " + email, LogType.System);

        await Task.Delay(300);
        await PlayWaitAudio(true);
        MailData mailData = new MailData(user, "", message, email);
        mailData.CallerID = (call != null && call.DialInfo != null) ? call.DialInfo.CallerID : "";
        mailData.CallerDisplay = (call != null && call.DialInfo != null) ? call.DialInfo.CallerDisplay : "";
        
        if (await mailController.SendEmail(mailData)) {
            if (!IsCallActive()) {
                return;
            }
            await Task.Delay(300);
            await PlayAudio(Path.Combine(Tools.applicationInstallPath, "speech/die-nachricht-wurde-uebermittelt.mp3"), false);
            await Task.Delay(300);
            await PlayAudio(Path.Combine(Tools.applicationInstallPath, "speech/kann-ich-ihnen-weiter-behilflich-sein.mp3"), false);
        } else {
            await Task.Delay(300);
            await PlayAudio(Path.Combine(Tools.applicationInstallPath, "speech/die-nachricht-konnte-nicht-uebermittelt-werden.mp3"), false);
            await Task.Delay(300);
            await PlayAudio(Path.Combine(Tools.applicationInstallPath, "speech/kann-ich-ihnen-weiter-behilflich-sein.mp3"), false);
        }
    }

    private async Task TransferCall(string destination) {
        // Empty or whitespace destinations are refused; otherwise the destination is translated
        // and the transfer type chosen from the user settings.
        Logging.Log("TransferCall " + destination, LogType.System);

        if (string.IsNullOrWhiteSpace(destination)) {
            Logging.Log("Invalid number", LogType.Error);
            return;
        }

        forwardNumber = destination;

        Logging.AddCallLog("Transfer to: " + destination, caller, Action.TransferCall);

        // A destination found as a key under Forward-Numbers is replaced by that entry's value; a
        // destination not listed is dialed as given.
        if (user.config["Forward-Numbers"][destination] != null) {
            Logging.Log("Translated number: " + user.config["Forward-Numbers"][destination].Value, LogType.System);
            forwardNumber = user.config["Forward-Numbers"][destination].Value;
        }

        // Only the exact value AttendedTransfer selects an attended transfer; any other value does
        // a blind one.
        if (user.GetTransferType() == "AttendedTransfer") {
            await AttendedTransfer(forwardNumber);
        } else {
            await BlindTransfer(forwardNumber);
        }
    }

    private async Task BlindTransfer(string destination) {
        Logging.Log("BlindTransfer " + destination, LogType.System);

        await Task.Delay(300);
        await PlayWaitAudio(true);
        await Task.Delay(300);
        // Hold music starts without awaiting so it keeps playing while the blind transfer runs.
        PlayAudio(Path.Combine(Tools.applicationInstallPath, "speech/warte-musik.mp3"), false);
        call.BlindTransfer(destination);
        await Task.Delay(1000); /* waiting for call state callback to exit */
    }

    private async Task AttendedTransfer(string destination) {

        // Places a second call to the destination and joins the two legs when it answers; failures
        // and the 30 second timeout go to TransferFailed.
        Tools.AddStatisticCount("AttendedTransferReachCount");

        Logging.Log("AttendedTransfer " + destination, LogType.System);

        await Task.Delay(300);
        await PlayWaitAudio(true);
        // Holding the caller is optional, set by Config.holdOnAttendedTransfer; both branches wait
        // 300 ms.
        if (Config.holdOnAttendedTransfer) {
            Logging.Log("Holding current call", LogType.System);
            call.Hold();
            await Task.Delay(300);
        } else {
            await Task.Delay(300);
        }
        // Clears a leftover call2 and extra calls on the line before the new leg is placed.
        await ValidateActiveCalls();

        // Set before call2 exists, so an early failure state or the timeout in HandleTransferring
        // is already handled.
        isTransferring = true;
        transferStartTime = DateTime.Now;
        // Changes the shared account's display name to the first caller's ID before call2 is
        // placed.
        if (phoneLine.SIPAccount != null && call.DialInfo != null) {
            phoneLine.SIPAccount.DisplayName = call.DialInfo.CallerID;
        }

        Logging.Log("Creating call2, KI to Client 2: " + destination, LogType.System);
        // A null call object ends the method with isTransferring still true, and the 30 second
        // timeout then fails the transfer.
        call2 = softphone.CreateCallObject(phoneLine, destination);
        if (call2 == null) {
            Logging.Log("Could not create call2", LogType.Error);
            return;
        }
        call2.CallStateChanged -= CallStateChanged2;
        call2.CallStateChanged += CallStateChanged2; /* Even we must be aware of different call state.*/
        bool success = call2.Start();
        Logging.Log("call2 Started: " + success.ToString(), LogType.System);
    }

    private async Task ValidateActiveCalls() {
        // Hangs up any call2, then, when the line holds two or more calls, rejects and hangs up
        // the first one that is not call; only one such call is removed per run. The 500 ms delay
        // follows either way.
        try {
            Logging.Log("Current Call count: " + phoneLine.PhoneCalls.Count().ToString(), LogType.System);
            if (call2 != null) {
                Logging.Log("call2 already active, HangUp ...", LogType.System);
                call2.HangUp();
            }
            int count = 0;
            List<IPhoneCall> calls = new List<IPhoneCall>();
            foreach (IPhoneCall item in phoneLine.PhoneCalls) {
                count++;
                calls.Add(item);
            }
            if (count >= 2) {
                for (int i = 0; i < calls.Count; i++) { /* hang up first call with state not equal to call (audiotex call) */
                    if (calls[i] != call) {
                        calls[i].Reject();
                        calls[i].HangUp();
                        Logging.Log("HangUp existing call", LogType.System);
                        break;
                    }
                }
            }
            await Task.Delay(500);
        } catch (Exception ex) {
            Logging.Log("ValidateActiveCalls error: " + ex.Message, LogType.Error);
        }
    }

    private void CallStateChanged2(object sender, CallStateChangedArgs e) {

        if (e == null) {
            Logging.Log("CallStateChanged2 e=null", LogType.System);
            return;
        }
        Logging.Log("CallStateChanged2 " + e.State.ToString(), LogType.System);

        // On answer, the delay decides between joining the legs immediately and joining them after
        // the delay in AttendedTransferAsync.
        if (e.State == CallState.Answered) {
            float delay = defaultTransferDelay;
            if (delay <= 0) {
                call.AttendedTransfer(call2);
                // Started without awaiting; isTransferring stays true for two more seconds.
                OnAttendedTransferComplete();
                Logging.Log("Client 2 answered - now transfering client 1 to client 2", LogType.System);
                Tools.AddStatisticCount("AttendedTransferCount");
            } else {
                AttendedTransferAsync();
            }
        } else {
            Logging.Log("Call 2 state: " + e.State.ToString(), LogType.System);

            // Failure states of call2 count only during a transfer, and each detail is logged
            // before TransferFailed.
            if (isTransferring) {
                if (e.State == CallState.Busy || e.State == CallState.RequestFailure || e.State == CallState.ServerFailure || e.State == CallState.GlobalFailure) {
                    Logging.Log("e.Error" + e.Error, LogType.Error);

                    Logging.Log("e.StatusCode" + e.StatusCode, LogType.Error);

                    if (e.Reason != null) {
                        Logging.Log("e.Reason" + e.Reason, LogType.Error);
                    }

                    TransferFailed();
                }
            }
        }
    }

    private async Task OnAttendedTransferComplete() {
        // Keeps isTransferring true for 2 seconds after the join, so caller audio is still dropped
        // and late failure states still go to TransferFailed in that window.
        await Task.Delay(2000);
        isTransferring = false;
    }

    private async Task AttendedTransferAsync() {
        try {
            float delay = defaultTransferDelay;
            // Seconds converted to milliseconds: 1f gives 1000 ms before call and call2 are
            // joined.
            int milliseconds = (int)(delay * 1000);
            Logging.Log("AttendedTransfer with delay: " + milliseconds.ToString() + "ms", LogType.System);
            await Task.Delay(milliseconds);
            call.AttendedTransfer(call2);
            await Task.Delay(2000);
            isTransferring = false;
            Logging.Log("Client 2 answered - now transfering client 1 to client 2", LogType.System);
            Tools.AddStatisticCount("AttendedTransferCount");
        } catch (Exception ex) {
            Logging.Log(ex.Message, LogType.Error);
        }
    }

    /// <summary>
    /// Check if openai is currently sending an answer to speak
    /// </summary>
    /// <returns>True if openai is streaming, False else</returns>
    public bool AudioIsStreaming() {
        // True while either player is still sending audio; OnRecordingEnd polls it to wait for
        // playback to end.
        bool mp3Streaming = mp3Player != null && mp3Player.IsStreaming;
        bool wavStreaming = wavPlayer != null && wavPlayer.IsStreaming;
        if (mp3Streaming || wavStreaming) {
            return true;
        }
        return false;
    }

    /// <summary>
    /// State for PlayWaitAudio; Reset restores waitAudioPlayed to false and the probability to the
    /// initial value.
    /// </summary>
    bool waitAudioPlayed = false;
    double playWaitAudioProbability = 0.5;
    double playWaitAudioInitialProbability = 0.0;

    public async Task PlayWaitAudio(bool shouldAwait, bool forcePlay = false) {

        Random random = new Random();
        double randomDouble = random.NextDouble();
        if (!waitAudioPlayed || randomDouble < playWaitAudioProbability) {
            forcePlay = true;
            waitAudioPlayed = true; /* use random probability to play wait audio only sometimes */
            playWaitAudioProbability = 0.0;
        }

        if (forcePlay) {
            // shouldAwait true blocks until the phrase ends; false starts it and returns at once.
            if (shouldAwait) {
                await PlayAudio(Path.Combine(Tools.applicationInstallPath, "speech/einen-moment-bitte.mp3"), false);
            }
            else {
                PlayAudio(Path.Combine(Tools.applicationInstallPath, "speech/einen-moment-bitte.mp3"), false);
            }
        } else {
            playWaitAudioProbability = 1.0;
        }
    }

    private async Task PlayAudio(string file, bool startRecording = true) {

        // Swaps in a voice-specific file when one exists, otherwise plays the path as given.
        string fileToSpeak = GetSpeechFile(file);

        if (File.Exists(fileToSpeak)) {
            Logging.Log("Playing Audio: " + Path.GetFileName(fileToSpeak), LogType.System);
            string extension = Path.GetExtension(fileToSpeak);
            // The type is chosen by whether the extension contains .mp3 or .wav; other files are
            // skipped, though recording may still restart below.
            if (extension.Contains(".mp3")) {
                // Only a player of the same type is stopped first, with a 300 ms pause; the mp3
                // and wav players are separate.
                if (mp3Player != null && mp3Player.IsStreaming) {
                    mp3Player.Stop();
                    await Task.Delay(300);
                }
                mp3Player = new MP3StreamPlayback(fileToSpeak);
                connector.Connect(mp3Player, mediaSender);
                mp3Player.Start();
                // Polls every 100 ms and stops waiting once callState leaves InCall, so a hangup
                // ends playback early.
                while (callState == CallState.InCall && mp3Player.IsStreaming) {
                    await Task.Delay(100);
                }
                // Each player is disconnected from the sender and disposed after use; a new one is
                // created for the next file.
                mp3Player.Stop();
                connector.Disconnect(mp3Player, mediaSender);
                mp3Player.Dispose();
                await Task.Delay(100);
            } else if (extension.Contains(".wav")) {
                if (wavPlayer != null && wavPlayer.IsStreaming) {
                    wavPlayer.Stop();
                    await Task.Delay(300);
                }
                wavPlayer = new WaveStreamPlayback(fileToSpeak);
                connector.Connect(wavPlayer, mediaSender);
                wavPlayer.Start();
                while (callState == CallState.InCall && wavPlayer.IsStreaming) {
                    await Task.Delay(100);
                }
                wavPlayer.Stop();
                connector.Disconnect(wavPlayer, mediaSender);
                wavPlayer.Dispose();
                await Task.Delay(100);
            }
        } else {
            Logging.Log("Audio file not exists: " + fileToSpeak, LogType.Error);
        }

        // Intake reopens only while callState is InCall.
        if (startRecording) {
            if (audioController.introAudioIsPlaying) {
                audioController.CalcVolumeThresholds(); // workaround to stop recording processing of speaker
            }
            Logging.Log("Start Recording ...", LogType.System);
            if (callState == CallState.InCall) {
                isRecording = true;
                if (recorder != null) {
                    recorder.Start();
                }
            }
        }
    }

    public string GetSpeechFile(string filePath) {

        if (filePath.Contains("einen-moment-bitte")) {
            return GetWaitSpeechFile(filePath);
        }

        string fileToSpeak = filePath;
        string ttsService = user.GetTTSService();

        string fileName = Path.GetFileNameWithoutExtension(fileToSpeak);
        string directoryName = Path.GetDirectoryName(fileToSpeak);
        if (ttsService == "openAI") {
            fileToSpeak = Path.Combine(directoryName, "Nova", fileName + ".mp3");
        } else if (!audioController.convertWavToMP3) {
            fileToSpeak = Path.Combine(directoryName, "KatjaWAV", fileName + ".wav");
        } else {
            fileToSpeak = Path.Combine(directoryName, "KatjaMP3", fileName + ".mp3");
        }

        if (File.Exists(fileToSpeak)) {
            return fileToSpeak;
        }

        return filePath;
    }

    public string GetWaitSpeechFile(string filePath) {

        List<string> fileList = new List<string>();
        string ttsService = user.GetTTSService();

        string directoryName = Path.GetDirectoryName(filePath);
        string voiceDirectoryName;
        string voiceExtension = ".mp3";
        if (ttsService == "openAI") {
            voiceDirectoryName = Path.Combine(directoryName, "Nova");
        } else if (!audioController.convertWavToMP3) {
            voiceDirectoryName = Path.Combine(directoryName, "KatjaWAV");
            voiceExtension = ".wav";
        } else {
            voiceDirectoryName = Path.Combine(directoryName, "KatjaMP3");
        }

        for (int i = 1; i <= 10; i++) {
            string fileToSpeak = Path.Combine(voiceDirectoryName, $"warte-{i}{voiceExtension}");
            if (!File.Exists(fileToSpeak)) {
                fileToSpeak = Path.Combine(directoryName, $"warte-{i}.mp3");
            }
            if (File.Exists(fileToSpeak)) {
                fileList.Add(fileToSpeak);
            }
        }

        if (fileList.Count > 0) {
            Random random = new Random();
            int index = random.Next(fileList.Count);
            return fileList[index];
        }

        return filePath;
    }

    public bool IsCallActive() {
        // Active only while the copied call state is InCall and audio has been seen within the
        // last 60 seconds outside playback.
        if (callState != CallState.InCall || !isReceivingAudioData) {
            return false;
        }
        return true;
    }

    async void StartUpdateLoop() {
        // Loops every 8 ms, passing the real elapsed time in seconds to Update; advancing
        // previousUpdateTime by the measured span makes each step measure from the previous
        // sample.
        var previousUpdateTime = DateTime.Now;
        while (updateLoopIsRunning) {
            var timeSinceLastUpdate = DateTime.Now - previousUpdateTime;
            previousUpdateTime += timeSinceLastUpdate;
            double elapsed = timeSinceLastUpdate.TotalMilliseconds / 1000.0;
            Update(elapsed);
            await Task.Delay(8);
        }
    }

    /* The Update is executed cyclically to update the call state */
    private void Update(double deltaTime) {

        // After 30 seconds without packets the call no longer counts as recent for the
        // incoming-call check.
        if (validCallExists) {
            validCallTimer += deltaTime;
            if (validCallTimer > disconnectCallTime) {
                validCallExists = false;
            }
        }

        // 5 seconds after the last packet isReceivingData is cleared; while packets keep arriving
        // the 60 second silence check stays reset.
        if (isReceivingData) {
            isReceivingDataTimer += deltaTime;

            if (isReceivingDataTimer > 5.0) {
                isReceivingData = false;
            }
            validateReceivingAudioDataTimer = 0.0;
            isReceivingAudioData = true;
        } else {
            // do not validate calls during audio playback
            if ((mp3Player == null || !mp3Player.IsStreaming) &&
                (wavPlayer == null || !wavPlayer.IsStreaming)) {
                // Silence is counted only while neither player is streaming, so long prompts do
                // not make the call look inactive.
                validateReceivingAudioDataTimer += deltaTime;
            }

            // After 60 seconds of silence IsCallActive returns false until UpdateCallState sees
            // InCall again.
            if (validateReceivingAudioDataTimer > 60.0) {
                validateReceivingAudioDataTimer = 0.0;
                isReceivingAudioData = false;
            }
        }

        // Fixed-step accumulator: with a 0.1 s delta and a 0.0333 s step, UpdateCallState runs
        // three times and the small remainder carries over.
        updateTimer += deltaTime;
        updateInterval = 1.0 / updateFPS;

        if (updateInterval > 0) {
            while (updateTimer >= updateInterval) {
                updateTimer -= updateInterval;
                if (call != null) {
                    UpdateCallState();
                }
            }
        }
    }

    /// <summary>
    /// Update voice connection state
    /// </summary>
    public void UpdateCallState() {

        // Acts only when the SDK state differs from the copy or isReceivingData changed since the
        // last tick.
        if (call.CallState != callState || isReceivingData != wasReceivingData) {

            // A completed call clears isReceivingData at once instead of waiting for the 5 second
            // timeout.
            if (call.CallState.ToString() == "Completed") { /* RTP connection will be closed after call was ended */
                isReceivingData = false;
            }

            wasReceivingData = isReceivingData;

            // Entering InCall marks the call as having audio, so IsCallActive can be true before
            // the first packet arrives.
            if (call.CallState == CallState.InCall) {
                validateReceivingAudioDataTimer = 0.0;
                isReceivingAudioData = true;
            }

            Logging.Log("Call state: " + call.CallState.ToString(), LogType.System);

            // On completion, user data is updated and the full call log is sent to the web log or
            // saved locally, before the next call's Reset clears it.
            if (call.CallState.ToString() == "Completed") {
                user.UpdateUserData();
                if (user.UseWebLog()) {
                    Logging.SendAllCallLogsAsync(); /* finally save log file for full call */
                } else {
                    Logging.SaveCallLogsAsync(); /* finally save log file for full call */
                }
            }
        }

        // The transfer timeout is checked on every tick, not only on state changes.
        if (isTransferring) {
            HandleTransferring();
        }

        // Copied last so the comparison above sees the previous value.
        callState = call.CallState;
    }

    private void HandleTransferring() {

        // Fails a transfer still running 30 seconds after AttendedTransfer started it.
        double secondsSinceTransferStarted = (DateTime.Now - transferStartTime).TotalSeconds;
        if (secondsSinceTransferStarted > 30) {
            Logging.Log("Transfer timeout", LogType.Error);
            TransferFailed();
        }
    }

    async Task TransferFailed() {

        // isTransferring is cleared before the first await, so repeated calls from
        // CallStateChanged, CallStateChanged2 and the timeout are ignored after the first one.
        if (!isTransferring) {
            return;
        }

        Tools.AddStatisticCount("AttendedTransferFailedCount");

        Logging.Log("TransferFailed", LogType.Error);
        isRecording = false;
        isTransferring = false;
        // Hangs up the transfer leg and, when hold was used, takes the caller off hold.
        if (call2 != null) {
            call2.HangUp();
        }
        if (Config.holdOnAttendedTransfer) {
            Logging.Log("Unhold current call", LogType.System);
            if (call != null) {
                call.Unhold();
            }
            await Task.Delay(300);
        }

        // The notices are added to the AI dialog so later replies see them; each prompt reopens
        // intake when it finishes.
        if (IsCallActive()) {
            aiController.AddDialogMessage("Assistant", "Der gewünschte Gesprächspartner ist zur Zeit nicht erreichbar.");
            await PlayAudio(Path.Combine(Tools.applicationInstallPath, "speech/der-gewuenschte-gespraechspartner-ist-nicht-erreichbar.mp3"));

            // Offers to leave a message only when sending messages is enabled.
            if (sendMessageEnabled) {
                aiController.AddDialogMessage("Assistant", "Soll ich ihm eine Nachricht hinterlassen?");
                await PlayAudio(Path.Combine(Tools.applicationInstallPath, "speech/soll-ich-ihm-eine-nachricht-hinterlassen.mp3"));
            }
        }
        // Set even when the call is no longer active.
        isRecording = true;
    }

    private void UpdateAudioCodecs() {
        // Disables every audio codec except PCMA, PCMU and G729; non-audio codecs are left
        // unchanged.
        foreach (CodecInfo info in softphone.Codecs) {
            if (info.MediaType == CodecMediaType.Audio && info.CodecName != "PCMA" && info.CodecName != "PCMU" && info.CodecName != "G729") {
                softphone.DisableCodec(info.PayloadType);
            }
        }
    }

    public async Task LoadIntroText() {
        // Regenerates introAudio.mp3 only when the configured intro text differs from the stored
        // one, and stores the text only after the file exists, so a failed synthesis is retried at
        // the next start. An empty intro text keeps the old file.
        try {
            string introText = user.getConfigValue("Assistant-Intro");
            string introTextPrev = Tools.GetPrefs("Assistant-Intro", "");
            if (!string.IsNullOrWhiteSpace(introText) && introText != introTextPrev) { /* intro text may be changed, update speech file */
                Logging.Log("Updating assistant intro speech ...", LogType.System);
                string audioFilePath = Path.Combine(Tools.applicationDataPath, "introAudio.mp3");
                await audioController.ConvertTextToSpeech(introText, audioFilePath, aiController, user);
                if (File.Exists(audioFilePath)) {
                    Tools.SavePrefs("Assistant-Intro", introText);
                    Logging.Log("Assistant intro speech updated!", LogType.System);
                }
            } else if (introText == introTextPrev) {
                Logging.Log("Assistant-Intro is up to date", LogType.System);
            }
        } catch (Exception ex) {
            Logging.Log(ex.Message, LogType.Error);
        }
    }

    public async Task UpdateDefaultVoiceTexts() {

        try {

            // Texts and file names are paired by index, so both lists must keep the same order and
            // length (eight each).
            List<string> texts = new List<string> {
                "Der gewünschte Gesprächspartner ist zurzeit nicht erreichbar.",
                "Die Nachricht konnte aufgrund von technischen Problemen leider nicht übermittelt werden.",
                "Die Nachricht wurde übermittelt.",
                "Die Nachricht wurde versendet",
                "Einen Moment bitte.",
                "Entschuldige, ich konnte deine Anfrage nicht verstehen. Versuche es nochmal.",
                "Kann ich ihnen weiter behilflich sein?",
                "Soll ich ihm eine Nachricht hinterlassen?"
            };

            List<string> fileNames = new List<string> {
                "der-gewuenschte-gespraechspartner-ist-nicht-erreichbar",
                "die-nachricht-konnte-nicht-uebermittelt-werden",
                "die-nachricht-wurde-uebermittelt",
                "die-nachricht-wurde-versendet",
                "einen-moment-bitte",
                "entschuldige-ich-konnte-deine-anfrage-nicht-verstehen",
                "kann-ich-ihnen-weiter-behilflich-sein",
                "soll-ich-ihm-eine-nachricht-hinterlassen"
            };

            for (int i = 0; i < texts.Count; i++) {
                // Writes each phrase as a .wav into a fixed absolute KatjaMP3 folder, using the
                // overload without the controller and user.
                string audioFilePath = "C:\\Users\\Jane Doe\\Documents\\Development\\_GitHub\\AI-Phone\\ai-phone\\AI-Phone\\speech\\KatjaMP3\\" + fileNames[i] + ".wav";
                await audioController.ConvertTextToSpeech(texts[i], audioFilePath);
            }

        } catch (Exception ex) {
            Logging.Log(ex.Message, LogType.Error);
        }
    }

    public void Dispose() {
        // Tears down in order: call legs, line registration, local devices, media objects,
        // softphone, recorder, players, stream, controllers, user, then the update loop. An
        // exception at any step skips every later step and is only logged.
        try {

            if (call != null) {
                // Only calls that are Answered or InCall are hung up; all five handlers are
                // unhooked either way.
                if (call.CallState == CallState.Answered ||
                call.CallState == CallState.InCall) {
                    call.HangUp();
                }
                call.CallStateChanged -= CallStateChanged;
                call.TransferStateChanged -= TransferStateChanged;
                call.CallTypeChanged -= CallTypeChanged;
                call.Forwarding -= Forwarding;
                call.Redirected -= Redirected;
                call = null;
            }

            if (call2 != null) {
                if (call2.CallState == CallState.Answered ||
                call2.CallState == CallState.InCall) {
                    call2.HangUp();
                }
                call2.CallStateChanged -= CallStateChanged2;
                call2.TransferStateChanged -= TransferStateChanged;
                call2.CallTypeChanged -= CallTypeChanged;
                call2.Forwarding -= Forwarding;
                call2.Redirected -= Redirected;
                call2 = null;
            }

            if (phoneLine != null) {
                // Unregistering is attempted only for a line that registered successfully.
                if (phoneLine.RegState == RegState.RegistrationSucceeded && softphone != null) {
                    softphone.UnregisterPhoneLine(phoneLine);
                }
                phoneLine.RegistrationStateChanged -= this.Line_RegStateChanged; /* stop listening for event */
                phoneLine.Dispose();
                phoneLine = null;
            }

            if (microphone != null) {
                microphone.Stop();
                microphone.Dispose();
                microphone = null;
            }

            if (speaker != null) {
                speaker.Stop();
                speaker.Dispose();
                speaker = null;
            }

            if (mediaSender != null) {
                // Both media objects are detached from the call before they are disposed.
                mediaSender.Detach(); //Detaches the sender from the phone call.
                mediaSender.Dispose();
                mediaSender = null;
            }

            if(phoneCallAudioReceiver != null) {
                phoneCallAudioReceiver.Detach(); //Detaches the AudioReceiver from the phone call.
                phoneCallAudioReceiver.Dispose();
                phoneCallAudioReceiver = null;
            }

            if (connector != null) {
                connector.Dispose();
                connector = null;
            }

            if (softphone != null) {
                softphone.IncomingCall -= Softphone_IncomingCall;
                softphone.Close();
                softphone = null;
            }

            if (recorder != null) {
                recorder.Stop();
                recorder.DataReceived -= DataReceived;
                recorder.Dispose();
                recorder = null;
            }

            if (mp3Player != null) {
                mp3Player.Stop();
                mp3Player.Dispose();
                mp3Player = null;
            }

            if (wavPlayer != null) {
                wavPlayer.Stop();
                wavPlayer.Dispose();
                wavPlayer = null;
            }

            if (voiceRecordingStream != null) {
                voiceRecordingStream.Close();
                voiceRecordingStream.Dispose();
                voiceRecordingStream = null;
            }

            if (aiController != null && aiController.openAIClient != null) {
                aiController.openAIClient.Dispose();
                aiController.openAIClient = null;
                aiController = null;
            }

            if (mailController != null) {
                mailController = null;
            }

            if(audioController != null) {
                // Stops the audio controller's own loop and disposes its recognizer input stream,
                // audio configuration and recognizer when present.
                audioController.updateLoopIsRunning = false;
                if (audioController.pushAudioInputStream != null) {
                    audioController.pushAudioInputStream.Dispose();
                }
                if (audioController.audioConfig != null) {
                    audioController.audioConfig.Dispose();
                }
                if (audioController.speechRecognizer != null) {
                    audioController.speechRecognizer.Dispose();
                }
                audioController = null;
            }

            if (user != null) {
                user.Dispose();
                user = null;
            }

            // The update loop ends on its next check of this flag.
            updateLoopIsRunning = false;

        } catch (Exception ex) {
            Logging.Log("Dispose error: " + ex.Message, LogType.Error);
        }
    }

    /// <summary>
    /// Check if softphone is registered and available 
    /// </summary>
    /// <returns></returns>
    public bool IsSoftphoneReady() {
        // Ready only when both the softphone and the line exist and the line's registration
        // succeeded.
        if (softphone == null || phoneLine == null) {
            return false;
        }
        if (phoneLine.RegState != RegState.RegistrationSucceeded) {
            return false;
        }
        return true;
    }
}
