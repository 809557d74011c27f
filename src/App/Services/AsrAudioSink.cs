/*
 * Decodes incoming G.711 audio (PCMU or PCMA, 8 kHz mono) into 16-bit PCM sample arrays and hands
 * them to OnPcmSamples subscribers. Audio can arrive by three routes: ProcessRtpPayload called
 * directly with raw RTP, the IAudioSink callbacks GotAudioRtp, and GotEncodedMediaFrame. Raw RTP
 * takes precedence. Each raw call stamps _lastRawRtpUtc, and both sink callbacks drop their input
 * until two seconds have passed without raw RTP. The payload type or the negotiated format picks
 * the codec, and the decode step is shared through one AudioEncoder. Logging is throttled per
 * payload type so a steady stream produces only occasional progress lines.
 */
using SIPSorcery.Media;
using SIPSorceryMedia.Abstractions;
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;

namespace ai_phone_service.Sip
{
    public class AsrAudioSink : IAudioSink
    {
        /// <summary>
        /// Every format this sink builds uses 8 kHz, whatever clock rate the caller supplies.
        /// </summary>
        private const int SampleRateHz = 8000;

        /// <summary>
        /// Starts as PCMA. SetAudioSinkFormat and the payload lookups overwrite it as the codec in
        /// use changes.
        /// </summary>
        private AudioFormat _format;
        private Func<AudioFormat, bool> _formatFilter;
        private long _rtpPacketCount;
        private long _decodedSampleCount;

        /// <summary>
        /// Subscriptions are accepted and discarded, so no handler attached here is ever called.
        /// </summary>
        public event SourceErrorDelegate OnAudioSinkError
        {
            add { }
            remove { }
        }

        /// <summary>
        /// Raised once per successfully decoded packet or frame. An empty decode result raises
        /// nothing.
        /// </summary>
        public event Action<short[]> OnPcmSamples;

        /// <summary>
        /// When this is blank or whitespace, Log writes without a call identifier.
        /// </summary>
        public string LogId { get; set; } = "";

        /// <summary>
        /// Remembers the last unsupported payload type and when it was logged, so repeats can be
        /// suppressed for ten seconds.
        /// </summary>
        private int _lastUnsupportedPayloadID = -1;
        private DateTime _lastUnsupportedLogUtc = DateTime.MinValue;
        private readonly AudioEncoder _encoder = new AudioEncoder(false, false);

        public AsrAudioSink()
        {
            _format = new AudioFormat(
                SIPSorceryMedia.Abstractions.AudioCodecsEnum.PCMA,
                (int)SIPSorcery.Net.SDPWellKnownMediaFormatsEnum.PCMA,
                SampleRateHz,
                channelCount: 1
                );
        }

        /// <summary>
        /// Offers PCMA first, then PCMU. A filter set by RestrictFormats is applied here, and a
        /// filter that rejects both returns an empty list.
        /// </summary>
        public List<AudioFormat> GetAudioSinkFormats()
        {
            var formats = new List<AudioFormat>()
            {
                new AudioFormat(SIPSorceryMedia.Abstractions.AudioCodecsEnum.PCMA, (int)SIPSorcery.Net.SDPWellKnownMediaFormatsEnum.PCMA, SampleRateHz, channelCount: 1),
                new AudioFormat(SIPSorceryMedia.Abstractions.AudioCodecsEnum.PCMU, (int)SIPSorcery.Net.SDPWellKnownMediaFormatsEnum.PCMU, SampleRateHz, channelCount: 1)
            };

            if (_formatFilter != null)
            {
                return formats.FindAll(f => _formatFilter(f));
            }

            return formats;
        }

        public void SetAudioSinkFormat(AudioFormat audioFormat)
        {
            Log($"SetAudioSinkFormat called: name={audioFormat.FormatName}, id={audioFormat.FormatID}, " +
                $"codec={audioFormat.Codec}, clock={audioFormat.ClockRate}");

            // A rejected format leaves the previous _format in place. An accepted one is rebuilt
            // at 8 kHz mono even if its clock rate differed.
            if (!TryNormalizeFormat(audioFormat, out var normalized))
            {
                Log($"Ignoring non-decodable sink format: {audioFormat.FormatName}/{audioFormat.FormatID}");
                return;
            }

            _format = normalized;
            Log($"ASR sink format selected: {normalized.FormatName}/{normalized.ClockRate}, payload={normalized.FormatID}");
        }

        public void GotAudioRtp(IPEndPoint remoteEndPoint, uint ssrc, uint seqnum, uint timestamp, int payloadID, bool marker, byte[] payload)
        {
            // Prefer raw RTP passed in directly. The sink path is used only
            // if raw RTP has been silent for two seconds.
            if ((DateTime.UtcNow - _lastRawRtpUtc).TotalSeconds < 2)
            {
                return;
            }

            // Tagged "sink" so ProcessRtpPayload does not refresh the raw-RTP timestamp and does
            // not suppress itself.
            ProcessRtpPayload(payloadID, payload, "sink");
        }

        public void GotEncodedMediaFrame(EncodedAudioFrame encodedMediaFrame)
        {
            var payload = encodedMediaFrame.EncodedAudio;
            if (payload == null || payload.Length == 0)
            {
                return;
            }

            // The format check runs before the raw-RTP check, so unsupported frames are still
            // logged while raw RTP is active.
            if (!TryNormalizeFormat(encodedMediaFrame.AudioFormat, out var format))
            {
                LogUnsupportedFormat(
                    encodedMediaFrame.AudioFormat.FormatID,
                    encodedMediaFrame.AudioFormat.FormatName,
                    "encoded-frame");
                return;
            }

            // Same two-second precedence as GotAudioRtp. For example, with a raw packet at 10.0 s,
            // a frame at 11.5 s is dropped and one at 12.1 s is decoded.
            if ((DateTime.UtcNow - _lastRawRtpUtc).TotalSeconds < 2)
            {
                return;
            }

            var pcm = _encoder.DecodeAudio(payload, format);
            if (pcm != null && pcm.Length > 0)
            {
                // Frames add to the sample total but not to _rtpPacketCount and produce no
                // progress log.
                _decodedSampleCount += pcm.Length;
                OnPcmSamples?.Invoke(pcm);
            }
        }

        public void RestrictFormats(Func<AudioFormat, bool> filter)
        {
            _formatFilter = filter;
        }

        /// <summary>
        /// Entry point for raw RTP, which callers mark with source "raw-rtp" (compared
        /// case-insensitively). Any other source value is treated as the sink path and leaves the
        /// precedence timestamp alone.
        /// </summary>
        public void ProcessRtpPayload(int payloadID, byte[] payload, string source)
        {
            if (payload == null || payload.Length == 0)
            {
                return;
            }

            if (string.Equals(source, "raw-rtp", StringComparison.OrdinalIgnoreCase))
            {
                // Stamped before the format check, so even unsupported raw packets keep the sink
                // callbacks muted.
                _lastRawRtpUtc = DateTime.UtcNow;
            }

            if (!TryGetFormatForPayload(payloadID, out var format))
            {
                LogUnsupportedFormat(payloadID, "unsupported", source);
                return;
            }

            // For G.711 each payload byte decodes to one sample, so a 160-byte packet yields 160
            // samples (20 ms at 8 kHz).
            var pcm = _encoder.DecodeAudio(payload, format);
            if (pcm != null && pcm.Length > 0)
            {
                _rtpPacketCount++;
                _decodedSampleCount += pcm.Length;
                LogRtpProgress(payloadID, payload.Length, pcm.Length, format, source);
                OnPcmSamples?.Invoke(pcm);
            }
        }

        /// <summary>
        /// Besides returning the format, this also overwrites _format, so the most recent packet
        /// decides the shared format.
        /// </summary>
        private bool TryGetFormatForPayload(int payloadID, out AudioFormat format)
        {
            switch (payloadID)
            {
                case (int)SIPSorcery.Net.SDPWellKnownMediaFormatsEnum.PCMU:
                    _format = new AudioFormat(
                        SIPSorceryMedia.Abstractions.AudioCodecsEnum.PCMU,
                        (int)SIPSorcery.Net.SDPWellKnownMediaFormatsEnum.PCMU,
                        SampleRateHz,
                        channelCount: 1);
                    format = _format;
                    return true;

                case (int)SIPSorcery.Net.SDPWellKnownMediaFormatsEnum.PCMA:
                    _format = new AudioFormat(
                        SIPSorceryMedia.Abstractions.AudioCodecsEnum.PCMA,
                        (int)SIPSorcery.Net.SDPWellKnownMediaFormatsEnum.PCMA,
                        SampleRateHz,
                        channelCount: 1);
                    format = _format;
                    return true;
            }

            format = default;
            return false;
        }

        private void LogUnsupportedFormat(int payloadID, string formatName, string source)
        {
            var now = DateTime.UtcNow;
            // Suppression applies only to the same payload type within ten seconds. For example,
            // 101 at 0 s is logged, 101 at 4 s is skipped, 13 at 5 s is logged, and 101 at 6 s is
            // logged again because the last type changed.
            if (payloadID == _lastUnsupportedPayloadID &&
                (now - _lastUnsupportedLogUtc).TotalSeconds < 10)
            {
                return;
            }

            _lastUnsupportedPayloadID = payloadID;
            _lastUnsupportedLogUtc = now;

            Log($"Skipping non-audio/unsupported payload ({source}): payload={payloadID}, format={formatName}");
        }

        private int _lastPayloadID = -1;
        private DateTime _lastRtpLogUtc = DateTime.MinValue;
        private DateTime _lastRawRtpUtc = DateTime.MinValue;

        public Task StartAudioSink() => Task.CompletedTask;
        public Task PauseAudioSink() => Task.CompletedTask;
        public Task ResumeAudioSink() => Task.CompletedTask;
        public Task CloseAudioSink() => Task.CompletedTask;

        /// <summary>
        /// Unknown payload types return whatever _format currently holds instead of failing.
        /// </summary>
        private AudioFormat GetFormatForPayload(int payloadID)
        {
            if (payloadID == (int)SIPSorcery.Net.SDPWellKnownMediaFormatsEnum.PCMU)
            {
                _format = new AudioFormat(
                    SIPSorceryMedia.Abstractions.AudioCodecsEnum.PCMU,
                    (int)SIPSorcery.Net.SDPWellKnownMediaFormatsEnum.PCMU,
                    SampleRateHz,
                    channelCount: 1
                );

                return _format;
            }
            else if (payloadID == (int)SIPSorcery.Net.SDPWellKnownMediaFormatsEnum.PCMA)
            {
                _format = new AudioFormat(
                    SIPSorceryMedia.Abstractions.AudioCodecsEnum.PCMA,
                    (int)SIPSorcery.Net.SDPWellKnownMediaFormatsEnum.PCMA,
                    SampleRateHz,
                    channelCount: 1
                );

                return _format;
            }

            // Fallback: keep the last known good format.
            return _format;
        }
        /// <summary>
        /// A match on either the codec or the format ID is enough. PCMU is tested first, so an
        /// input carrying PCMU's ID wins even if its codec says PCMA.
        /// </summary>
        private static bool TryNormalizeFormat(AudioFormat input, out AudioFormat normalized)
        {
            if (input.Codec == SIPSorceryMedia.Abstractions.AudioCodecsEnum.PCMU ||
                input.FormatID == (int)SIPSorcery.Net.SDPWellKnownMediaFormatsEnum.PCMU)
            {
                normalized = new AudioFormat(
                    SIPSorceryMedia.Abstractions.AudioCodecsEnum.PCMU,
                    (int)SIPSorcery.Net.SDPWellKnownMediaFormatsEnum.PCMU,
                    SampleRateHz,
                    channelCount: 1);
                return true;
            }

            if (input.Codec == SIPSorceryMedia.Abstractions.AudioCodecsEnum.PCMA ||
                input.FormatID == (int)SIPSorcery.Net.SDPWellKnownMediaFormatsEnum.PCMA)
            {
                normalized = new AudioFormat(
                    SIPSorceryMedia.Abstractions.AudioCodecsEnum.PCMA,
                    (int)SIPSorcery.Net.SDPWellKnownMediaFormatsEnum.PCMA,
                    SampleRateHz,
                    channelCount: 1);
                return true;
            }

            normalized = default;
            return false;
        }

        private void LogRtpProgress(int payloadID, int payloadBytes, int pcmSamples, AudioFormat format, string source)
        {
            var now = DateTime.UtcNow;
            // The first decoded packet always logs, because the count check fails while only one
            // packet has been seen. After that, the same payload type logs at most every five
            // seconds, and a change of type logs at once.
            if (payloadID == _lastPayloadID &&
                _rtpPacketCount > 1 &&
                (now - _lastRtpLogUtc).TotalSeconds < 5)
            {
                return;
            }

            _lastPayloadID = payloadID;
            _lastRtpLogUtc = now;

            Log($"ASR RTP received ({source}): payload={payloadID}, codec={format.FormatName}, bytes={payloadBytes}, " +
                $"pcmSamples={pcmSamples}, packets={_rtpPacketCount}, totalSamples={_decodedSampleCount}");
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
    }
}
