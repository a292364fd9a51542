using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using Object = UnityEngine.Object;

namespace LobCorpItems;

/// <summary>
/// The Flesh Idol. A small fleshy mass on a cross with a slow heartbeat. Hold it and hold
/// Interact to pray to it: you kneel, cannot move, your view is pulled down, and you lose
/// health as a price. Let go within the first seconds and you die. Pray the whole way and it
/// calls the monsters to it and kills you. During the prayer your teammates are healed,
/// and later their Energy stops draining.
/// </summary>
internal class FleshIdol : MonoBehaviour
{
    internal const string LootName = "Valuable FleshIdol";
    internal const string DisplayName = "Flesh Idol";
    private const string Mesh = "fleshidol", FleshMesh = "fleshidol_flesh";
    private const string Heart = "fleshidol_heart", Squelch = "fleshidol_squelch";

    // The collider's height, and the height of the pivot the flesh swells around.
    private const float Height = 1.50f + 0.015f, Centre = 1.0f + 0.02f;

    // Prayer timings, in seconds.
    private const float Dies = 20f;       // letting go before this is fatal
    private const float Blesses = 20f;    // after this, your team heals from it
    private const float Restores = 45f;   // after this, Energy stops draining
    private const float Ends = 90f;       // after this, monsters are called and the one praying dies

    private PhysGrabObject grab;
    private PhotonView view;
    private int prayerId = -1;          // view ID of the praying player, or -1
    private Transform flesh;            // the part that swells with the heartbeat
    private AudioSource heart;          // the heartbeat, heard while someone prays
    private bool praying;
    private float prayed;
    private float owed;
    private float prayerStart;          // when the current prayer began or ended, on this client
    private float healOwed;
    private static string hint;

    internal static void BuildAndRegister()
    {
        var valuable = Loot.CloneValuable(Loot.Big, LootName, out var mat, out var box);
        Loot.Feel(valuable, "Medium");

        var model = new GameObject("Flesh Idol Model") { layer = valuable.layer };
        model.transform.SetParent(valuable.transform, false);

        // The cross stands still.
        Part(model.transform, "Cross", Mesh, mat, valuable.layer, 0.5f, Vector3.zero);

        // The flesh hangs from a pivot at its centre, so it swells around it.
        var holder = new GameObject("Flesh") { layer = valuable.layer };
        holder.transform.SetParent(model.transform, false);
        holder.transform.localPosition = Vector3.up * Centre;
        Part(holder.transform, "Flesh Mesh", FleshMesh, mat, valuable.layer, 0.6f, Vector3.down * Centre);

        // The colliders: the upright post, the cross bar, and the flesh.
        Loot.FitBox(box, new Bounds(new Vector3(0, 0.75f + 0.0075f, 0), new Vector3(0.1f, Height, 0.1f)));
        Loot.AddBox(box, new Bounds(new Vector3(0, Centre, 0), new Vector3(0.7f, 0.12f, 0.1f)));   // cross bar
        Loot.AddBox(box, new Bounds(new Vector3(0, 0.94f, 0.02f), new Vector3(0.4f, 0.45f, 0.3f))); // flesh

        Loot.SetValue(valuable, (ValuableVolume.Type)5,
            Plugin.IdolValueMin.Value, Plugin.IdolValueMax.Value, DisplayName);
        valuable.AddComponent<FleshIdol>();
        Loot.Register(valuable, Plugin.IdolSpawns.Value);
    }

    /// <summary>One part of the idol: its own gameobject, so the script reaches it to animate it,
    /// with the shared dressing for this piece.</summary>
    private static void Part(Transform parent, string name, string mesh, Material baseMat,
        int layer, float smooth, Vector3 at)
    {
        var part = new GameObject(name) { layer = layer };
        part.transform.SetParent(parent, false);
        part.transform.localPosition = at;
        part.AddComponent<MeshFilter>().sharedMesh = Assets.LoadMesh(mesh);
        var m = Assets.MakeMaterial(baseMat, "Flesh Idol " + name,
            Assets.LoadPalette(mesh + "_albedo"), smooth);
        var r = part.AddComponent<MeshRenderer>();
        r.sharedMaterial = m;
    }

    private void Start()
    {
        grab = GetComponent<PhysGrabObject>();
        view = GetComponent<PhotonView>();
        flesh = transform.Find("Flesh Idol Model/Flesh");

        // The heartbeat follows the flesh when it is found, or else the idol itself.
        heart = Assets.Loop(Assets.LoadSound(Heart), flesh ? flesh : transform,
            Plugin.IdolVolume.Value, 14f);
        // Silent until a PrayRPC starts it.
        heart.Pause();
    }

    /// <summary>
    /// Built on first use and kept for the rest of the session.
    /// </summary>
    private static string Hint => hint ??= "Flesh Idol - Pray " +
        "<color=#FFFFFF>[" + SemiFunc.InputDisplayReplaceTags("[interact]", "<u><b>", "</b></u>") + "]</color>";

    // The prayer state goes to every client; the summon goes to the host, who runs the enemies.
    // Offline, both are called directly.
    private void Send(string rpc, params object[] args)
    {
        // RpcTarget.All includes the sender, so the one praying sets its own prayerId through the
        // same RPC as everyone else.
        if (SemiFunc.IsMultiplayer() && view)
            view.RPC(rpc, rpc == "SummonRPC" ? RpcTarget.MasterClient : RpcTarget.All, args);
        else if (rpc == "PrayRPC")
            PrayRPC((bool)args[0], (int)args[1]);
        else
            SummonRPC();
    }

    private void Update()
    {
        Tell.Tick();
        // Held: show the pray key.
        if (grab && grab.grabbedLocal && !praying && ItemInfoUI.instance && Tell.ShowingNow == null)
            ItemInfoUI.instance.ItemInfoText(null, Hint, false);
        Heave();
        Loot.HoldUpright(grab, 8f, 1.5f);
        HoldUp();

        if (!SemiFunc.RunIsLevel())
        {
            // Leaving the level ends the prayer unjudged, so it never kills anyone.
            if (praying) EndPrayer(false);
            return;
        }

        // Praying means holding the idol and holding Interact while alive and in control.
        var me = PlayerAvatar.instance;
        var alive = me && !me.isDisabled && !me.deadSet;
        var holding = alive && grab && grab.grabbedLocal && SemiFunc.InputHold(InputKey.Interact)
            && PlayerController.instance && PlayerController.instance.InputDisableTimer <= 0f;

        if (holding && !praying) BeginPrayer();
        else if (praying && !holding) EndPrayer(alive);
        if (praying) Pray(me);
        Bless(me, alive);
    }

    /// <summary>The prayer has begun: tell every client who is praying.</summary>
    private void BeginPrayer()
    {
        praying = true;
        prayed = 0f;
        owed = 0f;
        // With no photonView, -1 is sent, which every client reads as no prayer at all.
        Send("PrayRPC", true, PlayerAvatar.instance.photonView ? PlayerAvatar.instance.photonView.ViewID : -1);
    }

    /// <summary>While you pray: keep yourself down, let it hold your eye, and take the price.</summary>
    private void Pray(PlayerAvatar me)
    {
        prayed += Time.deltaTime;

        // Kneel, and stand still.
        var pc = PlayerController.instance;
        // Both overrides last 0.2 s and are renewed each frame, so they lapse on their own once
        // the prayer stops.
        pc.CrouchOverride(0.2f);
        pc.OverrideSpeed(0f, 0.2f);

        var cam = CameraUtils.Instance ? CameraUtils.Instance.MainCamera : Camera.main;
        if (cam && CameraAim.Instance)
        {
            var dir = cam.transform.forward; dir.y = 0f;
            // Looking straight up or down leaves almost no level forward, so the body's facing
            // stands in rather than normalising a near-zero vector.
            if (dir.sqrMagnitude < 0.01f) dir = me.transform.forward;
            CameraAim.Instance.AimTargetSet(cam.transform.position + dir.normalized * 0.5f + Vector3.down * 1.2f,
                0.2f, 3f, gameObject, 10);
        }

        // Its price: health, whole points as they owe.
        owed += Plugin.IdolPrayDamage.Value * Time.deltaTime;
        // Fractions carry over: at 3 per second and 60 fps each frame owes 0.05, so 1 point is
        // taken every 20 frames.
        if (owed >= 1f && me.playerHealth)
        {
            var whole = Mathf.FloorToInt(owed);
            owed -= whole;
            me.playerHealth.Hurt(whole, false);
        }

        // Checked after the price, because the price itself can kill; ending unjudged avoids a
        // second death.
        if (me.deadSet || me.isDisabled)
        {
            EndPrayer(false);
            return;
        }

        // The prayer is complete: the monsters are called to the idol, and the one praying dies.
        if (prayed > Ends)
        {
            // Summon first, then end the prayer unjudged so letting go is not judged as well, then
            // die.
            Send("SummonRPC");
            EndPrayer(false);

            Die(me);
        }
    }

    /// <summary>The prayer is done. Let go too early, and the one praying dies.</summary>
    private void EndPrayer(bool judge)
    {
        if (!praying) return;
        praying = false;
        Send("PrayRPC", false, -1);

        // Dies is inclusive: letting go at exactly 20 s is still fatal.
        if (judge && prayed <= Dies) Die(PlayerAvatar.instance);
    }

    /// <summary>Dies, and the body says what killed it.</summary>
    private void Die(PlayerAvatar me)
    {
        // Also keeps a player who is already dead from dying twice.
        if (!me || me.deadSet) return;
        Assets.Play(Assets.LoadSound(Squelch), transform, 1f, 15f);
        Tell.Local("And the prayer shall end with the despair of its worshipper.");
        me.PlayerDeath(-1);
    }

    /// <summary>While someone else prays, living players heal from it, and later their
    /// Energy stays full. Nothing happens to the one praying.</summary>
    private void Bless(PlayerAvatar me, bool alive)
    {
        if (prayerId < 0 || !alive || (me.photonView && me.photonView.ViewID == prayerId))
        {
            // The carry-over is dropped so a later prayer starts from zero.
            healOwed = 0f;
            return;
        }

        // Timed from when this client received the RPC, so each client keeps its own clock.
        // Healing runs from just after 20 s up to 90 s.
        var age = Time.time - prayerStart;
        if (age <= Blesses || age > Ends) return;

        healOwed += Plugin.IdolHealPerSecond.Value * Time.deltaTime;
        if (healOwed >= 1f && me.playerHealth)
        {
            var whole = Mathf.FloorToInt(healOwed);
            healOwed -= whole;
            me.playerHealth.Heal(whole, false);
        }

        if (age > Restores && PlayerController.instance)
            PlayerController.instance.EnergyCurrent = PlayerController.instance.EnergyStart;
    }

    /// <summary>Keeps the held idol from being carried too far below the grabber's eye line.</summary>
    private void HoldUp()
    {
        if (!grab || !grab.grabbed) return;
        var grabbers = grab.playerGrabbing;
        for (int i = 0; i < grabbers.Count; i++)
        {
            var g = grabbers[i];
            if (!g || !g.playerAvatar || !g.playerAvatar.localCamera) continue;
            var cam = g.playerAvatar.localCamera.GetOverrideTransform();
            // A camera pointing nearly straight down would make the division below blow up, so it
            // is skipped.
            if (!cam || cam.up.y < 0.2f) continue;

            var mine = g.playerAvatar.photonView && g.playerAvatar.photonView.ViewID == prayerId;
            // The one praying may hold it 0.3 below eye level, anyone else 0.7.
            var guard = cam.position.y - (mine ? 0.3f : 0.7f);
            var held = g.physGrabPointPullerPosition.y;
            if (held >= guard) return;

            // Converts the vertical gap into travel along the camera's up, capped at 2: a gap of
            // 0.5 with up.y 0.5 gives 1.0.
            grab.OverrideGrabVerticalPosition(Mathf.Min((guard - held) / cam.up.y, 2f));
            // Only the first grabber with a usable camera is considered.
            return;
        }
    }

    private float heavePhase;

    /// <summary>The heartbeat swelling of the flesh. It beats slowly, and harder and faster
    /// the longer someone prays.</summary>
    private void Heave()
    {
        if (!flesh) return;
        var age = prayerId >= 0 ? Time.time - prayerStart : 0f;
        // The phase gains 2π·rate/1.6 per second: idle 0.6 is 0.375 beats a second, a prayer
        // starts at 1.375 and reaches 2 at 20 s and about 4.2 at 90 s.
        var rate = prayerId >= 0 ? 2.2f + age / Dies : 0.6f;
        // Swelling grows from 0.05 to 0.1 over the full 90 s; the height swells at 0.6 of the
        // width.
        var amount = prayerId >= 0 ? 0.05f + Mathf.Min(age / Ends, 1f) * 0.05f : 0.015f;
        heavePhase += Time.deltaTime * rate * Mathf.PI * 2f / 1.6f;
        var swell = Mathf.Sin(heavePhase);
        flesh.localScale = new Vector3(1f + amount * swell, 1f + amount * 0.6f * swell, 1f + amount * swell);
        // Pitch climbs from 1 to 1.8 at 90 s.
        if (heart && prayerId >= 0) heart.pitch = 1f + Mathf.Min(age / Ends, 1f) * 0.8f;
    }

    /// <summary>Tells every client there is a prayer, and whose. <paramref name="who"/>
    /// is the player's view ID, or -1 when the prayer stops.</summary>
    [PunRPC]
    public void PrayRPC(bool on, int who)
    {
        prayerId = on ? who : -1;
        // Also set when the prayer stops, on every client.
        prayerStart = Time.time;
        healOwed = 0f;
        if (!heart) return;
        if (on) { heart.pitch = 1f; heart.UnPause(); }
        else heart.Pause();
    }

    /// <summary>On the host: sends the enemies to investigate the idol's position, and once
    /// more six seconds later.</summary>
    [PunRPC]
    public void SummonRPC()
    {
        // Offline, Send calls this directly, so the host check is repeated here.
        if (!SemiFunc.IsMasterClientOrSingleplayer() || !EnemyDirector.instance) return;
        EnemyDirector.instance.SetInvestigate(transform.position, 999f);
        Invoke(nameof(SummonAgain), 6f);
    }

    private void SummonAgain()
    {
        // Skipped if the idol has been destroyed in the meantime.
        if (this && EnemyDirector.instance) EnemyDirector.instance.SetInvestigate(transform.position, 999f);
    }

    /// <summary>
    /// A disabled idol ends the prayer unjudged.
    /// </summary>
    private void OnDisable() { if (praying) EndPrayer(false); }
}
