// The tone command: makes a caller's WAV from a text and reads the text back from a WAV, in the tone code that the
// speech stand-ins speak and hear (../ToneCode.cs); for placing calls to the Ozeki stand-in and checking its answers.
//   tone make "<text>" <out.wav> [rate]   16-bit mono WAV, default 16000 Hz, written beside the target then moved in
//   tone read <in.wav>                    the decoded text, one line per utterance (any PCM or float WAV)
using System;
using System.IO;
using NAudio.Wave;

const string usage = "usage: tone make \"<text>\" <out.wav> [rate] | tone read <in.wav>";
int rate = 16000;
if (args.Length >= 3 && args.Length <= 4 && args[0] == "make" && (args.Length == 3 || int.TryParse(args[3], out rate) && rate >= 8000))
{
    string target = Path.GetFullPath(args[2]), temp = target + ".tmp";
    using (var writer = new WaveFileWriter(temp, new WaveFormat(rate, 16, 1)))
        foreach (float s in ToneCode.Encode(args[1], rate)) writer.WriteSample(s);
    File.Move(temp, target, overwrite: true);
    return 0;
}
if (args.Length == 2 && args[0] == "read")
{
    if (!File.Exists(args[1])) { Console.Error.WriteLine($"tone: no such file: {args[1]}"); return 1; }
    string text = ToneCode.Decode(ToneCode.ReadWav(args[1], out int sampleRate), sampleRate);
    if (text.Length > 0) Console.WriteLine(text);
    return 0;
}
Console.Error.WriteLine(usage);
return 2;
