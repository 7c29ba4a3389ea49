/*
 * Enumerates Windows waveIn and waveOut devices through winmm and caches the capture and playback
 * lists for 30 seconds behind a lock. Capture and Playback call EnsureFresh, which re-enumerates
 * synchronously when the cache is unset or stale, while Warm runs the same Refresh on a
 * thread-pool task. Each list starts with a default entry whose id is -1, followed by one entry
 * per device with a non-blank name, using that name as key. Resolve maps a saved key to a device
 * id, falling back to -1.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace HamCommandCenter.Core
{
    /// <summary>
    /// FT8 joint point for audio devices.
    /// waveIn/waveOut enumeration.
    /// Cached <see cref="List"/> refreshed every 30 s. Stores ID + name only.
    /// </summary>
    public readonly record struct Ft8AudioDevice(string Key, string Name, int Id);

    public static class Ft8AudioDevices
    {
        /// <summary>
        /// Key of the default entry that List always places first in each list.
        /// </summary>
        public const string DefaultKey = "";

        private static readonly object Gate = new();
        private static IReadOnlyList<Ft8AudioDevice> _capture = Array.Empty<Ft8AudioDevice>();
        private static IReadOnlyList<Ft8AudioDevice> _playback = Array.Empty<Ft8AudioDevice>();
        /// <summary>
        /// DateTime.MinValue marks a cache that has never been filled, which EnsureFresh treats as
        /// stale.
        /// </summary>
        private static DateTime _cachedUtc = DateTime.MinValue;

        public static void Warm()
        {
            // The task is discarded, so Warm returns at once and nothing waits for or observes the
            // refresh.
            _ = Task.Run(Refresh);
        }

        public static IReadOnlyList<Ft8AudioDevice> Capture()
        {
            EnsureFresh();
            return _capture;
        }

        public static IReadOnlyList<Ft8AudioDevice> Playback()
        {
            EnsureFresh();
            return _playback;
        }

        private static void EnsureFresh()
        {
            lock (Gate)
            {
                // The lock covers only this age check; Refresh runs after it is released, so
                // concurrent callers that both see a stale cache may each enumerate, and whichever
                // finishes last sets the lists.
                if (_cachedUtc != DateTime.MinValue &&
                    (DateTime.UtcNow - _cachedUtc).TotalSeconds < 30)
                    return;
            }

            Refresh();
        }

        /// <summary>Enumerate capture and playback devices once and update the cache.</summary>
        private static void Refresh()
        {
            // Enumeration runs outside the lock, and the lock below then swaps both lists and the
            // timestamp together, so readers never see capture and playback from different
            // refreshes.
            var c = List(capture: true);
            var p = List(capture: false);
            lock (Gate)
            {
                _capture = c;
                _playback = p;
                _cachedUtc = DateTime.UtcNow;
            }
        }

        /// <summary>Map saved key/name to waveIn device id. -1 or unknown = default.</summary>
        public static int ResolveCapture(string? key) => Resolve(key, Capture());

        public static int ResolvePlayback(string? key) => Resolve(key, Playback());

        private static int Resolve(string? key, IReadOnlyList<Ft8AudioDevice> devices)
        {
            // Order of matching: default words give -1, a number is returned as-is without
            // checking the list (key "3" gives 3), then an exact key or name, then a substring
            // match, then a USB codec fallback.
            var k = (key ?? "").Trim();
            if (k.Length == 0 || k.Equals("default", StringComparison.OrdinalIgnoreCase) ||
                k.Equals("mapper", StringComparison.OrdinalIgnoreCase))
                return -1;

            if (int.TryParse(k, out var id))
                return id;

            foreach (var d in devices)
            {
                if (d.Key.Equals(k, StringComparison.OrdinalIgnoreCase) ||
                    d.Name.Equals(k, StringComparison.OrdinalIgnoreCase))
                    return d.Id;
            }

            // The two-way Contains lets a saved name match a listed one when either is a part of
            // the other, such as a longer saved name against a name cut short by the 32-character
            // caps buffer.
            foreach (var d in devices)
            {
                // An empty name would be contained in every key, so it is skipped to avoid
                // matching everything.
                if (d.Name.Length == 0)
                    continue;
                if (d.Name.Contains(k, StringComparison.OrdinalIgnoreCase) ||
                    k.Contains(d.Name, StringComparison.OrdinalIgnoreCase))
                    return d.Id;
            }

            // Device names are checked only for "USB Audio" or "CODEC", so a "C-Media" key picks
            // the first device whose name has either of those.
            if (k.Contains("USB Audio", StringComparison.OrdinalIgnoreCase) ||
                k.Contains("CODEC", StringComparison.OrdinalIgnoreCase) ||
                k.Contains("C-Media", StringComparison.OrdinalIgnoreCase))
            {
                foreach (var d in devices)
                {
                    if (d.Name.Contains("USB Audio", StringComparison.OrdinalIgnoreCase) ||
                        d.Name.Contains("CODEC", StringComparison.OrdinalIgnoreCase))
                        return d.Id;
                }
            }

            return -1;
        }

        private static IReadOnlyList<Ft8AudioDevice> List(bool capture)
        {
            var list = new List<Ft8AudioDevice>
            {
                new(DefaultKey, AudioText.T("setup.ft8.audioDefault"), -1)
            };

            // On other platforms only the default entry is returned.
            if (!OperatingSystem.IsWindows())
                return list;

            try
            {
                var count = capture ? Native.waveInGetNumDevs() : Native.waveOutGetNumDevs();
                // Ids are winmm device indices; skipped blank names leave gaps, so an entry's Id
                // need not equal its list position.
                for (var i = 0u; i < count; i++)
                {
                    var name = capture ? CapsIn(i) : CapsOut(i);
                    if (string.IsNullOrWhiteSpace(name))
                        continue;
                    list.Add(new(name, name, (int)i));
                }
            }
            catch
            {
                // keep default only
            }

            return list;
        }

        private static string CapsIn(uint id)
        {
            var caps = default(WaveInCaps);
            // A nonzero result is a winmm error; the empty name makes List skip that device.
            if (Native.waveInGetDevCapsW(id, ref caps, (uint)Marshal.SizeOf<WaveInCaps>()) != 0)
                return "";
            return (caps.Name ?? "").Trim();
        }

        private static string CapsOut(uint id)
        {
            var caps = default(WaveOutCaps);
            if (Native.waveOutGetDevCapsW(id, ref caps, (uint)Marshal.SizeOf<WaveOutCaps>()) != 0)
                return "";
            return (caps.Name ?? "").Trim();
        }

        private static class Native
        {
            [DllImport("winmm", ExactSpelling = true)]
            public static extern uint waveInGetNumDevs();

            [DllImport("winmm", ExactSpelling = true)]
            public static extern uint waveOutGetNumDevs();

            [DllImport("winmm", ExactSpelling = true, CharSet = CharSet.Unicode)]
            public static extern int waveInGetDevCapsW(uint id, ref WaveInCaps caps, uint size);

            [DllImport("winmm", ExactSpelling = true, CharSet = CharSet.Unicode)]
            public static extern int waveOutGetDevCapsW(uint id, ref WaveOutCaps caps, uint size);
        }

        /// <summary>
        /// The field layout follows the Win32 WAVEINCAPSW struct, and the size from Marshal.SizeOf
        /// is what tells winmm how much to fill.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WaveInCaps
        {
            public ushort Mid;
            public ushort Pid;
            public uint DriverVersion;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string Name;
            public uint Formats;
            public ushort Channels;
            public ushort Reserved;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WaveOutCaps
        {
            public ushort Mid;
            public ushort Pid;
            public uint DriverVersion;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
            public string Name;
            public uint Formats;
            public ushort Channels;
            public ushort Reserved;
            /// <summary>
            /// Support is the extra field that WAVEOUTCAPSW has beyond the input caps layout.
            /// </summary>
            public uint Support;
        }
    }
}
