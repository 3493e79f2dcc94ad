/*
 * Records one player's movement, items, combat and sightings of other players for a single map,
 * writing a CSV row at a set rate and a timestamped event log. The owner calls Tick once per frame
 * and Close once at the end. Tick first finds or re-binds the local body through EnsureSelf,
 * rescans other players about once a second, then runs Detect. Detect compares each frame with the
 * _was* fields of the frame before and writes an event line for each change. When the row timer is
 * due, Tick runs UpdateOthers and then WriteRow. Raycast helpers share one static hit buffer, and
 * item names pass through a static cache.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;
using Object = UnityEngine.Object;

namespace StraftatTelemetry
{
    // Records one map: a CSV row at the sample rate, plus a text file of events
    // (slides, jumps, wall jumps, items, shots, hits, other players coming into view).
    internal class Sampler
    {
        /// <summary>
        /// Map name given at construction; it appears in the summary line and is part of the key
        /// that limits WEAPON PARAMS dumps to once per weapon name and map.
        /// </summary>
        public readonly string Map;
        /// <summary>
        /// Sequence number shown as "#n" in the events header and in SummaryLine.
        /// </summary>
        private readonly int _index;
        /// <summary>
        /// Both writers are set to null by Close, and Tick and Event test for null, so calls after
        /// Close do nothing.
        /// </summary>
        private LineWriter _csv;
        private LineWriter _ev;
        /// <summary>
        /// Time.time at construction; Now subtracts it, so both files count seconds from map start.
        /// </summary>
        private readonly float _t0;
        /// <summary>
        /// Kept in raw Time.time, not map-relative, because Tick compares it directly with
        /// Time.time.
        /// </summary>
        private float _nextRow;      // game time of the next row
        /// <summary>
        /// -1 means no row written yet, so the first row adds nothing to SampledSeconds.
        /// </summary>
        private float _lastRowAt = -1f;
        /// <summary>
        /// Example: rows written at 1.0 s and then 3.0 s add 0.5, not 2.0, so a long hitch or pause
        /// between rows is not counted as recorded time.
        /// </summary>
        public float SampledSeconds; // summed row by row, gaps capped at 0.5 s
        /// <summary>
        /// Totals for SummaryLine; _frames counts only ticks where a body of our own was found.
        /// </summary>
        private int _rows, _frames, _events;
        /// <summary>
        /// _others holds every tracked opponent, while _slots is a reused buffer that WriteRow
        /// sorts by distance each row.
        /// </summary>
        private readonly List<OpponentState> _others = new List<OpponentState>();
        private readonly List<OpponentState> _slots = new List<OpponentState>();
        /// <summary>
        /// Time.time of the next player scan; EnsureSelf sets it to 0 on a new body so the next
        /// tick scans at once.
        /// </summary>
        private float _scanAt;

        /// <summary>
        /// The body being recorded; when a different controller is found, EnsureSelf rebinds all of
        /// the fields below.
        /// </summary>
        private FirstPersonController _self;
        private PlayerPickup _pk;
        private PlayerHealth _hp;
        /// <summary>
        /// Root transform of our body; raycast helpers skip every collider under it.
        /// </summary>
        private Transform _selfRoot;
        /// <summary>
        /// Number of bodies seen this map; the first one also triggers the PLAYER PARAMS dump.
        /// </summary>
        private int _bodies;

        // Where we were last frame, for the velocity when the character controller is off
        private Vector3 _prevPos;
        /// <summary>
        /// Time.time of _prevPos, used to turn displacement into velocity.
        /// </summary>
        private float _prevPosT;
        /// <summary>
        /// Velocity from the latest Detect; HSpeed, Ground and WriteRow all read this value instead
        /// of measuring again.
        /// </summary>
        private Vector3 _vel;
        /// <summary>
        /// One builder reused for every CSV row, cleared by setting Length to 0.
        /// </summary>
        private readonly StringBuilder _row = new StringBuilder(1024);

        // Last observed state, to tell "just now" from "half a second ago"
        private bool _wasGrounded, _wasSliding, _wasSlope, _wasCanWall, _wasLadder, _wasCrouch, _wasJump, _wasFire, _wasZoom;
        /// <summary>
        /// Wall-jump count from last frame; any rise means at least one new wall jump.
        /// </summary>
        private int _wasWallJumps;
        /// <summary>
        /// Slide timer from last frame; a rise of more than 0.4 s in one frame is read as a new
        /// slide.
        /// </summary>
        private float _prevSlideTimer;
        /// <summary>
        /// _slideEndAt starts at -10 so the "slide ended within 0.2 s" test cannot hold at map
        /// start; -1 for crouch and jump means no press seen yet.
        /// </summary>
        private float _airSince, _slideSince, _slideEndAt = -10f, _slopeSince, _canWallSince, _crouchAt = -1f, _jumpAt = -1f, _zoomAt;
        /// <summary>
        /// Starting at -10 puts the last shot, attack and boost far in the past, so the 0.5 s and
        /// 0.6 s windows are closed at first.
        /// </summary>
        private float _lastShotAt = -10f, _lastAttackAt = -10f, _lastBoostAt = -10f;
        /// <summary>
        /// Weapon name and aim error from the latest shot, quoted later in opponent DAMAGE lines;
        /// -1 means no opponent was around.
        /// </summary>
        private string _lastShotWeapon = "-";
        private float _lastShotErr = -1f;

        // Horizontal speeds of the last 0.12 s
        private readonly Queue<KeyValuePair<float, float>> _hsHist = new Queue<KeyValuePair<float, float>>();
        /// <summary>
        /// _groundedAt is when we last touched down; _takeoffSpeed is the horizontal speed at the
        /// last counted take-off.
        /// </summary>
        private float _groundedAt, _takeoffSpeed;
        private Vector3 _takeoffPos, _slideStartPos, _slopeStartPos;
        /// <summary>
        /// Entry and peak speeds of the current slide or slope slide, reported when it ends;
        /// _slopeMax3 tracks the 3D speed.
        /// </summary>
        private float _slideStartSpeed, _slideMax, _slopeStartSpeed, _slopeMax, _slopeMax3;

        // A jump or a wall jump is logged 0.15 s later, together with the speed it led to.
        private class PendingAfter { public float At; public string Line; public float SpeedBefore; }
        /// <summary>
        /// Null when nothing is waiting; Detect writes it once Time.time reaches At.
        /// </summary>
        private PendingAfter _pending;

        // Left the ground without a jump: logged after 0.12 s if we are still in the air.
        private bool _leftGroundPending;
        /// <summary>
        /// Speed and input text captured at the moment of leaving the ground, written only if the
        /// airborne check later passes.
        /// </summary>
        private float _leftGroundSpeed;
        private string _leftGroundInputs;

        /// <summary>
        /// Per-map totals shown in SummaryLine.
        /// </summary>
        private int _slides, _slideJumps, _wallJumps, _jumps, _shots, _hitsDealt, _boosts, _pickups, _drops;
        /// <summary>
        /// int.MinValue means no known previous ammo, so the first frame of holding a weapon never
        /// counts as a shot.
        /// </summary>
        private int _rightAmmo = int.MinValue, _leftAmmo = int.MinValue;
        /// <summary>
        /// -1 means health not read yet, so the first reading cannot appear as damage.
        /// </summary>
        private float _prevHealth = -1f;
        /// <summary>
        /// Objects held in each hand last frame; Items compares them with the current ones to find
        /// switches, drops and pickups.
        /// </summary>
        private GameObject _right, _left;

        // Own dropped objects, so that re-grabbing them can be logged.
        private class Dropped { public GameObject Go; public string Name; public float At; public Vector3 Pos, DropPos; public float Height; }
        /// <summary>
        /// Own drops younger than 4 s; a pickup matching an entry is reported as a re-grab.
        /// </summary>
        private readonly List<Dropped> _dropped = new List<Dropped>();
        /// <summary>
        /// Keys of the form "map|name"; HashSet.Add returns false for a key already present, which
        /// blocks a repeat dump.
        /// </summary>
        private readonly HashSet<string> _dumpedWeapons = new HashSet<string>();
        /// <summary>
        /// Name of the last item that vanished from a hand without a drop, quoted when a hit
        /// counter rises while the right hand is empty.
        /// </summary>
        private string _lastGoneItem = "-";

        /// <summary>
        /// The actions and the exact delegate instances are kept so that Unsubscribe can remove the
        /// same handlers it added.
        /// </summary>
        private InputAction _aInteract, _aDrop, _aChange;
        private Action<InputAction.CallbackContext> _onInteract, _onDrop, _onChange;

        /// <summary>
        /// Scratch list reused by ScanPlayers to avoid allocating on every scan.
        /// </summary>
        private readonly List<FirstPersonController> _found = new List<FirstPersonController>();
        /// <summary>
        /// Accessors for named fields of FirstPersonController; each is null if the field could not
        /// be bound, and Get then returns its fallback.
        /// </summary>
        private static readonly AccessTools.FieldRef<FirstPersonController, Vector3> WallNormalR = Ref<Vector3>("wallPointNormal");
        private static readonly AccessTools.FieldRef<FirstPersonController, bool> LadderR = Ref<bool>("onLadder");
        private static readonly AccessTools.FieldRef<FirstPersonController, float> SlideTimerR = Ref<float>("slideTimer");
        private static readonly AccessTools.FieldRef<FirstPersonController, float> SlideResetR = Ref<float>("slideResetTimer");
        private static readonly AccessTools.FieldRef<FirstPersonController, bool> FuncSprintR = Ref<bool>("funcSprint");
        /// <summary>
        /// Reflection handles for the pickup script's input actions; Subscribe reads them through
        /// the object-based Get.
        /// </summary>
        private static readonly FieldInfo InteractF = AccessTools.Field(typeof(PlayerPickup), "interact");
        private static readonly FieldInfo DropF = AccessTools.Field(typeof(PlayerPickup), "drop");
        private static readonly FieldInfo ChangeF = AccessTools.Field(typeof(PlayerPickup), "change");
        /// <summary>
        /// Ascending distance, so after sorting the nearest opponent is first.
        /// </summary>
        private static readonly Comparison<OpponentState> ByDist = (a, b) => a.Dist.CompareTo(b.Dist);
        /// <summary>
        /// One shared buffer for Ray, LineOfSight and HeightAboveGround; each reads it straight
        /// after its own cast, and a cast keeps at most 24 hits.
        /// </summary>
        private static readonly RaycastHit[] Hits = new RaycastHit[24];
        /// <summary>
        /// In two's complement -5 is ~4, meaning every bit set except bit 2.
        /// </summary>
        private const int TargetMask = -5;   // every layer but Ignore Raycast

        /// <summary>
        /// Per-opponent state carried between rows: smoothed velocity, aim angles, visibility with
        /// its timing, held item and ammo, and health, which together drive the OPP SHOT, SEEN, ON
        /// TARGET, REACTION and DAMAGE events.
        /// </summary>
        private class OpponentState
        {
            public FirstPersonController F;
            public PlayerHealth H;
            public PlayerPickup Pk;
            public string Label;
            public Vector3 PrevPos;
            public float PrevPosT;
            public Vector3 Vel;
            public bool Visible;
            /// <summary>
            /// When Visible last flipped; a new SEEN line needs more than 0.6 s since then.
            /// </summary>
            public float VisibleChangedAt;
            public float SeenErr;
            /// <summary>
            /// Each flag is reset when a SEEN event fires, so every sighting gets at most one
            /// REACTION and one ON TARGET line.
            /// </summary>
            public bool ReactShot, ReactAim;
            /// <summary>
            /// AimErr and AimErrChest are degrees between our view and their head or chest;
            /// AimsAtMe is degrees between their view and our eye.
            /// </summary>
            public float AimErr, AimErrChest, Dist, AimsAtMe;
            public GameObject ItemGo;
            public int Shots;
            /// <summary>
            /// PlayerId from their client, passed to Session.Label.
            /// </summary>
            public int Id = -1;
            public float PrevHealth = -1f;
            /// <summary>
            /// -1 until first seen; ON TARGET additionally requires a value above 0.
            /// </summary>
            public float SeenAt = -1f;
            public string Item = "-";
            /// <summary>
            /// int.MinValue while nothing is held, so the first held weapon is never counted as a
            /// shot.
            /// </summary>
            public int ItemAmmo = int.MinValue;
        }

        /// <summary>
        /// Null when the field does not exist; Get then returns its fallback, so a missing field
        /// gives a default value instead of an exception.
        /// </summary>
        private static AccessTools.FieldRef<FirstPersonController, T> Ref<T>(string name)
        {
            try { return AccessTools.FieldRefAccess<FirstPersonController, T>(name); }
            catch { return null; }
        }

        /// <summary>
        /// Returns the fallback when the accessor or the controller is null, or when the read
        /// throws.
        /// </summary>
        private static T Get<T>(AccessTools.FieldRef<FirstPersonController, T> r, FirstPersonController f, T fallback)
        {
            try { return r != null && f != null ? r(f) : fallback; } catch { return fallback; }
        }

        /// <summary>
        /// Also falls back when the stored value is not a T, for example a null reference or a
        /// value of another type.
        /// </summary>
        private static T Get<T>(FieldInfo f, object o, T fallback)
        {
            try { return f != null && o != null && f.GetValue(o) is T t ? t : fallback; }
            catch { return fallback; }
        }

        /// <summary>
        /// Reads a button or axis as a float; a null action or a failed read gives 0.
        /// </summary>
        private static float Read(InputAction a)
        {
            try { return a != null ? a.ReadValue<float>() : 0f; }
            catch { return 0f; }
        }

        // The stat counters the game keeps in Settings.
        internal static readonly string[] StatNames =
        {
            "headshotsAmount", "bodyshotsAmount", "killsAmount", "deathsAmount", "suicidesAmount",
            "noscope", "rocketJumps", "taserShots", "propKills", "windowsBroken", "potsBroken",
            "ragdollsThrownAway", "tauntsAmount", "roundsWon", "roundsLost", "gamesWon", "gamesLost",
            "timeSpentInAir", "timeSpentOnGround", "timeSpentInGame"
        };

        /// <summary>
        /// Allocates a fresh array in StatNames order, or returns null when Settings.Instance is
        /// not available.
        /// </summary>
        internal static float[] ReadStats()
        {
            var a = new float[StatNames.Length];
            return ReadStats(a) ? a : null;
        }

        /// <summary>
        /// Fills indexes 0 to 19 in StatNames order, so a must hold at least 20 entries; returns
        /// false without touching a when Settings.Instance is null.
        /// </summary>
        internal static bool ReadStats(float[] a)
        {
            var s = Settings.Instance;
            if (s == null) return false;
            a[0] = s.headshotsAmount; a[1] = s.bodyshotsAmount; a[2] = s.killsAmount; a[3] = s.deathsAmount;
            a[4] = s.suicidesAmount; a[5] = s.noscope; a[6] = s.rocketJumps; a[7] = s.taserShots;
            a[8] = s.propKills; a[9] = s.windowsBroken; a[10] = s.potsBroken; a[11] = s.ragdollsThrownAway;
            a[12] = s.tauntsAmount; a[13] = s.roundsWon; a[14] = s.roundsLost; a[15] = s.gamesWon;
            a[16] = s.gamesLost; a[17] = s.timeSpentInAir; a[18] = s.timeSpentOnGround; a[19] = s.timeSpentInGame;
            return true;
        }

        // Invariant culture, so a decimal comma never breaks the CSV
        private static string F(float v) => float.IsNaN(v) || float.IsInfinity(v) ? "" : v.ToString("0.###", CultureInfo.InvariantCulture);
        /// <summary>
        /// F1 writes "?" for NaN or infinity where F writes an empty cell; F2 has no such check.
        /// </summary>
        private static string F1(float v) => float.IsNaN(v) || float.IsInfinity(v) ? "?" : v.ToString("0.0", CultureInfo.InvariantCulture);
        private static string F2(float v) => v.ToString("0.00", CultureInfo.InvariantCulture);

        /// <summary>
        /// Opens both files, writes the CSV header and the event preamble, and logs map gravity,
        /// time scale and special-object counts; _t0 is taken here, so event time 0 is construction
        /// time.
        /// </summary>
        public Sampler(string basePath, string map, int index)
        {
            Map = map; _index = index;
            _t0 = Time.time;
            _csv = new LineWriter(basePath + "_samples.csv");
            _ev = new LineWriter(basePath + "_events.txt");
            _csv.WriteLine(Header());
            // Uses local wall-clock time, unlike every other time in the files, which is relative
            // to _t0.
            _ev.WriteLine($"STRAFTAT telemetry events, map {map} (#{index}), started {DateTime.Now:yyyy-MM-dd HH:mm:ss}, recorder {TelemetryPlugin.Version}, game {Application.version}");
            _ev.WriteLine("Times: seconds since this map started (same clock as the samples file). Angles in degrees. Speeds: horizontal m/s unless marked 3D.");
            _ev.WriteLine();
            Event($"MAP {map}: gravity {F1(Physics.gravity.y)}, timeScale {F2(Time.timeScale)}, {MapFeatures()}");
        }

        /// <summary>
        /// Column order must match the Append order in WriteRow exactly; every opponent slot has 17
        /// columns.
        /// </summary>
        private string Header()
        {
            var sb = new StringBuilder(
                "t,x,y,z,vx,vy,vz,speed3d,hspeed,grounded,yaw,pitch,moveX,moveY,jump,runKey,sprintMode,crouch,leanL,leanR,fire1,fire2,zoom,reload," +
                "isSprinting,isCrouching,isAiming,sliding,slideTimer,slideCooldown,slopeCrouchSlide,slopeSteepSlide,ice,canWallJump,wallJumps," +
                "maxWallJumps,wallNx,wallNz,ladder,forceFactor,groundAngle,downhill,headroom,wallAheadLow,wallAheadHigh,health,right,rightAmmo,left,leftAmmo,timeScale");
            // With MaxOpponents 2 this appends p1 through p1aimsAtMe and then the same 17 names
            // for p2, 34 columns in all.
            for (int i = 1; i <= TelemetryPlugin.MaxOpponents.Value; i++)
                sb.Append($",p{i},p{i}x,p{i}y,p{i}z,p{i}vx,p{i}vy,p{i}vz,p{i}yaw,p{i}pitch,p{i}height,p{i}health,p{i}item,p{i}visible,p{i}dist,p{i}aimErrHead,p{i}aimErrChest,p{i}aimsAtMe");
            return sb.ToString();
        }

        /// <summary>
        /// Counts the event and prefixes map time; 7.5 s prints as [007.50].
        /// </summary>
        public void Event(string text)
        {
            if (_ev == null) return;
            _events++;
            _ev.WriteLine($"[{Now:000.00}] {text}");
        }

        // Seconds since map start
        private float Now => Time.time - _t0;

        // ---- one frame ----

        public void Tick()
        {
            // Null after Close, so a late Tick writes nothing.
            if (_csv == null) return;

            // Cost stopwatch
            var cwatch = Session.Cost.Now();

            // Each Section call is given the previous stopwatch value and returns the one the next
            // section starts from.
            bool own = EnsureSelf();
            cwatch = Session.Cost.Section("finding you / spawn snapshot", cwatch);
            // With no body there is no detection and no row, and the frame is not counted.
            if (!own) return;
            _frames++;

            // Other players about once per second
            if (Time.time >= _scanAt)
            {
                // The next scan is due one second after this one, however long the scan itself
                // took.
                _scanAt = Time.time + 1f;
                ScanPlayers();
                cwatch = Session.Cost.Section("player scan", cwatch);
            }

            // Every change of state, every frame
            try { Detect(); } catch (Exception e) { Warn("detect", e); }
            // Detect runs every frame so that one-frame state changes are not missed, while rows
            // are written only at the sample rate.
            cwatch = Session.Cost.Section("movement/items/hits", cwatch);

            // The movement sampling rate
            if (Time.time >= _nextRow)
            {
                // The rate is clamped to at least 10 rows/s: 50 gives 0.02 s and 5 gives 0.1 s.
                float every = 1f / Mathf.Max(10, TelemetryPlugin.SampleRate.Value);
                // Stays on the grid normally, but after a hitch it restarts from now instead of
                // catching up; with _nextRow 10.00, every 0.02 and a frame at 10.30, the next row
                // is due at max(10.02, 10.31) = 10.31.
                _nextRow = Math.Max(_nextRow + every, Time.time + every * 0.5f);
                // UpdateOthers runs first so the row's distances, aim errors and visibility are
                // from this frame.
                try { UpdateOthers(); cwatch = Session.Cost.Section("other players + sight", cwatch); WriteRow(); Session.Cost.Section("samples row", cwatch); }
                catch (Exception e) { Warn("row", e); }
            }
        }

        private float _warnAt;
        /// <summary>
        /// Logs at most one warning per 10 s across all call sites; the ones in between are
        /// dropped.
        /// </summary>
        private void Warn(string where, Exception e)
        {
            if (Time.time < _warnAt) return;
            _warnAt = Time.time + 10f;
            TelemetryPlugin.Log.LogWarning("Telemetry " + where + ": " + e.Message);
        }

        // ---- you ----

        private bool EnsureSelf()
        {
            // Prefers the game's localPlayer; when that is missing or inactive, it falls back to a
            // search throttled to once per 2 s.
            var s = Settings.Instance;
            FirstPersonController c = s != null ? s.localPlayer : null;
            if (c == null || !c.gameObject.activeInHierarchy) c = FindOwnBody();
            if (c == null || !c.gameObject.activeInHierarchy) return false;
            // A different controller means a new body, for example after a respawn, so hooks and
            // per-body state are rebuilt.
            if (c != _self)
            {
                // Detaches from the previous body's actions before their references are replaced.
                Unsubscribe();
                _self = c;
                _selfRoot = c.transform.root;
                _pk = c.playerPickupScript != null ? c.playerPickupScript : c.GetComponentInChildren<PlayerPickup>();
                _hp = c.GetComponent<PlayerHealth>() ?? c.GetComponentInParent<PlayerHealth>();
                _bodies++;
                ResetSelf();
                Subscribe();
                // Forces a player scan on the next tick so opponents are known straight after
                // spawning.
                _scanAt = 0f;
                Event($"SPAWN #{_bodies} at ({F1(c.transform.position.x)},{F1(c.transform.position.y)},{F1(c.transform.position.z)}), yaw {F1(c.transform.eulerAngles.y)}");
                if (_bodies == 1) Event("PLAYER PARAMS: " + Fields(c, 80));        // first spawn only
                Event("MAP ITEMS: " + WorldItems());
            }
            return true;
        }

        private float _findAt;
        /// <summary>
        /// Returns an active, non-bot controller whose PlayerValues client is our ClientInstance;
        /// returns null without searching if the last search was under 2 s ago.
        /// </summary>
        private FirstPersonController FindOwnBody()
        {
            if (Time.time < _findAt) return null;
            _findAt = Time.time + 2f;
            var me = ClientInstance.Instance;
            foreach (var f in Object.FindObjectsOfType<FirstPersonController>())
            {
                if (f == null || !f.gameObject.activeInHierarchy || Session.IsBot(f)) continue;
                var pv = f.GetComponent<PlayerValues>();
                if (pv != null && me != null && pv.sync___get_value_playerClient() == me) return f;
            }
            return null;
        }

        private void ResetSelf()
        {
            // Seeds the last-frame flags from the current state so a fresh body does not produce
            // spurious LAND, wall-jump or ladder events; clearing the hands makes items held at
            // spawn appear as PICKUP next frame.
            var c = _self;
            _wasGrounded = c.isGrounded; _wasSliding = false; _wasSlope = false; _wasCanWall = c.CanWallJump;
            _wasWallJumps = c.wallJumpsCount; _wasLadder = Get(LadderR, c, false);
            _groundedAt = _canWallSince = _slideSince = _airSince = Time.time;
            _takeoffPos = _prevPos = c.transform.position; _prevPosT = Time.time; _vel = Vector3.zero;
            _pending = null; _leftGroundPending = false;
            _right = _left = null; _rightAmmo = _leftAmmo = int.MinValue; _prevHealth = -1f; _hsHist.Clear();
        }

        /// <summary>
        /// Hooks the pickup script's interact, drop and switch actions so that each press writes a
        /// KEY event.
        /// </summary>
        private void Subscribe()
        {
            if (_pk == null) return;
            try
            {
                // The actions come from fields of the pickup script; any that is missing stays
                // null and is not hooked.
                _aInteract = Get<InputAction>(InteractF, _pk, null); _aDrop = Get<InputAction>(DropF, _pk, null); _aChange = Get<InputAction>(ChangeF, _pk, null);
                _onInteract = ctx => KeyEvent("interact"); _onDrop = ctx => KeyEvent("drop"); _onChange = ctx => KeyEvent("switch");
                if (_aInteract != null) _aInteract.performed += _onInteract;     // handlers exit immediately while paused, so no pause checks here
                if (_aDrop != null) _aDrop.performed += _onDrop;
                if (_aChange != null) _aChange.performed += _onChange;
            }
            catch (Exception e) { Warn("subscribe", e); }
        }

        /// <summary>
        /// Removes the handlers added by Subscribe and clears the action references, so a second
        /// call does nothing.
        /// </summary>
        private void Unsubscribe()
        {
            try
            {
                if (_aInteract != null && _onInteract != null) _aInteract.performed -= _onInteract;
                if (_aDrop != null && _onDrop != null) _aDrop.performed -= _onDrop;
                if (_aChange != null && _onChange != null) _aChange.performed -= _onChange;
            }
            catch { }
            _aInteract = _aDrop = _aChange = null;
        }

        /// <summary>
        /// Runs from input callbacks outside Tick; logs the key with the held items, speed, air
        /// time and anything hit within 6 m along the view, naming items by their item name and
        /// other objects by collider name.
        /// </summary>
        private void KeyEvent(string key)
        {
            if (Session.Paused || _ev == null || _self == null) return;
            try
            {
                var cam = Cam();
                var look = cam != null && Ray(cam.position, cam.forward, 6f, out var h)
                    ? (h.collider.GetComponentInParent<ItemBehaviour>() != null
                        ? $", looking at {ItemName(h.collider.GetComponentInParent<ItemBehaviour>().gameObject)} {F1(h.distance)} m away"
                        : $", looking at {h.collider.name} {F1(h.distance)} m away")
                    : "";
                Event($"KEY {key}: holding {ItemName(_right)}/{ItemName(_left)}, speed {F1(HSpeed())}, {(_self.isGrounded ? "grounded" : "airborne " + F2(Time.time - _airSince) + " s")}{look}");
            }
            catch { }
        }

        // ---- movement / items / health ----

        private float HSpeed() => new Vector2(_vel.x, _vel.z).magnitude;

        /// <summary>
        /// Per-frame change detection. It builds velocity and inputs, compares them with the _was*
        /// fields to write events, updates items, health and game counters, and copies the current
        /// flags into _was* only at the end so every test above sees last frame's state.
        /// </summary>
        private void Detect()
        {
            var c = _self;
            var cc = c.characterController;
            var pos = c.transform.position;

            // Velocity from the character controller; while it is off, from the
            // displacement since the last frame.
            float dt = Time.time - _prevPosT;
            // Guards against a zero time step when called twice in one frame time; _vel then keeps
            // its previous value.
            if (dt > 0.0001f)
            {
                Vector3 computed = (pos - _prevPos) / dt;
                // The controller's velocity is used while it is enabled; otherwise the position
                // change is used, which also counts a teleport as speed.
                _vel = cc != null && cc.enabled ? cc.velocity : computed;
            }
            _prevPos = pos; _prevPosT = Time.time;

            var v = _vel;
            float hs = new Vector2(v.x, v.z).magnitude;
            float yaw = c.transform.eulerAngles.y;
            var cam = Cam();
            float pitch = cam != null ? cam.eulerAngles.x : 0f;
            // eulerAngles.x runs 0 to 360; 350 becomes -10, so looking up gives negative pitch.
            if (pitch > 180f) pitch -= 360f;

            Vector2 mv = Vector2.zero;
            try { if (c.move != null) mv = c.move.ReadValue<Vector2>(); } catch { }
            float jump = Read(c.jump), crouch = Read(c.crouch), fire1 = Read(c.fire1), zoom = Read(c.zoom);
            // Analog values above 0.1 count as held.
            bool crouchDown = crouch > 0.1f, jumpDown = jump > 0.1f, fireDown = fire1 > 0.1f, zoomDown = zoom > 0.1f;
            bool grounded = c.isGrounded, canWall = c.CanWallJump, ladder = Get(LadderR, c, false);
            int wj = c.wallJumpsCount;
            float slideTimer = Get(SlideTimerR, c, 0f);
            var sl = c.slopeSlideScript;
            bool slopeNow = sl != null && (sl.isCrouchSlopeSliding || sl.isSteepSlopeSliding);

            // Only the press edge is stored, so the slide and jump lines can report how long ago
            // the key went down.
            if (crouchDown && !_wasCrouch) _crouchAt = Time.time;
            if (jumpDown && !_wasJump) _jumpAt = Time.time;

            var hspeed = new Vector3(v.x, 0f, v.z);
            // Forward from yaw only, so looking up or down does not tilt the wall probes.
            var fwd = Quaternion.Euler(0f, yaw, 0f) * Vector3.forward;

            // A jump or wall jump from 0.15 s ago, now with the speed it led to
            if (_pending != null && Time.time >= _pending.At)
            {
                Event(_pending.Line + "; speed " + F1(_pending.SpeedBefore) + " -> " + F1(hs) + " m/s 0.15 s later");
                _pending = null;
            }

            // Lowest speed over the last 0.12 s
            _hsHist.Enqueue(new KeyValuePair<float, float>(Time.time, hs));
            while (_hsHist.Count > 0 && Time.time - _hsHist.Peek().Key > 0.12f) _hsHist.Dequeue();
            // Minimum over the last 0.12 s including this frame, so it never exceeds hs.
            float recent = hs;
            foreach (var k in _hsHist) if (k.Value < recent) recent = k.Value;

            // A sharp rise in speed: not right after a slide start, at most every 0.5 s.
            if (hs - recent > 7f && hs > 10f && Time.time - _slideSince > 0.15f && Time.time - _lastBoostAt > 0.5f)
            {
                // Reached for example when recent is 5 and hs is 13: a rise of 8 above the 7 m/s
                // margin while faster than 10 m/s, more than 0.15 s after a slide start and 0.5 s
                // after the last boost.
                _lastBoostAt = Time.time; _boosts++;
                Event($"BOOST {F1(recent)} -> {F1(hs)} m/s (3D {F1(v.magnitude)}), vy {F1(v.y)}, {Hold()}, " +
                      $"fire1={(fireDown ? 1 : 0)} aimStance={(zoomDown ? 1 : 0)}, {(grounded ? "grounded" : "airborne " + F2(Time.time - _airSince) + " s")}, pitch {F1(pitch)}, forceFactor {F2(c.forceFactor)}, last attack {F2(Time.time - _lastAttackAt)} s ago");
            }

            // A timer going from 0.1 to 0.8 in one frame counts as a new slide even if the sliding
            // flag never dropped.
            bool slideRestart = slideTimer > _prevSlideTimer + 0.4f;
            _prevSlideTimer = slideTimer;
            // Either the game's sliding flag, or a running slide timer while crouching.
            bool slideNow = c.IsSliding || (slideTimer > 0f && c.isCrouching);

            // Reached on a timer restart or on the first sliding frame; _slideSince also
            // suppresses BOOST for 0.15 s.
            if (slideRestart || slideNow && !_wasSliding)
            {
                _slides++; _slideSince = Time.time; _slideStartPos = pos; _slideStartSpeed = hs; _slideMax = hs;
                Event($"SLIDE start: speed {F1(hs)}, {(grounded ? "on the ground" : "airborne")}, crouch pressed {F2(_crouchAt >= 0f ? Time.time - _crouchAt : -1f)} s before, " +
                      $"{(grounded && Time.time - _groundedAt < 0.3f ? "landed " + F2(Time.time - _groundedAt) + " s before, " : "")}headroom {F1(Headroom(pos))} m, wall ahead {F1(Ahead(pos, fwd, 0.4f))} m, {In()}");
            }
            if (slideNow) _slideMax = Mathf.Max(_slideMax, hs);
            // First frame that is no longer sliding; its time lets a jump within 0.2 s still count
            // as a slide jump.
            if (!slideNow && _wasSliding)
            {
                _slideEndAt = Time.time;
                Event($"SLIDE end: {F2(Time.time - _slideSince)} s, {F1(Vector3.Distance(pos, _slideStartPos))} m, speed {F1(_slideStartSpeed)} -> {F1(hs)} (max {F1(_slideMax)}), {(grounded ? "still grounded" : "left the ground")}");
            }

            // Ground reports downhill between -1 and 1; above 0.3 reads as downhill, below -0.3 as
            // uphill, and in between as across.
            if (slopeNow && !_wasSlope)
            {
                _slopeSince = Time.time; _slopeStartPos = pos; _slopeStartSpeed = hs; _slopeMax = hs; _slopeMax3 = v.magnitude;
                Ground(pos, out float angle, out float downhill);
                Event($"SLOPE SLIDE start ({(sl.isSteepSlopeSliding ? "steep, no crouch needed" : "crouch")}): speed {F1(hs)} (3D {F1(v.magnitude)}), ground {F1(angle)} deg, {(downhill > 0.3f ? "going downhill" : downhill < -0.3f ? "going UPHILL" : "across the slope")} ({F2(downhill)}), {In()}");
            }
            if (slopeNow) { _slopeMax = Mathf.Max(_slopeMax, hs); _slopeMax3 = Mathf.Max(_slopeMax3, v.magnitude); }
            // dy is the height change over the slope slide, negative when it ended lower.
            if (!slopeNow && _wasSlope)
            {
                Event($"SLOPE SLIDE end: {F2(Time.time - _slopeSince)} s, {F1(Vector3.Distance(pos, _slopeStartPos))} m, dy {F1(pos.y - _slopeStartPos.y)}, " +
                      $"speed {F1(_slopeStartSpeed)} -> {F1(hs)} (max {F1(_slopeMax)}, 3D max {F1(_slopeMax3)}), {(grounded ? "still grounded" : "left the ground")}");
            }

            // Time of touching a wall, reported later as how long before the wall jump it was
            // touched.
            if (canWall && !_wasCanWall) _canWallSince = Time.time;

            // A count that rises by two in one frame still logs a single wall jump.
            if (wj > _wasWallJumps)
            {
                _wallJumps++;
                var n = Get(WallNormalR, c, Vector3.zero);
                var n2 = new Vector3(n.x, 0f, n.z);
                // Angle between the view and the direction into the wall; under 15 degrees reads
                // as climbing, and -1 means no usable wall normal.
                float facing = n2.sqrMagnitude > 0.001f ? Vector3.Angle(fwd, -n2.normalized) : -1f;
                // Needs at least 0.5 m/s horizontally (squared 0.25) for a movement direction to
                // exist.
                float along = n2.sqrMagnitude > 0.001f && hspeed.sqrMagnitude > 0.25f ? Vector3.Angle(hspeed, -n2.normalized) : -1f;
                // Positive when the direction into the wall lies right of the view: with forward
                // +z and into-wall +x the value is +1.
                float side = Vector3.Dot(Vector3.Cross(fwd, -n2), Vector3.up);
                // Deferred 0.15 s so the line can include the speed the wall jump produced.
                _pending = new PendingAfter { At = Time.time + 0.15f, SpeedBefore = hs, Line = $"WALLJUMP #{wj} of max {c.maxWallJumps}: view vs wall {F1(facing)} deg ({(facing < 0 ? "?" : facing < 15 ? "facing the wall: climb" : side >= 0f ? "wall on the right" : "wall on the left")}), " +
                          $"velocity vs wall {(along < 0f ? "n/a (not moving)" : F1(along) + " deg")}, wall touched {F2(Time.time - _canWallSince)} s before, airborne {F2(Time.time - _airSince)} s, " +
                          $"{F1(pos.y - _takeoffPos.y)} m above take-off, vy {F1(v.y)}, {Hold()}, {In()}" };
            }

            // First airborne frame after being grounded.
            if (!grounded && _wasGrounded)
            {
                // A jump key press just before, or rising faster than 2 m/s
                bool jumped = (jumpDown && Time.time - _jumpAt < 0.25f) || v.y > 2f;
                // Take-off is reset only on a jump or after more than 0.1 s on the ground, so a
                // 0.05 s touch keeps the earlier take-off.
                if (jumped || Time.time - _groundedAt > 0.1f) { _airSince = Time.time; _takeoffPos = pos; _takeoffSpeed = hs; }
                if (jumped)
                {
                    // A slide jump is a jump while sliding this or last frame, while slope
                    // sliding, or within 0.2 s after a slide ended.
                    bool after = _wasSliding || slideNow || _wasSlope || Time.time - _slideEndAt < 0.2f;
                    if (after) _slideJumps++; else _jumps++;
                    string what = after
                        ? $"SLIDE JUMP {F2(Time.time - (_wasSlope ? _slopeSince : _slideSince))} s into the {(_wasSlope ? "slope slide" : "slide")} (slide entry speed {F1(_wasSlope ? _slopeStartSpeed : _slideStartSpeed)})"
                        : "JUMP";
                    // Deferred like wall jumps; any pending walk-off report is cancelled.
                    _pending = new PendingAfter { At = Time.time + 0.15f, SpeedBefore = hs, Line = $"{what}: speed {F1(hs)}, vy {F1(v.y)}, {Hold()}, {In()}" };
                    _leftGroundPending = false;
                }
                else
                {
                    // walked or slid off: logged if still in the air 0.12 s later
                    _leftGroundPending = true; _leftGroundSpeed = hs; _leftGroundInputs = In();
                }
            }
            // Reported only after more than 0.12 s in the air, so short drops off small steps
            // produce no line.
            if (_leftGroundPending && !grounded && Time.time - _airSince > 0.12f)
            {
                _leftGroundPending = false;
                Event($"LEFT GROUND (walked/slid off a ledge): speed {F1(_leftGroundSpeed)}, {_leftGroundInputs}");
            }
            // Landing also cancels a walk-off report still waiting.
            if (grounded && !_wasGrounded)
            {
                _leftGroundPending = false;
                float inAir = Time.time - _airSince;
                _groundedAt = Time.time;
                // Horizontal distance from the counted take-off to here.
                float travelled = new Vector2(pos.x - _takeoffPos.x, pos.z - _takeoffPos.z).magnitude;
                // Barely moved and slow before and after: no landing line
                bool standing = travelled < 0.3f && Mathf.Abs(pos.y - _takeoffPos.y) < 0.3f && _takeoffSpeed < 0.5f && hs < 0.5f;
                // A short hop is skipped: landing after 0.1 s never logs, and neither does
                // standing still with travel, height change and both speeds all under 0.3 m or 0.5
                // m/s.
                if (inAir > 0.12f && !standing)
                {
                    Event($"LAND: {F2(inAir)} s in the air, {F1(travelled)} m covered, dy {F1(pos.y - _takeoffPos.y)}, take-off speed {F1(_takeoffSpeed)} -> landing speed {F1(hs)}, crouch={(crouchDown ? 1 : 0)}");
                }
            }

            // Press edge of fire1; the nearest live opponent supplies the target details and may
            // complete a REACTION.
            if (fireDown && !_wasFire)
            {
                _lastAttackAt = Time.time;
                var target = Nearest();
                Event($"ATTACK with {ItemName(_right)}{(c.isAiming || zoomDown ? " (aim stance held: lunge / aimed shot)" : "")}: speed {F1(hs)}, vy {F1(v.y)}, {(grounded ? "on the ground" : "airborne " + F2(Time.time - _airSince) + " s, " + F1(pos.y - _takeoffPos.y) + " m above take-off")}, pitch {F1(pitch)}, stance held {(zoomDown ? F2(Time.time - _zoomAt) + " s" : "no")}{TargetInfo(target)}");
                Reacted(target, "attack");
            }
            // Start of the aim stance, reported as "stance held" on the next attack.
            if (zoomDown && !_wasZoom) _zoomAt = Time.time;
            // Logs both directions of a change to the ladder flag.
            if (ladder != _wasLadder) Event(ladder ? $"LADDER on: speed {F1(hs)}, {In()}" : $"LADDER off: vy {F1(v.y)}, {In()}");

            // What we hold, ammo, drops, pickups
            Items(pos);
            // Health runs after Items and before Stats, so each sees the held items as updated
            // this frame.
            Health();
            Stats();

            // Stored last so every comparison above used last frame's values.
            _wasGrounded = grounded; _wasSliding = slideNow; _wasSlope = slopeNow; _wasCanWall = canWall;
            _wasWallJumps = wj; _wasLadder = ladder; _wasCrouch = crouchDown; _wasJump = jumpDown;
            _wasFire = fireDown; _wasZoom = zoomDown;

            // Local functions, so In() and Hold() always describe the current frame's inputs and
            // right-hand item.
            string In() => $"input move=({F1(mv.x)},{F1(mv.y)}) sprintMode={(Get(FuncSprintR, c, false) ? 1 : 0)} crouch={(crouchDown ? 1 : 0)}";
            string Hold() => "holding " + ItemName(_right);
        }

        /// <summary>
        /// Compares hands with last frame to find shots, switches, drops and pickups, then follows
        /// own drops.
        /// </summary>
        private void Items(Vector3 pos)
        {
            if (_pk == null) return;
            GameObject go = null, ho = null;
            try { go = _pk.sync___get_value_objInHand(); ho = _pk.sync___get_value_objInLeftHand(); } catch { }
            // Destroyed Unity objects are not C# null but test false, so they are normalised to
            // null here.
            if (go != null && !go) go = null; if (ho != null && !ho) ho = null;
            // -1 for an empty hand or an object without a Weapon component.
            int ammoR = Ammo(go), ammoL = Ammo(ho);

            // A shot: the weapon in our hand lost ammo
            if (go != null && go == _right && _rightAmmo != int.MinValue && ammoR >= 0 && ammoR < _rightAmmo) Shot(go, "right", _rightAmmo - ammoR, ammoR);
            // Counted only when the same object is still held, the previous ammo is known and ammo
            // went down; a reload raises ammo and is not a shot.
            if (ho != null && ho == _left && _leftAmmo != int.MinValue && ammoL >= 0 && ammoL < _leftAmmo) Shot(ho, "left", _leftAmmo - ammoL, ammoL);

            // Any change of either hand's object.
            if (go != _right || ho != _left)
            {
                // swapped: right now holds left's object and the other way round
                var was = new[] { _right, _left };
                // The previous and current pair are compared as sets, so an object moving between
                // hands is neither gone nor new.
                var now = new[] { go, ho };
                // An exact swap is one SWITCH line, with no drop or pickup events.
                if (go != null && go == _left && ho == _right) { Event($"SWITCH hands: right now {ItemName(go)}, left now {ItemName(ho)}"); }
                else
                {
                    // Objects held before and in neither hand now.
                    foreach (var g in was)
                    {
                        if (g == null || now.Contains(g)) continue;
                        // A drop means the object is still active and not under any player's
                        // hierarchy; otherwise it is treated as gone.
                        bool dropped = g && g.activeInHierarchy && g.transform.root.GetComponentInChildren<FirstPersonController>() == null;
                        if (dropped)
                        {
                            _drops++;
                            // Height is measured at the moment of the drop, and Pos is updated
                            // later while the drop is followed.
                            var rec = new Dropped { Go = g, Name = ItemName(g), At = Time.time, Pos = g.transform.position, DropPos = g.transform.position, Height = HeightAboveGround(g) };
                            _dropped.Add(rec);
                            Event($"DROP {rec.Name} (ammo {Ammo(g)}) from the {(g == _right ? "right" : "left")} hand: speed {F1(HSpeed())}, {(_self.isGrounded ? "grounded" : "airborne " + F2(Time.time - _airSince) + " s")}, item {F1(rec.Height)} m above the ground, {F1(Vector3.Distance(rec.Pos, pos))} m from you");
                        }
                        else _lastGoneItem = ItemName(g);
                        if (!dropped)
                            Event($"GONE {ItemName(g)} from the {(g == _right ? "right" : "left")} hand (thrown, used up, placed or broken)");
                    }
                    // Objects in a hand now that were in neither hand before.
                    foreach (var g in now)
                    {
                        if (g == null || was.Contains(g)) continue;
                        _pickups++;
                        // Weapons carry movement, jump and wall-jump factors and maxWallJumps
                        var weaponScript = g.GetComponent<Weapon>();
                        var reGrab = "";
                        // Matching by object reference finds our own drop if it is still being
                        // followed.
                        var own = _dropped.FirstOrDefault(x => x.Go == g);
                        if (own != null)
                        {
                            reGrab = $", RE-GRABBED own drop {F2(Time.time - own.At)} s after dropping it (it was {F1(own.Height)} m above the ground, moved {F1(Vector3.Distance(own.Pos, own.DropPos))} m)";
                            _dropped.Remove(own);
                        }
                        Event($"PICKUP {ItemName(g)} into the {(g == go ? "right" : "left")} hand: ammo {Ammo(g)}" +
                              (weaponScript != null ? $", maxWallJumps {weaponScript.maxWallJumps}, moveFactor {F2(weaponScript.movementFactor)}, jumpFactor {F2(weaponScript.jumpFactor)}, wallJumpFactor {F2(weaponScript.wallJumpFactor)}" : "") +
                              $", speed {F1(HSpeed())}, {(_self.isGrounded ? "grounded" : "airborne")}{reGrab}");
                        // All weapon parameters once per weapon type and map
                        string weaponKey = Map + "|" + ItemName(g);
                        // Dumps the weapon's fields only for the first pickup of each name on this
                        // map.
                        if (weaponScript != null && _dumpedWeapons.Add(weaponKey))
                            Event("WEAPON PARAMS " + ItemName(g) + " (" + weaponScript.GetType().Name + "): " + Fields(weaponScript, 60));
                    }
                }
                // Taken as the new baseline only after all events above have compared against the
                // old hands.
                _right = go; _left = ho;
            }
            // Ammo baseline for the next frame's shot test; int.MinValue for an empty hand.
            _rightAmmo = go != null ? ammoR : int.MinValue; _leftAmmo = ho != null ? ammoL : int.MinValue;

            // Follow own drops for 4 s
            for (int i = _dropped.Count - 1; i >= 0; i--)
            {
                // Walking backwards lets RemoveAt drop entries without skipping the next one.
                var d = _dropped[i];
                // Stops following an item once it is destroyed or 4 s after the drop.
                if (d.Go == null || !d.Go || Time.time - d.At > 4f) { _dropped.RemoveAt(i); continue; }
                d.Pos = d.Go.transform.position;
                d.Height = HeightAboveGround(d.Go);
            }
        }

        // A hand weapon's ammo dropped since the last frame: we fired
        private void Shot(GameObject go, string hand, int count, int left)
        {
            // count is the ammo lost this frame, so a drop from 30 to 27 gives one SHOT line
            // counting 3; the nearest target's head error is kept for later DAMAGE lines.
            _shots += count; _lastShotAt = Time.time; _lastShotWeapon = ItemName(go);
            var t = Nearest(); _lastShotErr = t != null ? t.AimErr : -1f;
            Event($"SHOT {ItemName(go)} ({hand}{(count > 1 ? $", {count} ammo" : "")}, {left} left): speed {F1(HSpeed())}, {(_self.isGrounded ? "grounded" : "airborne " + F2(Time.time - _airSince) + " s")}" +
                  $"{(_wasSliding || _wasSlope ? ", sliding" : "")}, aiming={(_self.isAiming ? 1 : 0)}{TargetInfo(t)}");
            Reacted(t, "shot");
        }

        // ---- hits (game counters) ----
        private int _headshots, _bodyshots;
        /// <summary>
        /// Ammo decreases seen on opponents' held weapons, summed over all opponents.
        /// </summary>
        private int _oppShots;
        private float[] _stats;      // last values read
        private float[] _statsNow;   // buffer for the current read, swapped with _stats

        /// <summary>
        /// Compares the game's counters with the previous read and writes one event per counter
        /// that rose; the first successful read only sets the baseline.
        /// </summary>
        private void Stats()
        {
            if (_statsNow == null) _statsNow = new float[StatNames.Length];
            if (!ReadStats(_statsNow)) return;
            var cur = _statsNow;
            if (_stats == null) { _stats = (float[])cur.Clone(); return; }
            // Covers indexes 0 to 16; the three time counters at 17 to 19 always grow and would
            // flood the log.
            for (int i = 0; i < StatNames.Length - 3; i++)   // the three time counters are left out
            {
                // Rounded difference; zero or a decrease, such as a counter reset, produces
                // nothing.
                int d = Mathf.RoundToInt(cur[i] - _stats[i]);
                if (d <= 0) continue;
                // The nearest visible opponent, or the nearest live one if none is visible.
                var t = NearestVisible() ?? Nearest();
                string who = t != null ? $", nearest {t.Label} {F1(t.Dist)} m, aim {F1(t.AimErr)} deg off head / {F1(t.AimErrChest)} off chest, they move {F1(new Vector2(t.Vel.x, t.Vel.z).magnitude)} m/s" : "";
                // Time since the later of our last shot and last attack.
                float recent = Mathf.Min(Time.time - _lastShotAt, Time.time - _lastAttackAt);
                string weapon = _right != null ? ItemName(_right) : _lastGoneItem + " (thrown/placed)";
                // Added when any tracked label starts with "bot".
                string botNote = _others.Any(o => o.Label != null && o.Label.StartsWith("bot")) ? " [offline bots run on your PC, so this counter may be the bot's]" : "";
                string mot = "you " + F1(HSpeed()) + " m/s " + (_self.isGrounded ? "grounded" : "airborne " + F2(Time.time - _airSince) + " s") + (_wasSliding || _wasSlope ? " sliding" : "");
                switch (StatNames[i])
                {
                    case "headshotsAmount": _headshots += d; Event($"HIT HEAD x{d} with {weapon} ({F2(recent)} s after your last shot/attack): {mot}{who}"); break;
                    case "bodyshotsAmount": _bodyshots += d; Event($"HIT BODY x{d} with {weapon} ({F2(recent)} s after your last shot/attack): {mot}{who}"); break;
                    case "killsAmount": Event($"KILL (game counter) with {weapon}: {mot}{who}{botNote}"); break;
                    case "deathsAmount": Event("DEATH (game counter)" + botNote); break;
                    case "suicidesAmount": Event("SUICIDE (game counter: fall, own explosive...)" + botNote); break;
                    case "noscope": Event("NOSCOPE (game counter)"); break;
                    case "rocketJumps": Event("ROCKET JUMP (game counter): " + mot + ", vy " + F1(_vel.y)); break;
                    default: Event($"COUNTER {StatNames[i]} +{d}"); break;
                }
            }
            // Swaps the two arrays, so this frame's values become the baseline without a new
            // allocation.
            _statsNow = _stats; _stats = cur;
        }

        // ---- health ----

        private float HealthOf(PlayerHealth ph)
        {
            // -1 when there is no health component; if the synced getter throws, the plain field
            // is read instead.
            if (ph == null) return -1f;
            try { return ph.sync___get_value_health(); } catch { return ph.health; }
        }

        /// <summary>
        /// Only a drop of more than 0.01 is damage; rises such as healing or respawn just update
        /// the baseline.
        /// </summary>
        private void Health()
        {
            float hp = HealthOf(_hp);
            if (_prevHealth >= 0f && hp >= 0f && hp < _prevHealth - 0.01f)
            {
                var killer = NearestVisible() ?? Nearest();               // nearest visible enemy, else the nearest one
                Event($"DAMAGE TAKEN {F1(_prevHealth - hp)} ({F1(hp)} left): you {F1(HSpeed())} m/s {(_self.isGrounded ? "grounded" : "airborne")}{(_wasSliding || _wasSlope ? " sliding" : "")}" +
                      (killer != null ? $", nearest {killer.Label} {F1(killer.Dist)} m holding {killer.Item}, {(killer.Visible ? "in view" : "not in view")}, their aim {F1(killer.AimsAtMe)} deg off you" : ", nobody around (fall/hazard)"));
                // DIED is written only together with a damage line that ends at 0 or below.
                if (hp <= 0f) Event("DIED");
            }
            _prevHealth = hp;
        }

        // ---- other players ----
        // The game's client list first; a full FindObjectsOfType sweep when that list
        // gives nobody, and otherwise every 20 s only.

        private float _fullScanAt;

        /// <summary>
        /// Collects candidate bodies, drops tracked ones that are gone or are ours, and adds new
        /// opponents that belong to another player's client.
        /// </summary>
        private void ScanPlayers()
        {
            _found.Clear();
            try
            {
                // Any exception while reading the client list is swallowed, and the full sweep
                // below then runs because the list is empty.
                foreach (var ci in ClientInstance.playerInstances.Values)
                {
                    var f = ci != null && ci.PlayerSpawner != null ? ci.PlayerSpawner.player : null;
                    if (f != null && f) _found.Add(f);
                }
            }
            catch { }
            // The expensive sweep runs when the client list gave nobody, or at most every 20 s
            // otherwise.
            if (_found.Count == 0 || Time.time >= _fullScanAt)
            {
                _fullScanAt = Time.time + 20f;
                foreach (var f in Object.FindObjectsOfType<FirstPersonController>())
                    if (!_found.Contains(f)) _found.Add(f);
            }

            // Gone or yourself
            _others.RemoveAll(p => p.F == null || !p.F || p.F == _self);

            // Only bodies not yet tracked are examined, so existing state such as velocity and
            // visibility is kept.
            foreach (var f in _found)
            {
                if (f == null || f == _self) continue;
                if (_others.Any(p => p.F == f)) continue;
                var pv = f.GetComponent<PlayerValues>();
                ClientInstance ci = null;
                try { ci = pv != null ? pv.sync___get_value_playerClient() : null; } catch { }
                if (ci == null) continue;                                                        // bot or nobody
                if (ClientInstance.Instance != null && ci == ClientInstance.Instance) continue;  // our own
                // PrevPos starts at the current position so the first velocity estimate is not a
                // jump from the origin.
                var p = new OpponentState { F = f, Id = ci.PlayerId, H = f.GetComponent<PlayerHealth>(), Pk = f.playerPickupScript != null ? f.playerPickupScript : f.GetComponentInChildren<PlayerPickup>(), PrevPos = f.transform.position, PrevPosT = Time.time };
                // Session.Label turns the id and body into the name used in events and the CSV.
                p.Label = Session.Label(p.Id, f);
                _others.Add(p);
            }
        }

        /// <summary>
        /// Runs once per row, not per frame, so these values are as fresh as the last row; without
        /// our camera nothing is updated.
        /// </summary>
        private void UpdateOthers()
        {
            var cam = Cam();
            if (cam == null) return;
            var eye = cam.position;
            foreach (var p in _others)
            {
                if (p.F == null || !p.F) continue;                // destroyed
                var fpos = p.F.transform.position;
                float dt = Time.time - p.PrevPosT;
                // Smoothing: 60% of the new displacement estimate per row, so going from 0 to a
                // steady 10 m/s gives 6, then 8.4, then 9.4.
                if (dt > 0.0001f) p.Vel = Vector3.Lerp(p.Vel, (fpos - p.PrevPos) / dt, 0.6f);
                p.PrevPos = fpos; p.PrevPosT = Time.time;

                // Dead or inactive opponents cannot become visible.
                bool active = p.F.gameObject.activeInHierarchy && HealthOf(p.H) > 0f;
                var head = Head(p.F);
                var chest = Chest(p.F);
                // Distance is measured from our eye to their chest.
                p.Dist = Vector3.Distance(eye, chest);
                p.AimErr = Vector3.Angle(cam.forward, head - eye);
                p.AimErrChest = Vector3.Angle(cam.forward, chest - eye);
                var theirCam = p.F.playerCamera != null ? p.F.playerCamera.transform : p.F.transform;
                // Uses their camera if present, else their body's forward.
                p.AimsAtMe = Vector3.Angle(theirCam.forward, eye - theirCam.position);

                // Item and ammo
                p.Item = "-";
                // Read through the synced getter; a failure leaves the hand empty.
                GameObject held = null;
                try { if (p.Pk != null) held = p.Pk.sync___get_value_objInHand(); } catch { }
                if (held != null && !held) held = null;
                p.Item = ItemName(held);
                int a = Ammo(held);
                // Same rule as our own shots: same object, known previous ammo, and a decrease.
                if (held != null && held == p.ItemGo && p.ItemAmmo != int.MinValue && a >= 0 && a < p.ItemAmmo)
                {
                    p.Shots += p.ItemAmmo - a; _oppShots += p.ItemAmmo - a;
                    Event($"OPP SHOT {p.Label} {p.Item} ({a} left): their aim {F1(p.AimsAtMe)} deg off your head, {F1(p.Dist)} m, {(p.Visible ? "in your view" : "out of your view")}, them {F1(new Vector2(p.Vel.x, p.Vel.z).magnitude)} m/s, you {F1(HSpeed())} m/s {(_self.isGrounded ? "grounded" : "airborne")}{(_wasSliding || _wasSlope ? " sliding" : "")}");
                }
                // Baseline for the next row's opponent shot test.
                p.ItemGo = held; p.ItemAmmo = held != null ? a : int.MinValue;

                // In view: roughly in front of us and a free line to the head or chest
                bool vis = active && Mathf.Min(p.AimErr, p.AimErrChest) < 55f && (LineOfSight(eye, head, p.F) || LineOfSight(eye, chest, p.F));
                // Visible needs the head or chest within 55 degrees of our view and an open line
                // to either one.
                if (vis != p.Visible)
                {
                    // A SEEN line needs more than 0.6 s since the last flip; because every flip
                    // updates VisibleChangedAt, rapid flicker keeps suppressing it.
                    if (vis && Time.time - p.VisibleChangedAt > 0.6f)
                    {
                        p.SeenAt = Time.time; p.SeenErr = p.AimErr; p.ReactShot = p.ReactAim = false;
                        Event($"SEEN {p.Label}: {F1(p.Dist)} m, your aim {F1(p.AimErr)} deg off their head, they hold {p.Item}, their aim {F1(p.AimsAtMe)} deg off you, you hold {ItemName(_right)}, you {F1(HSpeed())} m/s, them {F1(new Vector2(p.Vel.x, p.Vel.z).magnitude)} m/s");
                    }
                    p.Visible = vis;
                    p.VisibleChangedAt = Time.time;
                }
                // First time within 4 degrees of head or chest, less than 3 s after being seen;
                // only once per sighting.
                if (p.Visible && p.SeenAt > 0f && !p.ReactAim && Mathf.Min(p.AimErr, p.AimErrChest) < 4f && Time.time - p.SeenAt < 3f)
                {
                    p.ReactAim = true;
                    Event($"ON TARGET {p.Label}: crosshair within 4 deg {F2(Time.time - p.SeenAt)} s after seeing them (started {F1(p.SeenErr)} deg off, {F1(p.Dist)} m)");
                }

                // Health
                float h = HealthOf(p.H);
                // Same 0.01 threshold as our own health.
                if (p.PrevHealth >= 0f && h >= 0f && h < p.PrevHealth - 0.01f)
                {
                    // Within 0.6 s of our shot or attack counts as ours
                    float recent = Mathf.Min(Time.time - _lastShotAt, Time.time - _lastAttackAt);
                    // Damage within 0.6 s of our last shot or attack is credited to us, whoever
                    // really caused it.
                    bool mine = recent < 0.6f;
                    if (mine) _hitsDealt++;
                    Event($"DAMAGE {p.Label} {F1(p.PrevHealth - h)} ({F1(h)} left)" +
                          (mine ? $" after your {(Time.time - _lastShotAt <= Time.time - _lastAttackAt ? _lastShotWeapon + " shot" : "attack")} {F2(recent)} s earlier" : " (not right after your shot: someone else / hazard / fall)") +
                          $", {F1(p.Dist)} m, your aim was {F1(_lastShotErr)} deg off their head at the shot, you {F1(HSpeed())} m/s, them {F1(new Vector2(p.Vel.x, p.Vel.z).magnitude)} m/s" + (h <= 0f ? ", KILLED" : ""));
                }
                p.PrevHealth = h;
            }
        }

        // ---- our first action after seeing them ----

        private void Reacted(OpponentState t, string what)
        {
            // Only the first shot or attack within 3 s of a sighting, while the target is still
            // visible, gives a REACTION line.
            if (t == null || !t.Visible || t.SeenAt < 0f || t.ReactShot || Time.time - t.SeenAt > 3f) return;
            t.ReactShot = true;
            Event($"REACTION {t.Label}: first {what} {F2(Time.time - t.SeenAt)} s after seeing them, aim {F1(t.AimErr)} deg off (started {F1(t.SeenErr)}), {F1(t.Dist)} m");
        }

        // ---- helpers ----

        private OpponentState Nearest()
        { OpponentState n = null; foreach (var p in _others) if (p.F != null && p.F && p.F.gameObject.activeInHierarchy && HealthOf(p.H) > 0f && (n == null || p.Dist < n.Dist)) n = p; return n; }

        /// <summary>
        /// Uses distances from the last UpdateOthers and does not check health or activity, only
        /// the Visible flag.
        /// </summary>
        private OpponentState NearestVisible()
        { OpponentState n = null; foreach (var p in _others) if (p.Visible && (n == null || p.Dist < n.Dist)) n = p; return n; }

        /// <summary>
        /// Text appended to ATTACK and SHOT lines; an empty result is impossible, since nobody
        /// gives ", nobody around".
        /// </summary>
        private string TargetInfo(OpponentState t) => t == null ? ", nobody around" : $", nearest {t.Label} {F1(t.Dist)} m {(t.Visible ? "in view" : "out of view")}, aim {F1(t.AimErr)} deg off head / {F1(t.AimErrChest)} off chest, they move {F1(new Vector2(t.Vel.x, t.Vel.z).magnitude)} m/s";

        /// <summary>
        /// The camera position, or 90% of body height above the feet without a camera.
        /// </summary>
        private static Vector3 Head(FirstPersonController p) => p.playerCamera != null ? p.playerCamera.transform.position : p.transform.position + Vector3.up * (Height(p) * 0.9f);
        /// <summary>
        /// 62% of body height above the feet.
        /// </summary>
        private static Vector3 Chest(FirstPersonController p) => p.transform.position + Vector3.up * (Height(p) * 0.62f);
        /// <summary>
        /// Controller height times world scale; 2 m when there is no controller.
        /// </summary>
        private static float Height(FirstPersonController p) { var cc = p.characterController; return cc != null ? cc.height * cc.transform.lossyScale.y : 2f; }

        // Blocked by anything in between except our body, the target and items.
        private bool LineOfSight(Vector3 from, Vector3 to, FirstPersonController target)
        {
            // Casts from the eye to the point; any hit that is not our body, the target or an item
            // blocks the view.
            var d = to - from;
            float len = d.magnitude;
            // A point under 1 cm away counts as in sight without casting.
            if (len < 0.01f) return true;
            // Trigger colliders are ignored, so zones and pickup triggers never block the view.
            int n = Physics.RaycastNonAlloc(from, d / len, Hits, len, TargetMask, QueryTriggerInteraction.Ignore);
            for (int k = 0; k < n; k++)
            {
                var root = Hits[k].collider.transform.root;
                if (root == _selfRoot || root == target.transform.root) continue;   // our body / the target
                if (Hits[k].collider.GetComponentInParent<ItemBehaviour>() != null) continue;    // items do not block
                return false;
            }
            return true;
        }

        /// <summary>
        /// Null when there is no body or it has no camera; callers then fall back or stop.
        /// </summary>
        private Transform Cam() => _self != null && _self.playerCamera != null ? _self.playerCamera.transform : null;

        /// <summary>
        /// Returns the closest hit that is not our own body; the loop searches for the minimum
        /// rather than trusting the order of the buffer.
        /// </summary>
        private bool Ray(Vector3 o, Vector3 d, float len, out RaycastHit best)
        {
            best = default;
            int n = Physics.RaycastNonAlloc(o, d, Hits, len, TargetMask, QueryTriggerInteraction.Ignore);
            float bestD = float.MaxValue; bool found = false;
            for (int i = 0; i < n; i++)
            {
                if (Hits[i].collider.transform.root == _selfRoot) continue;                          // our own body
                if (Hits[i].distance < bestD) { bestD = Hits[i].distance; best = Hits[i]; found = true; }
            }
            return found;
        }

        // Free space above us (9 = nothing within reach)
        private float Headroom(Vector3 pos)
        {
            // Casts up from 0.3 m above the feet and adds that back: a hit at 1.5 gives 1.8 m, and
            // nothing within 4 m gives 9.
            return Ray(pos + Vector3.up * 0.3f, Vector3.up, 4f, out var h) ? h.distance + 0.3f : 9f;
        }

        /// <summary>
        /// Horizontal probe at the given height above the feet; 9 when nothing is within 6 m.
        /// </summary>
        private float Ahead(Vector3 pos, Vector3 fwd, float height)
        {
            return Ray(pos + Vector3.up * height, fwd, 6f, out var h) ? h.distance : 9f;
        }

        // Angle = ground steepness, downhill = ground tilt projected onto our horizontal speed (1 = we go with it)
        private void Ground(Vector3 pos, out float angle, out float downhill)
        {
            // The ray starts 0.5 m up and reaches 2.5 m below the feet; without a hit the angle
            // stays -1 and downhill stays 0.
            angle = -1f; downhill = 0f;
            if (!Ray(pos + Vector3.up * 0.5f, Vector3.down, 3f, out var h)) return;
            angle = Vector3.Angle(h.normal, Vector3.up);
            // Downhill direction along the surface, flattened to horizontal.
            var dir = Vector3.ProjectOnPlane(Vector3.down, h.normal);
            dir.y = 0f;
            var v = new Vector3(_vel.x, 0f, _vel.z);
            // Left at 0 on flat ground (2 degrees or less) or under 0.5 m/s; moving straight down
            // the fall line gives 1, and straight up it gives -1.
            if (angle > 2f && dir.sqrMagnitude > 0.0001f && v.sqrMagnitude > 0.25f)
                downhill = Vector3.Dot(dir.normalized, v.normalized);
        }

        // Distance from the item down to the first collider that is neither the item nor our body
        private float HeightAboveGround(GameObject item)
        {
            // Casts down 50 m from just above the item's pivot and keeps the closest hit that is
            // not the item itself or our body.
            var t = item.transform;
            int n = Physics.RaycastNonAlloc(t.position + Vector3.up * 0.05f, Vector3.down, Hits, 50f, TargetMask, QueryTriggerInteraction.Ignore);
            // 99 when nothing is hit.
            float h = 99f;
            for (int i = 0; i < n; i++)
            {
                var c = Hits[i].collider;
                if (c.transform.IsChildOf(t)) continue;                                         // the object's own collider
                if (c.transform.root == _selfRoot) continue;                                   // our body
                // The 0.05 m start offset is subtracted so the value is measured from the pivot.
                h = Mathf.Min(h, Hits[i].distance - 0.05f);
            }
            return h;
        }

        // ---- recording ----

        private void WriteRow()
        {
            // Builds one CSV line in the exact column order of Header, adds to SampledSeconds, and
            // writes the line.
            var c = _self;
            var v = _vel;
            var pos = c.transform.position;
            float now = Now;
            // Each gap is capped at 0.5 s before being added.
            if (_lastRowAt >= 0f) SampledSeconds += Math.Min(now - _lastRowAt, 0.5f);
            _lastRowAt = now;
            _rows++;
            var cam = Cam();
            float pitch = cam != null ? cam.eulerAngles.x : 0f;
            if (pitch > 180f) pitch -= 360f;
            Vector2 mv = Vector2.zero;
            try { if (c.move != null) mv = c.move.ReadValue<Vector2>(); } catch { }
            var sl = c.slopeSlideScript;
            bool canWall = c.CanWallJump;
            var wn = canWall ? Get(WallNormalR, c, Vector3.zero) : Vector3.zero;
            var fwd = Quaternion.Euler(0f, c.transform.eulerAngles.y, 0f) * Vector3.forward;
            Ground(pos, out float ga, out float dh);

            // Clearing Length keeps the buffer's capacity for the next row.
            var sb = _row; sb.Length = 0;
            // Each cell is written followed by a comma; the return value is not used.
            string Q(string s) { sb.Append(s); sb.Append(','); return s; }
            void B(bool b) { sb.Append(b ? '1' : '0'); sb.Append(','); }

            Q(F(now)); Q(F(pos.x)); Q(F(pos.y)); Q(F(pos.z));
            Q(F(v.x)); Q(F(v.y)); Q(F(v.z)); Q(F(v.magnitude)); Q(F(new Vector2(v.x, v.z).magnitude));
            B(c.isGrounded);
            Q(F1(c.transform.eulerAngles.y)); Q(F1(pitch)); Q(F(mv.x)); Q(F(mv.y));
            Q(F(Read(c.jump))); Q(F(Read(c.run))); B(Get(FuncSprintR, c, false)); Q(F(Read(c.crouch)));
            Q(F(Read(c.leanLeft))); Q(F(Read(c.leanRight))); Q(F(Read(c.fire1))); Q(F(Read(c.fire2))); Q(F(Read(c.zoom))); Q(F(Read(c.reload)));
            B(c.isSprinting); B(c.isCrouching); B(c.isAiming);
            B(c.IsSliding); Q(F(Get(SlideTimerR, c, 0f))); Q(F(Get(SlideResetR, c, 0f)));
            B(sl != null && sl.isCrouchSlopeSliding); B(sl != null && sl.isSteepSlopeSliding); B(sl != null && (sl.onIce || sl.onSuperIce));
            B(canWall); Q(c.wallJumpsCount.ToString()); Q(c.maxWallJumps.ToString());
            Q(canWall ? F(wn.x) : ""); Q(canWall ? F(wn.z) : "");
            B(Get(LadderR, c, false)); Q(F(c.forceFactor));
            Q(F1(ga)); Q(F2(dh));
            Q(F1(Headroom(pos))); Q(F1(Ahead(pos, fwd, 0.4f))); Q(F1(Ahead(pos, fwd, 1.5f)));
            Q(F1(HealthOf(_hp))); Q(ItemName(_right)); Q(_right != null ? Ammo(_right).ToString() : ""); Q(ItemName(_left)); Q(_left != null ? Ammo(_left).ToString() : "");
            // The last own column has no trailing comma, because each opponent cell below starts
            // with one.
            sb.Append(F2(Time.timeScale));

            // Up to MaxOpponents, nearest first
            var opp = _slots;
            // Only bodies not destroyed go into the slots; inactive or dead ones stay in and keep
            // their place by distance.
            opp.Clear();
            foreach (var p in _others) if (p.F != null && p.F) opp.Add(p);
            opp.Sort(ByDist);
            int show = TelemetryPlugin.MaxOpponents.Value;
            // Keeps the nearest MaxOpponents.
            if (opp.Count > show) opp.RemoveRange(show, opp.Count - show);
            for (int i = 0; i < show; i++)
            {
                // A filled slot writes 17 cells; an empty slot writes 17 commas, which are 17
                // empty cells, so every row has the header's column count.
                if (i < opp.Count)
                {
                    var p = opp[i];
                    var pp = p.F.transform.position;
                    var pc = p.F.playerCamera != null ? p.F.playerCamera.transform : null;
                    float ppitch = pc != null ? pc.eulerAngles.x : 0f;
                    if (ppitch > 180f) ppitch -= 360f;
                    sb.Append(',').Append(p.Label);
                    sb.Append(',').Append(F(pp.x)).Append(',').Append(F(pp.y)).Append(',').Append(F(pp.z));
                    sb.Append(',').Append(F(p.Vel.x)).Append(',').Append(F(p.Vel.y)).Append(',').Append(F(p.Vel.z));
                    sb.Append(',').Append(F1(p.F.transform.eulerAngles.y)).Append(',').Append(F1(ppitch)).Append(',').Append(F2(Height(p.F)));
                    sb.Append(',').Append(F1(HealthOf(p.H))).Append(',').Append(p.Item).Append(',').Append(p.Visible ? '1' : '0');
                    sb.Append(',').Append(F1(p.Dist)).Append(',').Append(F1(p.AimErr)).Append(',').Append(F1(p.AimErrChest)).Append(',').Append(F1(p.AimsAtMe));
                }
                else sb.Append(new string(',', 17));
            }
            // One line per row; flushing depends on LineWriter.
            _csv.WriteLine(sb.ToString());
        }

        /// <summary>
        /// Shared by all samplers and keyed by Unity instance ID.
        /// </summary>
        private static readonly Dictionary<int, string> NameCache = new Dictionary<int, string>();

        // weaponName lives on ItemBehaviour, not on the weapon component
        private static string ItemName(GameObject go)
        {
            // Returns "-" for nothing or a destroyed object.
            if (go == null || !go) return "-";
            int id = go.GetInstanceID();
            if (NameCache.TryGetValue(id, out var n)) return n;
            // Cleared in full once it holds more than 2000 names, instead of evicting single
            // entries.
            if (NameCache.Count > 2000) NameCache.Clear();                               // temporary objects come and go
            n = ItemNameRaw(go);
            NameCache[id] = n;
            return n;
        }

        /// <summary>
        /// Prefers the item's weaponName, else the object name without "(Clone)"; commas and spaces
        /// become underscores, so "Big Gun, Mk" turns into "Big_Gun__Mk" and never splits a CSV
        /// cell or an event word.
        /// </summary>
        private static string ItemNameRaw(GameObject go)
        {
            string n = null;
            try { var ib = go.GetComponent<ItemBehaviour>(); if (ib != null) n = ib.weaponName; } catch { }
            if (string.IsNullOrEmpty(n)) n = go.name.Replace("(Clone)", "");
            return n.Trim().Replace(',', ' ').Replace(' ', '_');
        }

        /// <summary>
        /// Current ammo from the Weapon component's synced value; -1 without one or when the read
        /// throws.
        /// </summary>
        private static int Ammo(GameObject go)
        {
            if (go == null || !go) return -1;
            try { var w = go.GetComponent<Weapon>(); return w != null ? w.sync___get_value_currentAmmo() : -1; } catch { return -1; }
        }

        /// <summary>
        /// Case-insensitive substring test, so names such as mouseSensitivity or baseFov are
        /// excluded.
        /// </summary>
        private static bool IsPersonalSetting(string name)
        {
            // Sensitivity, FOV and mouse settings are personal, not movement parameters
            string n = name.ToLowerInvariant();
            return n.Contains("lookspeed") || n.Contains("sensitiv") || n.Contains("fov") || n.Contains("mouse");
        }

        /// <summary>
        /// Lists up to max public instance fields of type float, int or bool as name=value
        /// separated by spaces; booleans print as 1 or 0 and floats use F.
        /// </summary>
        private static string Fields(object o, int max)
        {
            var sb = new StringBuilder();
            int n = 0;
            foreach (var f in o.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance))
            {
                if (n >= max) break;
                if (f.FieldType != typeof(float) && f.FieldType != typeof(int) && f.FieldType != typeof(bool)) continue;
                // Names starting with "syncVar" or containing '<' are skipped.
                if (f.Name.StartsWith("syncVar", StringComparison.Ordinal) || f.Name.Contains("<")) continue;
                if (IsPersonalSetting(f.Name)) continue;
                object v;
                // Fields that fail to read are skipped and do not count toward max.
                try { v = f.GetValue(o); } catch { continue; }
                sb.Append(f.Name).Append('=').Append(v is float x ? F(x) : v is bool b ? (b ? "1" : "0") : v.ToString()).Append(' ');
                n++;
            }
            return sb.ToString().TrimEnd();
        }

        /// <summary>
        /// Lists up to 80 active weapons that are not under any player's hierarchy, each with its
        /// position; on an exception it returns "?" followed by the message.
        /// </summary>
        private string WorldItems()
        {
            try
            {
                var items = Object.FindObjectsOfType<Weapon>();
                var names = items.Where(w => w != null && w.gameObject.activeInHierarchy && w.transform.root.GetComponentInChildren<FirstPersonController>() == null).Take(80)
                    .Select(w => ItemName(w.gameObject) + "@(" + F1(w.transform.position.x) + "," + F1(w.transform.position.y) + "," + F1(w.transform.position.z) + ")").ToList();
                return names.Count == 0 ? "none" : $"{names.Count}: " + string.Join(" ", names);
            }
            catch (Exception e) { return "? (" + e.Message + ")"; }
        }

        // How many of each special map object there are
        private static string MapFeatures()
        {
            // Appends "label count" for each object type found at least once; a type that throws
            // on lookup is skipped.
            var parts = new List<string>();
            void Count<T>(string label) where T : Object
            {
                try { int n = Object.FindObjectsOfType<T>().Length; if (n > 0) parts.Add($"{label} {n}"); } catch { }
            }
            Count<GravityZone>("gravity zones");
            Count<ForceZone>("force zones");
            Count<ImpulseZone>("impulse zones");
            Count<WallJumpZone>("walljump zones");
            Count<FlingTrigger>("fling triggers");
            Count<Teleporter>("teleporters");
            Count<MovingPlatform>("moving platforms");
            Count<ShatterableGlass>("breakable glass");
            Count<PhysicsProp>("physics props");
            Count<ItemSpawner>("item spawners");
            Count<ItemDispenser>("dispensers");
            Count<DamageZone>("damage zones");
            Count<Door>("doors");
            return parts.Count == 0 ? "no special zones" : string.Join(", ", parts);
        }

        /// <summary>
        /// Totals for this map; SampledSeconds is rounded to whole seconds.
        /// </summary>
        public string SummaryLine()
        {
            return $"#{_index} {Map}: {SampledSeconds:F0} s, {_rows} rows, {_events} events, {_bodies} spawns, {_slides} slides, {_slideJumps} slide jumps, {_wallJumps} walljumps, {_jumps} jumps, " +
                   $"{_boosts} boosts, {_shots} shots, {_headshots} head hits + {_bodyshots} body hits (game counters), {_hitsDealt} damage events right after a shot, {_oppShots} shots by others, {_pickups} pickups, {_drops} drops";
        }

        /// <summary>
        /// Unhooks input, writes the summary line, closes both files and nulls them, so later Tick
        /// and Event calls do nothing and a second Close writes nothing.
        /// </summary>
        public void Close(string why)
        {
            Unsubscribe();
            try { _ev?.WriteLine(); _ev?.WriteLine("Summary (" + why + "): " + SummaryLine()); } catch { }
            try { _csv?.Dispose(); } catch { }
            try { _ev?.Dispose(); } catch { }
            _csv = null; _ev = null;
        }
    }
}
