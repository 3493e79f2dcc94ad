/*
 * Checks what the plugin writes while a match is recorded: sample columns and rate, movement
 * events, item, shot and damage events, how other players are labelled and tracked, and the kill
 * feed. Each test builds a map with extra objects and changes player or item state between short
 * runs of frames. It then quits to get the zip and searches the events text for expected
 * substrings.
 */
using System;
using System.Linq;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using Xunit;

public class RecordingTests : PluginTest
{
    /// <summary>
    /// Sets a named field by reflection through Harmony's AccessTools; it is used below for
    /// wallPointNormal and onLadder.
    /// </summary>
    static void SetPrivate(object o, string field, object value) => AccessTools.Field(o.GetType(), field).SetValue(o, value);

    // Moves the local player at a velocity for a time, frame by frame.
    void Move(float seconds, Vector3 velocity) => Play(seconds, () => Me.characterController.Move(velocity / 60f));

    [Fact]
    public void Samples_rows_follow_the_sample_rate_with_the_nearest_other_players()
    {
        // At 20 samples per second for 2 s, about 40 rows are expected, and only two of the three
        // other players should get columns.
        Start("Recording.SampleRate=20", "Recording.MaxOtherPlayers=2", "Recording.MinMatchSeconds=0");
        LoadMap("Crossroads", () =>
        {
            // The players are added out of distance order. Columns are expected by distance, so p1
            // is Near at z 10 and p2 is Middle at z 20, while Far at z 30 is left out. Each faces
            // 180 degrees, toward the local player.
            World.Player(2, "Far", new Vector3(0f, 0f, 30f), 180f);
            World.Player(3, "Near", new Vector3(0f, 0f, 10f), 180f);
            World.Player(4, "Middle", new Vector3(0f, 0f, 20f), 180f);
        });
        Play(2f);
        var rows = Lines(Quit()["01_Crossroads_samples.csv"]).Select(r => r.Split(',')).ToArray();

        // The header should have 51 own columns plus 17 per tracked player and end with
        // p2aimsAtMe, and every row must have that width.
        Assert.Equal(51 + 2 * 17, rows[0].Length);
        Assert.Equal("p2aimsAtMe", rows[0].Last());
        Assert.InRange(rows.Length - 1, 39, 41);
        Assert.All(rows, r => Assert.Equal(rows[0].Length, r.Length));
        var last = rows.Last();
        int p1 = Array.IndexOf(rows[0], "p1z"), p2 = Array.IndexOf(rows[0], "p2z");
        Assert.Equal(("10", "20"), (last[p1], last[p2]));
        // Near stands in clear view on the floor, and the local player is grounded.
        Assert.Equal(("1", "1"), (last[Array.IndexOf(rows[0], "p1visible")], last[Array.IndexOf(rows[0], "grounded")]));
    }

    [Fact]
    public void Movement_is_logged_as_events()
    {
        Start("Recording.MinMatchSeconds=0");
        LoadMap("Crossroads");
        Play(0.2f);
        // Jump is pressed while airborne, moving 6 m/s forward and 5 m/s up, so JUMP speed 6.0, vy
        // 5.0 is expected. Move divides velocity by 60 each frame, matching Play's step, so the
        // values are in m/s.
        Me.jump.Set(1f); Me.isGrounded = false;
        Move(0.4f, new Vector3(0f, 5f, 6f));
        Me.jump.Set(0f); Me.isGrounded = true;
        Move(0.3f, new Vector3(0f, 0f, 6f));
        // A crouched slide at 9 m/s for 0.5 s followed by a jump is expected to log SLIDE start at
        // speed 9.0 and then SLIDE JUMP 0.5.
        Me.crouch.Set(1f); Me.isCrouching = Me.IsSliding = true;
        Move(0.5f, new Vector3(0f, 0f, 9f));
        Me.jump.Set(1f); Me.isGrounded = false;
        Move(0.2f, new Vector3(0f, 4f, 9f));
        Me.jump.Set(0f); Me.crouch.Set(0f); Me.isCrouching = Me.IsSliding = false;
        // Three wall jumps with the player facing +z. A -z wall normal means looking straight at
        // the wall (0 deg, climb), while -x puts the wall on the right and +x on the left, each 90
        // deg.
        SetPrivate(Me, "wallPointNormal", new Vector3(0f, 0f, -1f)); Me.CanWallJump = true; Me.wallJumpsCount = 1;
        Move(0.3f, new Vector3(0f, 3f, 4f));
        SetPrivate(Me, "wallPointNormal", new Vector3(-1f, 0f, 0f)); Me.wallJumpsCount = 2;
        Move(0.3f, new Vector3(0f, 3f, 4f));
        SetPrivate(Me, "wallPointNormal", new Vector3(1f, 0f, 0f)); Me.wallJumpsCount = 3;
        Move(0.3f, new Vector3(0f, 3f, 4f));
        Me.isGrounded = true;
        Move(0.3f, new Vector3(0f, 0f, 3f));
        // Losing the ground with no jump pressed should log LEFT GROUND at speed 3.0. The next
        // grounded run at 15 m/s should log BOOST 3.0 -> 15.0.
        Me.isGrounded = false;
        Move(0.3f, new Vector3(0f, 0f, 3f));
        Me.isGrounded = true;
        Move(0.3f, new Vector3(0f, 0f, 15f));
        // The ladder and steep-slope flags are each set and then cleared with a few frames in
        // between, so both the start and end events appear.
        SetPrivate(Me, "onLadder", true); Play(0.1f);
        SetPrivate(Me, "onLadder", false); Play(0.1f);
        Me.slopeSlideScript = Me.gameObject.AddComponent<SlopeSlide>();
        Me.slopeSlideScript.isSteepSlopeSliding = true; Play(0.2f);
        Me.slopeSlideScript.isSteepSlopeSliding = false; Play(0.2f);
        var events = Quit()["01_Crossroads_events.txt"];

        foreach (var e in new[] { "] SPAWN #1 at", "] PLAYER PARAMS: isGrounded=1", "] MAP ITEMS: none", "] JUMP: speed 6.0, vy 5.0", "-> 6.0 m/s 0.15 s later",
            "] LAND: ", "] SLIDE start: speed 9.0, on the ground", "] SLIDE JUMP 0.5", "] SLIDE end: ", "] WALLJUMP #1 of max 3: view vs wall 0.0 deg (facing the wall: climb)",
            "] WALLJUMP #2 of max 3: view vs wall 90.0 deg (wall on the right)", "] WALLJUMP #3 of max 3: view vs wall 90.0 deg (wall on the left)",
            "] LEFT GROUND (walked/slid off a ledge): speed 3.0", "] BOOST 3.0 -> 15.0 m/s", "] LADDER on: speed 15.0", "] LADDER off", "] SLOPE SLIDE start (steep, no crouch needed)", "] SLOPE SLIDE end" })
            Assert.Contains(e, events);
    }

    [Fact]
    public void Items_shots_counters_and_damage_are_logged_as_events()
    {
        // Assigned inside the scene callback, because map objects exist only once LoadMap builds
        // the scene.
        Weapon gun = null;
        GameObject grenade = null;
        Start("Recording.MinMatchSeconds=0");
        LoadMap("Crossroads", () =>
        {
            gun = World.Gun("Pistol", new Vector3(0f, 0.1f, 2f), 12);
            grenade = World.Box("Grenade", new Vector3(1f, 0.1f, 2f), new Vector3(0.2f, 0.2f, 0.2f));
            grenade.AddComponent<ItemBehaviour>().weaponName = "Frag Grenade";
        });
        var pick = Me.playerPickupScript;
        Play(0.2f);
        World.PickUp(Me, gun.gameObject); Play(0.2f);
        // Pressing fire logs ATTACK, and the ammo dropping to 11 on a later frame logs SHOT with
        // 11 left.
        Me.fire1.Set(1f); Play(0.1f);
        Me.fire1.Set(0f); gun.currentAmmo = 11; Play(0.1f);
        ((InputAction)AccessTools.Field(typeof(PlayerPickup), "interact").GetValue(pick)).Perform();
        grenade.transform.SetParent(Me.transform); pick.objInLeftHand = grenade; Play(0.1f);
        (pick.objInHand, pick.objInLeftHand) = (pick.objInLeftHand, pick.objInHand); Play(0.1f);
        (pick.objInHand, pick.objInLeftHand) = (pick.objInLeftHand, pick.objInHand); Play(0.1f);
        // The grenade deactivated in the left hand counts as GONE, and the unparented gun counts
        // as DROP. Grabbing it again 0.5 s later counts as RE-GRABBED own drop 0.5.
        grenade.SetActive(false); pick.objInLeftHand = null; Play(0.1f);
        gun.transform.SetParent(null); pick.objInHand = null; Play(0.5f);
        World.PickUp(Me, gun.gameObject); Play(0.1f);
        // Raising the game counters should log HIT HEAD and KILL credited to the held Pistol.
        // Health going to 60 and then 0 should give DAMAGE TAKEN 40.0 and 60.0, then DIED.
        Settings.Instance.headshotsAmount++; Settings.Instance.killsAmount++; Play(0.1f);
        Me.GetComponent<PlayerHealth>().health = 60f; Play(0.1f);
        Me.GetComponent<PlayerHealth>().health = 0f; Play(0.1f);
        var files = Quit();
        var events = files["01_Crossroads_events.txt"];

        foreach (var e in new[] { "] PICKUP Pistol into the right hand: ammo 12, maxWallJumps 3", "] WEAPON PARAMS Pistol (Weapon): currentAmmo=12", "] ATTACK with Pistol",
            "] SHOT Pistol (right, 11 left)", "] KEY interact: holding Pistol/-", "] PICKUP Frag_Grenade into the left hand: ammo -1", "] SWITCH hands: right now Frag_Grenade, left now Pistol",
            "] GONE Frag_Grenade from the left hand", "] DROP Pistol (ammo 11) from the right hand", "] PICKUP Pistol into the right hand: ammo 11", "RE-GRABBED own drop 0.5",
            "] HIT HEAD x1 with Pistol", "] KILL (game counter) with Pistol", "] DAMAGE TAKEN 40.0 (60.0 left)", "] DAMAGE TAKEN 60.0 (0.0 left)", "] DIED" })
            Assert.Contains(e, events);
        // The Pistol is picked up twice, but its weapon parameters should be logged only once.
        Assert.Single(events.Split('\n'), l => l.Contains("WEAPON PARAMS"));
        Assert.Contains("game stat counters this match: headshotsAmount=1 bodyshotsAmount=0 killsAmount=1 ", files["match.txt"]);
    }

    [Theory]
    [InlineData(true, "opp1", "bot1", "mate1")]
    [InlineData(false, "Rival  A", "Robo", "Buddy")]
    public void Other_players_are_labelled_seen_aimed_at_and_damaged(bool anonymize, string opp, string bot, string mate)
    {
        FirstPersonController rival = null;
        Weapon pistol = null, rifle = null;
        // Registering this plugin key makes match.txt mention the Offline Bots mod.
        Chainloader.PluginInfos["com.straftatbots.offlinebots"] = new BepInEx.PluginInfo();
        Start("Privacy.Anonymize=" + anonymize, "Recording.MinMatchSeconds=0");
        LoadMap("Crossroads", () =>
        {
            // The name holds markup and a comma. Without anonymizing it is expected as "Rival  A",
            // with the tags removed and the comma turned into a space. Me and Buddy are on team 1,
            // Rival and Robo on team 2, and Robo's BotMarker labels it a bot.
            rival = World.Player(2, "<b>Rival</b>, A", new Vector3(0f, 0f, 15f), 180f);
            World.Player(3, "Robo", new Vector3(5f, 0f, 15f), 180f).gameObject.AddComponent<BotMarker>();
            World.Player(4, "Buddy", new Vector3(-5f, 0f, 15f), 180f);
            GameManager.Instance.playingTeams = true;
            ScoreManager.Instance.teamIds[1] = ScoreManager.Instance.teamIds[4] = 1;
            ScoreManager.Instance.teamIds[2] = ScoreManager.Instance.teamIds[3] = 2;
            pistol = World.Gun("Pistol", Vector3.zero, 12);
            rifle = World.Gun("Rifle", Vector3.zero, 30);
            World.PickUp(Me, pistol.gameObject);
            World.PickUp(rival, rifle.gameObject);
        });
        Play(0.5f);
        // The pistol shot comes just before the rival loses 50 health, so that damage is tied to
        // it. The second 50 arrives over a second later and is logged as not right after your
        // shot.
        Me.fire1.Set(1f); pistol.currentAmmo = 11; Play(0.1f);
        // Rifle ammo falling while the rival faces the local player should log OPP SHOT with their
        // aim 0.0 deg off your head.
        rival.GetComponent<PlayerHealth>().health = 50f; rifle.currentAmmo = 29; Play(1f);
        rival.GetComponent<PlayerHealth>().health = 0f; Play(2f);
        var files = Quit();
        // Cleared before asserting, so a failure here cannot leave the bot mod registered for
        // later tests.
        Chainloader.PluginInfos.Clear();
        var events = files["01_Crossroads_events.txt"];

        foreach (var e in new[] { $"] SEEN {opp}: 15.0 m", $"] SEEN {bot}: ", $"] SEEN {mate}: ", $"] ON TARGET {opp}: crosshair within 4 deg",
            $"] REACTION {opp}: first attack", $"] OPP SHOT {opp} Rifle (29 left): their aim 0.0 deg off your head",
            $"] DAMAGE {opp} 50.0 (50.0 left) after your Pistol shot", $"] DAMAGE {opp} 50.0 (0.0 left) (not right after your shot", ", KILLED" })
            Assert.Contains(e, events);
        Assert.Contains($"players: {opp}, {bot}, {mate}", files["match.txt"]);
        Assert.Contains("NOTE: the Offline Bots mod is installed", files["match.txt"]);
        // The note that offline bots run locally is expected only when anonymizing.
        Assert.Equal(anonymize, files["match.txt"].Contains("NOTE: offline bots run on your PC"));
    }

    [Fact]
    public void Kill_feed_lines_are_labelled_tallied_and_held_between_maps()
    {
        Start("Recording.MinMatchSeconds=0");
        LoadMap("Crossroads", () => World.Player(2, "Rival", new Vector3(0f, 0f, 15f), 180f));
        Play(0.2f);
        // Player tokens with id 1 become self and id 2 becomes opp1, and colour tags are removed.
        // The message without player tokens is not expected as a KILLFEED line.
        Pause.WriteLog("<color=red>{PLAYER_NAME}:{2}</color> was killed by {PLAYER_NAME}:{1}");
        Pause.WriteLog("{PLAYER_NAME}:{1} was killed by {PLAYER_NAME}:{2}");
        Pause.WriteLog("{PLAYER_NAME}:{1} fell to their death");
        Pause.WriteLog("{PLAYER_NAME}:{1} won the round!");
        Pause.WriteLog("{PLAYER_NAME}:{2} won the round!");
        Pause.WriteLog("Server message without players");
        Play(0.2f);
        // This line is written in LoadingScene with fresh managers. It is expected to be held and
        // logged into Harbor's events once that map loads.
        SceneManager.LoadScene("LoadingScene", () => Pause = World.Managers());
        Pause.WriteLog("{PLAYER_NAME}:{2} was killed by {PLAYER_NAME}:{1}");
        LoadMap("Harbor");
        Play(0.2f);
        var files = Quit();

        // Substring(9) drops each line's first nine characters, leaving the text from KILLFEED on.
        Assert.Equal(new[] { "KILLFEED: opp1 was killed by self", "KILLFEED: self was killed by opp1", "KILLFEED: self fell to their death",
            "KILLFEED: self won the round!", "KILLFEED: opp1 won the round!" },
            Lines(files["01_Crossroads_events.txt"]).Where(l => l.Contains("KILLFEED")).Select(l => l.Substring(9)));
        Assert.Contains("] KILLFEED: opp1 was killed by self", files["02_Harbor_events.txt"]);
        // Kills count opp1's two deaths by self, deaths count self killed and self fell, and self
        // won one round.
        Assert.Contains("your kill feed: 2 kills, 2 deaths, 1 round wins", files["match.txt"]);
    }
}
