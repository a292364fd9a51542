/*
 * Drives Don't Touch Me, the severed arms, the Flesh Idol and the Backward Clock through World
 * commands. Each test checks the printed log and the state left in players, enemies, UI and the
 * level. Helpers count explosions in the log, find the crack images and read the clock's tube
 * digits. World.Fresh starts a new level, which resets per-level press and crank counts, so each
 * test's outcomes follow from its seeds and the order of its presses.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;

namespace LobCorpItems.Tests;

// Don't Touch Me, the severed arms, the Flesh Idol and the Backward Clock. Each press of the box is
// seeded just before its grab, so its outcome is repeatable; no level here sees a fourth press, so
// none can draw Crash (which closes the game: it is tested in its own host process).
public class PressTests
{
    // A new grab of the box (its press), let go, and the 1.5 s waited out.
    static string Press(int seed) => World.Play($"seed {seed}", "grab DontTouchMe", "drop", "wait 1.6");

    /// <summary>
    /// Each explosion prints one 'Explosion at' line, so the match count is the number of blasts in
    /// that stretch of output.
    /// </summary>
    static int Booms(string printed) => Regex.Matches(printed, "Explosion at").Count;

    /// <summary>
    /// Crack overlays are found by their name, dtm_crack. Each Crack outcome adds one, and a new
    /// level is expected to remove them.
    /// </summary>
    static RawImage[] Cracks() => World.All<RawImage>().Where(r => r.name == "dtm_crack").ToArray();

    [Fact]
    public void DontTouchMePressesCrackThenExplodeThenBlast()
    {
        World.Fresh("spawn DontTouchMe");
        string first = Press(1);
        Assert.Contains("Don't Touch Me pressed (1): Crack.", first);
        Assert.Contains("Info: Oh no, don't do that.", first);
        Assert.Single(Cracks());

        string second = Press(1);
        Assert.Contains("Don't Touch Me pressed (2): Explode.", second);
        Assert.Equal(1, Booms(second));
        // The second press, Explode, takes the player from 100 down to 25.
        Assert.Equal(25, World.Me.playerHealth.health);

        // The player, the three enemies and 14 walkway spots: the first at once, the rest one by one.
        string third = World.Play("seed 1", "grab DontTouchMe");
        // Without a wait only the first explosion has gone off, so exactly one is counted here.
        Assert.Contains("Don't Touch Me pressed (3): Blast.", third);
        Assert.Equal(1, Booms(third));
        Assert.Equal(3 + 14, Booms(World.Play("wait 1")));
        // The Blast outcome leaves the player dead.
        Assert.True(World.Me.deadSet);
    }

    [Fact]
    public void AFourthPressMayCrashTheGameAndTheHostStops()
    {
        // Application.Quit ends the world it is called in, so this plays in a host of its own.
        string printed = World.Host(string.Join("\n", "level", "upgrade Health 20", "spawn DontTouchMe",
            "seed 1", "grab DontTouchMe", "drop", "wait 1.6", "seed 1", "grab DontTouchMe", "drop", "wait 1.6",
            "seed 1", "grab DontTouchMe", "drop", "wait 1.6", "seed 5", "grab DontTouchMe", "wait 10", "status\n"));

        Assert.Contains("Don't Touch Me pressed (4): Crash.", printed);
        Assert.Contains("Don't Touch Me: the host's game closes.\nThe game closes.", printed);
        // The host stops reading commands once the game closes, so the final status is never
        // echoed.
        Assert.DoesNotContain("> status", printed);
    }

    [Fact]
    public void APressIsANewGrabAtMostEveryOneAndAHalfSeconds()
    {
        World.Fresh("spawn DontTouchMe");
        Assert.Contains("pressed (1)", World.Play("seed 1", "grab DontTouchMe"));
        // Letting go and grabbing again 1.3 s later, inside the 1.5 s, is no press, even after
        // waiting on.
        Assert.DoesNotContain("pressed", World.Play("drop", "wait 1.3", "grab DontTouchMe", "wait 3"));
        // Once the 1.5 s have passed since the first press, a fresh grab counts as press 2.
        Assert.Contains("pressed (2)", World.Play("drop", "wait 0.1", "seed 1", "grab DontTouchMe"));
    }

    [Fact]
    public void PressesCountInTheirLevelAndNoOutcomeComesTwiceRunning()
    {
        // Seed 5 draws the first of those allowed: Crack again, were it not just drawn.
        World.Fresh("spawn DontTouchMe");
        Press(1);
        string second = Press(5);
        // After a Crack, seed 5 draws Die here, and Die kills the player.
        Assert.Contains("Don't Touch Me pressed (2): Die.", second);
        Assert.Contains("Info: We told you not to touch it.", second);
        Assert.True(World.Me.deadSet);

        World.Fresh("spawn DontTouchMe");
        // A new level resets the count, so its first seeded press is Crack again.
        Assert.Contains("Don't Touch Me pressed (1): Crack.", Press(1));
    }

    [Fact]
    public void CracksAddUpInALevelAndGoWithIt()
    {
        World.Fresh("spawn DontTouchMe");
        Press(1);
        Press(1);
        // The sequence is Crack, Explode, then seed 5 giving Crack, because the last outcome was
        // not Crack.
        Assert.Contains("pressed (3): Crack.", Press(5));
        // Both cracks of the level stay, one scaled 1 and the other 1.25. They are sorted here,
        // since the order they are found in is not fixed.
        Assert.Equal(new[] { 1f, 1.25f }, Cracks().Select(c => c.rectTransform.localScale.x).OrderBy(s => s));

        World.Fresh();
        Assert.Empty(Cracks());
    }

    [Fact]
    public void ExplosionsSpareTheFarAndBlastsPassOverTheDeadAndTheInactive()
    {
        // Bob is another player for the callback's duration. Two presses leave his health at 100
        // while the player's falls to 25.
        World.With("Bob", 10f, 0f, bob =>
        {
            World.Fresh("spawn DontTouchMe");
            Press(1);
            Press(1);
            Assert.Equal(25, World.Me.playerHealth.health);
            Assert.Equal(100, bob.playerHealth.health);

            // One enemy is disabled and Bob is killed, so the blast must skip both. That leaves 1
            // player plus 2 enemies plus 14 walkway spots, which is 17.
            EnemyParent gone = EnemyDirector.instance.enemiesSpawned[0];
            gone.Enemy.gameObject.SetActive(false);
            bob.playerHealth.Hurt(100, false);
            string blast = Press(1);
            Assert.Contains("pressed (3): Blast.", blast);
            // Explosions are printed 0.6 above a player and 0.5 above an enemy, so these lines are
            // exactly what a skipped target would have produced.
            Assert.DoesNotContain($"Explosion at {bob.transform.position + Vector3.up * 0.6f}.", blast);
            Assert.DoesNotContain($"Explosion at {gone.transform.position + Vector3.up * 0.5f}.", blast);
            Assert.Equal(1 + 2 + 14, Booms(blast));
        });
    }

    [Fact]
    public void ArmsComeOffDressedAsThePlayersAndANewLevelGivesThemBack()
    {
        // A player a fifth bigger than the model.
        World.Fresh("spawn DontTouchMe");
        // The scale is put back in finally so later tests see the normal avatar.
        World.Me.playerAvatarVisuals.transform.localScale = Vector3.one * 1.2f;
        string told;
        try { told = World.Play("seed 8", "grab DontTouchMe", "wait 0.5"); }
        finally { World.Me.playerAvatarVisuals.transform.localScale = Vector3.one; }
        // Seed 8 draws Limbs on the first press.
        Assert.Contains("Don't Touch Me pressed (1): Limbs.", told);
        Assert.Contains("Info: Your arms come off.", told);

        // The player's own arm is the reference. Each severed arm must share its mesh, carry a
        // copy of its material (same name, another instance) and take the avatar's 1.2 scale.
        MeshRenderer own = World.Me.playerAvatarVisuals.GetComponentsInChildren<MeshRenderer>(true).First(r => r.name.StartsWith("mesh_arm"));
        SeveredArm[] arms = World.All<SeveredArm>();
        Assert.Equal(2, arms.Length);
        foreach (SeveredArm arm in arms)
        {
            Transform model = arm.transform.Find("Arm Model");
            Assert.Same(own.GetComponent<MeshFilter>().sharedMesh, model.GetComponent<MeshFilter>().sharedMesh);
            Material worn = model.GetComponent<MeshRenderer>().sharedMaterial;
            Assert.Equal(own.sharedMaterial.name, worn.name);
            Assert.NotSame(own.sharedMaterial, worn);
            Assert.Equal(Vector3.one * 1.2f, model.localScale);
            // The box size is compared as printed text, so it only has to match to the digits
            // shown.
            Assert.Equal("(0.14, 0.79, 0.14)", arm.box.size.ToString());
            Assert.InRange(Vector3.Distance(arm.transform.position, World.Me.transform.position), 0.5f, 6f);
        }

        // With the arms off, grabbing is refused, the flashlight is hidden and aiming can only
        // examine.
        Assert.Contains("arms hidden", World.Play("wait 1", "status"));
        Assert.Contains("Refused: grabbing is disabled.", World.Play("grab DontTouchMe"));
        Assert.True(World.Me.flashlightController.hideFlashlight);
        Assert.Contains("Aim: Examine.", World.Play("aim"));

        // A new level gives back the arms, the flashlight and grabbing.
        World.Fresh("spawn DontTouchMe");
        Assert.Contains("arms shown", World.Play("status"));
        Assert.False(World.Me.flashlightController.hideFlashlight);
        Assert.Contains("Aim: Grabbable.", World.Play("aim"));
        Assert.Contains("Holding Valuable DontTouchMe.", World.Play("seed 1", "grab DontTouchMe"));
    }

    [Fact]
    public void TheDeadGetTheirFlashlightAtOnceAndTheirArmsWhenRevived()
    {
        // Dying with the arms off brings the flashlight back at once, but the arms stay hidden
        // until the next level revives the player.
        World.Fresh("spawn DontTouchMe", "seed 8", "grab DontTouchMe", "hurt 100", "wait 0.1");
        Assert.True(World.Me.deadSet);
        Assert.False(World.Me.flashlightController.hideFlashlight);
        Assert.Contains("arms hidden", World.Play("status"));

        Assert.Contains("arms shown", World.Play("level", "wait 1", "status"));
    }

    [Fact]
    public void LettingGoOfTheFleshIdolAt20SecondsKills()
    {
        // Holding for exactly 20 s and then letting go still counts as too soon, so the player
        // dies.
        string told = World.Fresh("spawn FleshIdol", "grab FleshIdol", "hold 20", "wait 0.1");
        Assert.Contains("Info: And the prayer shall end with the despair of its worshipper.", told);
        Assert.True(World.Me.deadSet);
    }

    [Fact]
    public void PrayingKneelsStillLooksDownAndCostsHealthAndPast20SecondsIsSafe()
    {
        World.Fresh("spawn FleshIdol", "grab FleshIdol");
        // Past 20 s the prayer still holds the player: no movement, crouched, camera facing down,
        // and 16 health taken.
        Assert.Contains("Can't move: the player can't move.", World.Play("hold 20.1", "move 1 0"));
        Assert.True(PlayerController.instance.Crouching);
        Assert.True(CameraUtils.Instance.MainCamera.transform.forward.y < -0.5f);
        Assert.Equal(100 - 16, World.Me.playerHealth.health);

        // A second later the prayer has ended without a death, and movement comes back.
        Assert.DoesNotContain("dies", World.Play("wait 1"));
        Assert.False(PlayerController.instance.Crouching);
        Assert.DoesNotContain("Can't move", World.Play("move 1 0"));
    }

    [Fact]
    public void AWholePrayerSendsTheEnemiesTwiceAndKills()
    {
        string told = World.Fresh("spawn FleshIdol", "grab FleshIdol", "hold 90.1");
        // A full 90 s prayer sends the enemies once while it lasts and then kills the player.
        Assert.Single(Regex.Matches(told, "Enemies are sent to"));
        Assert.Contains("Info: And the prayer shall end with the despair of its worshipper.", told);
        Assert.True(World.Me.deadSet);
        // The second sending comes between 5.8 and 6.1 s after the death.
        Assert.DoesNotContain("Enemies", World.Play("wait 5.8"));
        Assert.Contains("Enemies are sent to", World.Play("wait 0.3"));
    }

    [Fact]
    public void AnothersPrayerHealsAfter20SecondsAndKeepsEnergyFullAfter45()
    {
        World.With("Bob", 3f, 0f, bob =>
        {
            World.Fresh("spawn FleshIdol", "hurt 60");
            // Bob's view ID makes this prayer his, so the player is the one it helps.
            World.Near<FleshIdol>().PrayRPC(true, bob.photonView.ViewID);
            World.Play("wait 19.9");
            // Health stays at 40 up to 20 s, then gains about 30 over the next 10 s.
            Assert.Equal(40, World.Me.playerHealth.health);
            World.Play("wait 10.1");
            Assert.InRange(World.Me.playerHealth.health, 69, 70);
            World.Play("move 0 20", "wait 1");
            // The move spends 20 of the 40 energy. Once the prayer passes 45 s, energy is held at
            // its full 40.
            Assert.Equal(20f, PlayerController.instance.EnergyCurrent);
            World.Play("wait 14.1");
            Assert.Equal(40f, PlayerController.instance.EnergyCurrent);
        });
    }

    // The four tubes' digits as shown, '-' for an unlit tube.
    static string Tubes()
    {
        Transform model = World.Near<BackwardClock>().transform.Find("Backward Clock Model");
        // Each digit material's name ends in its digit, so the last character is the digit shown.
        return string.Concat(Enumerable.Range(0, 4).Select(i => model.Find("Tube " + i).Find("Digit").GetComponent<MeshRenderer>())
            .Select(d => d.enabled ? d.sharedMaterial.name[^1] : '-'));
    }

    /// <summary>
    /// Each crank is a press followed by 1.3 s, which is longer than the 1.2 s spacing, so every
    /// press counts.
    /// </summary>
    static string Crank(int times) => World.Play(Enumerable.Repeat(new[] { "press", "wait 1.3" }, times).SelectMany(c => c).ToArray());

    // A clock in hand.
    static void Clock() => World.Fresh("spawn BackwardClock", "grab BackwardClock");

    [Fact]
    public void FiveCranksWindTheClockAndTheOneWhoWoundItStaysBehind()
    {
        Clock();
        RunManager run = RunManager.instance;
        // The level's name and count are taken before winding, so its reload after the clock turns
        // back can be matched.
        string wound = $"{run.levelCurrent.name} loads (level {run.levelsCompleted}).";
        Assert.Contains("Info: The hands begin to turn backwards.", Crank(5));
        string arrived = World.Play("wait 8.4");
        Assert.Contains("Backward Clock: the level goes back to its start.", arrived);
        Assert.Contains(wound, arrived);

        // A second clock in the reloaded level only says it has stopped and never cranks. About 3
        // s after the arrival, the player who wound the first clock is killed, and no death head
        // is shown.
        string stopped = World.Play("wait 1", "spawn BackwardClock", "grab BackwardClock", "press", "wait 1.2");
        Assert.Contains("Info: Backward Clock - It has stopped.", stopped);
        Assert.DoesNotContain("Crank", stopped);
        Assert.False(World.Me.deadSet);
        string behind = World.Play("wait 0.8");
        Assert.Contains("Info: You stayed behind.", behind);
        Assert.True(World.Me.deadSet);
        Assert.False(World.Me.playerDeathHead.gameObject.activeSelf);
    }

    [Fact]
    public void CranksComeAtMostEvery1Point2SecondsAndLightTheTubesWithTheTime()
    {
        Clock();
        DateTime before = DateTime.Now;
        // The third press comes 0.3 s after the second, within 1.2 s, so only two cranks count and
        // only two tubes are lit.
        string told = World.Play("press", "wait 1", "press", "wait 0.3", "press", "wait 0.1");
        Assert.Contains("Crank (2/5)", told);
        Assert.DoesNotContain("Crank (3/5)", told);
        Assert.Matches(@"^\d\d--$", Tubes());

        World.Play("wait 1.3");
        Crank(2);
        DateTime after = DateTime.Now;
        // The time is read before and after the test, so a minute that turns over meanwhile still
        // passes, digit by digit, against one of the two readings.
        string shown = Tubes(), hhmm = before.ToString("HHmm"), later = after.ToString("HHmm");
        for (int i = 0; i < 4; i++) Assert.True(shown[i] == hhmm[i] || shown[i] == later[i], $"{shown} is not {hhmm}");
    }

    [Fact]
    public void WoundTheTubesCountDownFasterAndFasterThenTheScreenTurnsWhite()
    {
        Clock();
        Crank(4);
        int start = int.Parse(Tubes());
        // The tubes are read as a four-digit count that wraps at 10000, so Gone is how far it has
        // fallen since from. For example, 0003 to 9998 is 5.
        int Gone(int from) => (from - int.Parse(Tubes()) + 10000) % 10000;
        // The fifth crank winds the clock and starts the countdown.
        World.Play("press", "wait 2");
        int early = Gone(start);
        World.Play("wait 4");
        int at6 = int.Parse(Tubes());
        World.Play("wait 1.9");
        int late = Gone(at6);
        Assert.InRange(early, 1, 10);
        // In 1.9 s late in the countdown, the tubes must fall more than twice as far as in the
        // first 2 s.
        Assert.True(late > 2 * early, $"{early} then {late}");

        World.Play("wait 1.6");
        // The screen's second RawImage is the white cover. It must be fully opaque 9.5 s after
        // winding, with the level load following within 3.3 s.
        RawImage white = World.Find<BackwardClock.Screen>("LobCorpItems Clock Screen").GetComponentsInChildren<RawImage>()[1];
        Assert.Equal(1f, white.color.a);
        Assert.Contains("loads (level", World.Play("wait 0.2", "wait 3.1"));
    }
}
