/*
 * Drives the plugin's hotkeys through the shared test base. Each test starts the plugin with
 * config overrides, loads map scenes and presses keys one frame at a time. It then checks what the
 * overlay drew in that frame, or what the finished zip holds after a return to the menu or a quit.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

public class KeyTests : PluginTest
{
    [Fact]
    public void Pause_key_starts_a_manual_recording_then_pauses_and_resumes_it()
    {
        // With auto-recording off, entering a map must leave no live folder until F4 is pressed,
        // and MinMatchSeconds=0 keeps this four-second match from being discarded.
        Start("Recording.AutoRecord=false", "Recording.MinMatchSeconds=0");
        LoadMap("Crossroads");
        Play(0.5f);
        Assert.Null(LiveFolder());

        Press(KeyCode.F4);
        Assert.Contains("Telemetry: recording.", GUI.Drawn);
        Play(1f);
        Press(KeyCode.F4);
        Play(2f);
        Press(KeyCode.F4);
        Play(1f);
        SceneManager.LoadScene("MainMenu");
        var files = Read(WaitForZip());

        var times = Lines(files["01_Crossroads_samples.csv"]).Skip(1).Select(r => float.Parse(r.Split(',')[0], System.Globalization.CultureInfo.InvariantCulture)).ToArray();
        // Samples run for 1 s, stop during the 2 s pause, then run 1 s more. The largest gap
        // between consecutive sample times should therefore be the pause itself, 2 s plus at most
        // about a frame.
        Assert.InRange(times.Zip(times.Skip(1), (a, b) => b - a).Max(), 2f, 2.1f);
        Assert.Contains("] PAUSED (F4)", files["01_Crossroads_events.txt"]);
        Assert.Contains("] RESUMED (F4)", files["01_Crossroads_events.txt"]);

        // Back in the menu, F4 cannot record, but the following map load is expected to start a
        // recording even though AutoRecord is off.
        Press(KeyCode.F4);
        Assert.Contains("Telemetry: not in a match yet. Recording starts with the next map.", GUI.Drawn);
        LoadMap("Harbor");
        Assert.NotNull(LiveFolder());
    }

    [Fact]
    public void Mark_key_marks_a_moment_unless_paused_or_between_maps()
    {
        Start("Recording.MinMatchSeconds=0");
        LoadMap("Crossroads");
        Press(KeyCode.F3);
        Assert.Contains("Telemetry: moment #1 marked.", GUI.Drawn);
        Press(KeyCode.F4);
        // This F3 falls inside the pause and must not mark. The F3 in LoadingScene is ignored too,
        // and the Harbor mark continues the numbering as #2, so match.txt counts 2 marks.
        Press(KeyCode.F3);
        Press(KeyCode.F4);
        SceneManager.LoadScene("LoadingScene");
        Press(KeyCode.F3);
        LoadMap("Harbor");
        Press(KeyCode.F3);
        var files = Quit();

        Assert.Single(Lines(files["01_Crossroads_events.txt"]), l => l.Contains("] MARK #1 ("));
        Assert.Single(Lines(files["02_Harbor_events.txt"]), l => l.Contains("] MARK #2 ("));
        Assert.Contains(", 2 marks", files["match.txt"]);
    }

    [Fact]
    public void Folder_key_opens_the_recordings_folder_and_shows_its_path()
    {
        Start();
        Press(KeyCode.F6);

        Assert.Equal("file:///" + Recordings, Application.OpenedUrl);
        Assert.Contains("Recordings: " + Recordings, GUI.Drawn);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void Overlay_shows_the_recording_state_when_ShowIndicator_is_on(bool show)
    {
        Start("Display.ShowIndicator=" + show);
        Host.Frame();
        // Before any map is loaded the indicator stays hidden even when ShowIndicator is on.
        Assert.DoesNotContain("● REC", GUI.Drawn);
        LoadMap("Crossroads");
        Host.Frame();
        Assert.Equal(show, GUI.Drawn.Contains("● REC"));
        Press(KeyCode.F4);
        Assert.Equal(show, GUI.Drawn.Contains("REC paused (F4)"));
        Assert.Contains("Telemetry: paused. Nothing is recorded until you resume.", GUI.Drawn);
    }
}
