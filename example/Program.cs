// The example host: does what BepInEx and the game do around the plugin. It loads the plugin as
// the chainloader would, plays a short match on two maps and goes back to the menu, then quits.
// Usage: dotnet run --project example -- [BepInEx root folder, default: the current folder]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using StraftatTelemetry;
using UnityEngine;
using UnityEngine.SceneManagement;

Paths.BepInExRootPath = Path.GetFullPath(args.Length > 0 ? args[0] : ".");
var loader = new GameObject("BepInEx_Manager");
UnityEngine.Object.DontDestroyOnLoad(loader);
loader.AddComponent<TelemetryPlugin>();

var drawn = new List<string>();
FirstPersonController me = null, other = null;
PauseManager pause = null;
Weapon gun = null;
float vy = 0f;
var run = Vector3.zero;

void Play(float seconds, Action<float> step)
{
    for (float t = 0f; t < seconds; t += 1f / 60f)
    {
        step(t);
        // The game's movement: the controller carries the body; gravity pulls it back to the floor.
        if (!me.isGrounded) vy -= 9.81f / 60f;
        me.characterController.Move((run + Vector3.up * vy) / 60f);
        if (me.transform.position.y <= 0f) { var p = me.transform.position; me.transform.position = new Vector3(p.x, 0f, p.z); vy = 0f; }
        me.isGrounded = me.transform.position.y <= 0f && vy <= 0f;
        Host.Frame();
        drawn.AddRange(GUI.Drawn.Where(d => !drawn.Contains(d)));
    }
}

void Map(bool withOther)
{
    pause = World.Managers();
    World.Box("Floor", new Vector3(0f, -0.5f, 0f), new Vector3(100f, 1f, 100f));
    World.Box("Wall", new Vector3(30f, 1.5f, 0f), new Vector3(0.5f, 3f, 8f));
    me = World.Player(1, "You", Vector3.zero, 90f, local: true);
    gun = World.Gun("Pistol", new Vector3(20f, 0.1f, 0f), 12);
    if (withOther) other = World.Player(2, "Rival", new Vector3(40f, 0f, 0f), 270f);
}

SceneManager.LoadScene("Crossroads", () => Map(true));
Play(30f, t =>
{
    bool at(float s) => Math.Abs(t - s) < 0.5f / 60f;
    run = t >= 1f && t < 2.5f ? me.transform.forward * 7f : t >= 3f && t < 4f ? me.transform.forward * (10f - (t - 3f) * 4f) : Vector3.zero;
    me.move.Set(run.sqrMagnitude > 0f ? new Vector2(0f, 1f) : Vector2.zero);
    me.jump.Set(at(1.5f) ? 1f : 0f);
    if (at(1.5f)) vy = 6f;
    me.crouch.Set(t >= 3f && t < 4f ? 1f : 0f);
    me.isCrouching = me.IsSliding = t >= 3f && t < 4f;
    if (at(5f)) World.PickUp(me, gun.gameObject);
    if (t >= 7f && t < 8f) other.transform.position = new Vector3(40f, 0f, (t - 7f) * 12f);
    if (at(9f)) World.LookAt(me, other.playerCamera.transform.position);
    me.fire1.Set(at(9.5f) ? 1f : 0f);
    if (at(9.5f)) gun.currentAmmo--;
    if (at(9.6f)) { other.GetComponent<PlayerHealth>().health -= 30f; Settings.Instance.bodyshotsAmount++; }
    if (at(12f)) Host.Press(KeyCode.F3);
    if (at(14f)) { other.GetComponent<PlayerHealth>().health = 0f; pause.WriteLog("<color=red>{PLAYER_NAME}:{2}</color> was killed by {PLAYER_NAME}:{1}"); Settings.Instance.killsAmount++; }
});
SceneManager.LoadScene("LoadingScene");
Play(1f, t => { });
SceneManager.LoadScene("Warehouse", () => Map(false));
Play(6f, t =>
{
    me.jump.Set(Math.Abs(t - 2f) < 0.5f / 60f ? 1f : 0f);
    if (Math.Abs(t - 2f) < 0.5f / 60f) vy = 5f;
});
SceneManager.LoadScene("MainMenu");
// Outside a quit, the plugin writes the zip in the background.
var recordings = Path.Combine(Paths.BepInExRootPath, "StraftatTelemetry", "recordings");
for (int i = 0; i < 100 && Directory.GetDirectories(recordings, "_recording_*").Any(); i++) System.Threading.Thread.Sleep(100);
Host.Frame();
drawn.AddRange(GUI.Drawn.Where(d => !drawn.Contains(d)));
Application.Quit();

foreach (var zip in Directory.GetFiles(recordings, "*.zip")) Console.WriteLine("Recording: " + zip);
Console.WriteLine("The overlay drew:");
foreach (var d in drawn) Console.WriteLine("  " + d);
