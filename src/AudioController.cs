/*
 * Captures microphone audio for speech detection and transcription, and turns text into speech
 * files. Incoming float samples go through GetVolume and AudioDetected, which compare a scaled
 * mean-square level against a threshold that CalcVolumeThresholds can derive from background
 * samples. A self-started update loop counts silenceTimer down, so SpeechDetected stays true for
 * silenceDuration seconds after the last loud buffer or recognizer event. Real-time transcription
 * takes PCM bytes through AppendSpeechData into an Azure push stream, and file transcription waits
 * on a shared completion source. Text-to-speech goes through Azure, OpenAI or an offline branch,
 * with NAudio helpers for WAV-to-MP3 conversion, resampling and format queries.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Collections.Generic;
using System.Threading.Tasks;

// CogSpeech
using Microsoft.CognitiveServices.Speech;
using Microsoft.CognitiveServices.Speech.Audio;

// NAudio
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using NAudio.Lame;

// OpenAI
using Newtonsoft.Json;
using System.Text;
using System.Net.Http.Headers;

public class AudioController {

	// Azure api-key and header
	private static readonly string subscriptionKey  = "YOUR_AZURE_SPEECH_KEY";
	/// <summary>
	/// Used with subscriptionKey in every SpeechConfig built here, for recognition and synthesis
	/// alike.
	/// </summary>
	private static readonly string serviceRegion = "germanywestcentral";

	// settings
	public bool convertWavToMP3 = true;
	/// <summary>
	/// Only UpdateHeader reads sampleRate; the header it writes always declares mono 16-bit PCM,
	/// whatever bitsPerSample holds.
	/// </summary>
	public int sampleRate = 48000;
	public int bitsPerSample = 16;
	/// <summary>
	/// Compared against GetVolume's scaled mean square, not decibels; CalcVolumeThresholds
	/// overwrites it.
	/// </summary>
	public float volumeSpeakingThreshold = 1f;
	public float noVoiceVolume = 1f;
	/// <summary>
	/// Seconds that silenceTimer is reset to on each loud buffer or recognizer event.
	/// </summary>
	public double silenceDuration = 2d;

	// internal 
	private int updateFPS = 30;
	private double updateInterval = 1;
	public bool updateLoopIsRunning = false;
	public double volume = 0;
	public bool shouldCalcVolumeThreshold = true;
	private List<float> volumes = new List<float>();
	/// <summary>
	/// Seconds of speech activity left; Update lowers it by elapsed wall-clock time, and any
	/// positive value counts as speaking.
	/// </summary>
	public double silenceTimer = 0;
	private double updateTimer = 0;
	public bool introAudioIsPlaying = false;

	// cogspeech
	public AudioConfig audioConfig;
	public PushAudioInputStream pushAudioInputStream;
	public SpeechRecognizer speechRecognizer;
	public bool isRecognizing = false;
	public string recognizedText = "";
	public string recognizedTextTmp = "";
	/// <summary>
	/// Static, so every instance shares it; ConvertSpeechToText replaces it on each call.
	/// </summary>
	private static TaskCompletionSource<int> stopRecognition = new TaskCompletionSource<int>();
    

	public AudioController() {
		// The preference is read as a string, and only the exact value "true" enables calibration.
		shouldCalcVolumeThreshold = Tools.GetPrefs("CalcVolumeThreshold", "true") == "true";
		// Starts the polling loop at once; it keeps running until Dispose clears
		// updateLoopIsRunning.
		StartUpdateLoop();
	}

	public void InitVoiceVolume() {
		volumes.Clear();
		introAudioIsPlaying = true;
	}

	/// <summary>
	/// Calibrates against background noise by averaging volumes and adding a margin. With volumes
	/// {2, 4} and the default increment 5, noVoiceVolume becomes 3 and the threshold 8.
	/// </summary>
	public void CalcVolumeThresholds() {
		
		noVoiceVolume = 0f;
		volumeSpeakingThreshold = 1f;
		introAudioIsPlaying = false;
	
		shouldCalcVolumeThreshold = Tools.GetPrefs("CalcVolumeThreshold", "true") == "true";
		// With calibration switched off, the threshold stays at the reset value 1 and
		// noVoiceVolume at 0.
		if(shouldCalcVolumeThreshold == false) { return; }

		// An empty list leaves the reset values in place rather than dividing by zero.
		if(volumes.Count > 0) {
			for(int i=0; i < volumes.Count; i++) { 
				noVoiceVolume += volumes[i];
			}
			noVoiceVolume /= volumes.Count;
			float increment = Tools.GetPrefsNumber("SpeakingThresholdIncrement", 5f);
			volumeSpeakingThreshold = noVoiceVolume + increment;
			Logging.Log("Average volume (no voice): " + noVoiceVolume, LogType.System);
			Logging.Log("Speaking threshold (with voice): " + volumeSpeakingThreshold, LogType.System);
		}
	}

	/// <summary>
	/// Builds a growing mono 16-bit WAV in stream: the first call reserves 44 header bytes, later
	/// calls append at the end, and the header is rewritten after each write.
	/// </summary>
	public void AppendWaveData(float[] buffer, Stream stream) {
		int headerSize = 44;
		
		// SetLength to store header
		if (stream.Length > headerSize) {
			// UpdateHeader leaves the position just after the header, so seeking to the end keeps
			// new samples from overwriting earlier data.
			stream.Seek(0, SeekOrigin.End);
		} 
		else {
			stream.SetLength(headerSize);
			stream.Position = headerSize;
		}

		// store data
		float RescaleFactor = 32767; //to convert float to Int16

		// Samples are expected in the range -1 to 1; the cast truncates, so 0.5 becomes 16383.
		short[] intData = System.Array.ConvertAll<float, short>(buffer,
			(float x) => (short)(x * RescaleFactor));
		
		byte[] bytesData = new byte[intData.Length * 2];
		// Copies the shorts' raw memory, which matches WAV's little-endian sample layout on
		// little-endian machines.
		System.Buffer.BlockCopy(intData, 0, bytesData, 0, bytesData.Length);
		stream.Write(bytesData, 0, bytesData.Length);

		// update headers
		UpdateHeader(stream);
	}

	/// <summary>
	/// Rewrites the 44-byte header from the current stream length, so it must run after data is
	/// written.
	/// </summary>
	public void UpdateHeader(Stream stream) {
		
		int headerSize = 44;

		BinaryWriter writer = new BinaryWriter(stream);
		writer.Seek(0, SeekOrigin.Begin); // Seek to the start of the stream

		// riff chunk id
		writer.Write(System.Text.Encoding.ASCII.GetBytes("RIFF")); 
		// RIFF size excludes the 8 bytes of "RIFF" and this field: 44 header bytes plus 9600 data
		// bytes gives 9644, written as 9636.
		writer.Write((Int32)(writer.BaseStream.Length - 8)); // File size
		writer.Write(System.Text.Encoding.ASCII.GetBytes("WAVE"));

		// fmt chunk
		writer.Write(System.Text.Encoding.ASCII.GetBytes("fmt "));
		writer.Write((Int32)16);                          // Chunk size (equal to 16 if audioFormat == 1)
		writer.Write((Int16)1);                          // Audio format (PCM=1)
		writer.Write((Int16)1);                          // Number of channels
		writer.Write((Int32)sampleRate);            // Sample Rate
		// Two bytes per frame for mono 16-bit, so 48000 Hz gives 96000 bytes per second.
		writer.Write(((Int32)(sampleRate * 2)));   // Byte rate
		writer.Write((Int16)2);   // Block align
		writer.Write((Int16)16);  // Bits per sample

		// data chunk
		writer.Write(System.Text.Encoding.ASCII.GetBytes("data"));
		// Data size is everything after the header; the 9644-byte example writes 9600.
		writer.Write((Int32)(writer.BaseStream.Length - headerSize)); // Bytes size before this string
	}

	/// <summary>
	/// Returns true for a loud buffer and also during the hangover while silenceTimer is still
	/// positive, so short pauses don't end a detected utterance.
	/// </summary>
	public bool AudioDetected(float[] audioData, byte[] sampleBytes) {

		volume = GetVolume(audioData, sampleBytes);
		bool speechDetected = volume > volumeSpeakingThreshold;

		if(speechDetected) {
			// Each loud buffer restarts the full hangover, 2 seconds by default.
			silenceTimer = silenceDuration;
			return true;
		}
		else if(silenceTimer > 0) {
			return true;
		}

		return false;
	}

	/// <summary>
	/// Mean square of the samples scaled by 100000; a constant amplitude of 0.01 gives 0.0001 ×
	/// 100000 = 10. An empty array yields NaN, which never exceeds the threshold.
	/// </summary>
	public double GetVolume(float[] audioData, byte[] audioBytes) {

		// Calculate the average volume of the incoming audio stream
		double sum = 0;
		for (int i = 0; i < audioData.Length; i++)
		{
			sum += Math.Pow(Math.Abs(audioData[i]), 2);
		}
		double volume = sum / audioData.Length;

		volume *= 100000;
		return volume;
	}

	/// <summary>
	/// Reads audioBytes as little-endian 16-bit samples and returns RMS in dBFS: full scale is
	/// about 0 dB, an RMS of 0.1 gives -20 dB, and pure silence gives negative infinity. The byte
	/// count must be even, or the last read runs past the array.
	/// </summary>
	public double GetDecibel(float[] audioData, byte[] audioBytes) {
		
		// Calculate the average volume of the incoming audio stream
		double sum = 0;
		for (int i = 0; i < audioBytes.Length; i += 2)
		{
			double sample = BitConverter.ToInt16(audioBytes, i) / 32768.0;
			sum += sample * sample;
		}
		double rms = Math.Sqrt(sum / (audioBytes.Length / 2));
		double decibels = 20 * Math.Log10(rms);

		return decibels;
	}



	// update

	public bool SpeechDetected() {
		if(silenceTimer > 0) { return true; }
		return false;
	}

	/// <summary>
	/// Runs on the caller's context without being awaited; the flag check stops a second loop from
	/// starting.
	/// </summary>
	private async void StartUpdateLoop() {
		if (updateLoopIsRunning) return;
		updateLoopIsRunning = true;

		DateTime previousUpdateTime = DateTime.Now;
		while (updateLoopIsRunning) {
			TimeSpan ts = DateTime.Now - previousUpdateTime;
			// Advancing by ts keeps previousUpdateTime equal to the sampled time, so no elapsed
			// time is counted twice or lost.
			previousUpdateTime += ts;
			double deltaTimeMS = ts.TotalMilliseconds;
			double deltaTime = deltaTimeMS / 1000.0;

			Update(deltaTime);

			// Roughly 8 ms between ticks; the actual delta is measured, so timer decrements stay
			// accurate even when ticks run late.
			await Task.Delay(8);
		}
	}

	private void Update(double deltaTime) {

		if (silenceTimer > 0) {
			// It can go slightly below zero; callers only test for greater than zero.
			silenceTimer -= deltaTime;
		}

		updateTimer += deltaTime;
		updateInterval = 1.0 / updateFPS;

		if (updateInterval > 0) {
			// Removes whole 1/30-second steps from updateTimer, leaving the remainder below one
			// interval.
			while (updateTimer >= updateInterval) {
				updateTimer -= updateInterval;
			}
		}
	}

	// CogSpeech

	/* RealTimeRecognition */
	/* RealTimeRecognition */
	/* RealTimeRecognition */

	public async Task StartSpeechTranscription() {
		Logging.Log("StartSpeechTranscription", LogType.System);
		
		// Re-entry guard; isRecognizing is cleared only by StopSpeechTranscription or Dispose.
		if(isRecognizing) {
			return;
		}

		isRecognizing = true;
		recognizedText = "";
		recognizedTextTmp = "";
		// Seeds the hangover so the session counts as speaking from the start, before any audio
		// arrives.
		silenceTimer = silenceDuration;
		// Completes once continuous recognition has started, not when transcription ends.
		await RecognizeSpeechFromRealTimeAudioStream();
	}

	/// <summary>
	/// Builds a recognizer that reads from a push stream fed by AppendSpeechData. On an exception
	/// isRecognizing stays true, so StopSpeechTranscription must still run before another start.
	/// </summary>
	private async Task RecognizeSpeechFromRealTimeAudioStream() {

        try {
			Logging.Log("Starting RealTime SpeechRecognizer ...", LogType.System);
			var config = SpeechConfig.FromSubscription(subscriptionKey, serviceRegion);
			config.SpeechRecognitionLanguage = "de-DE";
			
			pushAudioInputStream = AudioInputStream.CreatePushStream();
			audioConfig = AudioConfig.FromStreamInput(pushAudioInputStream);

			speechRecognizer = new SpeechRecognizer(config, audioConfig);

			// Partial hypotheses replace recognizedTextTmp and count as speech activity for the
			// hangover.
			speechRecognizer.Recognizing += (s, e) => {
				Logging.Log($"Recognizing: {e.Result.Text}", LogType.System);
				silenceTimer = silenceDuration;
				recognizedTextTmp = e.Result.Text;
			};

			speechRecognizer.Recognized += (s, e) => {
				if (e.Result.Reason == ResultReason.RecognizedSpeech) {
					Logging.Log($"Recognized: {e.Result.Text}", LogType.System);
					// Final results accumulate with a trailing space, so the text ends with one.
					recognizedText = recognizedText + e.Result.Text + " ";
					silenceTimer = silenceDuration;
				}
				else if (e.Result.Reason == ResultReason.NoMatch) {
					Logging.Log("No speech could be recognized.", LogType.System);
				}
			};

			speechRecognizer.Canceled += (s, e) => {
				Logging.Log($"Canceled: {e.Reason}", LogType.Error);
				if (e.Reason == CancellationReason.Error) {
					Logging.Log($"ErrorDetails: {e.ErrorDetails}", LogType.Error);
				
				}
			};

			speechRecognizer.SessionStopped += async (s, e) => { 
				await speechRecognizer.StopContinuousRecognitionAsync();
			};
			recognizedText = "";

			await speechRecognizer.StartContinuousRecognitionAsync();

		}
        catch (Exception ex) {
            Logging.Log("Exception: " + ex.Message, LogType.Error);
		}
	}

	/// <summary>
	/// recognizedText is kept after stopping so the caller can still read the final transcript.
	/// </summary>
	public async Task StopSpeechTranscription() {
		await DisposeSpeechRecognizer();
		Logging.Log("StopSpeechTranscription, recognized text: " + recognizedText, LogType.Error);
		isRecognizing = false;
	}

	/// <summary>
	/// Stops recognition, waits briefly, then disposes the recognizer, stream and config in that
	/// order; failures are only logged.
	/// </summary>
	public async Task DisposeSpeechRecognizer() {
		try {
			if(speechRecognizer != null) {
				Logging.Log("Stopping speechRecognizer ...", LogType.System);
				await speechRecognizer.StopContinuousRecognitionAsync();
				await Task.Delay(100);
				speechRecognizer.Dispose();
				Logging.Log("speechRecognizer stopped", LogType.System);
			}
			if(pushAudioInputStream != null) {
				pushAudioInputStream.Close();
				pushAudioInputStream.Dispose();
			}
			if(audioConfig != null) {
				audioConfig.Dispose();
			}
		}
        catch (Exception ex) {
            Logging.Log("Exception: " + ex.Message, LogType.System);
		}
	}

	/// <summary>
	/// Buffers are dropped silently while no push stream exists.
	/// </summary>
	public void AppendSpeechData(byte[] buffer) {
		if (pushAudioInputStream != null) {
			pushAudioInputStream.Write(buffer, buffer.Length);
		}
	}
	
	/* From text file */
	/* From text file */
	/* From text file */

	public async Task<string> ConvertSpeechToText(string audioFilePath) {
		
		long startTime = DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond;
		// This local shadows the recognizedText field, so file transcription leaves the live
		// transcript untouched.
		string recognizedText = "";
		// A fresh completion source is needed for each call, because a completed one would end the
		// next wait at once.
		stopRecognition = new TaskCompletionSource<int>();

		try {
			SpeechConfig speechConfig = SpeechConfig.FromSubscription(subscriptionKey, serviceRegion);
			speechConfig.SpeechRecognitionLanguage = "de-DE";

			using (var audioConfig = AudioConfig.FromWavFileInput(audioFilePath)) {
				using (var recognizer = new SpeechRecognizer(speechConfig, audioConfig)) {

					recognizer.Recognizing += (s, e) => {
						var reason = e.Result.Reason;
					};

					recognizer.Recognized += (s, e) => {
						if (e.Result.Reason == ResultReason.RecognizedSpeech) {
							recognizedText = recognizedText + e.Result.Text + " ";
						}
						else if (e.Result.Reason == ResultReason.NoMatch) {
							Logging.Log("No speech could be recognized.", LogType.System);
						}
					};

					recognizer.Canceled += (s, e) => {
						Logging.Log($"CANCELED: Reason={e.Reason}", LogType.Error);
						if (e.Reason == CancellationReason.Error) {
							Logging.Log($"CANCELED: ErrorCode={e.ErrorCode}", LogType.Error);
							Logging.Log($"CANCELED: ErrorDetails={e.ErrorDetails}", LogType.Error);
							Logging.Log($"CANCELED: Did you update the subscription info?", LogType.Error);
						}
						// TrySetResult ignores whichever of Canceled or SessionStopped signals
						// second.
						stopRecognition.TrySetResult(0);
					};

					recognizer.SessionStopped += (s, e) => {
						Logging.Log("Session stopped.", LogType.System);
						stopRecognition.TrySetResult(0);
					};

					await recognizer.StartContinuousRecognitionAsync().ConfigureAwait(false);
					// Blocks until the recognizer cancels or the session stops, which for file
					// input happens once the file is consumed.
					await stopRecognition.Task.ConfigureAwait(false);

					Logging.Log("--------------- Speech to Text ---------------", LogType.STT);
					Logging.Log(recognizedText, LogType.STT);
					Logging.Log("----------------------------------------------", LogType.STT);
					long endTime = DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond;
					Logging.Log("Transcription duration: " + (endTime - startTime), LogType.STT);
				}
			}
		}
        catch (Exception ex) {
			Logging.Log("Init exception: " + ex.Message, LogType.Error);
		}

		return recognizedText;
	}

	/// <summary>
	/// Chooses the TTS backend: offline only when Config.useOfflineTTS is set and localAiUrl is
	/// non-blank, otherwise OpenAI when the user's service is exactly "openAI", otherwise Azure.
	/// Returns the path of the written file.
	/// </summary>
	public async Task<string> ConvertTextToSpeech(string text, AIController openAI, User user) {
		
		long startTime = DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond;
		string outputFilePath = "";
		string ttsService = user.GetTTSService();
		string localAiUrl = "";

		if(Config.useOfflineTTS && string.IsNullOrWhiteSpace(localAiUrl) == false) {
			// Offline-Text zu Sprache über LocalAI
			outputFilePath = await ConvertTextToSpeechOffline(text);
		}
		else if(ttsService == "openAI") {
			outputFilePath = await openAI.ConvertTextToSpeech(text, user.GetSpeechResponseFormat());
		}
		else {
			outputFilePath = await ConvertTextToSpeech(text);
		}

		long endTime = DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond;
		Logging.Log("Transcription (TTS) duration: " + (endTime - startTime) + "ms", LogType.TTS);
		return outputFilePath;
	}

	/// <summary>
	/// Same selection as the overload above, but writes to the caller's filePath and discards the
	/// returned path, so an Azure MP3 conversion goes unreported.
	/// </summary>
	public async Task ConvertTextToSpeech(string text, string filePath, AIController openAI, User user) {
		
		long startTime = DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond;
		
		string ttsService = user.GetTTSService();
		string localAiUrl = "";

		if(Config.useOfflineTTS && string.IsNullOrWhiteSpace(localAiUrl) == false) { 
			// Offline-Text zu Sprache über LocalAI
			await ConvertTextToSpeechOffline(text);
		}
		else if(ttsService == "openAI") {
			await openAI.ConvertTextToSpeech(text, filePath, user.GetSpeechResponseFormat());
		}
		else {
			await ConvertTextToSpeech(text, filePath);
		}

		long endTime = DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond;
		Logging.Log("Transcription (TTS) duration: " + (endTime - startTime) + "ms", LogType.TTS);
	}

	/// <summary>
	/// Returns a written file path, or "" when nothing was written or an exception occurred.
	/// </summary>
	public async Task<string> ConvertTextToSpeechOffline(string text, string savePath = "") {
		
		string filePath = "";
		try {
			byte[] audioData = new byte[0];

			if(string.IsNullOrWhiteSpace(savePath) && audioData.Length > 0) {
				filePath = System.IO.Path.Combine(Tools.applicationDataPath, string.Format("audio/response-{0}.mp3", DateTime.Now.ToString("dd-MM-yyyy_HH-mm-ss-fff")));
				await File.WriteAllBytesAsync(filePath, audioData);
				return filePath;
			}
		}
		catch (Exception ex) {
			Logging.Log("Init exception: " + ex.Message, LogType.Error);
		}

		return "";
	}

	public async Task<string> ConvertTextToSpeech(string text) {
		// The file name stamps day-month-year and time down to milliseconds, so calls within the
		// same millisecond share a name.
		var filePath = System.IO.Path.Combine(Tools.applicationDataPath, string.Format("audio/response-{0}.wav", DateTime.Now.ToString("dd-MM-yyyy_HH-mm-ss-fff")));
		
		return await ConvertTextToSpeech(text, filePath);
	}

	/// <summary>
	/// Synthesizes into memory and saves it as the .wav sibling of filePath, then converts to MP3
	/// when filePath ends in ".mp3" or convertWavToMP3 is set. For "x.wav" with conversion on, the
	/// result is "x.mp3"; with conversion off it is "x.wav".
	/// </summary>
	public async Task<string> ConvertTextToSpeech(string text, string filePath) {
		try {
			var config = SpeechConfig.FromSubscription(subscriptionKey, serviceRegion);
			config.SpeechSynthesisVoiceName = "de-DE-KatjaNeural";

			// A null audio config means nothing is played; the audio stays in the result for
			// saving.
			using (var synthesizer = new SpeechSynthesizer(config, null)) {
				using (var result = await synthesizer.SpeakTextAsync(text)) {
					
					if (result.Reason == ResultReason.SynthesizingAudioCompleted) {
						using (var audioDataStream = AudioDataStream.FromResult(result)) {
							string wavFilePath = Path.ChangeExtension(filePath, ".wav");
							await audioDataStream.SaveToWaveFileAsync(wavFilePath);
						}
					}
					else {
						Logging.Log($"Speech synthesis failed. Reason: {result.Reason}", LogType.Error);
					}
					
					// wav to mp3
					if (Path.GetExtension(filePath) == ".mp3" || (convertWavToMP3 && Path.GetExtension(filePath) != ".mp3")) {
						// Convert the WAV file to MP3
						string wavFilePath = Path.ChangeExtension(filePath, ".wav");
						string mp3FilePath = Path.ChangeExtension(filePath, ".mp3");
						ConvertWavToMp3(wavFilePath, mp3FilePath);
						// Falls through to return filePath if no MP3 appeared, for example when
						// synthesis failed and no WAV exists.
						if (File.Exists(mp3FilePath)) { return mp3FilePath; }
					}
				}
			}
		}
		catch (Exception ex) {
            Logging.Log("Init exception: " + ex.Message, LogType.Error);
        }

		return filePath;
	}

	/// <summary>
	/// Resamples with WDL to newSampleRate and writes 16-bit output; only the target rate is used,
	/// and channels come from the source.
	/// </summary>
	public void ConvertWavFileSampleRate(string inputFilePath, string outputFilePath, int newSampleRate) {
		long startTime = DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond;
		using (var reader = new WaveFileReader(inputFilePath)) {

			WaveFormat originalFormat = reader.WaveFormat;
			WaveFormat targetFormat = new WaveFormat(newSampleRate, originalFormat.BitsPerSample, originalFormat.Channels);

			// CreateWaveFile16 converts the float samples back to 16-bit PCM as it writes.
			WaveFileWriter.CreateWaveFile16(outputFilePath, new WdlResamplingSampleProvider(reader.ToSampleProvider(), targetFormat.SampleRate));
		}
		long endTime = DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond;
		Logging.Log("Update Wav-SampleRate duration: " + (endTime - startTime) + "ms", LogType.System);
	}

	/// <summary>
	/// Re-encodes a WAV as MP3 with the LAME standard preset; a missing WAV is logged and skipped.
	/// </summary>
	private void ConvertWavToMp3(string wavFilePath, string mp3FilePath) {
		// Check if the WAV file exists
		if (!File.Exists(wavFilePath)) {
			Logging.Log($"Wav file not found: {wavFilePath}", LogType.System);
			return;
		}

		long startTime = DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond;
		using (var reader = new AudioFileReader(wavFilePath)) {
			using (var writer = new LameMP3FileWriter(mp3FilePath, reader.WaveFormat, LAMEPreset.STANDARD, null)) {
				reader.CopyTo(writer);
			}
		}
		long endTime = DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond;
	}

	/// <summary>
	/// Returns a complete WAV file in memory, header included, at 16 kHz mono 16-bit, or an empty
	/// array on failure.
	/// </summary>
	public byte[] ConvertToPcm(string inputFilePath) {
		
		try {
			using (var reader = new AudioFileReader(inputFilePath)) {
				using (var converter = new MediaFoundationResampler(reader, new WaveFormat(16000, 16, 1))) {
					
					// NAudio accepts 1 to 60 here, and 60 is its highest quality.
					converter.ResamplerQuality = 60; // Setze die Qualität des Resamplers

					using (var memoryStream = new MemoryStream()) {
						WaveFileWriter.WriteWavFileToStream(memoryStream, converter);
						return memoryStream.ToArray();
					}
				}
			}
		}
        catch (Exception ex) {
			Logging.Log("ConvertToPcm exception: " + ex.Message, LogType.Error);
		}

		return new byte[0];
	}

	// get formats

	public WaveFormat GetWavFileFormat(string filePath) {
		// The returned format object stays usable after the reader is disposed.
		using (var reader = new WaveFileReader(filePath)) {
			return reader.WaveFormat;
		}
	}

	public Mp3WaveFormat GetMp3FileFormat(string filePath) {
		using (var reader = new Mp3FileReader(filePath)) {
			return reader.Mp3WaveFormat;
		}
	}

	/// <summary>
	/// Detects the file type by lower-cased extension and returns -1 for other extensions or on any
	/// read error.
	/// </summary>
	public int GetSampleRate(string filePath) {
		string extension = Path.GetExtension(filePath).ToLowerInvariant();
		try {
			if (extension == ".wav") {
				using (var reader = new WaveFileReader(filePath)) {
					var format = reader.WaveFormat;
					return format.SampleRate;
				}
			}
			else if (extension == ".mp3") {
				using (var reader = new Mp3FileReader(filePath)) {
					var format = reader.Mp3WaveFormat;
					return format.SampleRate;
				}
			}
			Logging.Log("Could not get sampleRate of file: " + filePath, LogType.System);
		}
        catch (Exception ex) {
			Logging.Log("GetSampleRate exception: " + ex.Message, LogType.Error);
		}

		return -1;
	}

	// resample

	public byte[] ResampleTo16kHz(byte[] pcmData, int originalSampleRate, int targetSampleRate) {
		try {
			var waveFormat = new WaveFormat(originalSampleRate, 16, 1);
			using (var sourceStream = new RawSourceWaveStream(new MemoryStream(pcmData), waveFormat)) {
				var targetFormat = new WaveFormat(targetSampleRate, 16, 1);

				using (var resampler = new MediaFoundationResampler(sourceStream, targetFormat)) {
					resampler.ResamplerQuality = 60; // Setze die Qualität des Resamplers

					using (var memoryStream = new MemoryStream()) {
						WaveFileWriter.WriteWavFileToStream(memoryStream, resampler);
						return memoryStream.ToArray();
					}
				}
			}
		}
        catch (Exception ex) {
			Logging.Log("ResampleTo16kHz exception: " + ex.Message, LogType.Error);
		}

		return pcmData;
	}

	/// <summary>
	/// Stops the update loop, which exits on its next check after the 8 ms delay, and clears
	/// session state. Unlike DisposeSpeechRecognizer, it disposes the recognizer without stopping
	/// recognition first.
	/// </summary>
	public void Dispose() {

        try {
			updateLoopIsRunning = false;
			introAudioIsPlaying = false;
			isRecognizing = false;
			recognizedText = "";
			recognizedTextTmp = "";
			silenceTimer = 0;
			
			if(speechRecognizer != null) {
				speechRecognizer.Dispose();
			}
			
			if(pushAudioInputStream != null) {
				pushAudioInputStream.Close();
				pushAudioInputStream.Dispose();
			}
			
			if(audioConfig != null) {
				audioConfig.Dispose();
			}
		}
        catch (Exception ex) {
			Logging.Log("AudioController dispose error: " + ex.Message, LogType.Error);
		}
    }

	/// <summary>
	/// Requests speech from OpenAI's /v1/audio/speech endpoint and streams the body into
	/// audioFilePath. HTTP error statuses are logged, not thrown, while network exceptions reach
	/// the caller.
	/// </summary>
	public async Task ConvertTextToSpeechAsync(string inputText, string audioFilePath, User user) {
		
		using HttpClient httpClient = new HttpClient();
		string apiUrl = Config.GetOpenAIURL() + "/v1/audio/speech";
		string openAI_Key = user.getConfigValue("OpenAI-ApiKey");
		
		// A blank key or the literal string "null" falls back to the shared key, but only when
		// Config.useDefaultOpenAIKey allows it.
		if(string.IsNullOrWhiteSpace(openAI_Key) || openAI_Key == "null") {
            if (Config.useDefaultOpenAIKey) {
				openAI_Key= Config.openAIKey;
            }
        }

		httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", openAI_Key);

		var requestData = new {
			model = "gpt-4o-mini-tts",
			input = inputText,
			voice = Config.GetVoice()
		};
		var jsonPayload = new StringContent(JsonConvert.SerializeObject(requestData), Encoding.UTF8, "application/json");

		using HttpResponseMessage response = await httpClient.PostAsync(apiUrl, jsonPayload);

		if (response.IsSuccessStatusCode) {
			using (var audioStream = await response.Content.ReadAsStreamAsync()) {
				// The file is created only on success, replacing any existing file at that path.
				using (var fileStream = File.Create(audioFilePath)) {
					await audioStream.CopyToAsync(fileStream);
				}
			}
			Logging.Log("Saved introAudio", LogType.System);
		}
		else {
			var errorContent = await response.Content.ReadAsStringAsync();
			Logging.Log($"Error creating introAudio: {response.StatusCode}, {response.ReasonPhrase}, Details: {errorContent}", LogType.Error);
		}
	}
}
