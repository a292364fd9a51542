/*
 * Tests six valuables by scripting a game world through text commands and checking what follows.
 * World.Fresh starts over from a list of commands and World.Play continues the same scene; both
 * return the text the commands produced, which the tests search for info, chat and log lines. The
 * static properties look up the nearest item or the local player on every read, so each assertion
 * sees current values. Tests that change shared state restore it in finally blocks: other players'
 * cosmetics, the MaidenDamage setting and the local player's upgrades. World.With adds a second
 * player, Bob, for the length of a lambda.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

namespace LobCorpItems.Tests;

// One Sin, The Red Shoes, Theresia, You're Bald..., We Can Change Anything, Mirror of Adjustment.
public class ValuableTests
{
    /// <summary>
    /// Read on every access, so a value captured in a local is a snapshot and Health is the live
    /// figure.
    /// </summary>
    static int Health => World.Me.playerHealth.health;

    /// <summary>
    /// Makes p the holder of g without the grab command by setting both ends of the link: the
    /// grabber's object and the object's list of grabbers.
    /// </summary>
    static void Hold(PlayerAvatar p, PhysGrabObject g)
    {
        p.physGrabber.grabbedPhysGrabObject = g;
        g.playerGrabbing.Add(p.physGrabber);
    }

    // ---------------------------------------------------------------- One Sin and Hundreds of Good Deeds

    [Fact]
    public void OneSinForgivesAKneelingPlayerEverySixSecondsAndHovers()
    {
        // Trace: hurt 30 leaves 70. Crouching while looking down for 5.9 seconds does nothing yet.
        // At 6.1 seconds health rises by 5 to 75 and energy refills. Six seconds later it reaches
        // 80, and the item stays hovering at a height of about 1.
        World.Fresh("spawn OneBadManyGood 1.5", "hurt 30", "move 0 -1", "move 0 1", "crouch", "look down", "wait 5.9");
        Assert.Equal(70, Health);
        Assert.Contains("Info: Your sins are forgiven.", World.Play("wait 0.2"));
        Assert.Equal(75, Health);
        Assert.Equal(PlayerController.instance.EnergyStart, PlayerController.instance.EnergyCurrent);
        Assert.Contains("Info: Your sins are forgiven.", World.Play("wait 6"));
        Assert.Equal(80, Health);
        Assert.InRange(World.Near<OneSin>().transform.position.y, 0.99f, 1.11f);
    }

    [Fact]
    public void StandingLookingAheadOrKneelingOutOfRangeIsNoConfession()
    {
        // Each pose is broken after 4 seconds, by standing, looking ahead or crouching again, so
        // no stretch reaches 6 seconds. The last 4 seconds plus 2.1 more does reach it, which
        // shows the count restarts whenever the pose breaks.
        World.Fresh("spawn OneBadManyGood 1.5", "hurt 30", "crouch", "look down", "wait 4", "stand", "wait 0.1", "crouch", "wait 4",
            "look ahead", "wait 0.1", "look down", "wait 4");
        Assert.Equal(70, Health);
        Assert.Contains("forgiven", World.Play("wait 2.1"));

        // The same pose kept for 7 seconds with the item at 3.6 instead of 1.5 never heals, so 3.6
        // is out of range.
        World.Fresh("spawn OneBadManyGood 3.6", "hurt 30", "crouch", "look down", "wait 7");
        Assert.Equal(70, Health);
    }

    // ---------------------------------------------------------------- The Red Shoes

    static RedShoes Shoes => World.Near<RedShoes>();
    /// <summary>
    /// Includes inactive children and is true only if every renderer is enabled; the model is
    /// hidden while the shoes are worn.
    /// </summary>
    static bool PairShown => Shoes.transform.Find("Red Shoes Model").GetComponentsInChildren<Renderer>(true).All(r => r.enabled);

    // Seconds until they are put on, waited a second at a time.
    static int UntilWorn(int longest = 160)
    {
        // Counts whole seconds waited before the wait that brought the put-on message, so a
        // message on the first wait returns 0. Reaching the cap returns longest, meaning they were
        // never put on.
        int s = 0;
        while (!World.Play("wait 1").Contains("Info: They won't come off.") && s < longest) s++;
        return s;
    }

    [Fact]
    public void RedShoesSeenArePutOnTheOneWhoSawThemAndDropWhenTheyDie()
    {
        World.Fresh("spawn Red Shoes 3");
        // Once worn: two worn items, the pair model hidden, grabbing refused. Exactly one player
        // chat line falls in the 47 seconds after a quiet 43.9. On death the worn items go, the
        // model shows again and the shoes lie within 1.5 of the body.
        Assert.InRange(UntilWorn(), 59, 150);
        Assert.Equal(2, Game.Worn(World.Me).Count(n => n.StartsWith("Red Shoe (worn)")));
        Assert.False(PairShown);
        Assert.Contains("Refused: ", World.Play("grab Red Shoes"));
        Assert.DoesNotContain("Chat:", World.Play("wait 43.9"));
        Assert.Single(Regex.Matches(World.Play("wait 47"), "Chat: Player: "));

        string died = World.Play("hurt 1000", "wait 1");
        Assert.DoesNotContain("Exception", died);
        Assert.Empty(Game.Worn(World.Me));
        Assert.True(PairShown);
        Assert.InRange(Vector3.Distance(Shoes.transform.position, World.Me.transform.position), 0f, 1.5f);
    }

    [Fact]
    public void RedShoesAreOnlySeenNearOnScreenAndUnobstructed()
    {
        // The three cases match the test name: shoes at 16, shoes at -3, and shoes at 3 with the
        // cabinet at 1.5 between them and the player.
        foreach (string[] unseen in new[] { new[] { "spawn Red Shoes 16" }, new[] { "wait 0.1", "spawn Red Shoes -3" },
            new[] { "spawn We Can Change 1.5", "spawn Red Shoes 3" } })
        {
            World.Fresh(unseen);
            // 160 is UntilWorn's cap, so in each case they were never put on.
            Assert.Equal(160, UntilWorn());
        }
    }

    [Fact]
    public void AHolderPressingInteractPutsThemOnAtOnce()
    {
        World.Fresh("spawn Red Shoes 1.5", "grab Red Shoes");
        // A press while holding them puts them on at once, with a chat line, and empties the local
        // grabber.
        string put = World.Play("press");
        Assert.Contains("Info: They won't come off.", put);
        Assert.Matches("Chat: Player: ", put);
        Assert.False(World.Me.physGrabber.grabbedPhysGrabObject);
        Assert.Equal(2, Game.Worn(World.Me).Length);
    }

    [Fact]
    public void ShoesDroppedByADeadWearerAreSeenAfresh()
    {
        World.With("Bob", 0f, 5f, bob =>
        {
            World.Fresh("spawn Red Shoes 3", "wait 0.5");
            // Calling the RPC directly puts them on Bob with his view ID, without his seeing them,
            // while the local player stays unshod.
            Shoes.WearRPC(bob.photonView.ViewID);
            World.Play("wait 0.1");
            Assert.Equal(2, Game.Worn(bob).Length);
            Assert.Empty(Game.Worn(World.Me));

            // After Bob dies the shoes drop beside him. The local player then sees them as a new
            // pair, in the same 59 to 150 second window as a first sighting.
            bob.playerHealth.Hurt(1000, false);
            World.Play("wait 1");
            Assert.Empty(Game.Worn(bob));
            Assert.InRange(Vector3.Distance(Shoes.transform.position, bob.transform.position), 0f, 1.5f);
            Assert.InRange(UntilWorn(), 59, 150);
            Assert.Equal(2, Game.Worn(World.Me).Length);
        });
    }

    // ---------------------------------------------------------------- Theresia

    static Theresia Box => World.Near<Theresia>();
    /// <summary>
    /// Takes the first audio source, even from an inactive child.
    /// </summary>
    static AudioSource Tune => Box.GetComponentInChildren<AudioSource>(true);

    [Fact]
    public void TheresiaHealsWhileHeldForThirtySecondsInAllThenDrains()
    {
        // Trace: hurt 70 leaves 30, and 10 seconds held brings about 50, roughly 2 a second.
        // Dropping it stops the music and the healing. Another 19.8 seconds held, 29.8 in all,
        // gives about 89.6. Past 30 seconds health falls by about 12 in two seconds and the fast
        // clip plays.
        World.Fresh("hurt 70", "spawn Theresia 1.5", "grab Theresia", "wait 10");
        Assert.InRange(Health, 49, 51);
        Assert.True(Tune.isPlaying);

        World.Play("drop", "wait 5");
        Assert.InRange(Health, 49, 51);
        Assert.False(Tune.isPlaying);

        World.Play("grab Theresia", "wait 19.8");
        Assert.InRange(Health, 88, 91);
        World.Play("wait 2.2");
        Assert.InRange(Health, 76, 79);
        Assert.Equal("theresia_music_fast", Tune.clip.name);
    }

    // Degrees the dancer turns in half a second.
    static float Turned()
    {
        // The local rotation is sampled before and after half a second. 45 degrees means 90 a
        // second and 135 means 270.
        Transform dancer = Box.transform.Find("Theresia Model/Theresia Dancer");
        Quaternion was = dancer.localRotation;
        World.Play("wait 0.5");
        return Quaternion.Angle(was, dancer.localRotation);
    }

    [Fact]
    public void TheresiaTouchesOnlyPlayersInRangeAndHerDancerTurnsFasterWhenSheHarms()
    {
        World.With("Bob", 20f, 0f, bob =>
        {
            World.Fresh("hurt 50", "spawn Theresia 1.5");
            // Bob holds her 20 away, so at first the local player is out of range and health stays
            // at 50.
            Hold(bob, Box.GetComponent<PhysGrabObject>());
            World.Play("wait 5");
            Assert.Equal(50, Health);
            Assert.InRange(Turned(), 44f, 46f);

            // Moving 19 toward Bob brings the player in range: about 10 healed in 5 seconds.
            World.Play("move 19 0", "wait 5");
            Assert.InRange(Health, 59, 61);
            World.Play("move -19 0", "wait 0.1");
            int health = Health;
            // After 20 seconds out of range, more than 30 in all since Bob took her, health is
            // unchanged. The dancer now turns three times as fast, and coming back in range costs
            // about 12 in two seconds.
            World.Play("wait 20");
            Assert.Equal(health, Health);
            Assert.InRange(Turned(), 134f, 136f);
            World.Play("move 19 0", "wait 2");
            Assert.InRange(Health, health - 13, health - 11);
        });
    }

    // ---------------------------------------------------------------- You're Bald...

    static Bald Ball => World.Near<Bald>();
    /// <summary>
    /// Strips the material name's prefix so the states compare as balding, bald and notbald.
    /// </summary>
    static string Face => Ball.transform.Find("Bald Model").GetComponent<MeshRenderer>().sharedMaterial.name.Replace("You're Bald bald_", "");
    /// <summary>
    /// Hair() puts cosmetic 0 in the list for hair and leaves it out for none, so its presence
    /// means hair here.
    /// </summary>
    static bool HasHair => MetaManager.instance.cosmeticEquipped.Contains(0);

    // The local player with hair (or none), everyone else bald, for the time of a test.
    static void Hair(bool hair, Action test)
    {
        World.Boot();
        // Takes a snapshot of every other player's cosmetics, then empties them so they count as
        // bald until the finally block restores them.
        var others = GameDirector.instance.PlayerList.Where(p => !p.isLocal).ToDictionary(p => p, p => p.playerCosmetics.cosmeticEquipped);
        void Wear(bool on)
        {
            MetaManager.instance.cosmeticEquipped = on ? new List<int> { 0, 3 } : new List<int> { 3 };
            MetaManager.instance.CosmeticPlayerUpdateLocal(true, true);
        }
        try
        {
            foreach (PlayerAvatar p in others.Keys) p.playerCosmetics.cosmeticEquipped = new List<CosmeticAsset>();
            Wear(hair);
            test();
        }
        finally
        {
            foreach (var (p, worn) in others) p.playerCosmetics.cosmeticEquipped = worn;
            // Hair comes back for the local player whatever it was before, so a nested Hair call
            // also ends with hair.
            Wear(true);
        }
    }

    [Fact]
    public void HairNearYoureBaldForFiveSecondsComesOffAndEveryoneIsBald() => Hair(true, () =>
    {
        // At 4.8 seconds within 0.4 the face is balding and the hair is still there. By 5.1 only
        // the plain shirt is saved, and with the others already emptied, everyone is bald.
        World.Fresh("spawn Bald 0.4", "wait 4.8");
        Assert.Equal("balding", Face);
        Assert.InRange(Ball.transform.position.y, 1.03f, 1.17f);
        Assert.True(HasHair);

        string shaved = World.Play("wait 0.3");
        Assert.Contains("[Game] Cosmetics saved: Shirt Plain.", shaved);
        Assert.Contains("Info: You're bald!", shaved);
        Assert.Contains("Info: Everyone is bald!", shaved);
        Assert.True(World.Find<Transform>("You're Bald Radiance"));
        Assert.False(HasHair);
        Assert.Equal("bald", Face);
    });

    [Fact]
    public void TimeAwayCountsDownAndInteractShavesAtOnce() => Hair(true, () =>
    {
        // Trace: 3 seconds near, 1 away, 2.8 near, still hair. If time near had paused, 5.8 would
        // already have shaved. If it had reset, 3.2 more would not be enough. Counting down gives
        // 3 - 1 + 2.8 + 0.4 = 5.2, which shaves.
        World.Fresh("spawn Bald 0.4", "wait 3", "move 0 -2", "wait 1", "move 0 2", "wait 2.8");
        Assert.True(HasHair);
        Assert.Contains("You're bald!", World.Play("wait 0.4"));

        Hair(true, () =>
        {
            // Held, the face shows notbald, and a press shaves at once.
            World.Fresh("spawn Bald 1.5", "grab Bald", "wait 0.5");
            Assert.Equal("notbald", Face);
            string pressed = World.Play("press");
            Assert.Contains("Info: You're bald!", pressed);
            Assert.Contains("Info: Everyone is bald!", pressed);
            Assert.False(HasHair);
        });
    });

    [Fact]
    public void YoureBaldLooksBaldOnlyOnceSomeoneWasShavedAndNoHairIsLeft()
    {
        Hair(false, () =>
        {
            World.Fresh();
            // With nobody holding hair, nobody is shaved, so there is no everyone-is-bald message
            // and the face stays notbald.
            Assert.DoesNotContain("Everyone is bald!", World.Play("spawn Bald 1.5", "wait 1"));
            Assert.Equal("notbald", Face);
        });
        World.With("Bob", 0f, 10f, bob => Hair(true, () =>
        {
            // Giving Bob cosmetic asset 0 leaves hair in the room after the local player is
            // shaved, so the face stays notbald.
            bob.playerCosmetics.cosmeticEquipped = new List<CosmeticAsset> { MetaManager.instance.cosmeticAssets[0] };
            string shaved = World.Fresh("spawn Bald 0.4", "wait 5.5");
            Assert.Contains("You're bald!", shaved);
            Assert.DoesNotContain("Everyone is bald!", shaved);
            Assert.Equal("notbald", Face);
        }));
    }

    // ---------------------------------------------------------------- We Can Change Anything

    static WeCanChangeAnything Cabinet => World.Near<WeCanChangeAnything>();
    static float Worth => Cabinet.GetComponent<ValuableObject>().dollarValueCurrent;

    [Fact]
    public void WeCanChangeAnythingTakesTheHolderInAndTurnsItsScrewsUntilTheyDie()
    {
        World.Fresh("spawn We Can Change 1.5", "grab We Can Change");
        float worth = Worth;
        // Pressing while holding shuts the player in: input is disabled and there is no damage for
        // 1.9 seconds. By 2.1 seconds one turn has done 5 damage and raised the worth by 2
        // percent.
        string shut = World.Play("press", "wait 1.9");
        Assert.Contains("Info: It won't open.", shut);
        Assert.Equal(100, Health);
        Assert.Contains("Can't move: input is disabled.", World.Play("move 3 0"));

        World.Play("wait 0.2");
        Assert.Equal(95, Health);
        Assert.Equal(worth * 1.02f, Worth, 0.5f);
        // Turns of 5 at about one a second: 20.5 seconds in, the player is alive; a second later
        // the 20th turn kills, leaving worth times 1.02 to the 20th.
        World.Play("wait 18.4");
        Assert.False(World.Me.deadSet);
        Assert.Contains("Player dies.", World.Play("wait 1"));
        Assert.Equal(worth * Mathf.Pow(1.02f, 20), Worth, 1f);

        World.Play("wait 1.5");
        Assert.All(Cabinet.transform.Find("Maiden Model").GetComponentsInChildren<MeshRenderer>(true), r => Assert.Equal("We Can Change Anything Bloody", r.sharedMaterial.name));
        Assert.True(World.Find<ParticleSystem>("We Can Change Anything Mist"));
        // The head offset is not normalized, so this checks that it lies more than 0.75 units
        // behind the cabinet's back.
        Vector3 head = World.Me.playerDeathHead.transform.position - Cabinet.transform.position;
        Assert.True(Vector3.Dot(head, -Cabinet.transform.forward) > 0.75f);
    }

    [Fact]
    public void ScrewsNeverTurnFasterThanATenthAndAnotherStepsInOnceTheHeadIsOut()
    {
        World.Boot();
        int damage = Plugin.MaidenDamage.Value;
        try
        {
            Plugin.MaidenDamage.Value = 1;
            World.Fresh("spawn We Can Change 1.5", "grab We Can Change", "press", "wait 26");
            // At 1 damage a turn, health of 25 to 45 after 26 seconds means 55 to 75 turns: far
            // more than one a second, yet bounded.
            Assert.InRange(Health, 25, 45);
        }
        finally { Plugin.MaidenDamage.Value = damage; }

        World.With("Bob", 3f, 0f, bob =>
        {
            // The local player is killed. Bob's step-in within 3 seconds leaves the worth
            // unchanged, while one 5 seconds on is taken and turns once.
            World.Play("hurt 1000", "wait 0.1");
            float worth = Worth;
            Cabinet.StepInRPC(bob.photonView.ViewID);
            World.Play("wait 3");
            Assert.Equal(worth, Worth);

            World.Play("wait 2");
            Cabinet.StepInRPC(bob.photonView.ViewID);
            World.Play("wait 2.1");
            Assert.Equal(worth * 1.02f, Worth, 0.5f);
        });
    }

    // ---------------------------------------------------------------- Mirror of Adjustment

    static Dictionary<string, int> Upgrades() => typeof(StatsManager).GetFields().Where(f => f.Name.StartsWith("playerUpgrade"))
        .ToDictionary(f => f.Name.Substring("playerUpgrade".Length),
            f => ((Dictionary<string, int>)f.GetValue(StatsManager.instance)).GetValueOrDefault(World.Me.steamID));

    /// <summary>
    /// Sends a negative upgrade command for each nonzero count so that every kind returns to zero.
    /// </summary>
    static void NoUpgrades()
    {
        World.Boot();
        foreach (var (kind, n) in Upgrades()) if (n != 0) World.Play($"upgrade {kind} {-n}");
    }

    [Fact]
    public void TheMirrorSpreadsTheSameUpgradesAgainAndTwoFewerTheSecondTime()
    {
        NoUpgrades();
        try
        {
            // 2 + 3 + 1 + 4 gives 10 upgrades to spread.
            World.Fresh("spawn Mirror 1.5", "grab Mirror", "upgrade Health 2", "upgrade Strength 3", "upgrade MapPlayerCount 1", "upgrade Range 4");
            var before = Upgrades();
            Assert.DoesNotContain("Info: You", World.Play("press", "wait 1.9"));
            Assert.Equal(before, Upgrades());
            // Nothing changes for 1.9 seconds while input stays disabled. At 2.1 the same 10 are
            // spread again, with MapPlayerCount at most 1 and one arrow for each kind that
            // changed.
            Assert.True(PlayerController.instance.InputDisableTimer > 0f);

            string changed = World.Play("wait 0.2");
            var after = Upgrades();
            Assert.Contains("Info: You are someone else. / ", changed);
            Assert.DoesNotContain("Less of you", changed);
            Assert.Equal(10, after.Values.Sum());
            Assert.InRange(after["MapPlayerCount"], 0, 1);
            Assert.Equal(before.Count(u => after[u.Key] != u.Value), changed.Count(c => c == '→'));

            // A press 2.5 seconds after the change does nothing. One 4.1 seconds after it spreads
            // them again with two fewer: 10 becomes 8.
            Assert.DoesNotContain("Info:", World.Play("press", "wait 2.5"));
            Assert.Equal(after, Upgrades());
            Assert.Contains("Less of you came back.", World.Play("wait 1.6", "press", "wait 2.1"));
            Assert.Equal(8, Upgrades().Values.Sum());
        }
        finally { NoUpgrades(); }
    }

    [Fact]
    public void TheMirrorKeepsTheMapCountToOneAndFindsNothingInAPlayerWithout()
    {
        NoUpgrades();
        try
        {
            Assert.Contains("Info: Nothing in you to change.", World.Fresh("spawn Mirror 1.5", "grab Mirror", "press", "wait 2.1"));
            Assert.Equal(0, Upgrades().Values.Sum());

            // A fixed seed makes the spread repeat. All 60 are kept, yet MapPlayerCount is held to
            // at most 1.
            World.Fresh("spawn Mirror 1.5", "grab Mirror", "seed 3", "upgrade MapPlayerCount 60", "press", "wait 2.1");
            Assert.Equal(60, Upgrades().Values.Sum());
            Assert.InRange(Upgrades()["MapPlayerCount"], 0, 1);
        }
        finally { NoUpgrades(); }
    }
}
