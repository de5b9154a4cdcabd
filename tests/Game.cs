/*
 * Boots the game from database.json, steps the engine frame by frame, and reads or writes the
 * database and the UI for tests. Start must run first: it resets engine state, seeds the database,
 * registers the scenes with the API address, loads Menu and captures console output. Join, Hold,
 * Frames and FramesUntil then advance the game.
 */
using System.IO;
using System.Linq;
using System.Threading;
using Firebase.Database;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

// The tests share the engine's static state, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Starts the game as the example does, with example/database.json, and steps it.</summary>
static class Game
{
    /// <summary>
    /// Runs once when the class is first used, so every test shares one listener and port.
    /// </summary>
    public static readonly string api = GameApi.Start();
    public static DatabaseReference Root => FirebaseDatabase.DefaultInstance.RootReference;

    public static StringWriter Start()
    {
        Engine.Reset();
        Set("", File.ReadAllText("database.json"));
        Scenes.Register(api);
        SceneManager.LoadSceneAsync("Menu");
        StringWriter log = new StringWriter();
        // The returned writer collects all console output from here on.
        System.Console.SetOut(log);
        return log;
    }

    public static void Frames(int count)
    {
        for (int i = 0; i < count; i++) Engine.Step();
    }

    // Frames in real time too, for the game API's answers.
    public static void FramesUntil(System.Func<bool> done)
    {
        // Capped at 600 frames so a missing answer ends the wait instead of hanging; callers must
        // check done themselves afterwards.
        for (int i = 0; i < 600 && !done(); i++)
        {
            Engine.Step();
            Thread.Sleep(2);
        }
    }

    public static Player Join(int server = 0)
    {
        Frames(3);
        // Fails the test if no Join button at that index takes the click.
        Assert.True(Engine.Click("Join", server));
        Frames(4);
        return GameObject.Find("Player").GetComponent<Player>();
    }

    public static void Hold(KeyCode key, int frames)
    {
        Engine.Hold(key, frames);
        Frames(frames + 1);
    }

    public static void Set(string path, string json) => Root.Child(path).SetRawJsonValueAsync(json).Wait();
    public static string Json(string path) => Root.Child(path).GetValueAsync().Result.GetRawJsonValue();
    public static string Text(string name) => GameObject.Find(name).GetComponentInChildren<TextMeshProUGUI>().text;
    public static GameObject[] Named(string name) => Engine.Objects.Where(o => o.name == name).ToArray();
}
