// Stand-in for NAudio.Lame (not served here): LameMP3FileWriter hands the samples on to Debian's libmp3lame
// (package libmp3lame0, P/Invoke to libmp3lame.so.0), so real MP3 files come out. Called members only.
using System;
using System.IO;
using System.Runtime.InteropServices;
using NAudio.Wave;

namespace NAudio.Lame
{
    /// <summary>LAME presets by their libmp3lame numbers.</summary>
    public enum LAMEPreset
    {
        /// <summary>
        /// Only two presets exist here, while NAudio.Lame's LAMEPreset lists many more. The number
        /// is passed straight to lame_set_preset.
        /// </summary>
        VBR_90 = 490,
        STANDARD = 1001,
    }

    /// <summary>A stream that encodes the PCM (16 bit or IEEE float, mono or stereo) written to it into an MP3 file.</summary>
    public class LameMP3FileWriter : Stream
    {
        const string Lib = "libmp3lame.so.0";
        [DllImport(Lib)] static extern IntPtr lame_init();
        [DllImport(Lib)] static extern int lame_set_in_samplerate(IntPtr gfp, int rate);
        [DllImport(Lib)] static extern int lame_set_num_channels(IntPtr gfp, int channels);
        [DllImport(Lib)] static extern int lame_set_preset(IntPtr gfp, int preset);
        [DllImport(Lib)] static extern int lame_init_params(IntPtr gfp);
        [DllImport(Lib)] static extern int lame_encode_buffer_ieee_float(IntPtr gfp, float[] left, float[] right, int samples, byte[] mp3, int size);
        [DllImport(Lib)] static extern int lame_encode_flush(IntPtr gfp, byte[] mp3, int size);
        [DllImport(Lib)] static extern int lame_close(IntPtr gfp);

        readonly Stream output;
        readonly WaveFormat format;
        IntPtr lame;

        /// <summary>
        /// id3 is accepted and ignored, so no ID3 tag is written, whereas NAudio.Lame writes the
        /// tag data it is given into the file.
        /// </summary>
        public LameMP3FileWriter(string outFileName, WaveFormat format, LAMEPreset quality, object id3 = null)
        {
            if (format.Channels > 2 || (format.Encoding == WaveFormatEncoding.Pcm ? format.BitsPerSample != 16 : format.Encoding != WaveFormatEncoding.IeeeFloat))
            {
                throw new ArgumentException("Only 16 bit PCM or IEEE float, mono or stereo, can be encoded");
            }
            this.format = format;
            lame = lame_init();
            lame_set_in_samplerate(lame, format.SampleRate);
            lame_set_num_channels(lame, format.Channels);
            lame_set_preset(lame, (int)quality);
            if (lame_init_params(lame) < 0)
            {
                lame_close(lame);
                throw new InvalidOperationException("libmp3lame refused the format " + format);
            }
            output = File.Create(outFileName);
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            int bytesPerSample = format.BitsPerSample / 8, frames = count / (bytesPerSample * format.Channels);
            var channels = new float[2][] { new float[frames], new float[frames] };
            for (int i = 0; i < frames; i++)
            {
                for (int c = 0; c < format.Channels; c++)
                {
                    int at = offset + (i * format.Channels + c) * bytesPerSample;
                    channels[c][i] = bytesPerSample == 2 ? BitConverter.ToInt16(buffer, at) / 32768f : BitConverter.ToSingle(buffer, at);
                }
            }
            var mp3 = new byte[frames * 5 / 4 + 7200];
            int written = lame_encode_buffer_ieee_float(lame, channels[0], format.Channels == 2 ? channels[1] : channels[0], frames, mp3, mp3.Length);
            output.Write(mp3, 0, written);
        }

        protected override void Dispose(bool disposing)
        {
            if (lame != IntPtr.Zero)
            {
                var mp3 = new byte[7200];
                output.Write(mp3, 0, lame_encode_flush(lame, mp3, mp3.Length));
                lame_close(lame);
                lame = IntPtr.Zero;
                output.Dispose();
            }
            base.Dispose(disposing);
        }

        public override bool CanRead => false;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        public override long Length => output.Length;
        public override long Position { get => output.Position; set => throw new NotSupportedException(); }
        public override void Flush() => output.Flush();
        public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
    }
}
