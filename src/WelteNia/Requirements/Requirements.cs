/*
 * Decides whether each package in a fixed dependency list is usable and, when one is not, returns
 * one translated sentence for the player while the log gets the full diagnosis. Check pairs each
 * list entry with an optional Need rule and hands it to Installed. Installed finds the registered
 * melon by name and tests readiness and version. On failure it inspects loaded assemblies and the
 * Mods, Plugins and UserLibs folders to tell a missing install from a misplaced or failed one.
 * Version and Recommended are standalone checks; Version caches its answer per name and minimum,
 * and Check remembers its last result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using WelteNia.Localization;
using MelonLoader;
using MelonLoader.Utils;

namespace WelteNia.Requirements
{
    /// <summary>
    /// Checks the packages the mod depends on against one list, the one thunderstore/manifest.json declares.
    /// For each package it checks whether it is loaded, ready and new enough. If one is not, the log says
    /// why and the caller gets a translated sentence for the player.
    /// </summary>
    internal static class Require
    {
        /// <summary>
        /// Prefix put before log lines of this class so its messages can be picked out of the
        /// shared log.
        /// </summary>
        private const string Tag = "[Requirements] ";

        /// <summary>
        /// Filled by the Log property once the melon built from this assembly is found; it stays
        /// null until then.
        /// </summary>
        private static MelonLogger.Instance _log;

        /// <summary>
        /// The dependencies, as thunderstore/manifest.json lists them.
        /// </summary>
        internal static IReadOnlyList<Dependency> Dependencies => Manifest;

        /// <summary>
        /// Checks every listed dependency. Where a rule is given for a dependency, its minimum, readiness
        /// test, explanation and assembly name are used. Returns null when every dependency is usable, and
        /// otherwise the failure messages joined together. A dependency that passes below the version its
        /// package is released against gets a recommendation in the log, once per package.
        /// </summary>
        internal static string Check(params Need[] needs)
        {
            // Maps each listed dependency to its rule. Dependency does not override equality, so
            // the keys are the very instances in Manifest, which is why each rule is first
            // resolved to its Manifest entry below.
            Dictionary<Dependency, Need> rules = new Dictionary<Dependency, Need>();
            // A null params array is treated as no rules, so every dependency is then checked
            // against its listed version and listed assembly name alone.
            foreach (Need rule in needs ?? Array.Empty<Need>())
            {
                // A null entry is logged and skipped instead of stopping the remaining rules.
                if (rule == null)
                {
                    Log.Error(Tag + "Check got a null rule - it is ignored.");
                    continue;
                }
                Dependency dependency = null;
                // The first Manifest entry whose name, package id or id without the team matches
                // wins; for example a rule named "chassis" fails the case-sensitive name test but
                // matches the Chassis entry through the case-insensitive id tail.
                foreach (Dependency candidate in Manifest)
                    if (candidate.Matches(rule.Name))
                    {
                        dependency = candidate;
                        break;
                    }
                if (dependency == null)
                {
                    // A rule for a package the list never names would check nothing at all.
                    Log.Error(Tag + "the rule for " + rule.Name + " names no dependency in thunderstore/manifest.json ("
                        + Names() + ") - it is ignored.");
                    continue;
                }
                // A second rule for the same dependency replaces the first, so only the last one
                // given counts.
                rules[dependency] = rule;
            }

            // failures collects player sentences in Manifest order; listed collects pairs such as
            // "Chassis 1.15.1+" for the success message.
            List<string> failures = new List<string>();
            List<string> listed = new List<string>();
            foreach (Dependency dependency in Manifest)
            {
                // With no rule, need stays null and every rule-driven setting falls back: the
                // listed version becomes the minimum, the listed assembly name (or, inside
                // Installed, the name itself) is searched, and there is no readiness check.
                rules.TryGetValue(dependency, out Need need);
                string minimum = need?.Minimum ?? dependency.Version;
                string failure = Installed(dependency.Name,
                    minimum: minimum,
                    assemblyName: need?.AssemblyName ?? dependency.Assembly,
                    ready: need?.Ready,
                    explain: need?.Explain);
                // A failing dependency does not end the loop, so one call reports every unusable
                // package at once.
                if (failure != null)
                {
                    failures.Add(failure);
                    continue;
                }
                // The minimum actually applied is what gets listed. The recommendation after this
                // can only fire when a rule set a Minimum below the listed version, because
                // otherwise minimum equals dependency.Version and LowerThan is false; need is
                // therefore never null where its Effect is read. The package enters
                // _recommendedChecked only after LowerThan passes, so each package is recommended
                // at most once per process.
                listed.Add(dependency.Name + " " + minimum + "+");

                // Accepted below the version the package is released against: recommend that version.
                if (LowerThan(minimum, dependency.Version) && _recommendedChecked.Add(dependency.Package))
                    Recommended(dependency.Name, dependency.Version,
                        need.Effect ?? "it is older than the version " + dependency.Package + " is released against");
            }
            // Failure sentences are joined with single spaces into one string; null means every
            // dependency passed, which includes an empty Manifest.
            string failed = failures.Count == 0 ? null : string.Join(" ", failures);
            // Said only when the result turns to usable, not on every check.
            if (failed == null && _lastCheck != null)
                Log.Msg(Tag + "every dependency in thunderstore/manifest.json is usable: "
                    + (listed.Count == 0 ? "none listed" : string.Join(", ", listed)) + ".");
            // _lastCheck starts as an empty string, not null, so the first fully usable check also
            // logs. Example: calls that fail, pass, pass log the success message once, on the
            // second call.
            _lastCheck = failed;
            return failed;
        }

        /// <summary>
        /// The names of the listed dependencies, for the log.
        /// </summary>
        private static string Names()
        {
            // Used only for the error about a rule that matches nothing, so the log shows the
            // loaded-mod names that were available.
            List<string> names = new List<string>();
            foreach (Dependency dependency in Manifest)
                names.Add(dependency.Name);
            return names.Count == 0 ? "none listed" : string.Join(", ", names);
        }

        /// <summary>
        /// Whether the first version is lower than the second; false if either cannot be read.
        /// </summary>
        private static bool LowerThan(string left, string right) =>
            TryParse(left, out System.Version first) && TryParse(right, out System.Version second) && first < second;

        /// <summary>
        /// The dependencies the mod is uploaded against: Thunderstore package id, name, the version the
        /// package is released against, and the assembly name where it differs from the name.
        /// </summary>
        private static readonly Dependency[] Manifest = new[]
        {
            new Dependency("ifBars-S1API_Forked", "S1API (Forked by Bars)", "3.2.1", "S1API.Il2Cpp.MelonLoader"),
            new Dependency("WelteNia-Chassis", "Chassis", "1.15.1", null),
            new Dependency("WelteNia-Sideload", "Sideload", "1.37.0", null),
        };

        /// <summary>
        /// The result of the last Check, so that "every dependency is usable" is said once per change.
        /// </summary>
        private static string _lastCheck = "";

        /// <summary>
        /// The results of Version, per (name, minimum), so each pair is checked and logged only once.
        /// </summary>
        private static readonly Dictionary<string, string> _versionChecked = new Dictionary<string, string>(StringComparer.Ordinal);

        /// <summary>
        /// The packages whose recommended version was already looked at.
        /// </summary>
        private static readonly HashSet<string> _recommendedChecked = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// Checks that the loaded mod with the given name is at least the minimum version, once per
        /// (name, minimum). Returns a message if it is too old, and null otherwise.
        /// </summary>
        internal static string Version(string name, string minimum)
        {
            // The key joins name and minimum with a bar, so ("Chassis", "1.15.0") and ("Chassis",
            // "1.15.1") are separate entries, each checked and logged once.
            string key = name + "|" + minimum;
            // A cached null is returned as well, so a passing or unchecked pair is never looked at
            // or logged again for the life of the process, even if the loaded mods change.
            if (_versionChecked.TryGetValue(key, out string result))
                return result;
            // The assignment stores and returns the result in one step; CheckVersion is where all
            // logging for this check happens.
            return _versionChecked[key] = CheckVersion(name, minimum);
        }

        /// <summary>
        /// Warns when the loaded mod is older than the recommended version. Returns true if it is.
        /// </summary>
        internal static bool Recommended(string name, string minimum, string effect)
        {
            // A mod missing from the registered melons, or one without version info, only gets a
            // warning and is reported as not below the recommendation.
            string version = FindMelon(name)?.Info?.Version;
            if (version == null)
            {
                Log.Warning(Tag + name + " is not in the loaded mods - the recommended " + minimum + " is not checked.");
                return false;
            }
            // TooOld treats an unreadable installed version and a 0.0.0 development build as new
            // enough, so those reach the meets message.
            if (TooOld(version, minimum))
            {
                Log.Warning(Tag + name + " " + version + " is older than the recommended " + minimum + ": " + effect
                    + ". Update " + name + " to " + minimum + " or newer.");
                return true;
            }
            Log.Msg(Tag + name + " " + version + " meets the recommended " + minimum + ".");
            return false;
        }

        /// <summary>
        /// Whether the dependency is usable, and a sentence for the player if not (null if it is).
        /// </summary>
        /// <param name="name">The name the dependency is loaded as: a melon's info name.</param>
        /// <param name="minimum">At least this version must be loaded.</param>
        /// <param name="ready">
        /// Whether the component started completely, not just a mod with its name. null means there is no
        /// readiness check, and only the version is checked.
        /// </param>
        /// <param name="explain">Reports why the component is not ready.</param>
        /// <param name="assemblyName">The assembly's name, and "something.dll" in the message.</param>
        internal static string Installed(string name, string minimum,
            Func<bool> ready = null, Action<Assembly> explain = null, string assemblyName = null)
        {
            // Without an explicit assembly name, the loaded-mod name doubles as assembly and file
            // name: "Chassis" searches assemblies named Chassis and files matching Chassis*.dll.
            if (assemblyName == null) assemblyName = name;
            var loaded = FindMelon(name);

            var version = loaded?.Info?.Version;

            // IsReady counts a null check as ready, so without a rule ok just means loaded; a
            // check that throws counts as not ready.
            bool ok = loaded != null && IsReady(name, ready);
            // A loaded mod with no version string is never too old, and TooOld also passes
            // unreadable and 0.0.0 versions.
            bool tooOld = version != null && TooOld(version, minimum);
            // The early return keeps the assembly scan and all diagnostic logging off the usable
            // path; everything below runs only for a failure.
            if (loaded != null && ok && !tooOld) return null;

            // Nothing usable is loaded; find out why. A copy somewhere MelonLoader never looks is a wrong
            // folder, a copy loaded as a library keeps the mod from loading, and no copy at all is a
            // missing install. Said into the log either way.
            var copies = new List<string>();
            // straight keeps the first assembly of this name whose file lies outside the Mods
            // folder itself; a subfolder of Mods counts as outside.
            string straight = null;
            // Every assembly in the app domain is considered, not only melons, so a copy loaded
            // from Plugins, UserLibs or elsewhere is seen too.
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                AssemblyName identity;
                // GetName can throw for some assemblies; such an assembly is skipped so the scan
                // still covers the rest.
                try { identity = assembly.GetName(); }
                catch (Exception fault)
                {
                    Log.Warning(Tag + "an assembly without a readable name was skipped: " + fault.Message);
                    continue;
                }
                // Assembly names are compared ignoring case, unlike the case-sensitive melon name
                // lookup.
                if (!string.Equals(identity.Name, assemblyName, StringComparison.OrdinalIgnoreCase)) continue;
                string file;
                // Dynamic assemblies and those with an empty Location have no file; they are still
                // listed as copies but never become straight.
                try { file = assembly.IsDynamic || string.IsNullOrEmpty(assembly.Location) ? null : assembly.Location; }
                catch (Exception fault)
                {
                    Log.Warning(Tag + "a " + name + " assembly has no readable location: " + fault.Message);
                    file = null;
                }
                copies.Add(identity.Version?.ToString() + " at " + (file ?? "(no file)"));
                // IsStraightInMods answers true when it cannot decide, so an unreadable folder
                // never makes a copy count as misplaced.
                if (file != null && straight == null && !IsStraightInMods(file)) straight = file;
            }

            string loadedFile = null;
            // The loaded mod's file is read only for the log; if reading fails it stays null and
            // the message says an unknown file.
            try { loadedFile = loaded?.MelonAssembly?.Location; }
            catch (Exception fault)
            {
                Log.Warning(Tag + "the file of the loaded " + name + " is unreadable: " + fault.Message);
            }
            // A rule whose Ready returned false gives "not ready"; no readiness check at all gives
            // "no readiness check".
            string status = ready == null ? "no readiness check" : ok ? "ready" : "not ready";
            Log.Error(Tag + name + " is not usable (" + status + "). Loaded mod: "
                + (loaded == null ? "none named " + name : version + " from " + (loadedFile ?? "an unknown file"))
                + ". Assemblies named " + assemblyName + ": " + (copies.Count == 0 ? "none" : string.Join("; ", copies)) + ".");
            // LogFiles runs for every failure so the disk state always reaches the log, but its
            // returned path only steers the not-loaded branch.
            string disk = LogFiles(name, assemblyName);

            // The branches are tried in order and the first that applies gives the player's
            // sentence, so an assembly loaded as a library outranks anything found on disk.
            if (loaded == null)
            {
                if (straight != null)
                {
                    Log.Error(Tag + straight + " is loaded as a library, not as a mod: "
                        + name + " never starts from there, and a copy in Mods cannot load beside it. Remove it;"
                        + " " + assemblyName + ".dll belongs straight in Mods.");
                    return Text("{0} is loaded from {1}, not from the Mods folder.",
                        name, Relative(straight));
                }

                // disk is straight in Mods only when LogFiles found no copy elsewhere, since it
                // prefers a misplaced copy; a file whose folder could not be compared also lands
                // here.
                if (disk != null && IsStraightInMods(disk))
                {
                    // In Mods but not loaded: there is no known cause to name.
                    Log.Error(Tag + disk + " is straight in the Mods folder but MelonLoader did not load it as a mod; "
                        + "its reason is earlier in this log.");
                    return Text("{0} is in the Mods folder but did not load. Details are in MelonLoader/Latest.log.", name);
                }

                // disk is a copy outside the Mods folder itself, for example in Plugins or a Mods
                // subfolder, and the player sees its path relative to the game folder.
                if (disk != null)
                {
                    Log.Error(Tag + disk + " is not loaded: MelonLoader loads mods only straight from the Mods folder.");
                    return Text("{0} is not loaded. Move {1} straight into the Mods folder.", name, Relative(disk));
                }

                // No loaded melon, no assembly loaded outside Mods and no matching file on disk:
                // the package counts as missing.
                return Text("{0} is not installed.", name);
            }

            // From here the mod is loaded; age is reported before readiness, so a mod that is both
            // too old and not ready is only told to update.
            if (tooOld)
            {
                Log.Error(Tag + name + " " + version + " is too old: " + minimum + " or newer is needed.");
                return Text("{0} {1} is too old. {2} or newer is needed.", name, version, minimum);
            }

            // Reaching this point means the mod is loaded and new enough but its readiness check
            // returned false or threw. More than one assembly of the name is logged without
            // changing the sentence, and any explain callback gets the melon's assembly, with its
            // exception logged rather than thrown.
            if (copies.Count > 1)
                Log.Error(Tag + copies.Count + " copies of " + name + " are loaded - keep only Mods/" + assemblyName + ".dll.");

            // Loaded and new enough, but not ready: let the component say why.
            if (explain != null)
                try { explain(loaded.MelonAssembly?.Assembly); }
                catch (Exception fault) { Log.Error(Tag + "explaining why " + name + " is not ready failed: " + fault); }

            // The sentence shows the loaded version string as the melon reports it.
            return Text("{0} {1} did not start. Details are in MelonLoader/Latest.log.", name, version);
        }

        /// <summary>
        /// Adds the built-in translations for a language to a table, keeping entries it already has.
        /// </summary>
        internal static void AddTranslations(string lang, Dictionary<string, string> table)
        {
            // An unknown language code or a null table leaves nothing to do; entries the table
            // already holds win, so the mod's own translations take precedence over the built-in
            // ones.
            if (table == null || !BuiltIn.TryGetValue(lang, out Dictionary<string, string> texts))
                return;
            foreach (KeyValuePair<string, string> entry in texts)
                if (!table.ContainsKey(entry.Key))
                    table[entry.Key] = entry.Value;
        }

        /// <summary>
        /// Logs exactly one line per call and returns a player sentence only when a readable,
        /// non-development version is below the minimum.
        /// </summary>
        private static string CheckVersion(string name, string minimum)
        {
            string version = FindMelon(name)?.Info?.Version;
            if (version == null)
            {
                // A mod that is not loaded passes this check, since it only compares versions.
                Log.Warning(Tag + name + " is not in the loaded mods - its version is not checked.");
                return null;
            }
            if (!TryParse(version, out System.Version parsed))
            {
                Log.Warning(Tag + "the " + name + " version '" + version + "' is unreadable - not checked.");
                return null;
            }
            // Tested here as well as in TooOld so that a development build gets its own log line;
            // only a version with exactly three zero parts matches, because System.Version(0, 0)
            // differs from (0, 0, 0).
            if (parsed == new System.Version(0, 0, 0))
            {
                Log.Msg(Tag + name + " " + version + " is a development build - its version is not checked.");
                return null;
            }
            if (TooOld(version, minimum))
            {
                Log.Error(Tag + name + " " + version + " is too old: " + minimum + " or newer is needed.");
                // Unlike Installed, this sentence names the required minimum rather than the
                // loaded version.
                return Text("{0} {1} or newer is missing.", name, minimum);
            }
            Log.Msg(Tag + name + " " + version + " meets the minimum " + minimum + ".");
            return null;
        }

        /// <summary>
        /// Returns the first registered melon whose info name equals the name exactly, case
        /// included; melons without info are skipped.
        /// </summary>
        private static MelonBase FindMelon(string name)
        {
            foreach (MelonBase melon in MelonBase.RegisteredMelons)
                if (melon?.Info != null && string.Equals(melon.Info.Name, name, StringComparison.Ordinal))
                    return melon;
            return null;
        }

        private static bool IsReady(string name, Func<bool> ready)
        {
            // No check given means ready, which is how Installed treats a dependency without a
            // rule.
            if (ready == null)
                return true;
            try
            {
                // A throwing callback is logged with its full exception and counted as not ready,
                // so one faulty check cannot stop Check.
                return ready();
            }
            catch (Exception fault)
            {
                Log.Error(Tag + "the readiness check of " + name + " threw: " + fault);
                return false;
            }
        }

        /// <summary>
        /// Whether the installed version is below the minimum. A development build (0.0.0) and an
        /// unreadable version are never too old.
        /// </summary>
        private static bool TooOld(string installed, string minimum)
        {
            // Worked example: installed "1.14.2-beta" reads as 1.14.2 and, against minimum
            // "1.15.1", is too old; installed "0.0.0" or "dev" never is.
            if (!TryParse(installed, out System.Version current) || current == new System.Version(0, 0, 0))
                return false;
            // An unreadable minimum is logged each time it is compared and treated as met.
            if (!TryParse(minimum, out System.Version needed))
            {
                Log.Error(Tag + "the minimum version '" + minimum + "' is unreadable - not compared.");
                return false;
            }
            // System.Version compares part by part as numbers, so 1.9.0 is lower than 1.15.1
            // although it sorts higher as text.
            return current < needed;
        }

        /// <summary>
        /// Reads a version, ignoring a pre-release or build suffix.
        /// </summary>
        private static bool TryParse(string text, out System.Version version)
        {
            version = null;
            if (string.IsNullOrEmpty(text))
                return false;
            // Everything from the first hyphen, plus or space is dropped, so "1.37.0+build" and
            // "1.37.0 beta" both read as 1.37.0; what remains must have two to four numeric parts.
            int cut = text.IndexOfAny(new[] { '-', '+', ' ' });
            if (cut >= 0)
                text = text.Substring(0, cut);
            return System.Version.TryParse(text, out version);
        }

        /// <summary>
        /// Logs every file of the dependency in Mods, Plugins and UserLibs, and returns the copy that is
        /// not straight in Mods if there is one, otherwise the first copy, or null.
        /// </summary>
        private static string LogFiles(string name, string assemblyName)
        {
            // Only these three MelonLoader folders are searched, each with its subfolders, which
            // is how a copy in a Mods subfolder is found and then reported as misplaced.
            string[] folders =
            {
                MelonEnvironment.ModsDirectory,
                MelonEnvironment.PluginsDirectory,
                MelonEnvironment.UserLibsDirectory,
            };
            // first is the first real copy in folder order Mods, Plugins, UserLibs; misplaced is
            // the first real copy not directly in Mods.
            string first = null;
            string misplaced = null;
            foreach (string folder in folders)
            {
                // A folder that cannot be read is warned about and skipped, and the other folders
                // are still searched.
                try
                {
                    if (!Directory.Exists(folder))
                        continue;
                    // The wildcard also matches longer names, e.g. Chassis*.dll finds
                    // ChassisExtras.dll; every match is logged with its size, but only those
                    // IsCopyOf accepts are kept.
                    foreach (string file in Directory.GetFiles(folder, assemblyName + "*.dll", SearchOption.AllDirectories))
                    {
                        Log.Msg(Tag + name + " file on disk: " + file + " (" + new FileInfo(file).Length + " bytes).");
                        if (!IsCopyOf(file, assemblyName))
                            continue;
                        if (first == null)
                            first = file;
                        if (misplaced == null && !IsStraightInMods(file))
                            misplaced = file;
                    }
                }
                catch (Exception fault)
                {
                    Log.Warning(Tag + folder + " could not be searched for " + name + ": " + fault.Message);
                }
            }
            // When no copy turns up anywhere, Installed reports the package as not installed
            // unless an assembly of that name was loaded from outside Mods.
            if (first == null)
                Log.Error(Tag + "no " + name + " file in Mods, Plugins or UserLibs.");
            // Preferring the misplaced copy makes Installed point at a stray file even when a
            // correct one also sits directly in Mods.
            return misplaced ?? first;
        }

        private static bool IsCopyOf(string file, string assemblyName)
        {
            // A file named exactly after the assembly counts without being opened; otherwise its
            // metadata name is read, so a renamed DLL is still recognised and a longer-named
            // neighbour is not.
            if (string.Equals(Path.GetFileNameWithoutExtension(file), assemblyName, StringComparison.OrdinalIgnoreCase))
                return true;
            try
            {
                return string.Equals(AssemblyName.GetAssemblyName(file).Name, assemblyName, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception fault)
            {
                Log.Warning(Tag + file + " has no readable assembly name, so it is not counted as " + assemblyName + ": " + fault.Message);
                return false;
            }
        }

        /// <summary>
        /// Whether the file lies directly in the Mods folder. If that cannot be told, it counts as yes.
        /// </summary>
        private static bool IsStraightInMods(string path)
        {
            try
            {
                // Both sides become full paths without a trailing separator before comparing, so
                // "Mods" and "Mods/" match; case is ignored.
                string folder = Path.GetFullPath(Path.GetDirectoryName(path) ?? "").TrimEnd(Path.DirectorySeparatorChar);
                string mods = Path.GetFullPath(MelonEnvironment.ModsDirectory).TrimEnd(Path.DirectorySeparatorChar);
                return string.Equals(folder, mods, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception fault)
            {
                Log.Warning(Tag + "the folder of " + path + " could not be compared with Mods: " + fault.Message);
                // Answering yes means an undecidable path is never reported as misplaced.
                return true;
            }
        }

        /// <summary>
        /// The path relative to the game folder, with forward slashes.
        /// </summary>
        private static string Relative(string path)
        {
            try
            {
                // The separator is trimmed and added back so the prefix ends at a folder boundary
                // and a sibling folder whose name merely starts the same is not cut.
                string root = Path.GetFullPath(MelonEnvironment.GameRootDirectory).TrimEnd(Path.DirectorySeparatorChar)
                    + Path.DirectorySeparatorChar;
                string full = Path.GetFullPath(path);
                // A path outside the game folder stays absolute, only with forward slashes;
                // Plugins\Chassis.dll under the game folder comes back as Plugins/Chassis.dll.
                if (full.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                    full = full.Substring(root.Length);
                return full.Replace(Path.DirectorySeparatorChar, '/');
            }
            catch (Exception fault)
            {
                Log.Warning(Tag + path + " could not be shortened: " + fault.Message);
                return path;
            }
        }

        /// <summary>
        /// The English text in the current language, from the mod's translations or the built-in ones.
        /// </summary>
        private static string Text(string en, params object[] args)
        {
            // L10n.T returning its input unchanged is read as no translation, and only then are
            // the built-in tables for L10n.Language used; a language without a table, English
            // included, keeps the English text.
            string text = L10n.T(en);
            if (string.Equals(text, en, StringComparison.Ordinal)
                && BuiltIn.TryGetValue(L10n.Language, out Dictionary<string, string> texts)
                && texts.TryGetValue(en, out string translated))
                text = translated;
            // Arguments are filled in after translation, so every table entry must keep the same
            // numbered placeholders as its English key.
            return string.Format(text, args);
        }

        /// <summary>
        /// The logger of the mod this class is built into, or one named after its assembly.
        /// </summary>
        private static MelonLogger.Instance Log
        {
            get
            {
                // Only a found mod logger is cached; until the melon built from this assembly is
                // registered, each access searches again and returns a new logger named after the
                // assembly.
                if (_log != null)
                    return _log;
                Assembly own = typeof(Require).Assembly;
                foreach (MelonBase melon in MelonBase.RegisteredMelons)
                    if (melon?.MelonAssembly?.Assembly == own)
                        return _log = melon.LoggerInstance;
                return new MelonLogger.Instance(own.GetName().Name);
            }
        }

        /// <summary>
        /// Built-in sentences per language code, keyed by the exact English format string passed to
        /// Text; a key differing by one character is not found and the English text is shown.
        /// </summary>
        private static Dictionary<string, Dictionary<string, string>> BuiltIn { get; } =
            new Dictionary<string, Dictionary<string, string>>
            {
                ["de"] = new Dictionary<string, string>
                {
                    ["{0} {1} or newer is missing."] = "{0} {1} oder neuer fehlt.",
                    ["{0} is not installed."] = "{0} ist nicht installiert.",
                    ["{0} is not loaded. Move {1} straight into the Mods folder."] = "{0} ist nicht geladen. Leg {1} direkt in den Mods-Ordner.",
                    ["{0} is in the Mods folder but did not load. Details are in MelonLoader/Latest.log."] =
                        "{0} liegt im Mods-Ordner, wurde aber nicht geladen. Details stehen in MelonLoader/Latest.log.",
                    ["{0} is loaded from {1}, not from the Mods folder."] = "{0} wird aus {1} geladen, nicht aus dem Mods-Ordner.",
                    ["{0} {1} is too old. {2} or newer is needed."] = "{0} {1} ist zu alt. Nötig ist {2} oder neuer.",
                    ["{0} {1} did not start. Details are in MelonLoader/Latest.log."] =
                        "{0} {1} ist nicht gestartet. Details stehen in MelonLoader/Latest.log.",
                },
                ["fr"] = new Dictionary<string, string>
                {
                    ["{0} {1} or newer is missing."] = "{0} {1} ou plus récent est manquant.",
                    ["{0} is not installed."] = "{0} n'est pas installé.",
                    ["{0} is not loaded. Move {1} straight into the Mods folder."] = "{0} n'est pas chargé. Placez {1} directement dans le dossier Mods.",
                    ["{0} is in the Mods folder but did not load. Details are in MelonLoader/Latest.log."] =
                        "{0} est dans le dossier Mods mais ne s'est pas chargé. Détails dans MelonLoader/Latest.log.",
                    ["{0} is loaded from {1}, not from the Mods folder."] = "{0} est chargé depuis {1}, pas depuis le dossier Mods.",
                    ["{0} {1} is too old. {2} or newer is needed."] = "{0} {1} est trop ancien. {2} ou plus récent est requis.",
                    ["{0} {1} did not start. Details are in MelonLoader/Latest.log."] =
                        "{0} {1} n'a pas démarré. Détails dans MelonLoader/Latest.log.",
                },
                ["es"] = new Dictionary<string, string>
                {
                    ["{0} {1} or newer is missing."] = "Falta {0} {1} o una versión más reciente.",
                    ["{0} is not installed."] = "{0} no está instalado.",
                    ["{0} is not loaded. Move {1} straight into the Mods folder."] = "{0} no está cargado. Mueve {1} directamente a la carpeta Mods.",
                    ["{0} is in the Mods folder but did not load. Details are in MelonLoader/Latest.log."] =
                        "{0} está en la carpeta Mods pero no se cargó. Detalles en MelonLoader/Latest.log.",
                    ["{0} is loaded from {1}, not from the Mods folder."] = "{0} se carga desde {1}, no desde la carpeta Mods.",
                    ["{0} {1} is too old. {2} or newer is needed."] = "{0} {1} es demasiado antiguo. Se necesita {2} o más reciente.",
                    ["{0} {1} did not start. Details are in MelonLoader/Latest.log."] =
                        "{0} {1} no se inició. Detalles en MelonLoader/Latest.log.",
                },
                ["it"] = new Dictionary<string, string>
                {
                    ["{0} {1} or newer is missing."] = "Manca {0} {1} o una versione più recente.",
                    ["{0} is not installed."] = "{0} non è installato.",
                    ["{0} is not loaded. Move {1} straight into the Mods folder."] = "{0} non è caricato. Sposta {1} direttamente nella cartella Mods.",
                    ["{0} is in the Mods folder but did not load. Details are in MelonLoader/Latest.log."] =
                        "{0} è nella cartella Mods ma non è stato caricato. Dettagli in MelonLoader/Latest.log.",
                    ["{0} is loaded from {1}, not from the Mods folder."] = "{0} viene caricato da {1}, non dalla cartella Mods.",
                    ["{0} {1} is too old. {2} or newer is needed."] = "{0} {1} è troppo vecchio. Serve {2} o più recente.",
                    ["{0} {1} did not start. Details are in MelonLoader/Latest.log."] =
                        "{0} {1} non si è avviato. Dettagli in MelonLoader/Latest.log.",
                },
                ["ja"] = new Dictionary<string, string>
                {
                    ["{0} {1} or newer is missing."] = "{0} {1} 以降がありません。",
                    ["{0} is not installed."] = "{0} がインストールされていません。",
                    ["{0} is not loaded. Move {1} straight into the Mods folder."] = "{0} が読み込まれていません。{1} を Mods フォルダーに直接移動してください。",
                    ["{0} is in the Mods folder but did not load. Details are in MelonLoader/Latest.log."] =
                        "{0} は Mods フォルダーにありますが、読み込まれませんでした。詳細は MelonLoader/Latest.log にあります。",
                    ["{0} is loaded from {1}, not from the Mods folder."] = "{0} は Mods フォルダーではなく {1} から読み込まれています。",
                    ["{0} {1} is too old. {2} or newer is needed."] = "{0} {1} は古すぎます。{2} 以降が必要です。",
                    ["{0} {1} did not start. Details are in MelonLoader/Latest.log."] =
                        "{0} {1} が起動しませんでした。詳細は MelonLoader/Latest.log にあります。",
                },
                ["pt"] = new Dictionary<string, string>
                {
                    ["{0} {1} or newer is missing."] = "{0} {1} ou mais recente está faltando.",
                    ["{0} is not installed."] = "{0} não está instalado.",
                    ["{0} is not loaded. Move {1} straight into the Mods folder."] = "{0} não foi carregado. Mova {1} direto para a pasta Mods.",
                    ["{0} is in the Mods folder but did not load. Details are in MelonLoader/Latest.log."] =
                        "{0} está na pasta Mods, mas não foi carregado. Detalhes em MelonLoader/Latest.log.",
                    ["{0} is loaded from {1}, not from the Mods folder."] = "{0} é carregado de {1}, não da pasta Mods.",
                    ["{0} {1} is too old. {2} or newer is needed."] = "{0} {1} é antigo demais. É preciso {2} ou mais recente.",
                    ["{0} {1} did not start. Details are in MelonLoader/Latest.log."] =
                        "{0} {1} não iniciou. Detalhes em MelonLoader/Latest.log.",
                },
                ["zh"] = new Dictionary<string, string>
                {
                    ["{0} {1} or newer is missing."] = "缺少 {0} {1} 或更高版本。",
                    ["{0} is not installed."] = "{0} 未安装。",
                    ["{0} is not loaded. Move {1} straight into the Mods folder."] = "{0} 未加载。请将 {1} 直接移到 Mods 文件夹中。",
                    ["{0} is in the Mods folder but did not load. Details are in MelonLoader/Latest.log."] =
                        "{0} 在 Mods 文件夹中，但未能加载。详情见 MelonLoader/Latest.log。",
                    ["{0} is loaded from {1}, not from the Mods folder."] = "{0} 是从 {1} 加载的，而不是从 Mods 文件夹。",
                    ["{0} {1} is too old. {2} or newer is needed."] = "{0} {1} 版本过旧。需要 {2} 或更高版本。",
                    ["{0} {1} did not start. Details are in MelonLoader/Latest.log."] =
                        "{0} {1} 未能启动。详情见 MelonLoader/Latest.log。",
                },
            };
    }

    /// <summary>
    /// A package the mod stands on: its Thunderstore id, its name as a loaded mod, the version it is
    /// released against, and the assembly name when that differs from the name.
    /// </summary>
    internal sealed class Dependency
    {
        /// <summary>
        /// No argument is checked here; Matches expects a non-null package id.
        /// </summary>
        internal Dependency(string package, string name, string version, string assembly)
        {
            Package = package;
            Name = name;
            Version = version;
            // A null assembly means the DLL is named after Name; Check passes the null on and
            // Installed then falls back to the name.
            Assembly = assembly;
        }

        /// <summary>
        /// The Thunderstore id in team-name form; Matches also accepts the part after the first
        /// hyphen, and Check uses it to remember which recommendations were made.
        /// </summary>
        internal string Package { get; }

        /// <summary>
        /// Must equal the melon's info name exactly, since FindMelon compares case-sensitively.
        /// </summary>
        internal string Name { get; }

        /// <summary>
        /// Check uses this as the minimum when no rule lowers it, and as the recommended version
        /// when one does.
        /// </summary>
        internal string Version { get; }

        /// <summary>
        /// The assembly's name, when the DLL is not named after the package's name; otherwise null.
        /// </summary>
        internal string Assembly { get; }

        /// <summary>
        /// Whether a rule's name is this package: its name, its full id, or its id without the team.
        /// </summary>
        internal bool Matches(string name) =>
            string.Equals(name, Name, StringComparison.Ordinal) ||
            string.Equals(name, Package, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(name, Package.Substring(Package.IndexOf('-') + 1), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A rule for one dependency: how to check it and what to say about it. Check refuses a name that
    /// names no listed dependency.
    /// </summary>
    internal sealed class Need
    {
        /// <summary>
        /// The name may be a dependency's loaded name, matched case-sensitively, or its package id
        /// with or without the team, matched ignoring case; anything else makes Check log and
        /// ignore the rule.
        /// </summary>
        internal Need(string name)
        {
            Name = name;
        }

        /// <summary>
        /// Read once, when Check resolves the rule to its Manifest entry.
        /// </summary>
        internal string Name { get; }

        /// <summary>At least this must be loaded; without it, the listed version is the minimum.</summary>
        internal string Minimum { get; set; }

        /// <summary>
        /// What the mod lacks when the loaded copy is older than the version the package is released
        /// against; said in the recommendation.
        /// </summary>
        internal string Effect { get; set; }

        /// <summary>
        /// Whether the component started completely, not just a mod with its name.
        /// </summary>
        internal Func<bool> Ready { get; set; }

        /// <summary>
        /// Reports why the component did not start.
        /// </summary>
        internal Action<System.Reflection.Assembly> Explain { get; set; }

        /// <summary>
        /// The assembly that satisfies the check, when it is not named after the dependency.
        /// </summary>
        internal string AssemblyName { get; set; }
    }
}
