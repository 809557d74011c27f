using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using SIPSorcery.Net;
using SIPSorceryMedia.Abstractions;

namespace ai_phone_service.Sip
{
    /// <summary>
    /// 8 kHz PCMU / PCMA TTS audio source for SIP calls.
    /// 
    /// The source maintains a queue of short PCM samples. A timer ticks every 20 ms,
    /// pulling 160 samples (160 samples = 20 ms at 8 kHz) and encoding them with the
    /// current format. A partly filled frame is padded with silence; nothing is sent
    /// while the queue is empty.
    /// </summary>
    public class TtsAudioSource : IAudioSource
    {
        private const int SampleRateHz = 8000;
        private const int FrameMs = 20;
        /// <summary>
        /// Must equal SampleRateHz * FrameMs / 1000: 8000 * 20 / 1000 = 160.
        /// </summary>
        private const int SamplesPerFrame = 160;

        private readonly ConcurrentQueue<short> _pcmQueue = new ConcurrentQueue<short>();
        private System.Threading.Timer _timer;
        private readonly object _tickLock = new object();
        /// <summary>
        /// Starts paused; the timer does not tick until StartAudio or ResumeAudio.
        /// </summary>
        private bool _paused = true;
        private bool _closed;
        private AudioFormat _format;
        private bool _formatLocked;
        private Func<AudioFormat, bool> _formatFilter;
        private SIPSorcery.Media.AudioEncoder _encoder = new SIPSorcery.Media.AudioEncoder(false, false);

        /// <summary>
        /// Optional log prefix set by the owner of this source so engine-level
        /// negotiation logs can be mapped back to a specific AmLine.
        /// </summary>
        public string LogId { get; set; } = "";

        public TtsAudioSource()
        {
            // PCMA is used until SDP negotiation or inbound RTP changes it.
            _format = new AudioFormat(AudioCodecsEnum.PCMA, (int)SDPWellKnownMediaFormatsEnum.PCMA, SampleRateHz, 1, null);
            // A late tick can overlap the next one; ticks run one at a time so samples and frames stay in order.
            _timer = new System.Threading.Timer(_ => { lock (_tickLock) Tick(); }, null, Timeout.Infinite, Timeout.Infinite);
        }

        public event EncodedSampleDelegate OnAudioSourceEncodedSample;
        public event Action<EncodedAudioFrame> OnAudioSourceEncodedFrameReady;
        // Unused for this source — raw PCM is encoded in-place on the timer tick.
        public event RawAudioSampleDelegate OnAudioSourceRawSample { add { } remove { } }
        public event SourceErrorDelegate OnAudioSourceError { add { } remove { } }

        /// <summary>
        /// Enqueue PCM samples (linear 16-bit, 8 kHz mono) for playback on the next
        /// available frame slot(s).
        /// </summary>
        public void EnqueuePcm(short[] pcm)
        {
            // After CloseAudio, samples are dropped silently. A null array throws in the loop
            // below.
            if (_closed)
            {
                return;
            }

            // Samples are enqueued one by one. A tick running at the same time may take only the
            // part queued so far and pad the rest of its frame with silence.
            foreach (var s in pcm)
            {
                _pcmQueue.Enqueue(s);
            }
        }

        /// <summary>Clear any pending TTS.</summary>
        public void Clear()
        {
            // Does not stop the timer; a frame already being encoded still goes out.
            _pcmQueue.Clear();
        }

        public bool IsQueueEmpty()
        {
            return _pcmQueue.IsEmpty;
        }

        private void Tick()
        {
            if (_paused || _closed)
            {
                return;
            }
            // Without subscribers, don't consume the queue — audio can arrive before the
            // media session subscribes to encoded samples.
            if (OnAudioSourceEncodedSample == null && OnAudioSourceEncodedFrameReady == null)
            {
                return;
            }
            if (_pcmQueue.IsEmpty)
            {
                return;
            }
            // Only PCMU and PCMA are encoded here; any other negotiated codec would throw inside the timer.
            if (_format.Codec != AudioCodecsEnum.PCMU && _format.Codec != AudioCodecsEnum.PCMA)
            {
                return;
            }

            var samples = new short[SamplesPerFrame];
            for (int i = 0; i < SamplesPerFrame; i++)
            {
                // For example, with 400 queued samples the ticks send 160, then 160, then 80
                // samples followed by 80 zeros; after that, ticks send nothing until more audio
                // arrives.
                samples[i] = _pcmQueue.TryDequeue(out var s) ? s : (short)0;
            }

            var encoded = _encoder.EncodeAudio(samples, _format);
            // The duration is in RTP timestamp units, i.e. 160 samples at 8 kHz. G.711 encodes one
            // byte per sample, giving 160 bytes.
            OnAudioSourceEncodedSample?.Invoke((uint)SamplesPerFrame, encoded);
            OnAudioSourceEncodedFrameReady?.Invoke(new EncodedAudioFrame(-1, _format, (uint)FrameMs, encoded));
        }

        public Task StartAudio()
        {
            _paused = false;
            // The first tick runs immediately, then every 20 ms.
            _timer.Change(0, FrameMs);
            return Task.CompletedTask;
        }

        public Task PauseAudio()
        {
            _paused = true;
            _timer.Change(Timeout.Infinite, Timeout.Infinite);
            return Task.CompletedTask;
        }

        public Task ResumeAudio()
        {
            _paused = false;
            _timer.Change(0, FrameMs);
            return Task.CompletedTask;
        }

        public Task CloseAudio()
        {
            // _closed is set before the timer is disposed, so any callback still pending returns
            // at its first check.
            _closed = true;
            _paused = true;
            _timer.Change(Timeout.Infinite, Timeout.Infinite);
            _timer.Dispose();
            return Task.CompletedTask;
        }

        public List<AudioFormat> GetAudioSourceFormats()
        {
            var formats = new List<AudioFormat>
            {
                new AudioFormat(AudioCodecsEnum.PCMA, (int)SDPWellKnownMediaFormatsEnum.PCMA, SampleRateHz, 1),
                new AudioFormat(AudioCodecsEnum.PCMU, (int)SDPWellKnownMediaFormatsEnum.PCMU, SampleRateHz, 1),
            };

            // A filter that rejects both formats yields an empty list.
            return _formatFilter != null
                ? formats.FindAll(f => _formatFilter(f))
                : formats;
        }

        public void SetAudioSourceFormat(AudioFormat audioFormat)
        {
            Log($"SetAudioSourceFormat called: name={audioFormat.FormatName}, id={audioFormat.FormatID}, " +
                $"codec={audioFormat.Codec}, clock={audioFormat.ClockRate}");
            // A non-G.711 format is ignored and the current format stays in use.
            if (!TryNormalizeFormat(audioFormat, out var normalized))
            {
                Log($"Ignoring non-encodable source format: {audioFormat.FormatName}/{audioFormat.FormatID}");
                return;
            }

            // Locking makes later AlignToRemotePayload calls no-ops, so the SDP result wins over
            // inbound RTP.
            ApplyFormat(normalized, "sdp-negotiation", lockFormat: true);
        }

        /// <summary>Align encoded TTS to the remote RTP payload type (PT), unless the format
        /// was already fixed by SDP negotiation.</summary>
        public void AlignToRemotePayload(int payloadID)
        {
            if (_formatLocked || _closed)
            {
                return;
            }

            AudioFormat fmt;
            if (payloadID == (int)SDPWellKnownMediaFormatsEnum.PCMU)
            {
                fmt = new AudioFormat(AudioCodecsEnum.PCMU, (int)SDPWellKnownMediaFormatsEnum.PCMU, SampleRateHz, 1, null);
            }
            else if (payloadID == (int)SDPWellKnownMediaFormatsEnum.PCMA)
            {
                fmt = new AudioFormat(AudioCodecsEnum.PCMA, (int)SDPWellKnownMediaFormatsEnum.PCMA, SampleRateHz, 1, null);
            }
            else
            {
                return;
            }

            // Same payload type: the existing encoder is kept rather than reset.
            if (fmt.FormatID == _format.FormatID)
            {
                return;
            }

            ApplyFormat(fmt, "inbound-rtp", lockFormat: false);
        }

        private void ApplyFormat(AudioFormat format, string source, bool lockFormat)
        {
            _format = format;
            // A fresh encoder on each format change, so no encoder state carries across codecs.
            _encoder = new SIPSorcery.Media.AudioEncoder(false, false);
            if (lockFormat)
            {
                _formatLocked = true;
            }

            Log($"TTS source format set to {format.FormatName}/{format.FormatID} ({source})");
        }

        /// <summary>
        /// PCMU is tested first, so an input that matches PCMU by either codec or ID wins. The
        /// input's clock rate and channels are ignored; the output is always 8 kHz mono.
        /// </summary>
        private static bool TryNormalizeFormat(AudioFormat input, out AudioFormat normalized)
        {
            // Prefer PCMU if offered/negotiated explicitly.
            if (input.Codec == AudioCodecsEnum.PCMU || input.FormatID == (int)SDPWellKnownMediaFormatsEnum.PCMU)
            {
                normalized = new AudioFormat(AudioCodecsEnum.PCMU, (int)SDPWellKnownMediaFormatsEnum.PCMU, SampleRateHz, 1, null);
                return true;
            }

            if (input.Codec == AudioCodecsEnum.PCMA || input.FormatID == (int)SDPWellKnownMediaFormatsEnum.PCMA)
            {
                normalized = new AudioFormat(AudioCodecsEnum.PCMA, (int)SDPWellKnownMediaFormatsEnum.PCMA, SampleRateHz, 1, null);
                return true;
            }

            normalized = default;
            return false;
        }

        private void Log(string message)
        {
            if (string.IsNullOrWhiteSpace(LogId))
            {
                Logging.Log(message, LogType.System);
                return;
            }

            Logging.Log(message, LogId, LogType.System);
        }

        /// <summary>Restricts the formats returned by <see cref="GetAudioSourceFormats"/>.</summary>
        public void RestrictFormats(Func<AudioFormat, bool> filter)
        {
            _formatFilter = filter;
        }

        /// <summary>External raw-sample injection isn't supported by this source — we encode internally.</summary>
        public void ExternalAudioSourceRawSample(AudioSamplingRatesEnum samplingRate, uint durationMs, short[] sample)
        {
            // no-op: we own encoding
        }

        public bool HasEncodedAudioSubscribers()
        {
            // Matches the subscriber check in Tick that decides whether the queue is consumed.
            return OnAudioSourceEncodedSample != null || OnAudioSourceEncodedFrameReady != null;
        }

        public bool IsAudioSourcePaused()
        {
            return _paused;
        }
    }
}
