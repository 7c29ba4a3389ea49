using System.Text.Json;

namespace Lorralor.Deep;

public sealed class DeepMeta
{
    public string[] Chars { get; init; } = Array.Empty<string>();
    public int BlankIndex { get; init; }
    public int SampleRate { get; init; }
    public int FftLength { get; init; }
    public int WinLength { get; init; }
    public int HopLength { get; init; }
    public int OutputTimeStride { get; init; } = 1;
    public int OutputHopLength { get; init; }

    /// <summary>
    /// Time step of one model output frame in input samples. An explicit OutputHopLength wins;
    /// otherwise it is HopLength times the stride, with a stride below 1 treated as 1. For example,
    /// hop 48 and stride 4 give 192.
    /// </summary>
    public int OutputHop => OutputHopLength > 0 ? OutputHopLength : HopLength * Math.Max(1, OutputTimeStride);

    public float MinHz { get; init; }
    public float MaxHz { get; init; }
    public int FreqBins { get; init; }
    public string Normalization { get; init; } = "";

    public float NoiseQuantile { get; init; } = 0.9f;
    public float SilentRefQuantile { get; init; } = 0.9f;
    public float SilentRel { get; init; } = 0.01f;
    /// <summary>
    /// Divisor that turns the noise quantile of magnitudes into a noise scale. Load's default,
    /// sqrt(-2 ln 0.1) ≈ 2.146, is the 0.9 quantile of a unit Rayleigh distribution.
    /// </summary>
    public float Rayleigh { get; init; } = 1.0f;
    public float NoiseMinRel { get; init; } = 1e-3f;
    public float NoiseMin { get; init; } = 1e-5f;

    public string InputName { get; init; } = "spectrogram";
    public string OutputName { get; init; } = "log_probs";
    public int NumClasses { get; init; }

    public float WindowSeconds { get; init; } = 12.0f;
    public float RttyBaud { get; init; } = 45.45f;
    public float RttyCenterHz { get; init; } = 800f;

    public static DeepMeta Load(string jsonPath)
    {
        using var doc = JsonDocument.Parse(File.ReadAllText(jsonPath));
        JsonElement root = doc.RootElement;

        string[] chars = Array.Empty<string>();
        if (root.TryGetProperty("chars", out var ch) && ch.ValueKind == JsonValueKind.Array)
        {
            chars = new string[ch.GetArrayLength()];
            int i = 0;
            // A JSON null entry becomes an empty string, while a non-string entry makes GetString
            // throw and fails the whole load.
            foreach (var it in ch.EnumerateArray()) chars[i++] = it.GetString() ?? "";
        }

        // Read first because the WinLength default reuses it.
        int fft = I("fft_length", 256, root);
        // With 40 characters and no explicit keys, BlankIndex is 40 and NumClasses is 41, so the
        // blank is the class after the last character.
        return new DeepMeta
        {
            Chars = chars,
            BlankIndex = I("blank_index", chars.Length, root),
            SampleRate = I("sample_rate", 3200, root),
            FftLength = fft,
            WinLength = I("win_length", fft, root),
            HopLength = I("hop_length", 48, root),
            OutputTimeStride = I("output_time_stride", 1, root),
            OutputHopLength = I("output_hop_length", 0, root),
            MinHz = F("spectrogram_min_freq_hz", 0f, root),
            MaxHz = F("spectrogram_max_freq_hz", 0f, root),
            FreqBins = I("spectrogram_frequency_bins", 0, root),
            Normalization = S("normalization", "", root),
            NoiseQuantile = F("noise_level_quantile", 0.9f, root),
            SilentRefQuantile = F("silent_frame_reference_quantile", 0.9f, root),
            SilentRel = F("silent_frame_relative_level", 0.01f, root),
            Rayleigh = F("noise_level_rayleigh_factor", MathF.Sqrt(-2f * MathF.Log(0.1f)), root),
            NoiseMinRel = F("noise_level_min_relative_to_peak", 1e-3f, root),
            NoiseMin = F("noise_level_min", 1e-5f, root),
            InputName = S("onnx_input_name", "spectrogram", root),
            OutputName = S("onnx_output_name", "log_probs", root),
            NumClasses = I("num_classes", chars.Length + 1, root),
            WindowSeconds = F("window_seconds", 12.0f, root),
            RttyBaud = F("rtty_baud", 45.45f, root),
            RttyCenterHz = F("rtty_center_hz", 800f, root),
        };
    }

    private static float F(string name, float d, JsonElement e)
        => e.TryGetProperty(name, out var x) && x.ValueKind == JsonValueKind.Number && x.TryGetSingle(out float v) ? v : d;

    /// <summary>
    /// Only numbers that fit an Int32 are accepted; a value such as 48.5 fails TryGetInt32 and
    /// yields the default.
    /// </summary>
    private static int I(string name, int d, JsonElement e)
        => e.TryGetProperty(name, out var x) && x.ValueKind == JsonValueKind.Number && x.TryGetInt32(out int v) ? v : d;

    private static string S(string name, string d, JsonElement e)
        => e.TryGetProperty(name, out var x) ? (x.GetString() ?? d) : d;
}
