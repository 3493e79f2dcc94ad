/*
 * Checks a match's whole lifecycle: the live folder appearing with the map, zipping and naming on
 * return to the menu or on quit, what match.txt reports, recovery of leftover folders, and several
 * maps becoming numbered segments. FishNet.InstanceFinder and Settings are static, so a test that
 * changes them restores them.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

public class MatchTests : PluginTest
{
    [Fact]
    public void A_match_is_recorded_from_the_map_and_zipped_back_in_the_menu()
    {
        Start();
        LoadMap("Crossroads");
        var live = LiveFolder();
        Assert.StartsWith("STRAFTAT Telemetry recording", File.ReadAllText(Path.Combine(live, "match.txt")));
        Assert.True(File.Exists(Path.Combine(live, "01_Crossroads_samples.csv")) && File.Exists(Path.Combine(live, "01_Crossroads_events.txt")));

        // The game's counter rises once during the match, and match.txt is expected to report it
        // as killsAmount=1 for this match.
        Settings.Instance.killsAmount++;
        Play(21f);
        SceneManager.LoadScene("MainMenu");
        var zip = WaitForZip();

        Assert.Matches(@"STRAFTAT_\d{8}_\d{6}_Crossroads\.zip$", zip);
        Assert.False(Directory.Exists(live));
        var files = Read(zip);
        Assert.Contains("(back in the menu)", files["match.txt"]);
        Assert.Contains("game stat counters this match: headshotsAmount=0 bodyshotsAmount=0 killsAmount=1 ", files["match.txt"]);
        var rows = Lines(files["01_Crossroads_samples.csv"]);
        Assert.StartsWith("t,x,y,z,", rows[0]);
        // At 60 frames per second, 21 s is 1260 frames. The range allows a few frames either way,
        // so by default about one sample row is expected per frame.
        Assert.InRange(rows.Length - 1, 1250, 1270);
        Assert.Contains("SPAWN #1 at (0.0,0.0,0.0)", files["01_Crossroads_events.txt"]);
    }

    [Fact]
    public void Match_txt_carries_the_network_role_and_ping_the_host_reports()
    {
        // With no host flag and no time manager, the plugin should report a client with ping -1
        // when the map loads.
        FishNet.InstanceFinder.IsHostStarted = false; FishNet.InstanceFinder.TimeManager = null;
        Start("Recording.MinMatchSeconds=0");
        LoadMap("Crossroads");
        Assert.Contains("role=client ping=-1", File.ReadAllText(Path.Combine(LiveFolder(), "match.txt")));

        // These change mid-match, and the assertion expects match.txt to be rewritten at quit with
        // the role and round-trip time current then.
        FishNet.InstanceFinder.IsHostStarted = true;
        FishNet.InstanceFinder.TimeManager = new FishNet.Managing.Timing.TimeManager { RoundTripTime = 42 };
        Play(1f);
        var meta = Quit()["match.txt"];
        // Restored before asserting, so a failed assertion cannot leave host state set for later
        // tests.
        FishNet.InstanceFinder.IsHostStarted = false; FishNet.InstanceFinder.TimeManager = null;
        Assert.Contains("role=host ping=42", meta);
    }

    [Fact]
    public void Plugin_start_reads_its_settings_creates_the_folder_and_says_it_is_ready()
    {
        var log = new StringWriter();
        var console = System.Console.Out;
        // Console output is captured to check the ready line, and restored in finally even if
        // Start throws.
        System.Console.SetOut(log);
        try { Start("Recording.AutoRecord=false", "Keys.PauseResume=F7"); }
        finally { System.Console.SetOut(console); }
        // One frame is needed for the overlay to draw the start hint into GUI.Drawn.
        Host.Frame();

        Assert.True(Directory.Exists(Recordings));
        Assert.Contains("STRAFTAT Telemetry 0.1.6 ready. Recordings: " + Recordings, log.ToString());
        // The hint uses the configured F7 in both places where the pause key appears.
        Assert.Contains(GUI.Drawn, d => d.StartsWith("STRAFTAT Telemetry 0.1.6: press F7 to record.  F7 pause/resume   F3 mark a moment   F6 open recordings"));
    }

    [Fact]
    public void Leftover_folders_are_zipped_at_start_or_deleted_when_they_hold_no_samples()
    {
        // One leftover folder holds a samples file and the other only match.txt. Only the first
        // should survive, zipped under its own timestamp with a _recovered suffix and unchanged
        // content, while the second is deleted.
        var crashed = Path.Combine(Recordings, "_recording_20260101_120000");
        var empty = Path.Combine(Recordings, "_recording_20260101_130000");
        Directory.CreateDirectory(crashed);
        Directory.CreateDirectory(empty);
        File.WriteAllText(Path.Combine(crashed, "01_Crossroads_samples.csv"), "t,x\n1,2\n");
        File.WriteAllText(Path.Combine(empty, "match.txt"), "header");

        Start();

        Assert.Empty(Directory.GetDirectories(Recordings));
        var zip = Assert.Single(Directory.GetFiles(Recordings));
        Assert.Equal("STRAFTAT_20260101_120000_recovered.zip", Path.GetFileName(zip));
        Assert.Equal("t,x\n1,2\n", Read(zip)["01_Crossroads_samples.csv"]);
    }

    [Fact]
    public void Closing_the_game_ends_the_match_and_writes_the_zip_before_returning()
    {
        Start("Recording.MinMatchSeconds=0");
        LoadMap("Crossroads");
        Play(1f);
        // There is no WaitForZip here: quitting is expected to finish the zip before
        // Application.Quit returns.
        Application.Quit();

        Assert.Null(LiveFolder());
        Assert.Contains("(game closed)", Read(Assert.Single(Directory.GetFiles(Recordings, "*.zip")))["match.txt"]);
    }

    [Fact]
    public void A_match_shorter_than_MinMatchSeconds_is_discarded()
    {
        Start("Recording.MinMatchSeconds=5");
        LoadMap("Crossroads");
        // 4 s is below the 5-second minimum, so neither a live folder nor a zip may remain.
        Play(4f);
        SceneManager.LoadScene("MainMenu");

        Assert.Empty(Directory.GetFileSystemEntries(Recordings));
    }

    [Fact]
    public void Maps_of_one_match_become_numbered_segments_and_name_the_zip()
    {
        Start("Recording.MinMatchSeconds=0");
        // The two Crossroads loads should share segment 01, hence SPAWN #2, and names ending in
        // Scene load bare non-map scenes. The four distinct maps give match.txt plus a samples and
        // an events file each, 9 files in all. The zip name lists three maps and counts the rest.
        foreach (var scene in new[] { "Crossroads", "Crossroads", "LoadingScene", "Harbor", "VictoryScene", "Warehouse", "Lighthouse" })
        {
            if (scene.EndsWith("Scene")) SceneManager.LoadScene(scene); else LoadMap(scene);
            Play(0.5f);
        }
        SceneManager.LoadScene("MainMenu");
        var files = Read(WaitForZip());

        Assert.EndsWith("_Crossroads+Harbor+Warehouse+1more.zip", WaitForZip());
        Assert.Equal(new[] { "01_Crossroads", "02_Harbor", "03_Warehouse", "04_Lighthouse" },
            files.Keys.Where(k => k.EndsWith("_events.txt")).Select(k => k.Replace("_events.txt", "")).OrderBy(k => k));
        Assert.Equal(9, files.Count);
        Assert.Contains("SPAWN #2", files["01_Crossroads_events.txt"]);
        Assert.Contains("left the map (LoadingScene)", files["01_Crossroads_events.txt"]);
        Assert.Contains("  #4 Lighthouse: ", files["match.txt"]);
    }
}
