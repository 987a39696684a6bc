/*
 * Collects driver and preference registrations from the [Public] sections of localization files
 * and answers lookups against them. CacheDrivers rebuilds the shared Drivers and Preferences lists
 * when the language changes or a refresh is forced. It scans package directories for .int files
 * and reads each one's localized file, falling back to the .int file, parsing its Object= and
 * Preferences= entries. It then adds one language entry per Core.* file in System.
 * GetRegistryObjects runs CacheDrivers before filtering, so its lookups see lists built for the
 * current language.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace ZALMERA.UEScript
{
    // Driver and preference registrations read from the [Public] sections of the installed localization files.
    public static class UERegistry
    {
        public sealed record ObjectInfo(string Object, string Class, string MetaClass, string Description, string Autodetect) { }

        public sealed record PreferencesInfo(string Caption, string ParentCaption, string Class, string Category, bool Immediate) { }

        /// <summary>
        /// Cleared and refilled in place by CacheDrivers, so anyone holding this list sees its
        /// contents replaced.
        /// </summary>
        public static readonly List<ObjectInfo> Drivers = [];

        public static readonly List<PreferencesInfo> Preferences = [];

        /// <summary>
        /// Language of the last rebuild, compared case-insensitively with the current one.
        /// </summary>
        private static string _cachedLanguage = "";

        // Incremented on each rebuild; CacheDrivers rebuilds only on a language change or forceRefresh.
        public static int Generation { get; private set; }

        public static void CacheDrivers(bool forceRefresh)
        {
            string language = UELocalization.Language;
            if (!forceRefresh && StringComparer.OrdinalIgnoreCase.Equals(_cachedLanguage, language))
            {
                return;
            }

            // Throws before any state changes, so the language is not recorded and the next call
            // attempts the rebuild again.
            string systemDir = UELocalization.SystemDir ?? throw new InvalidOperationException("CacheDrivers before appInit: no System directory (appBaseDir)");
            _cachedLanguage = language;
            Generation++;
            Preferences.Clear();
            Drivers.Clear();

            // Trimming trailing separators makes GetDirectoryName return the parent of System:
            // "/game/System/" becomes "/game/System", whose parent is "/game".
            string installParent = Path.GetDirectoryName(Path.GetFullPath(systemDir).TrimEnd('/', '\\'));
            foreach (string packagePath in UEInstallPath.PackagePaths)
            {
                foreach (string intName in FindFiles(UEInstallPath.Dir(Path.Combine(installParent, packagePath[..packagePath.IndexOf('/')])), f => f.EndsWith(".int", StringComparison.OrdinalIgnoreCase)))
                {
                    // Drops the four-character ".int" suffix; the localized and .int files are
                    // then read from System, not from the scanned directory.
                    string basePath = intName[..^4];
                    // A found section yields a list even when it is empty, so a localized file
                    // with an empty [Public] section suppresses the .int fallback.
                    List<string> lines = GetSection("Public", Path.Combine(systemDir, basePath + "." + language)) ?? GetSection("Public", Path.Combine(systemDir, basePath + ".int"));
                    if (lines is null)
                    {
                        continue;
                    }

                    foreach (string line in lines)
                    {
                        // Splits at the first '=' only, so values may contain further '=' signs.
                        int eq = line.IndexOf('=');
                        if (eq < 0)
                        {
                            continue;
                        }

                        string key = line[..eq];
                        string stream = line[(eq + 1)..];
                        // One enclosing pair of parentheses is removed:
                        // "Object=(Name=A.B,Class=Class)" leaves "Name=A.B,Class=Class" for the
                        // field parser.
                        if (stream.Length > 0 && stream[0] == '(')
                        {
                            stream = stream[1..];
                        }
                        if (stream.Length > 0 && stream[^1] == ')')
                        {
                            stream = stream[..^1];
                        }

                        if (Stricmp(key, "Object"))
                        {
                            // Fields absent from the stream become empty strings through Parse.
                            Drivers.Add(new ObjectInfo(
                                Object: Parse(stream, "Name=", 4096),
                                Class: Parse(stream, "Class=", 4096),
                                MetaClass: Parse(stream, "MetaClass=", 4096),
                                Description: Parse(stream, "Description=", 4096),
                                Autodetect: Parse(stream, "Autodetect=", 4096)));
                        }
                        else if (Stricmp(key, "Preferences"))
                        {
                            // Immediate ends up true only for On, True or 1 in any case; an absent
                            // or other value gives false.
                            string immediate = UEValue.ParseString(stream, "Immediate=", 16, out string immediateValue) ? immediateValue : null;
                            // An empty category is stored as "None".
                            string category = Parse(stream, "Category=", 64);
                            Preferences.Add(new PreferencesInfo(
                                Caption: Parse(stream, "Caption=", 4096),
                                ParentCaption: Parse(stream, "Parent=", 4096),
                                Class: Parse(stream, "Class=", 4096),
                                Category: category.Length == 0 ? "None" : category,
                                Immediate: immediate is not null && (Stricmp(immediate, "On") || Stricmp(immediate, "True") || Stricmp(immediate, "1"))));
                        }
                    }
                }
            }

            // Each Core.<language> file in System registers a language as Class=Class, MetaClass=Core.Language; .dll, .u and .ilk are skipped.
            foreach (string fileName in FindFiles(systemDir, f => f.StartsWith("Core.", StringComparison.OrdinalIgnoreCase) || Stricmp(f, "Core")))
            {
                // The bare name "Core" also passes the filter but has no dot, so it is skipped
                // here.
                int dot = fileName.LastIndexOf('.');
                if (dot < 0)
                {
                    continue;
                }

                string ext = fileName[dot..];
                if (Stricmp(ext, ".dll") || Stricmp(ext, ".u") || Stricmp(ext, ".ilk"))
                {
                    continue;
                }

                // The object name is everything after the first dot: "Core.int" registers "int".
                Drivers.Add(new ObjectInfo(fileName[(fileName.IndexOf('.') + 1)..], "Class", "Core.Language", "", ""));
            }
        }

        // Every Drivers row whose Class and MetaClass both match (case-insensitive); a null metaClassPath matches an empty MetaClass.
        public static List<ObjectInfo> GetRegistryObjects(string className, string metaClassPath, bool forceRefresh = false)
        {
            CacheDrivers(forceRefresh);
            var result = new List<ObjectInfo>();
            foreach (ObjectInfo object_ in Drivers)
            {
                // Class and MetaClass compare case-insensitively; a query with no match returns an
                // empty list.
                if (Stricmp(object_.Class, className) && Stricmp(object_.MetaClass, metaClassPath ?? ""))
                {
                    result.Add(object_);
                }
            }
            return result;
        }

        /// <summary>
        /// Returns bare file names, not paths, sorted case-insensitively so Drivers order does not
        /// depend on enumeration order; a null or missing directory gives an empty list.
        /// </summary>
        private static List<string> FindFiles(string dir, Func<string, bool> match)
        {
            var files = new List<string>();
            if (dir is not null && Directory.Exists(dir))
            {
                foreach (string path in Directory.EnumerateFiles(dir))
                {
                    if (match(Path.GetFileName(path)))
                    {
                        files.Add(Path.GetFileName(path));
                    }
                }
            }
            files.Sort(StringComparer.OrdinalIgnoreCase);
            return files;
        }

        // The section's key=value lines, stopping before the 32767-character limit.
        private static List<string> GetSection(string section, string file)
        {
            // An unresolved file returns null so the caller can try its fallback.
            string fullPath = UEInstallPath.File(file);
            if (fullPath is null)
            {
                return null;
            }

            foreach ((string sectionName, List<KeyValuePair<string, string>> entries) in UELocalization.ParseIniPairs(UELocalization.LoadFileToString(fullPath)))
            {
                // Only the first section whose name matches case-insensitively is read.
                if (!Stricmp(sectionName, section))
                {
                    continue;
                }

                var items = new List<string>();
                int sum = 0;
                foreach (KeyValuePair<string, string> entry in entries)
                {
                    // The test counts the key and one separator but not the value, while sum adds
                    // key, '=', value and a terminator per entry; with sum at 32700, a
                    // 70-character key gives 32771 and ends the scan.
                    if (32767 <= sum + 1 + entry.Key.Length)
                    {
                        break;
                    }

                    items.Add(entry.Key + "=" + entry.Value);
                    sum += entry.Key.Length + 1 + entry.Value.Length + 1;
                }
                return items;
            }
            // A file without the section also returns null, so the .int fallback applies.
            return null;
        }

        private static string Parse(string stream, string match, int maxLen)
        {
            return UEValue.ParseString(stream, match, maxLen, out string value) ? value : "";
        }

        /// <summary>
        /// Ordinal and case-insensitive; two nulls compare equal.
        /// </summary>
        private static bool Stricmp(string a, string b) => StringComparer.OrdinalIgnoreCase.Equals(a, b);
    }
}
