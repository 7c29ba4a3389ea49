// Example for Lorralor.Deep: a few seconds of test tone, turned into a spectrogram as the decoders do
// (48 kHz capture resampled to the model's rate, then DeepSpec.Spectrogram), run through the tiny model
// beside this file (make_model.py writes it) with DeepOnnx, printing the output's shape and best class a frame.
using Lorralor.Deep;

float toneHz = args.Length > 0 && float.TryParse(args[0], out var hz) ? hz : 700f;
using var model = DeepOnnx.TryOpen("example", near: AppContext.BaseDirectory)
    ?? throw new FileNotFoundException("model.onnx with model.onnx.json beside it not found");
DeepMeta meta = model.Meta;

var pcm = new short[DeepSpec.CaptureRate * 3];
for (int i = 0; i < pcm.Length; i++)
    pcm[i] = (short)(12000 * Math.Sin(2 * Math.PI * toneHz * i / DeepSpec.CaptureRate));
var audio = new List<float>();
DeepSpec.AppendResampled(audio, pcm, meta.SampleRate);

float[,,] spectrogram = DeepSpec.Spectrogram(audio.ToArray(), meta);
float[,] logProbs = model.Run(spectrogram);
Console.WriteLine($"tone {toneHz} Hz, spectrogram [1, {spectrogram.GetLength(1)}, {spectrogram.GetLength(2)}], " +
                  $"log_probs [{logProbs.GetLength(0)}, {logProbs.GetLength(1)}]");

var best = new int[logProbs.GetLength(0)];
for (int t = 0; t < best.Length; t++)
    for (int c = 1; c < logProbs.GetLength(1); c++)
        if (logProbs[t, c] > logProbs[t, best[t]]) best[t] = c;
string Name(int c) => c == meta.BlankIndex ? "_" : c < meta.Chars.Length ? meta.Chars[c] : c.ToString();
Console.WriteLine("best class a frame: " + string.Concat(best.Select(Name)));
