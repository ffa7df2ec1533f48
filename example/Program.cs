/*
 * The start: plays BepInEx's and the game's part around the plug-in. It sets the game folder,
 * creates the plug-in as the chainloader does, spawns the clipboard, starts the network as host or
 * client when asked, then runs frames (about 60 a second) while it reads typed commands.
 * Usage: example [--game DIR] [--host PORT | --client PORT]
 */
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using BepInEx;
using BrabeZo.TutorialClipboardPages;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.Video;

// The game folder defaults to the working directory, and with no --host or --client flag the role
// stays null, so no network is started.
string game = Directory.GetCurrentDirectory();
string role = null;
int port = 0;
// Arguments are read in pairs. A flag at the end with no value is ignored, an unknown flag skips
// its value, and a later pair overrides an earlier one: "--host 7777 --client 7778" ends as a
// client on 7778. A port that is not a number makes int.Parse throw.
for (int i = 0; i + 1 < args.Length; i += 2)
{
    if (args[i] == "--game")
        game = args[i + 1];
    else if (args[i] == "--host" || args[i] == "--client")
        (role, port) = (args[i], int.Parse(args[i + 1], CultureInfo.InvariantCulture));
}

// This has to happen before the plug-in is created, because its base class builds the
// settings-file path from Paths.ConfigPath in its constructor.
Paths.GameRootPath = Path.GetFullPath(game);
GameObject manager = new GameObject("BepInEx_Manager");
manager.AddComponent<Plugin>();
ClipboardItem clipboard = ClipboardItem.Spawn();

if (role != null)
{
    NetworkManager network = new GameObject("NetworkManager").AddComponent<NetworkManager>();
    // A false return prints nothing and the program runs on without a network. Substring(2) drops
    // the leading dashes, giving "host" or "client".
    if (role == "--host" ? network.StartHost(port) : network.StartClient(port))
        Console.WriteLine($"Network started as {role.Substring(2)} on port {port}.");
}

BlockingCollection<string> commands = new BlockingCollection<string>();
// Console reads block, so they run on their own thread and the frame loop keeps going. When input
// ends, ReadLine returns null and a "quit" is queued. IsBackground stops this thread from keeping
// the process alive.
new Thread(() =>
{
    string line;
    while ((line = Console.ReadLine()) != null)
        commands.Add(line);
    commands.Add("quit");
}) { IsBackground = true }.Start();

float waitUntil = 0f;
while (true)
{
    Engine.RunFrame();
    Thread.Sleep(16);
    // The frame runs first, then at most one command is taken per frame, and none while a wait is
    // pending.
    if (Time.realtimeSinceStartup < waitUntil || !commands.TryTake(out string command))
        continue;

    // A blank line gives no words, so FirstOrDefault returns null and the null case ignores it.
    string[] words = command.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    switch (words.FirstOrDefault())
    {
        case null:
            break;
        case "activate":
            clipboard.ItemActivate(true, true);
            break;
        case "left":
        case "right":
            clipboard.ItemInteractLeftRight(words[0] == "right");
            break;
        case "pocket":
        case "hold":
            // "pocket" sets isPocketed to true and "hold" sets it to false.
            clipboard.isPocketed = words[0] == "pocket";
            break;
        // "wait" without exactly one valid number falls through to the unknown-command message.
        // "wait 2.5" holds later commands for 2.5 seconds of real time, and a negative value ends
        // the wait at once.
        case "wait" when words.Length == 2 && float.TryParse(words[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float seconds):
            waitUntil = Time.realtimeSinceStartup + seconds;
            break;
        case "show":
            Show(clipboard);
            break;
        case "scene":
            SceneManager.LoadScene("Level", LoadSceneMode.Additive);
            break;
        case "quit":
            UnityEngine.Object.Destroy(manager);
            return;
        default:
            Console.WriteLine($"Unknown command: {command.Trim()} (try activate, left, right, pocket, hold, wait SECONDS, show, scene, quit)");
            break;
    }
}

static void Show(ClipboardItem clipboard)
{
    // When no ClipboardPageState is attached, the raw page is printed for both values.
    ClipboardPageState state = clipboard.GetComponent<ClipboardPageState>();
    Console.WriteLine($"page {(state != null ? state.ExtendedCurrentPage : clipboard.currentPage)} (raw {clipboard.currentPage})");
    foreach (Renderer renderer in clipboard.GetComponentsInChildren<Renderer>(true))
        Console.WriteLine($"{renderer.name}: {(renderer.enabled ? "shown" : "hidden")} {renderer.sharedMaterials[0].mainTexture?.name}");

    foreach (VideoPlayer video in clipboard.GetComponentsInChildren<VideoPlayer>(true))
    {
        // A video counts as muted only when its audio goes to AudioSource and every controlled
        // track has a target source that is muted. At least track 0 is checked, and a missing
        // target counts as not muted.
        bool muted = video.audioOutputMode == VideoAudioOutputMode.AudioSource
            && Enumerable.Range(0, Math.Max(1, (int)video.controlledAudioTrackCount)).All(t => video.GetTargetAudioSource((ushort)t)?.mute == true);
        // The Uri constructor throws if the url is not absolute.
        Console.WriteLine($"video {Path.GetFileName(new Uri(video.url).LocalPath)}: {(video.isPlaying ? "playing" : "paused")}, {(muted ? "muted" : "not muted")}, into {video.targetTexture?.name}");
    }

    // This is the clipboard's own AudioSource, the one ClipboardItem.TurnPage plays its flip clip
    // through.
    Console.WriteLine($"flip sounds: {clipboard.GetComponent<AudioSource>().playedOneShots}");
}
