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

        Play(21f);
        SceneManager.LoadScene("MainMenu");
        var zip = WaitForZip();

        Assert.Matches(@"STRAFTAT_\d{8}_\d{6}_Crossroads\.zip$", zip);
        Assert.False(Directory.Exists(live));
        var files = Read(zip);
        Assert.Contains("(back in the menu)", files["match.txt"]);
        var rows = Lines(files["01_Crossroads_samples.csv"]);
        Assert.StartsWith("t,x,y,z,", rows[0]);
        Assert.InRange(rows.Length - 1, 1250, 1270);
        Assert.Contains("SPAWN #1 at (0.0,0.0,0.0)", files["01_Crossroads_events.txt"]);
    }

    [Fact]
    public void Match_txt_carries_the_network_role_and_ping_the_host_reports()
    {
        FishNet.InstanceFinder.IsHostStarted = false; FishNet.InstanceFinder.TimeManager = null;
        Start("Recording.MinMatchSeconds=0");
        LoadMap("Crossroads");
        Assert.Contains("role=client ping=-1", File.ReadAllText(Path.Combine(LiveFolder(), "match.txt")));

        FishNet.InstanceFinder.IsHostStarted = true;
        FishNet.InstanceFinder.TimeManager = new FishNet.Managing.Timing.TimeManager { RoundTripTime = 42 };
        Play(1f);
        var meta = Quit()["match.txt"];
        FishNet.InstanceFinder.IsHostStarted = false; FishNet.InstanceFinder.TimeManager = null;
        Assert.Contains("role=host ping=42", meta);
    }
}
