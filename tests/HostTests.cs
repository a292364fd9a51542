using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using LobCorpItems.Example;
using UnityEngine;
using Xunit;

namespace LobCorpItems.Tests;

public class HostTests
{
    // The host as a user starts it, in its own working folder, with a script on standard input.
    static string Start(string folder, string script)
    {
        var run = new ProcessStartInfo("dotnet", $"\"{typeof(Host).Assembly.Location}\"")
        { WorkingDirectory = folder, RedirectStandardInput = true, RedirectStandardOutput = true };
        using Process host = Process.Start(run);
        host.StandardInput.Write(script);
        host.StandardInput.Close();
        string output = host.StandardOutput.ReadToEnd();
        host.WaitForExit();
        return output;
    }

    static string Set(string config, string section, string key, string value)
        => Regex.Replace(config, $@"(\[{Regex.Escape(section)}\][^\[]*?\n{key} = )[^\n]*", "${1}" + value);

    [Fact]
    public void EditedSettingsAreReadAtTheNextStart()
    {
        string folder = Directory.CreateTempSubdirectory("lobcorp-settings").FullName;
        string first = Start(folder, "level\nstatus\n");
        Assert.Contains("Registered Valuable Theresia (level loot).", first);
        Assert.Contains("  Valuable Theresia at", first);

        string path = Path.Combine(folder, "BepInEx", "config", "galletia.lobcorpitems.cfg");
        string config = Set(File.ReadAllText(path), "Theresia", "SpawnsInLevels", "false");
        File.WriteAllText(path, Set(config, "Theresia", "Volume", "5"));
        string second = Start(folder, "level\nstatus\n");

        Assert.Contains("Registered Valuable Theresia (spawned only).", second);
        Assert.DoesNotContain("  Valuable Theresia at", second);
        Assert.Matches(@"\[Theresia\][^\[]*\nVolume = 1\n", File.ReadAllText(path));
        Assert.DoesNotContain("Error", second);
    }

    [Fact]
    public void AHeldMessageKeepsTheInfoBoxForItsSeconds()
    {
        World.Fresh("spawn You Must Be Happy", "spawn Theresia 2.5", "grab You Must Be Happy", "wait 0.2");
        string told = World.Play("press", "grab Theresia", "wait 3");
        Assert.Contains("Info: You are happy.", told);
        Assert.DoesNotContain("Info: Theresia", told);
        Assert.Equal("You are happy.", ItemInfoUI.instance.text);

        Assert.Contains("Info: Theresia", World.Play("wait 1.5"));
        Assert.Equal("Theresia", ItemInfoUI.instance.text);
    }

    static void Chance(float chance) => Plugin.DtmChance.Value = chance;

    static DontTouchMe[] Boxes() => UnityEngine.Object.FindObjectsByType<DontTouchMe>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);

    [Fact]
    public void DontTouchMeTurnsUpAtAFreeSpotElseByAWalkwayElseNot()
    {
        World.Boot();
        try
        {
            Chance(1f);
            Assert.Contains("Don't Touch Me turned up.", World.Fresh());
            Vector3 at = Boxes().Single().transform.position - Vector3.up * 0.05f;
            ValuableVolume spot = UnityEngine.Object.FindObjectsByType<ValuableVolume>(FindObjectsInactive.Exclude, FindObjectsSortMode.None)
                .Single(v => Vector3.Distance(v.transform.position, at) < 0.01f);
            Assert.InRange(spot.VolumeType, ValuableVolume.Type.Small, ValuableVolume.Type.Big);

            // Every spot taken: it goes by a walkway, never in the start room or the truck.
            GameObject filler = Resources.Load<GameObject>("Valuables/02 Small/Valuable Museum Car");
            foreach (ValuableVolume v in UnityEngine.Object.FindObjectsByType<ValuableVolume>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
                UnityEngine.Object.Instantiate(filler, v.transform.position, Quaternion.identity);
            World.Play("wait 0.1");
            int before = Boxes().Length;
            LevelGenerator.Instance.GenerateDoneApply();
            Assert.Equal(before + 1, Boxes().Length);
            Vector3 placed = Boxes().Last().transform.position;
            LevelPoint near = LevelGenerator.Instance.LevelPathPoints.OrderBy(p => Vector3.Distance(p.transform.position, placed)).First();
            Assert.True(!near.inStartRoom && !near.Truck && Vector3.Distance(near.transform.position, placed) < 2f);

            Chance(0f);
            Assert.Contains("Don't Touch Me isn't in this level", World.Fresh());
            Assert.Empty(Boxes());
        }
        finally { Chance(0.25f); }
    }
}
