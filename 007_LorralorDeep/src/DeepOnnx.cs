/*
 * Finds a model file across several base folders, requires a JSON metadata file beside it, and
 * opens an ONNX Runtime session with full graph optimization. Run copies a [1, frames, bins]
 * spectrogram into a [1, 1, frames, bins] input tensor. It executes the session under a lock, so
 * concurrent callers run one at a time, then copies batch 0 of the named output into a
 * two-dimensional array. TryOpen turns a missing file or a load failure into null.
 */
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;

namespace Lorralor.Deep;

/// <summary>
/// Onnxruntime decoder wrapper.
/// The model's JSON metadata is read from the file beside it (<c>&lt;model&gt;.onnx.json</c>).
/// </summary>
public sealed class DeepOnnx : IDisposable
{
    private readonly InferenceSession? _session;
    private readonly string _input;
    private readonly string _output;

    public DeepMeta Meta { get; }

    private DeepOnnx(InferenceSession session, DeepMeta meta)
    {
        _session = session;
        Meta = meta;
        _input = meta.InputName;
        _output = meta.OutputName;
    }

    /// <summary>Loads model + JSON from a data folder if both exist. Returns null otherwise.</summary>
    public static DeepOnnx? TryOpen(string folder, string modelFile = "model.onnx", string? near = null)
    {
        string? model = Locate(folder, modelFile, near);
        if (model is null) return null;

        // For "model.onnx" both candidates are "model.onnx.json"; for "model.bin" the first is
        // "model.onnx.json" and the fallback is "model.bin.json".
        string json = Path.ChangeExtension(model, ".onnx.json");
        if (!File.Exists(json))
            json = model + ".json";
        if (!File.Exists(json)) return null;

        try
        {
            DeepMeta meta = DeepMeta.Load(json);
            var options = new SessionOptions { GraphOptimizationLevel = GraphOptimizationLevel.ORT_ENABLE_ALL };
            return new DeepOnnx(new InferenceSession(model, options), meta);
        }
        catch
        {
            // Unreadable metadata or a session that fails to load both end here, so the caller
            // sees only null.
            return null;
        }
    }

    /// <summary>Searches near (sdr_basedir), the LORRALOR folder, and each parent — so models/ works from a subfolder too.</summary>
    public static string? Locate(string folder, string file, string? near = null)
    {
        foreach (string root in SearchRoots(near))
        {
            // Within each root the bare file name is tried first, then models/folder,
            // native/folder and folder; the first existing path is returned.
            if (File.Exists(Path.Combine(root, file))) return Path.Combine(root, file);
            string p = Path.Combine(root, "models", folder, file);
            if (File.Exists(p)) return p;
            p = Path.Combine(root, "native", folder, file);
            if (File.Exists(p)) return p;
            p = Path.Combine(root, folder, file);
            if (File.Exists(p)) return p;
        }
        return null;
    }

    private static IEnumerable<string> SearchRoots(string? near)
    {
        // Full paths are compared case-insensitively, so a directory reached by more than one
        // route is searched once.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        static void Add(string? p, HashSet<string> seen)
        {
            if (string.IsNullOrWhiteSpace(p)) return;
            string full = Path.GetFullPath(p);
            seen.Add(full);
        }

        Add(near, seen);
        Add(AppContext.BaseDirectory, seen);
        try
        {
            // If reading the assembly location throws, that root is simply not added.
            Add(Path.GetDirectoryName(typeof(DeepOnnx).Assembly.Location), seen);
        }
        catch
        {
        }

        string? cur = AppContext.BaseDirectory;
        // Adds the base directory and up to nine of its ancestors, stopping early when the
        // filesystem root has no parent.
        for (int up = 0; up < 10 && !string.IsNullOrEmpty(cur); up++)
        {
            Add(cur, seen);
            cur = Directory.GetParent(cur)?.FullName;
        }

        foreach (string x in seen)
            yield return x;
    }

    public float[,] Run(float[,,] spectrogram)
    {
        int frames = spectrogram.GetLength(1);
        int bins = spectrogram.GetLength(2);
        // Empty input gives a zero-row result that still has NumClasses columns.
        if (frames <= 0 || bins <= 0) return new float[0, Meta.NumClasses];
        var tensor = new DenseTensor<float>(new[] { 1, 1, frames, bins });
        for (int t = 0; t < frames; t++)
            for (int b = 0; b < bins; b++)
                tensor[0, 0, t, b] = spectrogram[0, t, b];

        lock (_session!)
        {
            using var results = _session!.Run(new[] { NamedOnnxValue.CreateFromTensor(_input, tensor) });
            // The output is read as [batch, a, b] and only batch 0 is copied; First throws if no
            // output carries the configured name.
            NamedOnnxValue first = results.First(v => v.Name == _output);
            Tensor<float> output = first.AsTensor<float>();
            int dim1 = output.Dimensions[1];
            int dim2 = output.Dimensions[2];
            var dest = new float[dim1, dim2];
            for (int a = 0; a < dim1; a++)
                for (int b = 0; b < dim2; b++)
                    dest[a, b] = output[0, a, b];
            return dest;
        }
    }

    public void Dispose() => _session?.Dispose();
}
