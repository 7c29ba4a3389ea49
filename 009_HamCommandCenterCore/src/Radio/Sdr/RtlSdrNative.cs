using System.Runtime.InteropServices;
using System.Text;

namespace HamCommandCenter.Core.Radio.Sdr;

/// <summary>
/// P/Invoke for librtlsdr.dll.
///
/// The DLL is looked for in Tools/rtlsdr, then in the folder named by LORRALOR_RTLSDR_DIR, then
/// beside the application; if none of those has it, the ordinary search applies.
/// </summary>
internal static class RtlSdrNative
{
    private const string Lib = "rtlsdr";

    static RtlSdrNative()
    {
        try
        {
            NativeLibrary.SetDllImportResolver(typeof(RtlSdrNative).Assembly, Resolve);
        }
        catch (InvalidOperationException)
        {
            // A resolver may be set only once per assembly; the ordinary search still applies.
        }
    }

    private static IntPtr Resolve(string name, System.Reflection.Assembly asm, DllImportSearchPath? path)
    {
        // Other library names fall through to the ordinary search by returning zero.
        if (name != Lib)
        {
            return IntPtr.Zero;
        }

        foreach (var dir in Folders())
        {
            var candidate = Path.Combine(dir, "rtlsdr.dll");
            // A folder whose copy fails to load is skipped and the next folder is tried.
            if (File.Exists(candidate) && NativeLibrary.TryLoad(candidate, out var handle))
            {
                return handle;
            }
        }

        return IntPtr.Zero;
    }

    public static IEnumerable<string> Folders()
    {
        // Order matters: the bundled Tools folder wins over LORRALOR_RTLSDR_DIR, which wins over the
        // application folder.
        yield return Path.Combine(AppContext.BaseDirectory, "Tools", Lib);
        var env = Environment.GetEnvironmentVariable("LORRALOR_RTLSDR_DIR");
        // An unset or blank variable adds no folder.
        if (!string.IsNullOrWhiteSpace(env))
        {
            yield return env;
        }

        yield return AppContext.BaseDirectory;
    }

    /// <summary>
    /// Does the native library load on this machine?
    /// </summary>
    public static bool Available(out string error)
    {
        try
        {
            // The first P/Invoke call is what loads the library, so a missing DLL shows up here as
            // DllNotFoundException.
            rtlsdr_get_device_count();
            error = "";
            return true;
        }
        catch (DllNotFoundException)
        {
            error = "rtlsdr.dll not found (Tools/rtlsdr)";
            return false;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return false;
        }
    }

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint rtlsdr_get_device_count();

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern nint rtlsdr_get_device_name(uint index);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern int rtlsdr_get_device_usb_strings(
        uint index,
        StringBuilder manufact,
        StringBuilder product,
        StringBuilder serial);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern int rtlsdr_open(out nint dev, uint index);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern int rtlsdr_close(nint dev);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern int rtlsdr_set_center_freq(nint dev, uint freq);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern uint rtlsdr_get_center_freq(nint dev);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern int rtlsdr_set_freq_correction(nint dev, int ppm);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern Tuner rtlsdr_get_tuner_type(nint dev);

    /// <summary>Pass null for the count; returns it, gains in tenths of a dB.</summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern int rtlsdr_get_tuner_gains(nint dev, [Out] int[]? gains);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern int rtlsdr_set_tuner_gain(nint dev, int gain);

    /// <summary>
    /// 1 selects manual gain; 0 returns it to the tuner's automatic control.
    /// </summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern int rtlsdr_set_tuner_gain_mode(nint dev, int manual);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern int rtlsdr_set_sample_rate(nint dev, uint rate);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern int rtlsdr_set_agc_mode(nint dev, int on);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern int rtlsdr_set_direct_sampling(nint dev, int on);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern int rtlsdr_get_usb_strings(nint dev, StringBuilder manufact, StringBuilder product, StringBuilder serial);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern int rtlsdr_reset_buffer(nint dev);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern int rtlsdr_read_sync(nint dev, byte[] buf, int len, out int nRead);

    /// <summary>
    /// Blocks until rtlsdr_cancel_async, calling <paramref name="cb"/> with each transfer.
    /// The callback runs on librtlsdr's own thread: it must not call back into the device.
    /// </summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern int rtlsdr_read_async(nint dev, ReadAsyncCallback cb, nint ctx, uint bufNum, uint bufLen);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern int rtlsdr_cancel_async(nint dev);

    /// <summary>The bias-tee GPIO: the 5 V on the coax centre, for an active antenna or a converter.</summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern int rtlsdr_set_bias_tee(nint dev, int on);

    /// <summary>
    /// Cdecl must match the convention librtlsdr uses when it invokes the callback.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void ReadAsyncCallback(nint buf, uint len, nint ctx);

    // Numbered as librtlsdr's rtlsdr_tuner enum.
    public enum Tuner
    {
        Unknown = 0,
        E4000 = 1,
        Fc0012 = 2,
        Fc0013 = 3,
        Fc2580 = 4,
        R820T = 5,
        R828D = 6
    }
}
