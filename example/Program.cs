// The host: does the engine's part for the game. Fills the database stand-in from the JSON file given,
// starts the game API stand-in, loads "Menu", then runs frames at 60 a second of real time and carries
// out the commands typed on standard input (see README).
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Firebase.Database;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;

DatabaseReference root = FirebaseDatabase.DefaultInstance.RootReference;
// The whole JSON file named by the first argument replaces the database root.
root.SetRawJsonValueAsync(File.ReadAllText(args[0])).Wait();
// Returns the send_command address that the de_devtest builder hands to Player.
Scenes.Register(GameApi.Start());
// Only queued: the first Engine.Step builds Menu.
SceneManager.LoadSceneAsync("Menu");

BlockingCollection<string> commands = new BlockingCollection<string>();
// A background reader, so frames never block on input; end of input marks the queue complete.
new Thread(() =>
{
    string typed;
    while ((typed = Console.ReadLine()) != null) commands.Add(typed);
    commands.CompleteAdding();
}) { IsBackground = true }.Start();

Stopwatch clock = Stopwatch.StartNew();
// Commands wait for the first frames, in which the menu loads and lists the servers.
int waitUntil = 10;
bool quit = false;
// Ends on quit, or when input has ended, the queue is empty and any frame wait has run out.
while (!quit && !(commands.IsCompleted && Engine.frameCount >= waitUntil))
{
    // Commands run only while no wait is pending, so all queued ones up to the next frames command
    // run between the same two frames.
    while (!quit && Engine.frameCount >= waitUntil && commands.TryTake(out string line))
    {
        // At most three words, so the JSON given to set may hold spaces.
        string[] words = line.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
        try
        {
            switch (words.FirstOrDefault())
            {
                // From frame 12, frames 5 sets waitUntil to 17.
                case "frames": waitUntil = Engine.frameCount + int.Parse(words[1]); break;
                case "hold": Engine.Hold(Enum.Parse<KeyCode>(words[1]), int.Parse(words[2])); break;
                case "mouse": Engine.SetMouse(float.Parse(words[1]), float.Parse(words[2])); break;
                case "press":
                    // The optional index picks among active buttons of that name, counting from 0.
                    if (!Engine.Click(words[1], words.Length > 2 ? int.Parse(words[2]) : 0)) Console.WriteLine("no active button " + words[1]);
                    break;
                case "set": root.Child(words[1]).SetRawJsonValueAsync(words[2]).Wait(); break;
                case "db": Console.WriteLine((words.Length > 1 ? root.Child(words[1]) : root).GetValueAsync().Result.GetRawJsonValue() ?? "null"); break;
                case "show": Show(); break;
                case "quit": quit = true; break;
                case null: break;
                default: Console.WriteLine("commands: frames N, hold KEY N, mouse X Y, press NAME [I], set PATH JSON, db [PATH], show, quit"); break;
            }
        }
        catch (Exception e)
        {
            // Missing words, bad numbers, unknown keys or bad JSON land here, and the loop goes
            // on.
            Console.WriteLine("bad command: " + line + " (" + e.Message + ")");
        }
    }
    if (quit) break;
    Engine.Step();
    // Frame N is due at N * 1000 / 60 ms: at frame 60 with 980 ms elapsed it sleeps 20 ms; when
    // behind it skips sleeping to catch up.
    long ahead = Engine.frameCount * 1000L / 60 - clock.ElapsedMilliseconds;
    if (ahead > 0) Thread.Sleep((int)ahead);
}
Engine.Quit();
Console.WriteLine(root.GetValueAsync().Result.GetRawJsonValue());

static void Show()
{
    foreach (GameObject o in Engine.Objects)
    {
        string path = o.name;
        for (Transform parent = o.transform.parent; parent != null; parent = parent.parent) path = parent.name + "/" + path;
        string line = path + " tag=" + o.tag + " position=" + o.transform.position + " rotation=" + o.transform.eulerAngles;
        TextMeshProUGUI text = o.GetComponent<TextMeshProUGUI>();
        // Newlines are escaped so each object stays on one output line.
        if (text != null) line += " text=\"" + text.text?.Replace("\n", "\\n") + "\"";
        SpriteRenderer renderer = o.GetComponent<SpriteRenderer>();
        if (renderer != null) line += " sprite=" + (renderer.sprite != null ? renderer.sprite.name : "none");
        Console.WriteLine(line);
    }
}
