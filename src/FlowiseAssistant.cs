/*
 * Runs a SIP phone assistant. It registers a line through the Ozeki VoIP SDK and answers one
 * incoming call at a time. During the call it plays an intro, captures the caller's speech, turns
 * it into text, sends the text to FlowiseAI.SendRequest and speaks the reply back into the call.
 * Caller audio reaches DataReceived through a recorder on the media connector, then goes to
 * file-based capture or a streaming recognizer, depending on the STT service string.
 * OnRecordingEnd clears isRecording while one request and reply round runs and sets it again
 * afterwards, so that flag keeps turns from overlapping. A self-rescheduling update loop advances
 * the timers that judge whether a call is alive and copies the SDK call state into callState,
 * which playback and IsCallActive read; Init must run first and Dispose tears everything down.
 */
using System;
using System.Net;
using System.Linq;
using System.Threading.Tasks;

using System.Collections.Generic;
using System.IO;

using Microsoft.CognitiveServices.Speech.Audio;

/// <summary>
/// Per-call state lives in fields shared by SDK event handlers, the update loop and unawaited
/// playback tasks; Reset and SetupCall reinitialise it for each call.
/// </summary>
public class FlowiseAssistant : ISoftphoneProgram
{
    private Ozeki.VoIP.ISoftPhone softphone;
    private Ozeki.VoIP.IPhoneLine phoneLine = null;
    private Ozeki.VoIP.IPhoneCall call = null;
    /// <summary>
    /// Copy of the SDK call state refreshed by UpdateCallState on update ticks; playback loops and
    /// IsCallActive read this copy, so it lags the real state until the next tick.
    /// </summary>
    private Ozeki.VoIP.CallState callState;
    private Ozeki.Media.Microphone microphone;
    private Ozeki.Media.Speaker speaker;
    private Ozeki.VoIP.PhoneCallAudioSender mediaSender;
    private Ozeki.VoIP.PhoneCallAudioReceiver phoneCallAudioReceiver;
    private Ozeki.Media.MediaConnector connector;
    private Ozeki.Media.AudioQualityEnhancer audioProcessor;
    /// <summary>
    /// Created per call in SetupCall; its DataReceived event is the only path by which caller audio
    /// reaches the speech code, and it is paused while a reply round runs.
    /// </summary>
    private Ozeki.Media.WaveStreamRecorder recorder = null;
    /// <summary>
    /// Replaced on every PlayAudio call; AudioIsStreaming and Update read both players to tell
    /// whether prompt audio is still going out.
    /// </summary>
    private Ozeki.Media.MP3StreamPlayback mp3Player = null;
    private Ozeki.Media.WaveStreamPlayback wavPlayer = null;
    public User user { get; set; }
    private AIController aiController;
    private AudioController audioController;
    private string caller = "";
    /// <summary>
    /// WAV target of the call recorder; Reset deletes it when deleteAudioFiles is set.
    /// </summary>
    private string callRecordingFile = "";

    /// <summary>
    /// One WAV file per utterance in the file-based path, opened when speech starts and closed in
    /// OnRecordingEnd.
    /// </summary>
    private string voiceRecordingFile = "";
    private Stream voiceRecordingStream = null;
    /// <summary>
    /// Cap in seconds on one utterance, counted from its first loud frame.
    /// </summary>
    private double maxRecordingTime = 20;
    private double recordedSeconds = 0;
    private DateTime recordingStartTime = DateTime.Now;

    /// <summary>
    /// Gate for all speech handling: false until PlayAudio with startRecording opens it after the
    /// intro, and false again during each reply round.
    /// </summary>
    private bool isRecording = false;

    /// <summary>
    /// True while an utterance is in progress; the frame that ends it triggers OnRecordingEnd.
    /// </summary>
    private bool isReceivingSpeech = false;

    /// <summary>
    /// The loop spins as fast as Task.Delay(8) allows, but UpdateCallState runs at most updateFPS
    /// times per second, paced by updateTimer against updateInterval (1/30 s).
    /// </summary>
    private int updateFPS = 30;
    private double updateTimer = 0;
    private double updateInterval = 1;
    private bool updateLoopIsRunning = true;

    /// <summary>
    /// Both false, so no local microphone or speaker is fetched, started or connected.
    /// </summary>
    private bool useMicrophone = false;
    private bool useSpeaker = false;

    /// <summary>
    /// Set by every received frame and cleared by Update after 5 seconds without frames; an
    /// incoming call is rejected while it is true.
    /// </summary>
    private bool isReceivingData = false;
    private bool wasReceivingData = false;
    private double isReceivingDataTimer = 0;

    /// <summary>
    /// isReceivingAudioData stays true until 60 seconds pass with no frames and no prompt playing;
    /// IsCallActive requires it.
    /// </summary>
    private double validateReceivingAudioDataTimer = 0;
    private bool isReceivingAudioData = false;

    private bool sendMessageEnabled = true;

    /// <summary>
    /// When true, call, utterance and reply audio files are deleted after use.
    /// </summary>
    private bool deleteAudioFiles = true;
    /// <summary>
    /// Re-read from user settings for each incoming call; "microsoft" selects the streaming
    /// recognizer, any other value takes the file-based path.
    /// </summary>
    private string STTService = "openAI";

    /// <summary>
    /// New GUID per answered call, passed to FlowiseAI.SendRequest so all turns of one call share
    /// one session id.
    /// </summary>
    private string sessionId = "";

    private bool waitAudioPlayed = false;
    private double playWaitAudioProbability = 0.5f;
    private double playWaitAudioInitialProbability;

    /// <summary>
    /// validCallExists is set by each frame and cleared once validCallTimer exceeds
    /// disconnectCallTime (30 s) without frames; Softphone_IncomingCall uses both for its accept or
    /// reject decision and its retry hint.
    /// </summary>
    private bool validCallExists;
    private double validCallTimer;
    private double disconnectCallTime = 30.0f;

    public FlowiseAssistant()
    {

    }
    /// <summary>
    /// Loads user config and, only with valid settings, builds the phone and starts the update
    /// loop. Exceptions are logged and not rethrown, so a failure shows up only through
    /// IsSoftphoneReady returning false.
    /// </summary>
    public async Task Init()
    {
        try
        {
            user = new User();
            await user.LoadConfigAsync();

            if (user.ValidSettings())
            {
                await InitSoftPhone();
                // StartUpdateLoop is async void; this call returns at its first await and the loop
                // keeps running until Dispose clears updateLoopIsRunning.
                StartUpdateLoop();
            }
            else
            {
                Logging.Log("No valid user data.", LogType.Error);
            }
        }
        catch (Exception e)
        {
            Logging.Log("Init exception: " + e.Message, LogType.Error);
        }

    }

    public async Task InitSoftPhone()
    {
        // Kept in its own try so a licensing error is logged and setup still continues.
        try
        {
            Logging.Log("SetLicense ... ", LogType.System);
            Ozeki.Common.LicenseManager.Instance.SetLicense("YOUR-OZEKI-LICENSE-NAME", "YOUR-OZEKI-LICENSE-KEY");
        }
        catch (Exception e)
        {
            Logging.Log(e.Message, LogType.Error);
        }

        try
        {
            Logging.Log("Initializing SoftPhone ... ", LogType.System);

            audioController = new AudioController();

            string openAIKey = user.getConfigValue("OpenAI-ApiKey");

            // The literal string "null" is treated like a missing key.
            if (string.IsNullOrWhiteSpace(openAIKey) || openAIKey == "null")
            {
                Logging.Log("OpenAI-Key invalid", LogType.Error);
                // Falls back to the built-in key only when Config.useDefaultOpenAIKey is set;
                // otherwise the blank value is passed on.
                if (Config.useDefaultOpenAIKey)
                {
                    openAIKey = Config.openAIKey;
                    Logging.Log("Using default OpenAI-Key", LogType.System);
                }
            }

            aiController = new AIController(openAIKey, user); // speech-to-text and text-to-speech

            // AIController is initialised before LoadIntroText, which passes it to the intro
            // synthesis.
            await aiController.Init();

            await LoadIntroText(); // load updated intro text if changed

            int SIPPort = user.GetSIPPort();

            // Softphone with the port range 5000 to 10000 and the given user agent name.
            softphone = Ozeki.VoIP.SoftPhoneFactory.CreateSoftPhone(5000, 10000, "AI-Phone");

            // Account with an explicit SIP port; when an outbound proxy is configured it is
            // rebuilt below with the proxy in place of the port.
            Ozeki.VoIP.SIPAccount account = new Ozeki.VoIP.SIPAccount(true, user.getConfigValue("Displayname"), user.getConfigValue("SIP-Benutzername"), user.getConfigValue("SIP-Registername"), user.getConfigValue("SIP-Passwort"), user.getConfigValue("SIP-Server"), SIPPort);

            string OutboundProxy = user.GetOutboundProxy();

            if (!string.IsNullOrWhiteSpace(OutboundProxy))
            {
                Logging.Log("Using OutboundProxy: " + OutboundProxy, LogType.System);
                account = new Ozeki.VoIP.SIPAccount(true, user.getConfigValue("Displayname"), user.getConfigValue("SIP-Benutzername"), user.getConfigValue("SIP-Registername"), user.getConfigValue("SIP-Passwort"), user.getConfigValue("SIP-Server"), OutboundProxy);
            }

            if (useMicrophone)
            {
                microphone = Ozeki.Media.Microphone.GetDefaultDevice();
            }
            if (useSpeaker)
            {
                speaker = Ozeki.Media.Speaker.GetDefaultDevice();
            }

            // Sender and receiver are created once and attached to each new call in SetupCall; the
            // connector links players and the recorder to them.
            mediaSender = new Ozeki.VoIP.PhoneCallAudioSender();
            phoneCallAudioReceiver = new Ozeki.VoIP.PhoneCallAudioReceiver();
            connector = new Ozeki.Media.MediaConnector();

            Logging.Log("RegisterAccount on Port " + SIPPort.ToString(), LogType.System);
            RegisterAccount(account);
        }
        catch (Exception e)
        {
            Logging.Log(e.Message, LogType.Error);
        }
    }

    private void RegisterAccount(Ozeki.VoIP.SIPAccount account)
    {
        Logging.Log("Register account ... ", LogType.System);
        try
        {
            Ozeki.VoIP.PhoneLineConfiguration PLConfig = new Ozeki.VoIP.PhoneLineConfiguration(account);

            // NAT traversal stays off unless a STUN server is configured; "null" counts as unset.
            Ozeki.Network.NatConfiguration natConfig = new Ozeki.Network.NatConfiguration(Ozeki.Network.NatTraversalMethod.NONE);

            bool changeNatConfig = false;

            string STUNServer = user.GetSTUNServer();

            if (!string.IsNullOrWhiteSpace(STUNServer) && STUNServer != "null")
            {
                Logging.Log("STUN-Server: " + STUNServer, LogType.System);
                natConfig = new Ozeki.Network.NatConfiguration(Ozeki.Network.NatTraversalMethod.STUN, STUNServer, false);
                changeNatConfig = true;
            }
            else
            {
                Logging.Log("No custom STUN-Server defined", LogType.System);
            }

            if (changeNatConfig)
            {

                PLConfig.NatConfig = natConfig;
            }

            // Only the lowercase values tcp, udp, tls and stcp change the transport; any other
            // value leaves the configuration's default.
            string TransportType = user.GetTransportType();

            if (!string.IsNullOrWhiteSpace(TransportType) && TransportType != "null")
            {
                Logging.Log("TransportType: " + TransportType, LogType.System);

                if (TransportType == "tcp")
                {
                    PLConfig.TransportType = Ozeki.Network.TransportType.Tcp;
                }
                else if (TransportType == "udp")
                {
                    PLConfig.TransportType = Ozeki.Network.TransportType.Udp;
                }
                else if (TransportType == "tls")
                {
                    PLConfig.TransportType = Ozeki.Network.TransportType.Tls;
                }
                else if (TransportType == "stcp")
                {
                    PLConfig.TransportType = Ozeki.Network.TransportType.Stcp;
                }
            }

            bool useSRTP = user.UseSRTP();

            if (useSRTP)
            {
                // When enabled, SRTP is forced rather than offered.
                PLConfig.SRTPMode = Ozeki.Common.SRTPMode.Force;
                Logging.Log("SRTPMode enabled", LogType.System);
            }
            else
            {
                Logging.Log("SRTPMode disabled", LogType.System);
            }


            phoneLine = softphone.CreatePhoneLine(PLConfig);


            // Handlers are attached before RegisterPhoneLine so the first registration result and
            // any call arriving right after it are handled.
            phoneLine.RegistrationStateChanged += Line_RegStateChanged;
            softphone.IncomingCall += Softphone_IncomingCall;
            softphone.RegisterPhoneLine(phoneLine);
            UpdateAudioCodecs();
        }
        catch (Exception e)
        {
            Logging.Log("Error during SIP registration: " + e, LogType.Error);
        }
    }


    /// <summary>
    /// Logs success or failure of registration; other states are ignored.
    /// </summary>
    void Line_RegStateChanged(object sender, Ozeki.VoIP.RegistrationStateChangedArgs e)
    {
        if (e.State == Ozeki.VoIP.RegState.Error || e.State == Ozeki.VoIP.RegState.NotRegistered)
        {
            Logging.Log("Registration failed! Please check that you are using the correct SIP credentials.", LogType.Error);
            Logging.Log(e.StatusCode.ToString() + " " + e.State.ToString(), LogType.Error);
            Logging.Log(e.ReasonPhrase, LogType.Error);
            Logging.Log(e.Error.ToString(), LogType.Error);
        }
        else if (e.State == Ozeki.VoIP.RegState.RegistrationSucceeded)
        {
            Logging.Log("Registration succeeded - Online!", LogType.System);
            // The indexer result is null-checked before reading Value, so a missing SIP-Number key
            // just skips the log line.
            if (user.config["SIP-Number"] != null && !string.IsNullOrWhiteSpace(user.config["SIP-Number"].Value))
            {
                Logging.Log("Reachable through phone number: " + user.config["SIP-Number"].Value, LogType.System);
            }
        }
    }

    /// <summary>
    /// Accepts a call only when the line looks idle. If no frame arrived in over 30 s and none in 5
    /// s, it logs that no call is active and accepts. Otherwise it rejects if frames arrived in the
    /// last 5 s or the line still lists calls, and accepts in any other case. Example: last frame
    /// 12 s ago with one listed call gives validCallExists true, isReceivingData false and count 1,
    /// so the call is rejected with a hint to retry in 30 − 12 = 18 s.
    /// </summary>
    void Softphone_IncomingCall(object sender, Ozeki.Media.VoIPEventArgs<Ozeki.VoIP.IPhoneCall> e)
    {
        try
        {
            Tools.AddStatisticCount("IncomingCallsCount");

            // Read per call so a changed STT setting applies from the next call; Reset below also
            // checks it.
            STTService = user.GetSTTService();
            Logging.Log("Call count: " + phoneLine.PhoneCalls.Count().ToString(), LogType.System);

            if (!validCallExists && !isReceivingData)
            {
                Logging.Log("No active call, because not received audio bytes for " + disconnectCallTime.ToString() + " seconds", LogType.System);
            }
            else if (isReceivingData || phoneLine.PhoneCalls.Count() > 0)
            {
                Logging.Log("Incoming call rejected, because active calls still available, call count: " + phoneLine.PhoneCalls.Count().ToString(), LogType.System);
                Logging.Log("Wait " + (disconnectCallTime - validCallTimer).ToString() + " seconds and try again", LogType.System);
                if (e != null && e.Item != null)
                {
                    e.Item.Reject();
                }
                return;
            }

            // Any previous call object is hung up and per-call state reset before the new call is
            // stored.
            if (call != null)
            {
                call.HangUp();
            }
            Reset();
            sessionId = Guid.NewGuid().ToString();

            call = e.Item;
            caller = call.DialInfo.CallerID;
            // Removing before adding keeps exactly one subscription even if the same call object
            // arrives again.
            call.CallStateChanged -= CallStateChanged;
            call.CallStateChanged += CallStateChanged;
            // SetupCall runs once CallStateChanged reports Answered.
            call.Answer();

            Logging.Log("Incoming call received from: " + call.DialInfo.CallerID, LogType.System);
        }
        catch (Exception ex)
        {
            Logging.Log(ex.Message, LogType.Error);
        }

    }

    /// <summary>
    /// Tears down per-call capture state. It stops and unhooks the recorder, closes the utterance
    /// stream, deletes leftover audio files and stops a running streaming recognition. It then
    /// clears the turn flags, the assistant thread id and the call log buffer. It dereferences
    /// audioController and aiController, so it must not run before InitSoftPhone has created them.
    /// </summary>
    public void Reset()
    {
        Logging.Log("Reset settings for next call", LogType.Error);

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

        if (deleteAudioFiles && File.Exists(callRecordingFile)) { File.Delete(callRecordingFile); }
        if (deleteAudioFiles && File.Exists(voiceRecordingFile)) { File.Delete(voiceRecordingFile); }

        if (audioController.isRecognizing && STTService == "microsoft")
        {
            audioController.StopSpeechTranscription();
        }

        waitAudioPlayed = false;
        // Restores the wait-prompt chance; because waitAudioPlayed is false again, the first wait
        // prompt of the next call plays regardless.
        playWaitAudioProbability = playWaitAudioInitialProbability;
        isRecording = false;
        isReceivingSpeech = false;

        audioController.silenceTimer = 0;
        aiController.assistantThreadId = "";

        Logging.ClearCallLogs();
    }

    /// <summary>
    /// Only Answered is acted on; other state changes are picked up by polling in UpdateCallState.
    /// </summary>
    void CallStateChanged(object sender, Ozeki.VoIP.CallStateChangedArgs e)
    {
        if (e.State == Ozeki.VoIP.CallState.Answered)
        {
            SetupCall();
        }
    }

    /// <summary>
    /// Prepares media for an answered call. It picks the sample rate, creates the call recorder and
    /// attaches sender and receiver. It then schedules the intro and, if enabled, starts the
    /// recorder early for volume calibration.
    /// </summary>
    private void SetupCall()
    {
        aiController.Reset();
        audioController.silenceTimer = 0;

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
        // 16 kHz when either speech service is "microsoft", 48 kHz otherwise; the recorder's mono
        // wave format uses this rate.
        if(user.GetTTSService() == "microsoft" || STTService == "microsoft")
        {
            audioController.sampleRate = 16000;
        }
        else
        {
            audioController.sampleRate = 48000;
        }
        

        // Example: caller "a/b" gives audio/call-a_b-<timestamp>.wav under the application data
        // folder; the millisecond timestamp keeps names distinct per call.
        callRecordingFile = Path.Combine(Tools.applicationDataPath, string.Format($"audio/call-{ToFileNamePart(caller)}-{DateTime.Now.ToString("dd-MM-yyyy_HH-mm-ss-fff")}.wav"));
        recorder = new Ozeki.Media.WaveStreamRecorder(callRecordingFile, new Ozeki.Media.WaveFormat(audioController.sampleRate, audioController.bitsPerSample, 1));
        recorder.DataReceived -= DataReceived;
        recorder.DataReceived += DataReceived;
        connector.Connect(phoneCallAudioReceiver, recorder);
        // Start followed by Pause leaves the recorder set up but idle until PlayAudio or the
        // calibration below starts it.
        recorder.Start();
        recorder.Pause();

        // Intro lookup order: the synthesised MP3 in the data folder, then a WAV there, then the
        // installed default; GetSpeechFile may still swap it for a voice-specific copy.
        string audioFilePath = Path.Combine(Tools.applicationDataPath, "introAudio.mp3");
        if (!File.Exists(audioFilePath)) { audioFilePath = Path.Combine(Tools.applicationDataPath, "introAudio.wav"); }
        if (!File.Exists(audioFilePath)) { audioFilePath = Path.Combine(Tools.applicationInstallPath, "speech/introAudio.mp3"); }

        // Sender and receiver attach before playback is scheduled, so prompt audio has a path into
        // the call.
        mediaSender.AttachToCall(call);
        phoneCallAudioReceiver.AttachToCall(call);

        // The intro starts 500 ms later without being awaited; PlayAudio's default
        // startRecording=true opens capture when it ends.
        Task.Delay(500).ContinueWith(t => PlayAudio(audioFilePath));

        // Defaults to "true". In that case the recorder runs during the intro, so frames arrive
        // and refresh the liveness timers, while CaptureSpeech and RecognizeSpeech still return
        // early because isRecording is false.
        bool CalcVolumeThreshold = Tools.GetPrefs("CalcVolumeThreshold", "true") == "true";

        if (CalcVolumeThreshold)
        {
            if (recorder != null)
            {
                recorder.Start();
                audioController.InitVoiceVolume();
            }
        }
    }

    /// <summary>
    /// Per-frame entry for caller audio. Null frames are dropped before any timer is touched. Every
    /// other frame marks the call alive and resets the 30 s timer, then goes to the streaming
    /// recognizer or the file capture.
    /// </summary>
    private void DataReceived(object sender, Ozeki.Media.AudioDataReceivedArgs e)
    {
        if (e == null) { return; }
        if (e.Data == null) { return; }
        if (e.Data.Data == null) { return; }

        validCallExists = true;
        validCallTimer = 0.0f;

        if (STTService == "microsoft")
        {
            RecognizeSpeech(e.Data.Data, e);
            return;
        }
        else // openAI
        {
            CaptureSpeech(e.Data.Data, e);
        }
    }

    /// <summary>
    /// File-based utterance capture. Each frame refreshes liveness but is ignored unless recording
    /// is on and the call is active. A frame that passes the volume trigger within the 20 s cap is
    /// appended to the utterance WAV, and the first such frame opens a new file. Once speech has
    /// begun, the first frame that fails either test ends the utterance.
    /// </summary>
    public void CaptureSpeech(byte[] audioBytes, Ozeki.Media.AudioDataReceivedArgs e)
    {
        isReceivingData = true;
        isReceivingDataTimer = 0;

        if (!isRecording) { return; }

        if (!IsCallActive()) { return; }

        // Elapsed time counts only from the utterance's first frame; while no speech is in
        // progress it is forced to 0, so silence never uses up the cap. Example: speech began 21 s
        // ago, 21 ≥ 20, so shouldRecord is false and OnRecordingEnd runs.
        recordedSeconds = (DateTime.Now - recordingStartTime).TotalSeconds;

        if (!isReceivingSpeech)
        {
            recordedSeconds = 0;
        }

        // Bytes are converted to floats for level detection; both forms are passed on.
        float[] data = Ozeki.Common.Converters.ToFloatArray(audioBytes);

        bool triggeredVolume = audioController.AudioDetected(data, audioBytes);

        bool shouldRecord = (triggeredVolume && (recordedSeconds < maxRecordingTime));

        if (shouldRecord)
        {
            if (!isReceivingSpeech)
            {
                Logging.Log("Capturing voice ...", LogType.System);
                Logging.Log("Format: " + e.Data.Format.ToString() + " " + e.Data.MediaType.ToString(), LogType.System);
                recordingStartTime = DateTime.Now;

                if (voiceRecordingStream != null) { voiceRecordingStream.Dispose(); }

                voiceRecordingFile = Path.Combine(Tools.applicationDataPath, string.Format($"audio/voice-{ToFileNamePart(caller)}-{DateTime.Now.ToString("dd-MM-yyyy_HH-mm-ss-fff")}.wav"));
                // OpenOrCreate with a millisecond-stamped name, so each utterance normally gets a
                // fresh file.
                voiceRecordingStream = new FileStream(voiceRecordingFile, FileMode.OpenOrCreate, FileAccess.ReadWrite);
            }

            isReceivingSpeech = true;
            audioController.AppendWaveData(data, voiceRecordingStream);
            return;
        }

        if (isReceivingSpeech)
        {
            // OnRecordingEnd is not awaited. Its synchronous part clears isRecording and pauses
            // the recorder before this returns, so later frames stop at the isRecording check.
            OnRecordingEnd();
        }
        isReceivingSpeech = false;
    }

    /// <summary>
    /// Streaming path. The first gated frame starts transcription and is not itself forwarded;
    /// later frames are pushed to the recognizer. Speech counts as begun once interim text appears,
    /// and the turn ends when SpeechDetected reports no speech or 20 s have passed since then.
    /// </summary>
    public void RecognizeSpeech(byte[] audioBytes, Ozeki.Media.AudioDataReceivedArgs e)
    {
        isReceivingData = true;
        isReceivingDataTimer = 0;

        if (!isRecording) { return; }

        if (!IsCallActive()) { return; }

        if (!audioController.isRecognizing)
        {
            Logging.Log("Format: " + e.Data.Format.ToString() + " " + e.Data.MediaType.ToString(), LogType.System);
            audioController.StartSpeechTranscription();
        }
        else
        {
            audioController.AppendSpeechData(audioBytes);
        }

        // Interim text held by AudioController marks that the caller has started talking.
        if(audioController.recognizedTextTmp != "")
        {
            if (!isReceivingSpeech)
            {
                isReceivingSpeech = true;
                recordingStartTime = DateTime.Now;
            }
            else
            {
                recordedSeconds = (DateTime.Now - recordingStartTime).TotalSeconds;
                bool speechDetected = (audioController.SpeechDetected() && (recordedSeconds < maxRecordingTime));

                if (!speechDetected)
                {
                    OnRecordingEnd();
                    isReceivingSpeech = false;
                }
            }
        }
    }

    /// <summary>
    /// Runs one turn: stops capture, plays a wait prompt and gets the transcript. It then sends the
    /// transcript, or plays a fallback prompt, and reopens capture if the call is still active.
    /// Exceptions inside the turn are logged and capture still resumes.
    /// </summary>
    private async Task OnRecordingEnd()
    {
        Logging.Log("Recording ended", LogType.System);

        isRecording = false;

        if (recorder != null)
        {
            recorder.Pause();
        }

        try
        {
            string voiceInputText = "";

            if (STTService == "microsoft")
            {
                // The wait prompt starts unawaited so it plays during transcription; the loop
                // below holds the transcript until that prompt has finished.
                await PlayWaitAudio(false);
                await Task.Delay(50);
                // Stopping the recognizer is awaited before recognizedText is read.
                await audioController.StopSpeechTranscription();

                while (AudioIsStreaming())
                {
                    await Task.Delay(50);
                }

                if (!IsCallActive()) { return; }

                voiceInputText = audioController.recognizedText;
                Logging.AddCallLog(voiceInputText, caller, Action.UserRecognizedText);
            }
            else
            {
                if (!IsCallActive()) { return; }

                // The utterance stream is closed before transcription so its data is flushed to
                // the file the STT call reads.
                if (voiceRecordingStream != null)
                {
                    voiceRecordingStream.Close();
                    voiceRecordingStream.Dispose();
                }

                await PlayWaitAudio(false);
                await Task.Delay(50);
                voiceInputText = await aiController.ConvertSpeechToText(voiceRecordingFile);

                Logging.AddCallLog(voiceInputText, caller, Action.UserRecognizedText);

                // Wait until audio file is played
                while (AudioIsStreaming())
                {
                    await Task.Delay(50);
                }

                if (deleteAudioFiles && File.Exists(voiceRecordingFile)) { File.Delete(voiceRecordingFile); }

                if (!IsCallActive()) { return; }
            }

            // Two fixed phrases mark a transcript as invalid, and it is then handled like an empty
            // one.
            bool speechRecognizedIsNotValid = voiceInputText.Contains("Untertitel im Auftrag des ZDF") || voiceInputText.Contains("Copyright WDR 2021");

            if (!string.IsNullOrWhiteSpace(voiceInputText) && !speechRecognizedIsNotValid)
            {

                await SendChatRequest(voiceInputText);
            }
            else
            {
                // Fallback prompt played without reopening capture; the lines after the try reopen
                // it.
                await PlayAudio(Path.Combine(Tools.applicationInstallPath, "speech/entschuldige-ich-konnte-deine-anfrage-nicht-verstehen.mp3"), false);
            }
        }
        catch (Exception e)
        {
            Logging.Log("OnRecordingEnd exception: " + e.Message, LogType.Error);
        }

        // Check that call is still active
        if (!IsCallActive()) { return; }

        // Turn finished: the capture gate and recorder are reopened for the next utterance.
        isRecording = true;
        recorder.Start();
    }

    /// <summary>
    /// Sends the transcript with this call's session id, logs and synthesises the reply, plays it
    /// and deletes the file. After each slow step it checks that the call is still active, so
    /// nothing is played into a finished call. An empty reply plays nothing; errors are only
    /// logged.
    /// </summary>
    private async Task SendChatRequest(string text)
    {
        try
        {
            string resultText = await FlowiseAI.SendRequest(text, this.sessionId, "");

            // Check that call is still active
            if (!IsCallActive()) { return; }

            if (!string.IsNullOrWhiteSpace(resultText))
            {
                Logging.AddCallLog(resultText, caller, Action.BotResponseText);

                string audioFilePath = await audioController.ConvertTextToSpeech(resultText, aiController, user);

                // Check that call is still active
                if (!IsCallActive()) { return; }

                await PlayAudio(audioFilePath, false);

                if (deleteAudioFiles && File.Exists(audioFilePath)) { File.Delete(audioFilePath); }

                // Check that call is still active
                if (!IsCallActive()) { return; }

                Logging.Log("Listening ...", LogType.System);
            }

        }
        catch (Exception e)
        {
            Logging.Log("Error SendChatRequest", LogType.Error);
            Logging.Log(e.ToString(), LogType.Error);
        }
    }

    /// <summary>
    /// True while either the MP3 or the WAV player is sending audio.
    /// </summary>
    public bool AudioIsStreaming()
    {
        if ((mp3Player != null && mp3Player.IsStreaming) || (wavPlayer != null && wavPlayer.IsStreaming))
        {
            return true;
        }
        return false;
    }

    /// <summary>
    /// Plays the wait prompt on alternate turns. Trace: the first request of a call finds
    /// waitAudioPlayed false, plays, and sets the chance to 0. The second finds NextDouble() &lt; 0
    /// never true, skips, and sets the chance to 1. The third has NextDouble() below 1, so it plays
    /// and resets to 0. forcePlay=true plays without changing the chance, and shouldAwait chooses
    /// between waiting for the prompt and returning at once.
    /// </summary>
    public async Task PlayWaitAudio(bool shouldAwait, bool forcePlay = false)
    {
        var randomizer = new Random();
        double randValue = randomizer.NextDouble();

        if (!waitAudioPlayed || randValue < playWaitAudioProbability)
        {
            forcePlay = true;
            waitAudioPlayed = true;
            playWaitAudioProbability = 0;
        }



        if (forcePlay)
        {
            if (shouldAwait)
            {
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
    /// Resolves the voice-specific file, plays it through the sender and waits until it ends or the
    /// call leaves InCall, then disposes the player. A still-streaming player of the same kind is
    /// stopped first, followed by a 300 ms pause. Missing files are logged and skipped. With
    /// startRecording it then reopens capture, but only when the call is InCall.
    /// </summary>
    private async Task PlayAudio(string file, bool startRecording = true)
    {
        string fileToSpeak = GetSpeechFile(file);

        if (File.Exists(fileToSpeak))
        {
            Logging.Log("Playing Audio: " + Path.GetFileName(fileToSpeak), LogType.System);

            string format = Path.GetExtension(fileToSpeak);

            // Format is chosen from the extension; a file that is neither .mp3 nor .wav is not
            // played.
            if (format.Contains(".mp3"))
            {
                if (mp3Player != null && mp3Player.IsStreaming)
                {
                    mp3Player.Stop();
                    await Task.Delay(300);
                }
                mp3Player = new Ozeki.Media.MP3StreamPlayback(fileToSpeak);
                connector.Connect(mp3Player, mediaSender);
                mp3Player.Start();

                // Wait until audio file is played
                while (callState == Ozeki.VoIP.CallState.InCall && mp3Player.IsStreaming)
                {
                    await Task.Delay(100);
                }
                mp3Player.Stop();
                connector.Disconnect(mp3Player, mediaSender);
                mp3Player.Dispose();
                await Task.Delay(100);
            }

            else if (format.Contains(".wav"))
            {
                if (wavPlayer != null && wavPlayer.IsStreaming)
                {
                    wavPlayer.Stop();
                    await Task.Delay(300);
                }
                wavPlayer = new Ozeki.Media.WaveStreamPlayback(fileToSpeak);
                connector.Connect(wavPlayer, mediaSender);
                wavPlayer.Start();

                // Wait until audio file is played
                while (callState == Ozeki.VoIP.CallState.InCall && wavPlayer.IsStreaming)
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
        if (startRecording)
        {

            // When AudioController reports the intro as playing, its volume thresholds are
            // recalculated here, after playback has ended.
            if (audioController.introAudioIsPlaying)
            {
                audioController.CalcVolumeThresholds();
            }

            Logging.Log("Start Recording ...", LogType.System);



            // Recording should start not before call is answered
            if (callState == Ozeki.VoIP.CallState.InCall)
            {
                // If the call is not InCall yet, capture stays off until a later PlayAudio or
                // OnRecordingEnd opens it.
                isRecording = true;
                if (recorder != null) { recorder.Start(); } // recording start now

            }






        }

    }

    /// <summary>
    /// Maps a prompt path to the active voice's folder. openAI TTS uses Nova with .mp3; otherwise
    /// it uses KatjaWAV with .wav or KatjaMP3 with .mp3, depending on convertWavToMP3. Example:
    /// speech/x.mp3 under openAI becomes speech/Nova/x.mp3. If that file is missing, the original
    /// path is returned; wait prompts go to GetWaitSpeechFile instead.
    /// </summary>
    public string GetSpeechFile(string filePath)
    {
        if (filePath.Contains("einen-moment-bitte"))
        {
            return GetWaitSpeechFile(filePath);
        }

        string TTSService = user.GetTTSService();

        // Convert file path to nova
        string newFilePath = filePath;

        string fileName = Path.GetFileNameWithoutExtension(newFilePath);
        string dirName = Path.GetDirectoryName(newFilePath);

        if (TTSService == "openAI")
        {
            newFilePath = dirName + "/Nova/" + fileName + ".mp3";
        }
        else if (!audioController.convertWavToMP3)
        {
            newFilePath = dirName + "/KatjaWAV/" + fileName + ".wav";
        }
        else
        {
            newFilePath = dirName + "/KatjaMP3/" + fileName + ".mp3";
        }

        if (File.Exists(newFilePath)) { return newFilePath; }

        Logging.Log("Could not find: " + newFilePath, LogType.Error);

        return filePath;
    }

    /// <summary>
    /// Collects up to ten numbered wait prompts, warte-1 to warte-10. For each number it takes the
    /// voice folder's file, or else an MP3 beside the original path, then returns one of the found
    /// files at random. With none found the original path is returned. Example: only warte-2 and
    /// warte-5 exist, so each is chosen with chance 1/2.
    /// </summary>
    public string GetWaitSpeechFile(string filePath)
    {
        List<string> existingFiles = new List<string>();

        string TTSService = user.GetTTSService();

        string dirName = Path.GetDirectoryName(filePath);

        if (TTSService == "openAI")
        {
            string speechDir = Path.Combine(dirName, "Nova");

            for (int i = 1; i <= 10; i++)
            {
                string speechFile = Path.Combine(speechDir, "warte-" + i.ToString() + ".mp3");
                if (File.Exists(speechFile)) { existingFiles.Add(speechFile); }
                else
                {
                    speechFile = Path.Combine(dirName, "warte-" + i.ToString() + ".mp3");
                    if (File.Exists(speechFile)) { existingFiles.Add(speechFile); }
                }
            }

        }
        else if (!audioController.convertWavToMP3)
        {
            string speechDir = Path.Combine(dirName, "KatjaWAV");

            for (int i = 1; i <= 10; i++)
            {
                string speechFile = Path.Combine(speechDir, "warte-" + i.ToString() + ".wav");
                if (File.Exists(speechFile)) { existingFiles.Add(speechFile); }
                else
                {
                    speechFile = Path.Combine(dirName, "warte-" + i.ToString() + ".mp3");
                    if (File.Exists(speechFile)) { existingFiles.Add(speechFile); }
                }
            }

        }
        else
        {
            string speechDir = Path.Combine(dirName, "KatjaMP3");

            for (int i = 1; i <= 10; i++)
            {
                string speechFile = Path.Combine(speechDir, "warte-" + i.ToString() + ".mp3");
                if (File.Exists(speechFile)) { existingFiles.Add(speechFile); }
                else
                {
                    speechFile = Path.Combine(dirName, "warte-" + i.ToString() + ".mp3");
                    if (File.Exists(speechFile)) { existingFiles.Add(speechFile); }
                }
            }
        }

        if (existingFiles.Count > 0)
        {
            Random random = new Random();
            int index = random.Next(existingFiles.Count);
            return existingFiles[index];
        }

        return filePath;
    }

    /// <summary>
    /// Replaces characters not allowed in file names, plus both slash kinds on every platform, with
    /// '_'; null or empty gives "". Example: "a/b" becomes "a_b".
    /// </summary>
    private static string ToFileNamePart(string value)
    {
        if (string.IsNullOrEmpty(value)) { return ""; }
        char[] invalid = Path.GetInvalidFileNameChars();
        return new string(value.Select(c => (invalid.Contains(c) || c == '/' || c == '\\') ? '_' : c).ToArray());
    }

    /// <summary>
    /// Active needs both conditions: the polled state is InCall, and audio arrived or prompts
    /// played within the last 60 s.
    /// </summary>
    public bool IsCallActive()
    {
        if(callState == Ozeki.VoIP.CallState.InCall && isReceivingAudioData)
        {
            return true;
        }
        else
        {
            return false;
        }
    }

    /// <summary>
    /// Measures real elapsed time between iterations and passes it to Update in seconds; the 8 ms
    /// delay is only a lower bound, so deltaTime varies. Example: 12 ms elapsed gives
    /// Update(0.012).
    /// </summary>
    private async void StartUpdateLoop()
    {
        DateTime previousUpdateTime = DateTime.Now;
        while (updateLoopIsRunning)
        {
            TimeSpan time = DateTime.Now - previousUpdateTime;
            // Advancing by the measured span keeps each stretch of time counted exactly once.
            previousUpdateTime += time;
            double deltaTime = time.TotalMilliseconds / 1000;

            Update(deltaTime);
            await Task.Delay(8);
        }
    }

    /// <summary>
    /// Advances the three liveness timers (30 s call, 5 s receiving, 60 s audio) and then polls the
    /// call state at the paced rate.
    /// </summary>
    private void Update(double deltaTime)
    {
        if (validCallExists)
        {
            validCallTimer += deltaTime;

            if(validCallTimer > disconnectCallTime)
            {
                validCallExists = false;
            }
        }
        if (isReceivingData)
        {
            isReceivingDataTimer += deltaTime;
            // After 5 s without frames the receiving flag drops, which lets a new call through.
            if (isReceivingDataTimer > 5) // 5s
            {
                isReceivingData = false;
            }
            // While frames are recent, the 60 s no-audio timer is held at zero.
            validateReceivingAudioDataTimer = 0;

            isReceivingAudioData = true;
        }
        else
        {
            // The 60 s timer only advances while no prompt is playing, so a long reply does not
            // count as silence.
            if (mp3Player == null || !mp3Player.IsStreaming)
            {
                if (wavPlayer == null || !wavPlayer.IsStreaming)
                {
                    validateReceivingAudioDataTimer += deltaTime;
                }
            }
            if (validateReceivingAudioDataTimer > 60)
            {
                validateReceivingAudioDataTimer = 0;

                isReceivingAudioData = false;
            }
        }


        updateTimer += deltaTime;
        updateInterval = (1.0f / updateFPS);
        if (updateInterval > 0)
        {
            // Catches up on missed intervals. Example: updateTimer 0.05 with an interval of about
            // 0.0333 gives one UpdateCallState call, with about 0.0167 carried over.
            while (updateTimer >= updateInterval)
            {
                updateTimer -= updateInterval;
                if (call != null)
                {
                    UpdateCallState();
                }
            }
        }
    }

    /// <summary>
    /// Copies the SDK call state into callState every tick, but acts only on a change of state or
    /// of the receiving flag. InCall restarts the 60 s audio timer, and Completed starts the call
    /// log upload or local save without awaiting it.
    /// </summary>
    public void UpdateCallState()
    {
        if (call.CallState != callState || isReceivingData != wasReceivingData)
        {
            wasReceivingData = isReceivingData;

            if (call.CallState == Ozeki.VoIP.CallState.InCall)
            {
                validateReceivingAudioDataTimer = 0;

                isReceivingAudioData = true;
            }
            Logging.Log("Call state: " + call.CallState.ToString(), LogType.Error);

            // Compared by the state's name string rather than the enum value.
            if (call.CallState.ToString() == "Completed")
            {
                if (user.UseWebLog())
                {
                    Logging.SendAllCallLogsAsync();
                }
                else
                {
                    Logging.SaveCallLogsAsync();
                }
            }
        }
        callState = call.CallState;

    }

    /// <summary>
    /// Disables the first audio codec named G722 so it is not offered for calls.
    /// </summary>
    private void UpdateAudioCodecs()
    {
        foreach (Ozeki.Media.CodecInfo codecInfo in softphone.Codecs)
        {
            if (codecInfo.MediaType == Ozeki.Media.CodecMediaType.Audio && codecInfo.CodecName == "G722") //g722 enable or disable
            {
                softphone.DisableCodec(codecInfo.PayloadType);
                break;
            }
        }
    }

    /// <summary>
    /// Regenerates the intro MP3 only when the configured text is non-blank and differs from the
    /// last saved one. The text is saved to prefs only if the file exists afterwards, so a failed
    /// synthesis is retried on the next start.
    /// </summary>
    public async Task LoadIntroText()
    {
        try
        {
            string introText = user.getConfigValue("Assistant-Intro");
            string prevIntroText = Tools.GetPrefs("Assistant-Intro", "");

            if (!string.IsNullOrWhiteSpace(introText) && introText != prevIntroText)
            {
                Logging.Log("Updating assistant intro speech ...", LogType.System);

                string audioFilePath = Path.Combine(Tools.applicationDataPath, "introAudio.mp3");

                await audioController.ConvertTextToSpeech(introText, audioFilePath, aiController, user);

                if (File.Exists(audioFilePath))
                {
                    Tools.SavePrefs("Assistant-Intro", introText);
                    Logging.Log("Assistant intro speech updated!", LogType.System);
                }
            }
        }

        catch (Exception e)
        {
            Logging.Log(e.Message, LogType.Error);
        }
    }

    /// <summary>
    /// Releases everything in order. It hangs up an answered or in-progress call, unregisters and
    /// disposes the line, stops devices and detaches sender and receiver. It then closes the
    /// softphone, releases the recorder, players, stream, AI and audio helpers and user, and stops
    /// the update loop. All steps share one try, so an exception skips the rest and is only logged.
    /// </summary>
    public void Dispose()
    {
        try
        {
            if (call != null)
            {
                if (call.CallState == Ozeki.VoIP.CallState.Answered || call.CallState == Ozeki.VoIP.CallState.InCall)
                {
                    call.HangUp();
                }
                call.CallStateChanged -= CallStateChanged;
                call = null;
            }


            if (phoneLine != null)
            {
                if (phoneLine.RegState == Ozeki.VoIP.RegState.RegistrationSucceeded && softphone != null)
                {
                    softphone.UnregisterPhoneLine(phoneLine);
                }
                phoneLine.RegistrationStateChanged -= Line_RegStateChanged;
                phoneLine.Dispose();
                phoneLine = null;
            }

            if (microphone != null)
            {
                microphone.Stop();
                microphone.Dispose();
                microphone = null;
            }

            if (speaker != null)
            {
                speaker.Stop();
                speaker.Dispose();
                speaker = null;
            }

            if (mediaSender != null)
            {
                mediaSender.Detach();
                mediaSender.Dispose();
                mediaSender = null;
            }

            if (phoneCallAudioReceiver != null)
            {
                phoneCallAudioReceiver.Detach();
                phoneCallAudioReceiver.Dispose();
                phoneCallAudioReceiver = null;
            }

            if (connector != null)
            {
                connector.Dispose();
                connector = null;
            }

            if (softphone != null)
            {
                softphone.IncomingCall -= Softphone_IncomingCall;
                softphone.Close();
                softphone = null;
            }

            if (recorder != null)
            {
                recorder.Stop();
                recorder.DataReceived -= DataReceived;
                recorder.Dispose();
                recorder = null;
            }

            if (mp3Player != null)
            {
                mp3Player.Stop();
                mp3Player.Dispose();
                mp3Player = null;
            }

            if (wavPlayer != null)
            {
                wavPlayer.Stop();
                wavPlayer.Dispose();
                wavPlayer = null;
            }



            if (voiceRecordingStream != null)
            {
                voiceRecordingStream.Close();
                voiceRecordingStream.Dispose();
                voiceRecordingStream = null;
            }

            if (aiController != null)
            {
                // aiController is cleared only when it has a client to dispose.
                if(aiController.openAIClient != null)
                {
                    aiController.openAIClient.Dispose();
                    aiController.openAIClient = null;
                    aiController = null;
                }
            }

            if (audioController != null)
            {
                // AudioController's own loop flag is cleared before its speech objects are
                // disposed.
                audioController.updateLoopIsRunning = false;
                if (audioController.pushAudioInputStream != null) { audioController.pushAudioInputStream.Dispose(); }
                if (audioController.audioConfig != null) { audioController.audioConfig.Dispose(); }
                if (audioController.speechRecognizer != null) { audioController.speechRecognizer.Dispose(); }
                audioController = null;
            }

            if(user != null)
            {
                user.Dispose();
                user = null;
            }
            // Ends StartUpdateLoop at its next loop check.
            updateLoopIsRunning = false;
        }
        catch (Exception ex)
        {
            Logging.Log("Dispose error: " + ex.Message, LogType.Error);
        }
    }

    /// <summary>
    /// Ready means a softphone and line exist and the line's registration succeeded.
    /// </summary>
    public bool IsSoftphoneReady()
    {
        if (softphone == null || phoneLine == null) { return false; }

        if (phoneLine.RegState != Ozeki.VoIP.RegState.RegistrationSucceeded) { return false; }

        return true;
    }
}
