using System;
using System.IO;
using System.Linq;
using System.Text;
using LobCorpItems.Example;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LobCorpItems.Tests;

// The game is one static world: it boots once, with the plugin loaded as the host loads it, and
// every test plays commands through the host and reads what it printed.
public static class World
{
    static readonly StringBuilder printed = new StringBuilder();
    static bool booted;

    public static string Boot()
    {
        if (!booted)
        {
            booted = true;
            Console.SetOut(new StringWriter(printed));
            Directory.SetCurrentDirectory(Directory.CreateTempSubdirectory("lobcorp-world").FullName);
            Host.Start();
        }
        return printed.ToString();
    }

    // Plays the commands and returns what they printed.
    public static string Play(params string[] commands)
    {
        Boot();
        int from = printed.Length;
        foreach (string c in commands) Host.Do(c);
        return printed.ToString(from, printed.Length - from);
    }

    // A fresh level with the player at full health, holding nothing.
    public static string Fresh(params string[] commands) => Play(new[] { "drop", "level", "stand", "look ahead" }.Concat(commands).ToArray());

    public static PlayerAvatar Me => PlayerAvatar.instance;

    public static T Find<T>(string name) where T : Component
        => UnityEngine.Object.FindObjectsByType<T>(FindObjectsInactive.Exclude, FindObjectsSortMode.None).FirstOrDefault(c => c.name.StartsWith(name));
}
