/*
 * Records per-match gameplay telemetry for the game as a BepInEx plugin. Awake binds the config,
 * hooks the game's kill-feed writer with Harmony, zips folders left by earlier runs and creates a
 * persistent runner object. Scene loads drive Session: a gameplay scene opens a per-map Sampler
 * segment inside a timestamped match folder, other non-gameplay scenes close the segment, and the
 * main menu ends the match. Each frame the runner polls the hotkeys and calls Session.Tick, which
 * times the segment's work into Cost. EndMatch discards recordings that are too short; otherwise
 * it writes match.txt and zips the folder, on a pool thread unless the game is closing.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Reflection;
using System.Globalization;
using System.Diagnostics;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.InputSystem;

namespace StraftatTelemetry
{
    [BepInPlugin(Guid, "STRAFTAT Telemetry Recorder", Version)]
    public class TelemetryPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony instance ID.
        /// </summary>
        public const string Guid = "com.straftatbots.telemetry";
        public const string Version = "0.1.6";

        /// <summary>
        /// These statics stay null until Awake runs, so Session and the runner depend on Awake
        /// having finished first.
        /// </summary>
        internal static ManualLogSource Log;
        internal static ConfigEntry<bool> AutoRecord;
        internal static ConfigEntry<bool> ShowIndicator;
        internal static ConfigEntry<bool> Anonymize;
        internal static ConfigEntry<KeyboardShortcut> PauseKey;
        internal static ConfigEntry<KeyboardShortcut> MarkKey;
        internal static ConfigEntry<KeyboardShortcut> FolderKey;
        internal static ConfigEntry<int> SampleRate;
        internal static ConfigEntry<int> MaxOpponents;
        internal static ConfigEntry<float> MinMatchSeconds;

        internal static string RootDir;
        internal static string RecordingsDir;

        private void Awake()
        {
            Log = Logger;
            AutoRecord = Config.Bind("Recording", "AutoRecord", true,
                "Record every match automatically (one zip per match, from the first map until you're back in the menu). Off = only record after pressing the pause/resume key.");
            // AcceptableValueRange keeps the configured value between 10 and 120.
            SampleRate = Config.Bind("Recording", "SampleRate", 60,
                new ConfigDescription("Rows per second in the samples file. Events (jumps, slides, shots, pickups...) are always timed per frame.", new AcceptableValueRange<int>(10, 120)));
            MaxOpponents = Config.Bind("Recording", "MaxOtherPlayers", 3,
                new ConfigDescription("How many other players get columns in the samples file (nearest first).", new AcceptableValueRange<int>(1, 7)));
            MinMatchSeconds = Config.Bind("Recording", "MinMatchSeconds", 20f,
                "Recordings shorter than this are thrown away (menu blips, instant leaves).");
            Anonymize = Config.Bind("Privacy", "Anonymize", true,
                "Write 'self', 'opp1', 'mate1'... instead of player names. No Steam names or IDs are ever written when this is on.");
            ShowIndicator = Config.Bind("Display", "ShowIndicator", true, "Small REC marker in the top-right corner while recording.");
            PauseKey = Config.Bind("Keys", "PauseResume", new KeyboardShortcut(KeyCode.F4), "Pause / resume recording.");
            MarkKey = Config.Bind("Keys", "MarkMoment", new KeyboardShortcut(KeyCode.F3),
                "Mark a moment worth a look (a clever play, a weird bug, a botched trick). The few seconds before the mark get flagged.");
            FolderKey = Config.Bind("Keys", "OpenFolder", new KeyboardShortcut(KeyCode.F6), "Open the recordings folder.");

            // RecordingsDir holds both in-progress "_recording_<stamp>" folders and the finished
            // zips.
            RootDir = Path.Combine(Paths.BepInExRootPath, "StraftatTelemetry");
            RecordingsDir = Path.Combine(RootDir, "recordings");
            // A failure is only logged; StartMatch's own CreateDirectory will then throw when a
            // match begins.
            try { Directory.CreateDirectory(RecordingsDir); }
            catch (Exception e) { Log.LogError("Can't create " + RecordingsDir + ": " + e.Message); }

            try
            {
                var harmony = new Harmony(Guid);
                // The lookup is by name and needs exactly one string parameter; if it is not
                // found, no patch is applied and the kill, death and round counters stay at zero.
                var wl = AccessTools.Method(typeof(PauseManager), "WriteLog", new Type[] { typeof(string) });
                if (wl != null) harmony.Patch(wl, postfix: new HarmonyMethod(typeof(TelemetryPlugin), nameof(WriteLog_Post)));
                else Log.LogWarning("PauseManager.WriteLog not found: kill feed won't be recorded.");
            }
            catch (Exception e) { Log.LogWarning("Kill feed hook failed (recording still works): " + e.Message); }

            // Recovery runs before any scene can start a match, so it only ever sees folders from
            // earlier runs; the runner is created before the scene hook because Notify needs it.
            Session.RecoverLeftovers();
            TelemetryRunner.Create();
            // The try/catch keeps a Session exception from propagating into the scene-loading
            // callback.
            SceneManager.sceneLoaded += (s, mode) => { try { Session.OnScene(s.name); } catch (Exception e) { Log.LogError("OnScene: " + e); } };
            Log.LogInfo("STRAFTAT Telemetry " + Version + " ready. Recordings: " + RecordingsDir);
        }

        /// <summary>
        /// Harmony postfix: it runs after the original WriteLog with the same text, and swallows
        /// every exception so the game's own logging is never interrupted.
        /// </summary>
        private static void WriteLog_Post(string text)
        {
            try { Session.OnKillFeed(text); } catch { }
        }
    }

    // ----------------------------------------------------------------- session

    internal static class Session
    {
        /// <summary>
        /// SegmentLines gets one summary per closed segment for match.txt; Maps keeps each opened
        /// map in order, repeats included.
        /// </summary>
        static readonly List<string> SegmentLines = new List<string>();
        static readonly List<string> Maps = new List<string>();
        /// <summary>
        /// Keeps each player's label stable for the whole match; StartMatch clears it.
        /// </summary>
        static readonly Dictionary<int, string> Labels = new Dictionary<int, string>();
        /// <summary>
        /// Kill-feed lines that arrive while no segment is open; OpenSegment replays them into the
        /// next segment.
        /// </summary>
        static readonly List<string> PendingKillFeed = new List<string>();
        /// <summary>
        /// A non-null _folder is what marks a match as in progress.
        /// </summary>
        static string _folder, _stamp;
        static Sampler _seg;
        static int _segIndex, _marks;
        static float _sampledSeconds;
        static DateTime _startedAt;
        /// <summary>
        /// The first three feed the opp/mate/bot label numbering; the last three are tallies taken
        /// from the kill feed.
        /// </summary>
        static int _opps, _mates, _bots, _kills, _deaths, _roundsWon;
        /// <summary>
        /// Game stat counters at match start; WriteMeta subtracts them from the end values.
        /// </summary>
        static float[] _statsAtStart;
        // Set by the pause/resume key in the menu with AutoRecord off: the next map starts a match.
        static bool _recordNextMap;

        /// <summary>
        /// Any scene name not in this set is treated as a playable map.
        /// </summary>
        static readonly HashSet<string> NonGameplay = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            { "MainMenu", "VictoryScene", "DontDestroyOnLoad", "EmptyScene", "LoadingScene", "Loading" };

        public static bool InMatch { get { return _folder != null; } }
        public static bool Paused { get; private set; }

        /// <summary>
        /// Only MainMenu ends a match. A loading scene between maps just closes the segment, so Map
        /// A, then LoadingScene, then Map B gives segments 01 and 02 in one folder.
        /// </summary>
        public static void OnScene(string scene)
        {
            if (string.Equals(scene, "MainMenu", StringComparison.OrdinalIgnoreCase))
            {
                EndMatch("back in the menu");
                return;
            }
            if (NonGameplay.Contains(scene)) { CloseSegment("left the map (" + scene + ")"); return; }
            // With AutoRecord off, a match starts only through TogglePause, on the current map or,
            // pressed in the menu, on the next one. Once started, later maps keep recording.
            if (!TelemetryPlugin.AutoRecord.Value && !InMatch && !_recordNextMap) return;
            if (!InMatch) StartMatch();
            // OpenSegment does nothing if the same map's segment is still open.
            OpenSegment(scene);
        }

        /// <summary>
        /// Outside a match, the key starts a recording instead of toggling pause. If no gameplay
        /// scene is loaded, it arms _recordNextMap so OnScene starts the match on the next map.
        /// </summary>
        public static void TogglePause()
        {
            if (!InMatch)
            {
                // Manual recording started from the menu: grab whatever map we're on.
                string map = CurrentGameplayScene();
                if (map == null) { _recordNextMap = true; TelemetryRunner.Notify("Telemetry: not in a match yet. Recording starts with the next map."); return; }
                StartMatch();
                OpenSegment(map);
                Paused = false;
                TelemetryRunner.Notify("Telemetry: recording.", 3);
                return;
            }
            // While Paused, Tick, Mark and OnKillFeed all return early, but the match folder and
            // segment stay open.
            Paused = !Paused;
            _seg?.Event(Paused ? "PAUSED (F4)" : "RESUMED (F4)");
            TelemetryRunner.Notify(Paused ? "Telemetry: paused. Nothing is recorded until you resume." : "Telemetry: recording.", 3);
        }

        /// <summary>
        /// Mark numbers run across all segments of a match and only reset in StartMatch.
        /// </summary>
        public static void Mark()
        {
            if (_seg == null || Paused) return;
            _marks++;
            _seg.Event("MARK #" + _marks + " (the player flagged the few seconds before this as worth a look)");
            TelemetryRunner.Notify("Telemetry: moment #" + _marks + " marked.", 2);
        }

        // Called from TelemetryRunner (cheap when not recording).
        public static void Tick()
        {
            if (_seg == null || Paused) return;
            long t0 = Stopwatch.GetTimestamp();
            _seg.Tick();
            Cost.Add(Stopwatch.GetTimestamp() - t0);
        }

        /// <summary>
        /// Returns the highest-index loaded scene that is not in NonGameplay, or null when only
        /// menu or loading scenes are loaded.
        /// </summary>
        static string CurrentGameplayScene()
        {
            string found = null;
            for (int i = 0; i < SceneManager.sceneCount; i++)
            {
                string n = SceneManager.GetSceneAt(i).name;
                if (!NonGameplay.Contains(n)) found = n;
            }
            return found;
        }

        /// <summary>
        /// Must run before OpenSegment, which builds segment paths from _folder. The "_recording_"
        /// prefix is what RecoverLeftovers looks for.
        /// </summary>
        static void StartMatch()
        {
            _startedAt = DateTime.Now;
            _stamp = _startedAt.ToString("yyyyMMdd_HHmmss");
            _folder = Path.Combine(TelemetryPlugin.RecordingsDir, "_recording_" + _stamp);
            Directory.CreateDirectory(_folder);
            _segIndex = 0; _marks = 0; _sampledSeconds = 0; _opps = _mates = _bots = 0; _kills = _deaths = _roundsWon = 0;
            Cost.Reset();
            Paused = false;
            _recordNextMap = false;
            SegmentLines.Clear(); Maps.Clear(); Labels.Clear(); PendingKillFeed.Clear();
            _statsAtStart = Sampler.ReadStats();
            // A first, header-only match.txt is written now, so a crashed match still has it.
            WriteMeta(final: false);
            TelemetryPlugin.Log.LogInfo("Recording match to " + _folder);
        }

        static void OpenSegment(string map)
        {
            // Otherwise the current segment is closed and numbered on. For example, a third
            // segment on map "A/B" gets the path prefix "03_A_B", because invalid filename
            // characters become '_'.
            if (_seg != null && _seg.Map == map) return;
            CloseSegment("next map");
            _segIndex++;
            Maps.Add(map);
            string safe = map;
            foreach (char c in Path.GetInvalidFileNameChars()) safe = safe.Replace(c, '_');
            _seg = new Sampler(Path.Combine(_folder, $"{_segIndex:00}_{safe}"), map, _segIndex);
            foreach (string ev in PendingKillFeed) _seg.Event(ev);
            PendingKillFeed.Clear();
        }

        /// <summary>
        /// _seg is cleared even when Close throws, so one bad segment can't block the next one from
        /// opening.
        /// </summary>
        static void CloseSegment(string why)
        {
            if (_seg == null) return;
            try
            {
                _seg.Close(why);
                _sampledSeconds += _seg.SampledSeconds;
                SegmentLines.Add(_seg.SummaryLine());
            }
            catch (Exception e) { TelemetryPlugin.Log.LogWarning("Closing segment: " + e.Message); }
            _seg = null;
        }

        /// <summary>
        /// _folder is nulled at once, so InMatch turns false and repeated calls, such as quit
        /// followed by destroy, return early.
        /// </summary>
        public static void EndMatch(string why, bool synchronous = false)
        {
            if (!InMatch) return;
            CloseSegment(why);
            string folder = _folder;
            _folder = null;
            Paused = false;

            // Compares the sampled seconds summed over all segments, not wall time. With the
            // default of 20, a 15-second recording is deleted.
            if (_sampledSeconds < TelemetryPlugin.MinMatchSeconds.Value)
            {
                TelemetryPlugin.Log.LogInfo($"Recording only {_sampledSeconds:F0} s long: discarded.");
                try { Directory.Delete(folder, true); } catch { }
                return;
            }
            // The captured folder is passed in because _folder is already null.
            try { WriteMeta(true, folder, why); } catch (Exception e) { TelemetryPlugin.Log.LogWarning("match.txt: " + e.Message); }

            // Builds the tag from the first three distinct maps, each cut to 18 characters. Maps
            // A,B,A,C,D,E give five distinct maps and the tag "A+B+C+2more".
            string tag = string.Join("+", Maps.Distinct().Take(3).Select(m => m.Length > 18 ? m.Substring(0, 18) : m));
            if (Maps.Distinct().Count() > 3) tag += "+" + (Maps.Distinct().Count() - 3) + "more";
            foreach (char c in Path.GetInvalidFileNameChars()) tag = tag.Replace(c, '_');
            string zip = Path.Combine(TelemetryPlugin.RecordingsDir, "STRAFTAT_" + _stamp + "_" + tag + ".zip");
            // On shutdown the zip is built inline so it is written before the process exits,
            // rather than on a pool thread.
            if (synchronous) Zip(folder, zip);
            else System.Threading.ThreadPool.QueueUserWorkItem(_ => Zip(folder, zip));

            TelemetryRunner.Notify("Telemetry: saved " + Path.GetFileName(zip) + " (" + (_sampledSeconds / 60f).ToString("F1") + " min). " + TelemetryPlugin.FolderKey.Value + " opens the folder.", 8);
        }

        /// <summary>
        /// An existing zip with the same name is replaced, and the folder is deleted only after the
        /// zip succeeds. On failure the "_recording_" folder stays and RecoverLeftovers zips it at
        /// the next start.
        /// </summary>
        static void Zip(string folder, string zip)
        {
            try
            {
                if (File.Exists(zip)) File.Delete(zip);
                System.IO.Compression.ZipFile.CreateFromDirectory(folder, zip, System.IO.Compression.CompressionLevel.Optimal, false);
                Directory.Delete(folder, true);
                TelemetryPlugin.Log.LogInfo("Saved " + zip);
            }
            catch (Exception e)
            {
                TelemetryPlugin.Log.LogWarning("Zipping failed (" + e.Message + "); the raw folder is kept: " + folder);
            }
        }

        // Anything left over from a crash: zip it at startup instead of losing it.
        public static void RecoverLeftovers()
        {
            try
            {
                foreach (string dir in Directory.GetDirectories(TelemetryPlugin.RecordingsDir, "_recording_*"))
                {
                    // Folders without any "_samples.csv" file are deleted; the others become
                    // "STRAFTAT_<stamp>_recovered.zip".
                    if (!Directory.GetFiles(dir).Any(f => f.EndsWith("_samples.csv"))) { Directory.Delete(dir, true); continue; }
                    string stamp = Path.GetFileName(dir).Substring("_recording_".Length);
                    Zip(dir, Path.Combine(TelemetryPlugin.RecordingsDir, "STRAFTAT_" + stamp + "_recovered.zip"));
                }
            }
            catch (Exception e) { TelemetryPlugin.Log.LogWarning("Recovering old recordings: " + e.Message); }
        }

        // ---------------------------------------------------------------- helpers

        public static string Label(int playerId, FirstPersonController body = null)
        {
            // Label order: the local player is always "self" and is not cached; after that come
            // the cache, the real name (Anonymize off), "botN", "mateN" and "oppN". The first
            // label a player gets sticks for the match, so the first unseen enemy is opp1 and the
            // next is opp2.
            var me = ClientInstance.Instance;
            if (me != null && playerId == me.PlayerId) return "self";
            if (Labels.TryGetValue(playerId, out var existing)) return existing;
            string l;
            // Rich-text tags are stripped and commas become spaces, so a name can't add extra
            // fields to comma-separated output.
            if (!TelemetryPlugin.Anonymize.Value && ClientInstance.playerInstances.TryGetValue(playerId, out var ci) && ci != null
                && !string.IsNullOrEmpty(ci.PlayerName)) l = Regex.Replace(ci.PlayerName, "<[^>]*>", "").Replace(',', ' ').Trim();
            else if (body != null && IsBot(body)) l = "bot" + (++_bots);
            else if (SameTeam(playerId)) l = "mate" + (++_mates);
            else l = "opp" + (++_opps);
            Labels[playerId] = l;
            return l;
        }

        // A body counts as a bot when its root carries a BotMarker component.
        public static bool IsBot(FirstPersonController f)
        {
            try
            {
                // GetComponent with a string looks up the component by type name, so no compiled
                // reference to the marker type is needed.
                return f != null && f.transform.root.GetComponent("BotMarker") != null;
            }
            catch { return false; }
        }

        /// <summary>
        /// Returns false outside team modes, when any manager is missing, or on an exception, so
        /// such players are labelled as opponents.
        /// </summary>
        public static bool SameTeam(int playerId)
        {
            try
            {
                var gm = GameManager.Instance; var sc = ScoreManager.Instance; var me = ClientInstance.Instance;
                if (gm == null || sc == null || me == null) return false;
                if (!gm.playingTeams) return false;
                return sc.GetTeamId(playerId) == sc.GetTeamId(me.PlayerId);
            }
            catch { return false; }
        }

        /// <summary>
        /// Only lines with the player placeholder are handled. The first id is the victim and the
        /// last is the killer when there are two or more. "{PLAYER_NAME}:{4} ... {PLAYER_NAME}:{2}"
        /// gives victim 4 and killer 2; with one id the killer is -1, so no kill is counted.
        /// </summary>
        public static void OnKillFeed(string text)
        {
            if (!InMatch || Paused || string.IsNullOrEmpty(text) || text.IndexOf("{PLAYER_NAME}", StringComparison.Ordinal) < 0) return;
            string plain = Regex.Replace(text, "<[^>]*>", "");
            // -999 is used when there is no local client, so no parsed id matches it.
            int me = ClientInstance.Instance != null ? ClientInstance.Instance.PlayerId : -999;
            var matches = Regex.Matches(plain, @"\{PLAYER_NAME\}:\{(\d+)\}");
            if (matches.Count > 0 && plain.IndexOf(" won the ", StringComparison.Ordinal) < 0)
            {
                int victim = int.Parse(matches[0].Groups[1].Value);
                int killer = matches.Count > 1 ? int.Parse(matches[matches.Count - 1].Groups[1].Value) : -1;
                if (victim == me) _deaths++; else if (killer == me) _kills++;
            }
            else if (matches.Count > 0 && int.Parse(matches[0].Groups[1].Value) == me && plain.IndexOf(" won the round", StringComparison.Ordinal) >= 0) _roundsWon++;
            // Each placeholder is replaced by its label, so ids are resolved through the same
            // anonymizing rules.
            string clean = "KILLFEED: " + Regex.Replace(plain,
                @"\{PLAYER_NAME\}:\{(\d+)\}", m => Label(int.Parse(m.Groups[1].Value)));
            // Lines that arrive between maps are queued for the next segment.
            if (_seg != null) _seg.Event(clean);
            else PendingKillFeed.Add(clean);
        }

        /// <summary>
        /// Rewrites match.txt each time it is called: the header always, and totals, stats and
        /// segment lines only when final is set.
        /// </summary>
        static void WriteMeta(bool final, string folderOverride = null, string why = null)
        {
            var sb = new StringBuilder();
            sb.AppendLine("STRAFTAT Telemetry recording, recorder " + TelemetryPlugin.Version + ", game " + Application.version + ", started " + _startedAt.ToString("yyyy-MM-dd HH:mm:ss"));
            // Ping is -1 when Net can't read it.
            sb.AppendLine("anonymized=" + (TelemetryPlugin.Anonymize.Value ? "1" : "0") + " sampleRate=" + TelemetryPlugin.SampleRate.Value + " role=" + Net.Role() + " ping=" + Net.PingMs());
            // Checks whether a plugin with this GUID was loaded by the chainloader.
            if (BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey("com.straftatbots.offlinebots"))
                sb.AppendLine("NOTE: the Offline Bots mod is installed (opponents named botN are bots).");
            if (final)
            {
                sb.AppendLine();
                sb.AppendLine("ended " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " (" + why + "), " + (_sampledSeconds / 60f).ToString("F1") + " min recorded, " + _marks + " marks");
                sb.AppendLine(Cost.Summary());
                sb.AppendLine("your kill feed: " + _kills + " kills, " + _deaths + " deaths, " + _roundsWon + " round wins");
                float[] end = Sampler.ReadStats();
                if (Labels.Values.Any(l => l.StartsWith("bot"))) sb.AppendLine("NOTE: offline bots run on your PC, so the game's kill/death/suicide/air-time counters below include the bots' too (hit counters are yours).");
                // Skipped if either snapshot is null. Counters whose names start with "time" are
                // printed as seconds with one decimal; the rest are rounded to whole numbers.
                if (_statsAtStart != null && end != null)
                    sb.AppendLine("game stat counters this match: " + string.Join(" ", Sampler.StatNames.Select((n, i) => n.StartsWith("time") ? n + "=" + (end[i] - _statsAtStart[i]).ToString("F1") + "s" : n + "=" + Mathf.RoundToInt(end[i] - _statsAtStart[i]))));
                sb.AppendLine("players: " + (Labels.Count == 0 ? "none seen" : string.Join(", ", Labels.Values)));
                sb.AppendLine("maps:");
                foreach (string l in SegmentLines) sb.AppendLine("  " + l);
            }
            File.WriteAllText(Path.Combine(folderOverride ?? _folder, "match.txt"), sb.ToString());
        }

        // ---------------------------------------------------------------- overhead measurement

        // The recorder has to be free: measured live, and written into the match file so a
        // tester can see whether the figures are healthy. Anything over ~1 ms in a frame is a
        // hitch a player can feel, so those are counted separately.
        internal static class Cost
        {
            /// <summary>
            /// Totals since Reset; _gc0 is the gen-0 collection count taken then as a baseline.
            /// </summary>
            static long _frames, _over05, _over1, _over2;
            static double _sum, _max;
            static int _gc0;
            public static void Reset() { _frames = _over05 = _over1 = _over2 = 0; _sum = _max = 0; _gc0 = GC.CollectionCount(0); Sections.Clear(); }
            public static long Now() { return Stopwatch.GetTimestamp(); }
            /// <summary>
            /// Converts Stopwatch ticks to milliseconds.
            /// </summary>
            static readonly double TickMs = 1000.0 / Stopwatch.Frequency;
            static readonly Dictionary<string, Sec> Sections = new Dictionary<string, Sec>();
            class Sec { public double Sum, Max; public long RunCount, Over1; }
            // Per-part timing: which bit of the recorder is actually costing.
            public static long Section(string name, long since)
            {
                long now = Now(); double ms = (now - since) * TickMs;
                Sec s; Sections.TryGetValue(name, out s); if (s == null) Sections[name] = s = new Sec();
                s.Sum += ms; s.RunCount++; if (ms > s.Max) s.Max = ms; if (ms > 1) s.Over1++;
                return now;
            }
            /// <summary>
            /// The thresholds overlap: a 1.5 ms frame counts in the 0.5 and 1 ms buckets but not
            /// the 2 ms one.
            /// </summary>
            public static void Add(long ticks)
            {
                double ms = ticks * TickMs;
                _frames++; _sum += ms; if (ms > _max) _max = ms;
                if (ms > 0.5) _over05++;
                if (ms > 1.0) _over1++;
                if (ms > 2.0) _over2++;
            }
            public static string Summary()
            {
                // Returning early avoids dividing by zero frames.
                if (_frames == 0) return "recorder cost: no frames";
                var inv = CultureInfo.InvariantCulture;
                string r = "recorder cost per frame: avg " + (_sum / _frames).ToString("0.000", inv)
                    + " ms, max " + _max.ToString("0.00", inv)
                    + " ms, frames over 0.5/1/2 ms: " + _over05 + "/" + _over1 + "/" + _over2 + " of " + _frames
                    + "; garbage collections in the whole game during the match: " + (GC.CollectionCount(0) - _gc0);
                // Sections are listed by total time, largest first.
                r += "\n  by part: " + string.Join("; ", Sections.OrderByDescending(k => k.Value.Sum).Select(k => k.Key + " avg "
                    + (k.Value.Sum / Math.Max(1, k.Value.RunCount)).ToString("0.000", inv) + " ms (max " + k.Value.Max.ToString("0.00", inv) + ", "
                    + k.Value.Over1 + " over 1 ms, " + k.Value.RunCount + " runs)"));
                return r;
            }
        }
    }

    // --------------------------------------------------------------- network info

    // Host/server/client and connection quality, read by property names so this runs on any
    // STRAFTAT version: host = a host or server instance is up at all.
    internal static class Net
    {
        /// <summary>
        /// Keyed by the type's full name plus the property name. Null lookups are stored too, so a
        /// missing property is not searched again.
        /// </summary>
        static readonly Dictionary<string, PropertyInfo> Props = new Dictionary<string, PropertyInfo>();
        static Type _finder;
        /// <summary>
        /// A null result is not cached, so the type lookup is retried on every access until it
        /// succeeds.
        /// </summary>
        static Type Finder { get { return _finder ?? (_finder = AccessFinder()); } }
        static Type AccessFinder()
        {
            try { return AccessTools.TypeByName("FishNet.InstanceFinder"); }
            catch { return null; }
        }
        /// <summary>
        /// With o null and t given, reads a static property; with t null, reads an instance
        /// property of o's runtime type. Any exception yields null.
        /// </summary>
        static object Prop(object o, Type t, string name)
        {
            try { Type tt = t ?? o.GetType(); string key = tt.FullName + "." + name; PropertyInfo pi; if (!Props.TryGetValue(key, out pi)) Props[key] = pi = AccessTools.Property(tt, name); return pi != null ? pi.GetValue(o, null) : null; }
            catch { return null; }
        }
        public static string Role()
        {
            // The first property name is tried, then the second as a fallback.
            object h = Prop(null, Finder, "IsHostStarted") ?? Prop(null, Finder, "IsHost");
            // Matches only a boxed true; null or missing properties fall through, so the result
            // defaults to "client".
            if (h is true) return "host";
            object s = Prop(null, Finder, "IsServerStarted") ?? Prop(null, Finder, "IsServer");
            if (s is true) return "server";
            return "client";
        }
        public static long PingMs()
        {
            object tm = Prop(null, Finder, "TimeManager");
            if (tm == null) return -1;
            object rtt = Prop(tm, null, "RoundTripTime");
            // Convert accepts any numeric type here; -1 means unknown.
            try { return rtt != null ? Convert.ToInt64(rtt) : -1; } catch { return -1; }
        }
    }

    // ------------------------------------------------------------------- input/UI

    internal class TelemetryRunner : MonoBehaviour
    {
        /// <summary>
        /// Kept static so the static Session can post notices through Notify.
        /// </summary>
        static TelemetryRunner _instance;
        float _noticeUntil;
        string _notice;
        GUIStyle _style, _small;

        public static void Create()
        {
            if (_instance != null) return;
            var go = new GameObject("StraftatTelemetryRunner");
            // The object survives scene changes and stays hidden from the hierarchy.
            go.hideFlags = HideFlags.HideAndDontSave;
            DontDestroyOnLoad(go);
            _instance = go.AddComponent<TelemetryRunner>();
            _instance.Notice("STRAFTAT Telemetry " + TelemetryPlugin.Version + ": " +
                (TelemetryPlugin.AutoRecord.Value ? "recording your matches automatically" : "press " + TelemetryPlugin.PauseKey.Value + " to record")
                + ".  " + TelemetryPlugin.PauseKey.Value + " pause/resume   " + TelemetryPlugin.MarkKey.Value + " mark a moment   " + TelemetryPlugin.FolderKey.Value + " open recordings", 14);
        }

        public static void Notify(string text, float seconds = 8f)
        {
            if (_instance != null) _instance.Notice(text, seconds);
        }

        /// <summary>
        /// Only one notice is shown; a new one replaces the old. Unscaled time keeps it independent
        /// of the game's time scale.
        /// </summary>
        void Notice(string text, float seconds) { _notice = text; _noticeUntil = Time.unscaledTime + seconds; }

        /// <summary>
        /// Keys are read before Tick, so a pause pressed this frame already skips this frame's
        /// sample. Exceptions are logged so Update keeps running on later frames.
        /// </summary>
        void Update()
        {
            try
            {
                if (TelemetryPlugin.PauseKey.Value.IsDown()) Session.TogglePause();
                if (TelemetryPlugin.MarkKey.Value.IsDown()) Session.Mark();
                if (TelemetryPlugin.FolderKey.Value.IsDown()) OpenFolder();
                Session.Tick();
            }
            catch (Exception e) { TelemetryPlugin.Log.LogError("Update: " + e); }
        }

        static void OpenFolder()
        {
            // Tries Explorer first and falls back to a file URL; the notice is shown either way.
            try { Process.Start("explorer.exe", "\"" + TelemetryPlugin.RecordingsDir + "\""); }
            catch (Exception e)
            {
                try { Application.OpenURL("file:///" + TelemetryPlugin.RecordingsDir.Replace('\\', '/')); }
                catch { TelemetryPlugin.Log.LogWarning("Couldn't open the folder: " + e.Message); }
            }
            Notify("Recordings: " + TelemetryPlugin.RecordingsDir, 6);
        }

        void OnGUI()
        {
            // Styles are built lazily here because GUI.skin can only be used inside OnGUI.
            if (_style == null)
            {
                _style = new GUIStyle(GUI.skin.label) { fontSize = 14, fontStyle = FontStyle.Bold, alignment = TextAnchor.UpperRight };
                _small = new GUIStyle(GUI.skin.label) { fontSize = 13, alignment = TextAnchor.UpperLeft, wordWrap = true };
            }
            if (TelemetryPlugin.ShowIndicator.Value && Session.InMatch)
            {
                string txt = Session.Paused ? "REC paused (" + TelemetryPlugin.PauseKey.Value + ")" : "● REC";
                var r = new Rect(Screen.width - 260, 6, 250, 22);
                Shadowed(r, txt, _style, Session.Paused ? new Color(0.75f, 0.75f, 0.75f, 0.8f) : new Color(1f, 0.25f, 0.25f, 0.85f));
            }
            if (_notice != null && Time.unscaledTime < _noticeUntil)
                Shadowed(new Rect(10, 8, Mathf.Min(900, Screen.width - 290), 60), _notice, _small, Color.white);
        }

        /// <summary>
        /// Draws a black copy offset by one pixel with the same alpha, then the coloured text, and
        /// restores GUI.color so other GUI code is unaffected.
        /// </summary>
        static void Shadowed(Rect r, string text, GUIStyle s, Color c)
        {
            var old = GUI.color;
            GUI.color = new Color(0, 0, 0, c.a);
            GUI.Label(new Rect(r.x + 1, r.y + 1, r.width, r.height), text, s);
            GUI.color = c;
            GUI.Label(r, text, s);
            GUI.color = old;
        }

        /// <summary>
        /// Both handlers call EndMatch; whichever runs second returns early because InMatch is
        /// already false.
        /// </summary>
        void OnApplicationQuit() { try { Session.EndMatch("game closed", synchronous: true); } catch { } }
        void OnDestroy() { try { Session.EndMatch("shutting down", synchronous: true); } catch { } }
    }
}
