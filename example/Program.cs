// The host: boots the game stand-in, loads the plugin as BepInEx's chainloader does, then plays
// commands, one a line (# starts a comment), from the file named as its argument or from standard
// input. What the game shows and the plugin logs is printed as it happens.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using REPOLib.Modules;
using UnityEngine;
using Object = UnityEngine.Object;

namespace LobCorpItems.Example;

public static class Host
{
    /// <summary>
    /// Reads one command a line from the file named by the first argument, or from standard input
    /// when there is none. It stops at the end of the input, or as soon as the game has asked to
    /// quit, which is checked before each line is read.
    /// </summary>
    public static void Main(string[] args)
    {
        TextReader input = args.Length > 0 ? File.OpenText(args[0]) : Console.In;
        // Runs before the first command, so the game objects and plugins already exist when a
        // command looks for them.
        Start();
        for (string line; (line = input.ReadLine()) != null && !EngineLoop.QuitRequested;) Do(line);
    }

    /// <summary>
    /// REPOLib.Plugin is listed first because the chainloader adds plugins in the order passed and
    /// skips one whose hard dependency has not loaded yet. A step is then taken before any command
    /// runs.
    /// </summary>
    public static void Start()
    {
        Game.Boot();
        Chainloader.Start(typeof(REPOLib.Plugin), typeof(Plugin));
        Game.Step();
    }

    // One command; a finished game takes no more.
    public static void Do(string line)
    {
        // Everything from the first '#' on is dropped, so "grab box # try it" runs "grab box". A
        // blank or comment-only line returns here without being echoed.
        string text = line.Split('#')[0].Trim();
        if (text.Length == 0 || EngineLoop.QuitRequested) return;
        Console.WriteLine("> " + text);
        // Split on single or repeated spaces. The verb is lower-cased for matching, but the other
        // words keep their case. rest joins them back with one space each, so "spawn  Love
        // Potion" looks for "Love Potion".
        string[] word = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        string rest = string.Join(" ", word.Skip(1));
        // A missing argument (word[1] past the end) or a word that is not a number is reported as
        // "Can't read that". Any other exception is not caught and ends the host.
        try { Say(Command(word[0].ToLowerInvariant(), word, rest)); }
        catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException) { Say("Can't read that: " + text); }
        // Checked after the command, so "The game closes." is printed once, after the command that
        // ended the game; later lines are refused at the top.
        if (EngineLoop.QuitRequested) Say("The game closes.");
    }

    static void Say(string what)
    {
        // Commands return null when the game's own output already tells what happened.
        if (what != null) Console.WriteLine(what);
    }

    /// <summary>
    /// Parsed with the invariant culture, so "1.5" reads the same under any system locale. Anything
    /// else throws FormatException, which Do reports.
    /// </summary>
    static float Number(string s) => float.Parse(s, CultureInfo.InvariantCulture);

    static string Command(string verb, string[] word, string rest)
    {
        PlayerAvatar me = PlayerAvatar.instance;
        switch (verb)
        {
            case "level":
                RunManager.instance.ChangeLevel(true, false, RunManager.ChangeLevelType.Normal);
                // ChangeLevel only starts the change; the two steps let the new scene load and its
                // objects run before the next command looks at them.
                Game.Step();
                Game.Step();
                return null;
            case "shop":
                RunManager.instance.ChangeLevel(true, false, RunManager.ChangeLevelType.Shop);
                Game.Step();
                Game.Step();
                return null;
            case "seed":
                // The fraction is cut off, so "seed 3.9" seeds 3. This fixes UnityEngine.Random
                // for later draws, such as a valuable's dollar value.
                UnityEngine.Random.InitState((int)Number(word[1]));
                return null;
            case "spawn":
            {
                // A trailing number counts as the distance only when a name comes before it.
                // "spawn Love Potion 3" places a match 3 m ahead, "spawn Potion" uses 1.5 m, and
                // "spawn 3" looks for a name containing "3".
                bool far = word.Length > 2 && float.TryParse(word[^1], NumberStyles.Float, CultureInfo.InvariantCulture, out _);
                string name = far ? string.Join(" ", word.Skip(1).SkipLast(1)) : rest;
                // A case-insensitive substring test, so when several prefabs match, the first in
                // the registry's order wins.
                PrefabRef found = NetworkPrefabs.Registered.Values.FirstOrDefault(r => Named(r.Prefab.name, name));
                if (found == null) return "Nothing registered is called " + name + ".";
                GameObject spawned = Game.Spawn(found.Prefab, far ? Number(word[^1]) : 1.5f);
                return $"Spawned {Plain(spawned.name)} at {spawned.transform.position}.";
            }
            case "grab":
                return Act(rest, Game.Grab, "Holding ");
            case "drop":
                Game.Drop();
                return null;
            case "pocket":
                return Act(rest, Game.Pocket, "Pocketed ");
            case "unpocket":
                return Act(rest, Game.Unpocket, "Holding ");
            case "press":
                // A tap. Step ends by clearing the pressed set, so InputDown is true for that one
                // step only; the key is then let go, so InputHold reads false as well.
                Game.Input.Press(InputKey.Interact);
                Game.Step();
                Game.Input.Release(InputKey.Interact);
                return null;
            case "hold":
                // InputDown is true only in the first of these steps, while InputHold stays true
                // throughout. Run takes 60 steps a second, so "hold 2" is 120 steps.
                Game.Input.Press(InputKey.Interact);
                Game.Run(Number(word[1]));
                Game.Input.Release(InputKey.Interact);
                return null;
            case "crouch":
            case "stand":
                Game.Crouch(verb == "crouch");
                return null;
            case "look":
                // "look down" tilts the view 70 degrees; any other word, such as "up", levels it.
                Game.Look(word[1] == "down" ? 70f : 0f);
                return null;
            case "move":
                return Game.Move(Number(word[1]), Number(word[2])) is string why ? "Can't move: " + why + "." : null;
            case "hurt":
                // Fractions are dropped, so "hurt 12.7" deals 12.
                me.playerHealth.Hurt((int)Number(word[1]), false);
                return null;
            case "upgrade":
                return Upgrade(word[1], (int)Number(word[2]));
            case "player":
            {
                // Placing needs a name and two coordinates: "player Bob 4 -2" puts Bob at (4, 0,
                // -2). Only the last word is tested, so a non-number before it makes Number throw
                // and the line is reported as unreadable. Without coordinates, the new player
                // stands 2 m to the local player's right.
                bool placed = word.Length > 3 && float.TryParse(word[^1], NumberStyles.Float, CultureInfo.InvariantCulture, out _);
                string name = placed ? string.Join(" ", word.Skip(1).SkipLast(2)) : rest;
                Vector3 at = placed ? new Vector3(Number(word[^2]), 0f, Number(word[^1])) : me.transform.position + Vector3.right * 2f;
                Game.AddPlayer(name, false, at);
                return $"{name} joins at {at}.";
            }
            case "wait":
                Game.Run(Number(word[1]));
                return null;
            case "aim":
                // The state is read back after the call rather than echoed, so the reply shows
                // what SetState left in place.
                Aim.instance.SetState(Aim.State.Grabbable);
                return "Aim: " + Aim.instance.state + ".";
            case "status":
                return Status();
        }
        return "Unknown command: " + verb;
    }

    /// <summary>
    /// "Valuable Museum Car(Clone)" shows as "Valuable Museum Car".
    /// </summary>
    static string Plain(string name) => name.Replace("(Clone)", "");
    static bool Named(string name, string wanted) => Plain(name).IndexOf(wanted, StringComparison.OrdinalIgnoreCase) >= 0;

    /// <summary>
    /// Only active objects count. Death heads are left out, so commands and the status list never
    /// pick them.
    /// </summary>
    static PhysGrabObject[] Things() => Object.FindObjectsByType<PhysGrabObject>(FindObjectsInactive.Exclude, FindObjectsSortMode.None)
        .Where(g => !g.GetComponent<PlayerDeathHead>()).ToArray();

    static string Act(string name, Func<PhysGrabObject, string> act, string done)
    {
        Vector3 here = PlayerAvatar.instance.transform.position;
        // Of the objects whose names contain the text, the one nearest the local player is chosen,
        // so "grab car" with two cars takes the closer one.
        PhysGrabObject target = Things().Where(g => Named(g.name, name)).OrderBy(g => Vector3.Distance(g.transform.position, here)).FirstOrDefault();
        if (!target) return "There is no " + name + " here.";
        // act returns a refusal reason or null. One step then passes before the reply.
        string why = act(target);
        Game.Step();
        return why != null ? "Refused: " + why + "." : done + Plain(target.name) + ".";
    }

    static string Upgrade(string kind, int n)
    {
        PunManager pun = PunManager.instance;
        string id = PlayerAvatar.instance.steamID;
        // Each entry adds n to the local player's count and returns the new total, so "upgrade
        // health 2" given twice replies "health: 2." and then "health: 4.". Any other name gives
        // null and is refused.
        Func<string, int, int> up = kind.ToLowerInvariant() switch
        {
            "health" => pun.UpgradePlayerHealth, "stamina" => pun.UpgradePlayerEnergy, "strength" => pun.UpgradePlayerGrabStrength,
            "extrajump" => pun.UpgradePlayerExtraJump, "launch" => pun.UpgradePlayerTumbleLaunch, "tumbleclimb" => pun.UpgradePlayerTumbleClimb,
            "tumblewings" => pun.UpgradePlayerTumbleWings, "mapplayercount" => pun.UpgradeMapPlayerCount, "range" => pun.UpgradePlayerGrabRange,
            "speed" => pun.UpgradePlayerSprintSpeed, "throw" => pun.UpgradePlayerThrowStrength, "crouchrest" => pun.UpgradePlayerCrouchRest,
            "deathheadbattery" => pun.UpgradeDeathHeadBattery, _ => null,
        };
        return up == null ? "No upgrade is called " + kind + "." : $"{kind}: {up(id, n)}.";
    }

    static string Status()
    {
        PlayerAvatar me = PlayerAvatar.instance;
        PlayerController c = PlayerController.instance;
        StatsManager stats = StatsManager.instance;
        // Every StatsManager field starting with playerUpgrade is read by reflection as a count
        // dictionary and named by the rest of its name (playerUpgradeHealth gives "Health").
        // Counts that are zero or missing for this player are left out.
        var upgrades = typeof(StatsManager).GetFields().Where(f => f.Name.StartsWith("playerUpgrade"))
            .Select(f => (name: f.Name.Substring("playerUpgrade".Length), n: ((Dictionary<string, int>)f.GetValue(stats)).GetValueOrDefault(me.steamID)))
            .Where(u => u.n != 0).Select(u => $"{u.name} {u.n}");
        // Equipped cosmetics are indices into cosmeticAssets; only the three hair kinds are
        // listed.
        var hair = MetaManager.instance.cosmeticEquipped.Select(i => MetaManager.instance.cosmeticAssets[i])
            .Where(a => a.type == SemiFunc.CosmeticType.Hair || a.type == SemiFunc.CosmeticType.HairAndHat || a.type == SemiFunc.CosmeticType.HairShort)
            .Select(a => a.name);
        // "shown" only if every mesh_arm renderer, inactive ones included, is enabled. With none
        // found, All gives true.
        bool arms = me.playerAvatarVisuals.GetComponentsInChildren<MeshRenderer>(true).Where(r => r.name.StartsWith("mesh_arm")).All(r => r.enabled);
        // Only items in an inventory slot owned by the local player are listed.
        var pocketed = Things().Where(g => g.GetComponent<ItemEquippable>() is ItemEquippable e && e.isEquipped && e.GetOwnerPlayerAvatar() == me).Select(g => Plain(g.name));
        string held = me.physGrabber.grabbedPhysGrabObject ? Plain(me.physGrabber.grabbedPhysGrabObject.name) : "nothing";
        var lines = new List<string>
        {
            $"{me.playerName}: {(me.deadSet ? "dead" : "alive")}, health {me.playerHealth.health}/{me.playerHealth.maxHealth}, energy {c.EnergyCurrent:0.#}/{c.EnergyStart:0.#}, "
            + $"grab strength {me.physGrabber.grabStrength:0.##}, upgrades [{string.Join(", ", upgrades)}], hair [{string.Join(", ", hair)}], arms {(arms ? "shown" : "hidden")}, "
            + $"holding {held}, pocketed [{string.Join(", ", pocketed)}], worn [{string.Join(", ", Game.Worn(me))}], at {me.transform.position}",
        };
        // Every grabbable follows on its own indented line, with its current dollar value when it
        // is a valuable.
        foreach (PhysGrabObject g in Things())
        {
            ValuableObject v = g.GetComponent<ValuableObject>();
            lines.Add($"  {Plain(g.name)} at {g.transform.position}{(v ? $", ${v.dollarValueCurrent:0}" : "")}");
        }
        return string.Join(Environment.NewLine, lines);
    }
}
