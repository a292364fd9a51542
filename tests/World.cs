using System;
using System.Diagnostics;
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
            Example.Host.Start();
        }
        return printed.ToString();
    }

    // Plays the commands and returns what they printed.
    public static string Play(params string[] commands)
    {
        Boot();
        int from = printed.Length;
        foreach (string c in commands) Example.Host.Do(c);
        return printed.ToString(from, printed.Length - from);
    }

    // A fresh level, once any held message and grab lock has run out, with the player at full
    // health and energy, standing, looking ahead and holding nothing; then the commands.
    public static string Fresh(params string[] commands)
    {
        string level = Play("drop", "level", "stand", "look ahead", "wait 1");
        while (Tell.ShowingNow != null) level += Play("wait 0.5");
        Me.playerHealth.health = Me.playerHealth.maxHealth;
        PlayerController.instance.EnergyCurrent = PlayerController.instance.EnergyStart;
        return level + Play(commands);
    }

    public static PlayerAvatar Me => PlayerAvatar.instance;

    public static T[] All<T>() where T : Component => UnityEngine.Object.FindObjectsByType<T>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);

    public static T Find<T>(string name) where T : Component => All<T>().FirstOrDefault(c => c.name.StartsWith(name));

    // The one by the player: the level's own loot lies 30 m and more away.
    public static T Near<T>() where T : Component => All<T>().OrderBy(c => Vector3.Distance(c.transform.position, Me.transform.position)).First();

    // Another player, there for the time of a test.
    public static void With(string name, float x, float z, Action<PlayerAvatar> test)
    {
        Play($"player {name} {x} {z}");
        PlayerAvatar other = GameDirector.instance.PlayerList.Last();
        try { test(other); }
        finally
        {
            GameDirector.instance.PlayerList.Remove(other);
            UnityEngine.Object.Destroy(other.playerDeathHead.gameObject);
            UnityEngine.Object.Destroy(other.gameObject);
            Play("wait 0.1");
        }
    }

    // The host as a user starts it, in a working folder of its own, with a script on standard input.
    public static string Host(string script, string folder = null)
    {
        var run = new ProcessStartInfo("dotnet", $"\"{typeof(Example.Host).Assembly.Location}\"")
        {
            WorkingDirectory = folder ?? Directory.CreateTempSubdirectory("lobcorp-host").FullName,
            RedirectStandardInput = true, RedirectStandardOutput = true,
        };
        using Process host = Process.Start(run);
        host.StandardInput.Write(script);
        host.StandardInput.Close();
        string output = host.StandardOutput.ReadToEnd();
        host.WaitForExit();
        return output;
    }
}
