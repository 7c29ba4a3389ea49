using System.Linq;
using System.Xml.Linq;

namespace SentinelLogBook.Core.Tqsl
{
    /// <summary>
    /// Locates a system TQSL install and reads location names from TQSL 2.9 station_data XML.
    /// </summary>
    public static class TqslStationData
    {
        /// <summary>Expected path of a from-source TQSL build.</summary>
        public const string EmbeddedLinuxBinary = "/home/dradeno/.local/opt/trustedqsl-from-source/bin/tqsl";

        /// <summary>Absolute path to the system <c>tqsl</c> binary, or null when not installed.</summary>
        public static string? ResolveExecutable()
        {
            foreach (var candidate in EmbeddedCandidates())
            {
                if (File.Exists(candidate))
                {
                    return candidate;
                }
            }

            return null;
        }

        /// <summary>Alias of <see cref="ResolveExecutable"/>.</summary>
        public static string? FindTqsl()
        {
            return ResolveExecutable();
        }

        /// <summary>Ordered candidates to probe (stops at first existing path). Windows program folders, otherwise the embedded bin first.</summary>
        public static IReadOnlyList<string> EmbeddedCandidates()
        {
            var list = new List<string>();

            if (OperatingSystem.IsWindows())
            {
                var x86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
                var x64 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
                // GetFolderPath can return an empty string when a folder is not available, so that
                // root is skipped rather than combined into a relative path.
                if (!string.IsNullOrWhiteSpace(x86))
                {
                    list.Add(Path.Combine(x86, "TrustedQSL", "tqsl.exe"));
                }

                if (!string.IsNullOrWhiteSpace(x64))
                {
                    list.Add(Path.Combine(x64, "TrustedQSL", "tqsl.exe"));
                }
            }
            else
            {
                // On non-Windows systems the fixed build path is probed first, ahead of the
                // per-user and system paths, when it lies inside the current user's home.
                var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                if (!string.IsNullOrWhiteSpace(home))
                {
                    if (EmbeddedLinuxBinary.StartsWith(home.TrimEnd('/') + "/", StringComparison.Ordinal))
                    {
                        list.Add(EmbeddedLinuxBinary);
                    }

                    list.Add(Path.Combine(home, ".local", "opt", "trustedqsl-from-source", "bin", "tqsl"));
                    list.Add(Path.Combine(home, ".local", "opt", "trustedqsl", "usr", "bin", "tqsl"));
                }

                list.Add("/usr/bin/tqsl");
                list.Add("/usr/local/bin/tqsl");
            }

            // Distinct drops repeats only, so a path keeps its first position and the probe order
            // above stays the same.
            return list.Distinct(StringComparer.Ordinal).ToList();
        }

        /// <summary>Ordered TQSL executable probes for diagnostics (embedded package first).</summary>
        public static IReadOnlyList<string> TqslCandidates()
        {
            return EmbeddedCandidates();
        }

        /// <summary>Location names from TQSL station_data XML (system TQSL 2.9).</summary>
        public static IReadOnlyList<string> ReadLocations()
        {
            foreach (var path in StationDataCandidates())
            {
                if (!File.Exists(path))
                {
                    continue;
                }

                // Unreadable or malformed files are skipped, so a broken first candidate cannot
                // hide a usable later one.
                try
                {
                    var names = ParseLocations(File.ReadAllText(path));
                    // A file that exists but names no locations does not end the search; the next
                    // candidate is still tried.
                    if (names.Count > 0)
                    {
                        return names;
                    }
                }
                catch (IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }
                catch (System.Xml.XmlException)
                {
                }
            }

            // An empty list means either that no candidate file was found or that none of them
            // gave any names.
            return Array.Empty<string>();
        }

        /// <summary>Parses station_data XML text into human-readable location names.</summary>
        public static IReadOnlyList<string> ParseLocations(string xml)
        {
            if (string.IsNullOrWhiteSpace(xml))
            {
                return Array.Empty<string>();
            }

            // Names are trimmed before the duplicate check, which ignores case, so " Home" and
            // "home" count as one and the first spelling is kept.
            return XDocument.Parse(xml)
                .Descendants("StationData")
                .Select(e => e.Attribute("name")?.Value?.Trim())
                .Where(n => !string.IsNullOrWhiteSpace(n))
                .Select(n => n!)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>Candidate paths where TQSL stores location configuration.</summary>
        public static IReadOnlyList<string> StationDataCandidates()
        {
            // Roaming application data comes before local, so when both hold names the roaming
            // copy wins.
            var paths = new[]
            {
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            };

            var list = new List<string>();
            foreach (var root in paths)
            {
                if (string.IsNullOrWhiteSpace(root))
                {
                    continue;
                }

                list.Add(Path.Combine(root, "TrustedQSL", "station_data"));
                list.Add(Path.Combine(root, "TrustedQSL", "station_data.xml"));
            }

            var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            if (!string.IsNullOrWhiteSpace(home))
            {
                list.Add(Path.Combine(home, ".tqsl", "station_data"));
                list.Add(Path.Combine(home, ".tqsl", "station_data.xml"));
            }

            return list;
        }
    }
}
