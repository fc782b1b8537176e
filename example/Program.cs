// The host's part: loads the level, starts the plug-in through the loader stand-in and runs frames
// in real time, taking commands from standard input.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading;
using BepInEx.Bootstrap;
using Photon.Pun;
using UnityEngine;
using UnityEngine.InputSystem;

// Each frame advances game time by a fixed 1/30 s, and the pacing in Frame aims for 30 frames per
// real second.
const float FrameTime = 1f / 30f;
// Returns the word after a flag, or an empty string when the flag is absent or is the last
// argument. For example, "--name Ann" gives "Ann".
string Arg(string flag) => Array.IndexOf(args, flag) is int i && i >= 0 && i + 1 < args.Length ? args[i + 1] : "";
PhotonNetwork.NickName = Arg("--name") is { Length: > 0 } n ? n : "Player";
if (Arg("--host") is { Length: > 0 } port) PhotonNetwork.HostRoom(int.Parse(port));
// The join value is split at ':' into host and port, so "box:7000" joins port 7000 on box.
if (Arg("--join") is { Length: > 0 } address) PhotonNetwork.JoinRoom(address.Split(':')[0], int.Parse(address.Split(':')[1]));
string name = PhotonNetwork.NickName;
Console.WriteLine(PhotonNetwork.InRoom ? $"In room as actor {PhotonNetwork.LocalPlayer.ActorNumber} ({name})" : $"Singleplayer ({name})");

// The plug-in is loaded first and the level is built after it.
Chainloader.LoadPlugins(Assembly.Load("HideAndSeekMonster"));
LevelLoader.Load();

// A background thread blocks on standard input so the main loop can keep running frames while no
// command has arrived. End of input queues "quit" so the loop finishes.
var commands = new BlockingCollection<string>();
new Thread(() =>
{
    string? line;
    while ((line = Console.ReadLine()) != null) commands.Add(line);
    commands.Add("quit");
}) { IsBackground = true }.Start();

var clock = Stopwatch.StartNew();
// nextFrame is a real-clock target in seconds, while waitUntil is measured in game time
// (Time.time).
double nextFrame = 0;
float waitUntil = 0f;

// Runs one frame and keeps to real time.
void Frame()
{
    double wait = nextFrame - clock.Elapsed.TotalSeconds;
    if (wait > 0) Thread.Sleep(TimeSpan.FromSeconds(wait));
    // Running late by more than a frame resets the target to now, so lost time is not made up by a
    // burst of frames. Late: target 1.0, now 1.5 gives max(1.0, 1.467) + 0.033 = 1.5. On time: now
    // 1.0 gives 1.033.
    nextFrame = Math.Max(nextFrame, clock.Elapsed.TotalSeconds - FrameTime) + FrameTime;
    // Game time always advances by exactly FrameTime, however long the real wait was.
    EngineLoop.Step(FrameTime);
}

// Uses the invariant culture so "1.5" parses the same on every system locale.
float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);

// Matches the player name ignoring case, and gives null when no avatar has that name.
PlayerAvatar? Avatar(string who) => SemiFunc.PlayerGetAll().FirstOrDefault(p => string.Equals(p.playerName, who, StringComparison.OrdinalIgnoreCase));

while (true)
{
    // While a wait runs or no command is queued, a frame runs instead. Queued commands stay in
    // order until the wait ends.
    if (Time.time < waitUntil || !commands.TryTake(out var line))
    {
        Frame();
        continue;
    }
    var words = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
    // Blank lines and lines starting with '#' are dropped with no echo and no frame.
    if (words.Length == 0 || words[0].StartsWith('#')) continue;
    Console.WriteLine("> " + line.Trim());
    // Any exception a command throws is printed and the loop goes on. Examples are a missing word,
    // a number that does not parse, or an unknown player name reaching `!`.
    try
    {
        var controller = PlayerController.instance;
        switch (words[0])
        {
            case "key":
                // Keys joined by '+' are pressed in the same frame, with names matched ignoring
                // case. For example, "key leftShift+w" presses both keys.
                foreach (var key in words[1].Split('+')) Keyboard.current[Enum.Parse<Key>(key, true)].Press();
                Frame();
                break;
            case "mouse":
                (words[1] == "right" ? Mouse.current.rightButton : words[1] == "middle" ? Mouse.current.middleButton : Mouse.current.leftButton).Press();
                Frame();
                break;
            case "click":
                // One frame clicks, the next one shows what the click did.
                GUI.QueueClick(line.Trim().Substring(6).Trim().Trim('"'));
                Frame();
                Console.WriteLine(GUI.LastClickResult.Replace("\n", " / "));
                Frame();
                break;
            case "slide":
                // Every word between the command and the last word forms the label, and the last
                // word is the value. For example, `slide "Hide time" 45` sets Hide time to 45.
                GUI.QueueSlide(string.Join(' ', words[1..^1]).Trim('"'), F(words[^1]));
                Frame();
                Frame();
                break;
            // The arguments are x, z and seconds. No frame runs here, because the controller moves
            // during the following frames.
            case "walk": controller.Walk(new Vector3(F(words[1]), 0f, F(words[2])), F(words[3])); break;
            case "move": controller.Teleport(new Vector3(F(words[1]), F(words[2]), F(words[3]))); break;
            case "look": controller.Look(F(words[1]), F(words[2])); break;
            case "chat": ChatManager.instance.chatState = words[1] == "on" ? ChatManager.ChatState.Active : ChatManager.ChatState.Inactive; break;
            case "hurt": Avatar(string.Join(' ', words[1..^1]))!.playerHealth.Hurt(int.Parse(words[^1]), false, 0); break;
            case "level":
                if (words[1] == "on") LevelLoader.Load();
                else LevelLoader.Unload();
                break;
            // Counts game time, so "wait 2" lets about 60 frames run before the next command.
            case "wait": waitUntil = Time.time + F(words[1]); break;
            case "screen":
                var pass = GUI.LastPass;
                for (int i = 0; i < pass.Count; i++)
                {
                    var drawn = pass[i];
                    // A shadowed label is drawn twice, the shadow 2 px lower right first.
                    bool shadow = i + 1 < pass.Count && pass[i + 1].Text == drawn.Text && Mathf.Approximately(pass[i + 1].Rect.x + 2f, drawn.Rect.x);
                    if (drawn.Kind == "texture" && drawn.Rect.width >= Screen.width && drawn.Rect.height >= Screen.height)
                        Console.WriteLine($"  (screen tinted {drawn.Color.r:0.00} {drawn.Color.g:0.00} {drawn.Color.b:0.00} {drawn.Color.a:0.00})");
                    if (drawn.Kind == "slider" || drawn.Kind == "texture" || shadow || string.IsNullOrWhiteSpace(drawn.Text)) continue;
                    // Later lines of a multi-line text are indented under the first.
                    var text = drawn.Text.Replace("\n", "\n    ");
                    Console.WriteLine(drawn.Kind == "button" ? $"  [{text}]{(drawn.Enabled ? "" : " (disabled)")}" : "  " + text);
                }
                break;
            case "players":
                foreach (var p in SemiFunc.PlayerGetAll())
                {
                    // Counts enabled renderers under the body's mesh, which shows whether the body
                    // is hidden.
                    int visible = p.playerAvatarVisuals.meshParent.GetComponentsInChildren<Renderer>().Count(r => r.enabled);
                    var pos = p.transform.position;
                    // Energy, grab and cursor state are added only for the local player.
                    string local = p.isLocal ? $", energy {controller.EnergyCurrent:0}, grab {(PhysGrabber.instance.grabDisableTimer > 0f ? "blocked" : "free")}, cursor {(Cursor.lockState == CursorLockMode.Locked ? "locked" : "free")}" : "";
                    Console.WriteLine($"  {p.playerName}{(p.isLocal ? " (local)" : "")}: pos ({pos.x:0.0}, {pos.y:0.0}, {pos.z:0.0}), {(p.deadSet ? "dead" : "alive")}, health {p.playerHealth.health}, visible body renderers {visible}{local}");
                }
                break;
            case "enemies":
                foreach (var e in EnemyDirector.instance.enemiesSpawned)
                    Console.WriteLine($"  {e.enemyName}: {(e.Spawned ? "spawned" : "despawned")}");
                break;
            case "quit":
                // Returning ends the top-level program.
                PhotonNetwork.Disconnect();
                return;
            default:
                Console.WriteLine("unknown command: " + words[0]);
                break;
        }
    }
    catch (Exception e)
    {
        Console.WriteLine($"command failed: {e.Message}");
    }
}
