/*
 * Builds a new loot item by cloning the small health pack prefab, stripping its healing behaviour
 * and visuals, and registering it through REPOLib with a bracelet model, a glow light and its own
 * Item and Value assets. When a player uses it, the host broadcasts WearRPC. Every client then
 * hides the item and fits a scaled copy of the band onto the wearer's arm. Only the wearer's own
 * client runs healing, the full-health timer and the hold-to-remove input. Removal goes from the
 * wearer through TakeOffAskRPC to the host, whose TakeOff broadcasts TakeOffRPC and drops the item
 * in front of where the wearer stood. The gifted flag tracks whether this client has added the
 * maximum-health bonus, so each path that ends wearing (take-off, death, destruction) undoes it at
 * most once.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Photon.Pun;
using REPOLib.Modules;
using UnityEngine;

namespace LobCorpItems;

/// <summary>
/// Luminous Bracelet, E.G.O.
///
/// Put on a player, it heals them over time and raises their maximum health
/// while worn. Staying at full health for too long kills the wearer, and so
/// does taking it off before the healing is done.
/// </summary>
internal class LuminousBracelet : MonoBehaviour
{
    /// <summary>
    /// Used as the holder name, the prefab's name and the cloned Item asset's name.
    /// </summary>
    internal const string PrefabName = "Item LuminousBracelet";
    internal const string DisplayName = "Luminous Bracelet";

    const string Mesh = "bracelet";
    const string GemMesh = "bracelet_gem";

    const string EquipSound = "bracelet_equip";
    const string HealSound = "bracelet_heal";
    const string DeathSound = "bracelet_death";

    const float RingR = 0.055f;
    const float BandH = 0.016f;
    /// <summary>
    /// Treated as the band's inner radius at scale 1; PutOnWrist divides the arm's half-width by it
    /// to get the cuff's scale.
    /// </summary>
    const float InnerR = 0.052f;

    /// <summary>
    /// One colour shared by the ground lamp, the stone's colour and emission, the worn glow and the
    /// death flash.
    /// </summary>
    static readonly Color Glow = new(0.30f, 1.00f, 0.82f);

    /// <summary>
    /// Created once in BuildAndRegister and shared by every instance; the worn stone gets its own
    /// copy because Shine changes its emission per bracelet.
    /// </summary>
    static Material bandMat, gemMat;
    /// <summary>
    /// Filled lazily on first use, so the key binding text is captured at that moment and not
    /// rebuilt afterwards.
    /// </summary>
    static string hint, offHint;

    PhysGrabObject grab;
    PhotonView view;
    ItemToggle toggle;
    Collider[] colliders;
    Renderer[] renderers;
    Light glow;
    Transform stone;

    /// <summary>
    /// Null while the bracelet lies on the ground; whether it is set switches Update between item
    /// mode and worn mode on every client.
    /// </summary>
    PlayerAvatar wearer;
    /// <summary>
    /// The timers below are only advanced on the wearer's own client, in Wearing.
    /// </summary>
    float wornFor;
    float healTimer;
    float healOwed;
    float fullFor;
    float holdOff;
    /// <summary>
    /// Warning stage shown to the wearer: 0 none, 1 first message, 2 second message.
    /// </summary>
    int warned;
    /// <summary>
    /// True once this client has added the max-health bonus; prevents adding it twice or removing
    /// it twice.
    /// </summary>
    bool gifted;
    /// <summary>
    /// Recorded by the host in FixedUpdate and used by TakeOff to place the dropped item.
    /// </summary>
    Vector3 lastAt, lastFacing = Vector3.forward;
    GameObject cuff;
    Light cuffGlow;
    Renderer armRef;
    Material cuffGem;
    /// <summary>
    /// Extra brightness that Shine decays back to zero; set to 1 on a heal and to 4 on death.
    /// </summary>
    float pulse;

    internal static void BuildAndRegister()
    {
        // Cloning the health pack gives the prefab the physics, grab, toggle and network
        // components the runtime code looks up in Start.
        GameObject source = Resources.Load<GameObject>("Items/Item Health Pack Small");
        if (!source) throw new Exception("Base item \"Items/Item Health Pack Small\" not found. The game may have been updated.");

        Item sourceItem = source.GetComponent<ItemAttributes>()?.item;
        if (!sourceItem) throw new Exception("\"Items/Item Health Pack Small\" has no Item asset.");

        GameObject prefab = UnityEngine.Object.Instantiate(source, Loot.Holder(PrefabName).transform);
        prefab.name = PrefabName;

        // The pack's material becomes the base of the band material, its light is turned off and
        // its component is removed immediately, so its own use logic never runs on the clone.
        Material vanilla = null;
        ItemHealthPack pack = prefab.GetComponent<ItemHealthPack>();
        if (pack)
        {
            if (pack.mesh) vanilla = pack.mesh.sharedMaterial;
            if (pack.propLight && pack.propLight.lightComponent) pack.propLight.lightComponent.enabled = false;
            UnityEngine.Object.DestroyImmediate(pack);
        }
        foreach (Renderer r in prefab.GetComponentsInChildren<Renderer>(true))
        {
            // Falls back to the first MeshRenderer's material if the pack gave none; every
            // inherited renderer is hidden either way.
            if (!vanilla && r is MeshRenderer) vanilla = r.sharedMaterial;
            r.enabled = false;
        }
        foreach (Light l in prefab.GetComponentsInChildren<Light>(true)) l.enabled = false;
        // Particle systems are kept but no longer start by themselves.
        foreach (ParticleSystem ps in prefab.GetComponentsInChildren<ParticleSystem>(true))
        {
            var m = ps.main;
            m.playOnAwake = false;
        }

        // Both materials must exist before Model runs, since Model reads bandMat and gemMat.
        bandMat = Assets.MakeMaterial(vanilla, DisplayName, Assets.LoadPalette("bracelet_albedo"), 0.6f);
        gemMat = GemMaterial();

        Model(prefab.transform, prefab.layer).name = "Luminous Bracelet Model";

        // Ground-state light; Start finds it by the name "Glow", and wearing turns it off and back
        // on.
        Light lamp = new GameObject("Glow").AddComponent<Light>();
        lamp.transform.SetParent(prefab.transform, false);
        lamp.transform.localPosition = new Vector3(-0.095f, 0.03f, 0f);
        lamp.type = LightType.Point;
        lamp.color = Glow;
        lamp.range = 1.4f;
        lamp.intensity = 0.9f;
        lamp.shadows = LightShadows.None;

        // Ground state: an item-sized box lying flat, used for grabbing and the icon.
        Vector3 held = new Vector3(0.14f, 0.026f, 0.116f);
        Transform gripCollider = prefab.transform.Find("Semi Box Collider");
        if (gripCollider)
        {
            // Centred at half height so the box rests on local y = 0. Each axis is at least 0.05,
            // so the box becomes 0.14 × 0.05 × 0.116.
            gripCollider.localPosition = new Vector3(-0.004f, held.y * 0.5f, 0f);
            gripCollider.localRotation = Quaternion.identity;
            gripCollider.localScale = Vector3.Max(held, Vector3.one * 0.05f);
        }
        Loot.FrameIcon(prefab, new Bounds(new Vector3(0f, held.y * 0.5f, 0f), held), 35f, 1.15f);

        // A copy, so the base game's health pack Item asset is not changed.
        Item item = UnityEngine.Object.Instantiate(sourceItem);
        item.name = PrefabName;
        item.itemName = DisplayName;
        item.itemNameLocalized = null;
        item.description = "A bracelet that gives off a soft turquoise light. It heals every wound. It must only be worn by those in true need.";
        item.itemType = SemiFunc.itemType.healthPack;

        Value value = ScriptableObject.CreateInstance<Value>();
        value.name = "Value - Luminous Bracelet";
        // Prices from the settings are divided by 4, e.g. a minimum of 2000 gives 500. The maximum
        // uses the larger of the two settings, so min 2000 and max 1000 give 500 for both.
        value.valueMin = Plugin.BraceletPriceMin.Value / 4f;
        value.valueMax = Mathf.Max(Plugin.BraceletPriceMin.Value, Plugin.BraceletPriceMax.Value) / 4f;
        item.value = value;

        // Keeps the runtime-created assets alive across scene loads.
        UnityEngine.Object.DontDestroyOnLoad(item);
        UnityEngine.Object.DontDestroyOnLoad(value);

        prefab.GetComponent<ItemAttributes>().item = item;
        prefab.AddComponent<LuminousBracelet>();

        // A null result is treated as a failed registration.
        if (Items.RegisterItem(prefab.GetComponent<ItemAttributes>()) == null)
        {
            throw new Exception("REPOLib refused to register it (see REPOLib errors above).");
        }
    }

    static Material GemMaterial()
    {
        // The _EMISSION keyword makes _EmissionColor take effect; with GI flags set to None the
        // glow only changes the material's own look, not scene lighting.
        Material m = new(Shader.Find("Standard")) { name = "Luminous Bracelet Stone" };
        m.color = Glow;
        if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", 0.85f);
        m.EnableKeyword("_EMISSION");
        m.SetColor("_EmissionColor", Glow * 1.6f);
        m.globalIlluminationFlags = MaterialGlobalIlluminationFlags.None;
        return m;
    }

    /// <summary>
    /// Builds a root with "Cuff" and "Stone" children on the given layer. It is used for both the
    /// ground model and the worn copy, and the "Stone" name is looked up by Start and PutOnWrist.
    /// </summary>
    static GameObject Model(Transform parent, int layer)
    {
        GameObject root = new("Bracelet") { layer = layer };
        root.transform.SetParent(parent, false);

        foreach ((string part, string mesh, Material mat) in new[]
        {
            ("Cuff", Mesh, bandMat),
            ("Stone", GemMesh, gemMat),
        })
        {
            GameObject g = new(part) { layer = layer };
            g.transform.SetParent(root.transform, false);
            g.AddComponent<MeshFilter>().sharedMesh = Assets.LoadMesh(mesh);
            g.AddComponent<MeshRenderer>().sharedMaterial = mat;
        }
        return root;
    }

    void Start()
    {
        grab = GetComponent<PhysGrabObject>();
        view = GetComponent<PhotonView>();
        toggle = GetComponent<ItemToggle>();

        NotValuableObject nv = GetComponent<NotValuableObject>();
        if (nv) nv.hasHealth = false;

        // Includes inactive children, so the grip box is among the colliders that wearing
        // disables.
        colliders = GetComponentsInChildren<Collider>(true);
        Transform model = transform.Find("Luminous Bracelet Model");
        // Only the bracelet model's renderers are collected, so re-enabling them after take-off
        // leaves the inherited pack renderers hidden.
        renderers = model ? model.GetComponentsInChildren<Renderer>(true) : Array.Empty<Renderer>();
        glow = transform.Find("Glow")?.GetComponent<Light>();
        stone = model ? model.Find("Stone") : null;
    }

    /// <summary>
    /// True on the master client and in single player; healing outcomes aside, all state changes
    /// that affect everyone start here.
    /// </summary>
    static bool IsHost => SemiFunc.IsMasterClientOrSingleplayer();
    static string Key => "<color=#FFFFFF>[" + SemiFunc.InputDisplayReplaceTags("[interact]", "<u><b>", "</b></u>") + "]</color>";
    static string Hint => hint ??= "Luminous Bracelet - Wear " + Key;
    static string OffHint => offHint ??= "Taking off the bracelet... " + Key;

    /// <summary>
    /// Sends an RPC over the network in multiplayer; in single player the
    /// handler is called directly.
    /// </summary>
    void Send(string rpc, params object[] args)
    {
        // Take-off requests go only to the master client; every other RPC goes to all clients, the
        // sender included.
        bool toHost = rpc == nameof(TakeOffAskRPC);
        if (GameManager.Multiplayer() && view)
        {
            view.RPC(rpc, toHost ? RpcTarget.MasterClient : RpcTarget.All, args);
            return;
        }
        // In single player the handler is called directly with an empty message info; the
        // handlers' multiplayer checks are skipped because Multiplayer() is false.
        PhotonMessageInfo none = default;
        switch (rpc)
        {
            case nameof(WearRPC):      WearRPC((int)args[0], none);   break;
            case nameof(TakeOffAskRPC): TakeOffAskRPC(none);          break;
            case nameof(DiedRPC):      DiedRPC(none);                 break;
            // Any other name, i.e. TakeOffRPC.
            default:                   TakeOffRPC(none);              break;
        }
    }

    void Update()
    {
        // Runs before the early return, so messages keep ticking even without a grab component.
        Tell.Tick();

        if (!grab) return;

        // Lying on the ground it's just an item.
        if (!wearer)
        {
            // Shows the hint only to the player holding it, and only when no Tell message is on
            // screen.
            if (grab.grabbedLocal && ItemInfoUI.instance && Tell.ShowingNow == null)
                ItemInfoUI.instance.ItemInfoText(null, Hint);

            // Using the item puts it on whoever toggled it.
            if (IsHost && toggle && toggle.toggleState)
            {
                PlayerAvatar user = SemiFunc.PlayerAvatarGetFromPhotonID(toggle.playerTogglePhotonID);
                // The toggle is cleared at once so one use sends one WearRPC; if the user is
                // invalid or no level is running, the use is consumed and nothing happens.
                toggle.ToggleItem(false);
                if (user && !user.isDisabled && user.photonView && SemiFunc.RunIsLevel())
                    Send(nameof(WearRPC), user.photonView.ViewID);
            }
            return;
        }

        // Renewed every frame for 0.2 s, so both overrides lapse shortly after wearing ends.
        grab.OverrideGrabDisable(0.2f);
        grab.OverrideIndestructible(0.2f);

        // Nobody may hold it while it's worn.
        if (grab.grabbedLocal && PhysGrabber.instance)
            PhysGrabber.instance.ReleaseObject(view ? view.ViewID : -1, 0.1f);

        if (IsHost)
        {
            // The host ends wearing when the wearer dies, is disabled or is deactivated.
            if (wearer.deadSet || wearer.isDisabled || !wearer.gameObject.activeInHierarchy) TakeOff();
        }

        // Rechecked because in single player TakeOff clears wearer synchronously through
        // TakeOffRPC.
        if (wearer && wearer.isLocal) Wearing(wearer);

        Shine();
    }

    void Wearing(PlayerAvatar me)
    {
        PlayerHealth hp = me.playerHealth;
        if (!hp || me.isDisabled || me.deadSet) return;

        // Wearing runs only on the wearer's client and only while they are alive and enabled.
        float dt = Time.deltaTime;
        wornFor += dt;

        // Healing is accumulated and paid out in whole points.
        if ((healTimer -= dt) <= 0f)
        {
            // The timer resets every period, even at full health, but healing only accrues below
            // maximum. With an amount of 0.5, the first period owes 0.5 and pays nothing; the
            // second pays 1 point and leaves 0.
            healTimer = Plugin.BraceletHealSeconds.Value;
            if (hp.health < hp.maxHealth)
            {
                healOwed += Plugin.BraceletHealAmount.Value;
                int pay = Mathf.FloorToInt(healOwed);
                if (pay > 0)
                {
                    healOwed -= pay;
                    hp.Heal(pay, false);
                    pulse = 1f;
                    Assets.Play(Assets.LoadSound(HealSound), me.transform, 0.18f * Plugin.BraceletVolume.Value, 6f);
                }
            }
        }

        // The greed timer only counts after the grace period and only at full health; anything
        // else resets both the timer and the warnings.
        bool full = hp.health >= hp.maxHealth;
        if (wornFor >= Plugin.BraceletGraceSeconds.Value && full) fullFor += dt;
        else
        {
            fullFor = 0f;
            warned = 0;
        }

        float greed = Plugin.BraceletGreedSeconds.Value;
        // With greed at 30 s, warnings come at 18 s and 25.5 s and death at 30 s of continuous
        // full health.
        if (warned < 1 && fullFor > greed * 0.60f) { warned = 1; Tell.Local("The bracelet is warm. There's nothing left for it to heal.", 4f); }
        if (warned < 2 && fullFor > greed * 0.85f) { warned = 2; Tell.Local("It keeps healing. Your skin is crawling.", 4f); }

        if (fullFor >= greed)
        {
            Tell.Local("It shall not forgive greed.", 5f);
            Kill(me);
            return;
        }

        // Holding interact with empty hands takes it off.
        bool holding = PhysGrabber.instance && PhysGrabber.instance.grabbed;
        // Removal requires a running level, nothing grabbed and player input not disabled.
        bool hold = SemiFunc.RunIsLevel() && !holding
            && PlayerController.instance && PlayerController.instance.InputDisableTimer <= 0f
            && SemiFunc.InputHold(InputKey.Interact);

        if (hold)
        {
            holdOff += dt;
            if (ItemInfoUI.instance && Tell.ShowingNow == null) ItemInfoUI.instance.ItemInfoText(null, OffHint);
            if (holdOff >= 1f)
            {
                // Set to −999 so that holding the key after the removal request cannot call Remove
                // again before the host's TakeOffRPC arrives. Releasing the key resets progress;
                // holding it while another condition fails keeps progress.
                holdOff = -999f;
                Remove(me);
                return;
            }
        }
        else if (!SemiFunc.InputHold(InputKey.Interact)) holdOff = 0f;
    }

    /// <summary>Changes maximum health by the given amount, keeping the
    /// current health at the same fraction, and syncs the result.</summary>
    static void Gift(PlayerHealth hp, int by)
    {
        // Keeps health at the same fraction. At 80/100 with +25, maximum becomes 125 and health
        // rounds to 100. At 125/125 with −25, the result is 100/100. Maximum never goes below 1,
        // and health stays between 1 and maximum.
        float frac = hp.maxHealth > 0 ? hp.health / (float)hp.maxHealth : 1f;
        hp.maxHealth = Mathf.Max(1, hp.maxHealth + by);
        hp.health = Mathf.Clamp(Mathf.RoundToInt(hp.maxHealth * frac), 1, hp.maxHealth);

        // Stores the new health for this player and sends both values to the other clients.
        if (StatsManager.instance) StatsManager.instance.SetPlayerHealth(SemiFunc.PlayerGetSteamID(hp.playerAvatar), hp.health);
        if (GameManager.Multiplayer() && hp.photonView)
            hp.photonView.RPC(nameof(PlayerHealth.UpdateHealthRPC), RpcTarget.Others, hp.health, hp.maxHealth, false, false);
    }

    void Remove(PlayerAvatar me)
    {
        PlayerHealth hp = me.playerHealth;
        // It can only come off at full health; otherwise the wearer dies.
        if (!hp || hp.health < hp.maxHealth)
        {
            Tell.Local("It was taken off before the healing was done.", 5f);
            Kill(me);
            return;
        }

        // The bonus is removed here, before asking the host, and gifted is cleared so TakeOffRPC
        // does not remove it again.
        if (hp) Gift(hp, -Plugin.BraceletBonus.Value);
        gifted = false;

        Send(nameof(TakeOffAskRPC));
    }

    void Kill(PlayerAvatar me)
    {
        // The bonus is returned before death so the base maximum is restored. DiedRPC goes out
        // while wearer is still set so the flash has a position, and the host's Update then sees
        // deadSet and calls TakeOff.
        if (!me || me.deadSet) return;

        // Undo the health bonus before dying.
        if (gifted && me.playerHealth) { Gift(me.playerHealth, -Plugin.BraceletBonus.Value); gifted = false; }

        Send(nameof(DiedRPC));
        me.PlayerDeath(-1);
    }

    [PunRPC]
    public void TakeOffAskRPC(PhotonMessageInfo info = default)
    {
        // Only the host acts, and in multiplayer only on a request from the player who owns the
        // wearer's avatar.
        if (!IsHost || !wearer) return;
        if (GameManager.Multiplayer() && (info.Sender == null || !wearer.photonView || wearer.photonView.Owner != info.Sender)) return;
        TakeOff();
    }

    /// <summary>
    /// Keeps the hidden item with the wearer, moving its rigidbody kinematically.
    /// </summary>
    void FixedUpdate()
    {
        if (!wearer || !IsHost || !grab || !grab.rb) return;
        if (wearer.deadSet || wearer.isDisabled) return;

        // Stores the position and flattened facing each physics step, for TakeOff to drop the item
        // at.
        lastAt = wearer.transform.position;
        lastFacing = Flat(wearer.transform.forward);

        grab.OverrideKinematic(0.2f);
        // The hidden rigidbody follows 0.1 above the wearer, so the item is already near them when
        // it reappears.
        grab.rb.MovePosition(wearer.transform.position + Vector3.up * 0.1f);
    }

    /// <summary>Ends wearing and drops the item in front of where the wearer was.</summary>
    void TakeOff()
    {
        if (!wearer) return;

        // A zero lastAt means FixedUpdate has not run since WearRPC reset it, so the wearer's
        // current position is used.
        Vector3 at = lastAt != Vector3.zero ? lastAt : wearer.transform.position;

        Send(nameof(TakeOffRPC));

        if (!grab || !grab.rb) return;

        grab.OverrideKinematic(0f);
        grab.rb.isKinematic = false;
        // Appears 0.6 up and 0.3 ahead, facing the same way, and is tossed gently upward and
        // forward.
        grab.Teleport(at + Vector3.up * 0.6f + lastFacing * 0.3f, Quaternion.LookRotation(lastFacing));
        grab.rb.linearVelocity = Vector3.up * 1f + lastFacing * 0.5f;
    }

    /// <summary>
    /// Horizontal unit direction. A vector that is nearly vertical, e.g. straight up, has no
    /// horizontal part and yields world forward.
    /// </summary>
    static Vector3 Flat(Vector3 v)
    {
        v.y = 0f;
        return v.sqrMagnitude > 1e-6f ? v.normalized : Vector3.forward;
    }

    [PunRPC]
    public void WearRPC(int playerViewID, PhotonMessageInfo info = default)
    {
        // Runs on every client; in multiplayer only a call from the master client is accepted, and
        // a call while already worn is ignored.
        if (GameManager.Multiplayer() && !SemiFunc.MasterOnlyRPC(info)) return;

        PlayerAvatar player = SemiFunc.PlayerAvatarGetFromPhotonID(playerViewID);
        if (!player || wearer) return;
        wearer = player;
        // Cleared so TakeOff falls back to the wearer's live position until FixedUpdate records a
        // new one.
        lastAt = Vector3.zero;

        // stop being grabbable and hide the item itself
        foreach (Collider c in colliders) if (c) c.enabled = false;
        foreach (Renderer r in renderers) if (r) r.enabled = false;
        if (glow) glow.enabled = false;

        Assets.Play(Assets.LoadSound(EquipSound), player.transform, 0.6f * Plugin.BraceletVolume.Value, 10f);

        if (player.isLocal)
        {
            // Only the wearer's client resets the timers and adds the bonus, so each player's
            // bonus is applied once, on their own client.
            if (PhysGrabber.instance && grab && grab.grabbedLocal) PhysGrabber.instance.ReleaseObject(view ? view.ViewID : -1, 0.1f);

            wornFor = 0f;
            healTimer = Plugin.BraceletHealSeconds.Value;
            healOwed = 0f;
            fullFor = 0f;
            warned = 0;
            holdOff = 0f;

            if (player.playerHealth && !gifted)
            {
                Gift(player.playerHealth, Plugin.BraceletBonus.Value);
                gifted = true;
            }
            Tell.Local("It heals every wound. Hold " + Key + " with empty hands to take it off.", 5f);
        }

        // Everyone sees the band on the wearer's wrist.
        PutOnWrist(player);
    }

    [PunRPC]
    public void TakeOffRPC(PhotonMessageInfo info = default)
    {
        // Same master-only check as WearRPC. Wearing state is cleared on every client, and the
        // item is shown and collidable again.
        if (GameManager.Multiplayer() && !SemiFunc.MasterOnlyRPC(info)) return;
        if (!wearer) return;

        // The wearer's client removes the bonus unless Remove or Kill already did, or the player
        // is dead.
        if (wearer.isLocal && gifted && wearer.playerHealth && !wearer.deadSet)
        {
            Gift(wearer.playerHealth, -Plugin.BraceletBonus.Value);
            gifted = false;
        }

        if (!wearer.deadSet) Assets.Play(Assets.LoadSound(EquipSound), wearer.transform, 0.5f * Plugin.BraceletVolume.Value, 10f);
        wearer = null;

        OffWrist();

        foreach (Collider c in colliders) if (c) c.enabled = true;
        foreach (Renderer r in renderers) if (r) r.enabled = true;
        if (glow) glow.enabled = true;
        // The host drops its kinematic override so the item falls freely.
        if (IsHost && grab) grab.OverrideKinematic(0f);
    }

    /// <summary>
    /// A bright flash and a sound where the wearer dies.
    /// </summary>
    [PunRPC]
    public void DiedRPC(PhotonMessageInfo info = default)
    {
        // Also runs on every client. Pulse 4 decays at 1.5 per second, so the stone stays brighter
        // for about 2.7 s.
        if (!wearer) return;

        pulse = 4f;
        Assets.Play(Assets.LoadSound(DeathSound), wearer.transform, 0.8f * Plugin.BraceletVolume.Value, 20f);

        Light flash = new GameObject("Luminous Bracelet Flash").AddComponent<Light>();
        flash.transform.position = wearer.transform.position + Vector3.up * 1f;
        flash.type = LightType.Point;
        flash.color = Glow;
        flash.range = 7f;
        flash.intensity = 6f;
        flash.gameObject.AddComponent<Fade>();
    }

    void OnDestroy()
    {
        // Returns the bonus if the item is destroyed while its local wearer is alive and the bonus
        // is still applied.
        if (wearer && wearer.isLocal && gifted && wearer.playerHealth && !wearer.deadSet) Gift(wearer.playerHealth, -Plugin.BraceletBonus.Value);
        OffWrist();
    }

    // ------------------------------------------------------------------
    // worn on the wrist
    // ------------------------------------------------------------------

    // Find the left arm cosmetic (or the shirt), measure it in the anchor's
    // space and put a scaled copy of the band around it near its far end.
    void PutOnWrist(PlayerAvatar p)
    {
        OffWrist();

        PlayerCosmetics pc = p.playerCosmetics;
        PlayerCosmetics.CosmeticParent shirt = pc && pc.cosmeticParents != null
            ? pc.cosmeticParents.Find(x => x.cosmeticType == SemiFunc.CosmeticType.Shirt) : null;
        PlayerCosmetics.CosmeticParent sleeve = pc && pc.cosmeticParents != null
            ? pc.cosmeticParents.Find(x => x.cosmeticType == SemiFunc.CosmeticType.LeftArm) : null;
        // The anchor is the shirt's parent if there is one; otherwise the left arm's parent.
        Transform anchor = shirt?.parent ? shirt.parent : sleeve?.parent;
        if (!anchor)
        {
            Plugin.Log.LogWarning("Luminous Bracelet: " + p.name + " has no left arm to wear it on.");
            return;
        }

        // Prefer the sleeve's meshes, fall back to the shirt's
        List<Renderer> targets = new();
        // The sleeve is tried first; the shirt's meshes are used only if the sleeve added no
        // renderers.
        foreach (PlayerCosmetics.CosmeticParent cp in new[] { sleeve, shirt })
            if (cp?.baseMeshes != null && targets.Count == 0)
                foreach (Transform t in cp.baseMeshes)
                    if (t) targets.AddRange(t.GetComponentsInChildren<Renderer>(true));

        // Only mesh and skinned mesh renderers are kept, since only they provide a mesh to
        // measure.
        targets.RemoveAll(r => !(r is MeshRenderer) && !(r is SkinnedMeshRenderer));

        // Work in the anchor's own space
        Bounds arm = new(Vector3.zero, Vector3.one * 0.08f);
        bool first = false;
        foreach (Renderer r in targets)
        {
            Mesh mesh = r is SkinnedMeshRenderer skinned ? skinned.sharedMesh : r.GetComponent<MeshFilter>()?.sharedMesh;
            if (!mesh) continue;
            Bounds b = mesh.bounds;
            for (int i = 0; i < 8; i++)
            {
                // The bits of i pick min or max per axis. For example, i = 5 gives max x, min y
                // and max z. Each corner is moved into anchor space before being added.
                Vector3 corner = r.transform.TransformPoint(new Vector3(
                    i % 2 == 0 ? b.min.x : b.max.x,
                    i / 2 % 2 == 0 ? b.min.y : b.max.y,
                    i / 4 == 0 ? b.min.z : b.max.z));
                Vector3 local = anchor.InverseTransformPoint(corner);
                if (!first) { arm = new Bounds(local, Vector3.zero); first = true; }
                else arm.Encapsulate(local);
            }
        }

        Vector3 size = arm.size;
        // The longest axis is the arm's length
        int lengthAxis = size.x >= size.y && size.x >= size.z ? 0 : size.y >= size.z ? 1 : 2;
        Vector3 along = lengthAxis == 1 ? Vector3.up : (lengthAxis == 2 ? Vector3.forward : Vector3.right);

        // Point along the arm towards the end farther from the anchor
        float below = Vector3.Dot(arm.min, along), above = Vector3.Dot(arm.max, along);
        // Flips the axis so that "above" is the end farther from the anchor's origin. Along y with
        // min −0.3 and max 0.05, the axis becomes down, with below −0.05 and above 0.3.
        if (Mathf.Abs(below) > Mathf.Abs(above))
        {
            along = -along;
            float swap = -above;
            above = -below;
            below = swap;
        }

        // The band's inner radius is fitted to the widest side across the arm, with a margin
        float armRadius = 0f;
        for (int axis = 0; axis < 3; axis++)
            if (axis != lengthAxis) armRadius = Mathf.Max(armRadius, size[axis]);
        // Keeps the box centre across the arm but moves it 78% of the way toward the far end. In
        // the example above, that is Lerp(−0.05, 0.3, 0.78) ≈ 0.223 along the flipped axis.
        Vector3 ring = arm.center - along * Vector3.Dot(arm.center, along) + along * Mathf.Lerp(below, above, 0.78f);
        // Half the widest cross-section, plus 12%, over the inner radius. A width of 0.08 gives
        // 0.0448 / 0.052 ≈ 0.86, clamped to between 0.25 and 4.
        float scale = Mathf.Clamp(armRadius * 0.5f * 1.12f / InnerR, 0.25f, 4f);

        // The side the stone faces: the body's left, in anchor space
        Transform visual = p.playerAvatarVisuals ? p.playerAvatarVisuals.transform : p.transform;
        // The body's left in anchor space, made perpendicular to the arm; it falls back to forward
        // if it runs along the arm.
        Vector3 sideward = anchor.InverseTransformDirection(-visual.right);
        sideward = Vector3.ProjectOnPlane(sideward, along);
        if (sideward.sqrMagnitude < 1e-4f) sideward = Vector3.ProjectOnPlane(Vector3.forward, along);
        sideward.Normalize();

        cuff = new GameObject("Luminous Bracelet (worn)");
        cuff.transform.SetParent(anchor, false);
        GameObject art = Model(cuff.transform, anchor.gameObject.layer);
        art.transform.localPosition = new Vector3(0f, -0.008f, 0f);
        // The band's up axis runs along the arm. The forward axis is chosen so that the model's
        // local −x points along sideward.
        cuff.transform.localRotation = Quaternion.LookRotation(Vector3.Cross(-sideward, along), along);
        cuff.transform.localPosition = ring;
        cuff.transform.localScale = Vector3.one * scale;

        MeshRenderer gem = art.transform.Find("Stone")?.GetComponent<MeshRenderer>();
        if (gem)
        {
            // A private copy so Shine brightens only this cuff; OffWrist destroys it.
            cuffGem = new Material(gemMat);
            gem.sharedMaterial = cuffGem;
        }

        // Show copies this renderer's visibility, layer and shadow mode onto the cuff.
        armRef = targets.Count > 0 ? targets[0] : null;

        cuffGlow = new GameObject("Glow").AddComponent<Light>();
        // Parented to the anchor, not the cuff, so hiding the cuff in Show does not switch off its
        // light.
        cuffGlow.transform.SetParent(anchor, false);
        cuffGlow.transform.localPosition = ring + sideward * 0.08f;
        cuffGlow.type = LightType.Point;
        cuffGlow.color = Glow;
        cuffGlow.range = 1.5f;
        cuffGlow.intensity = 0.8f;
        cuffGlow.shadows = LightShadows.None;

        Plugin.Log.LogInfo($"Luminous Bracelet on {p.name}: anchor \"{anchor.name}\", arm [{string.Join(", ", targets.ConvertAll(r => r.name))}] {size}, wrist {ring}, scale {scale:F2}.");

        // Applied immediately so the cuff matches the arm on the first frame.
        Show();
    }

    void OffWrist()
    {
        // Clears the fields afterwards, so a second call does nothing. PutOnWrist calls it first
        // so that re-wearing never leaves an old cuff behind.
        if (cuff) Destroy(cuff);
        if (cuffGlow) Destroy(cuffGlow.gameObject);
        if (cuffGem) Destroy(cuffGem);
        cuff = null; cuffGlow = null; cuffGem = null; armRef = null;
    }

    void LateUpdate()
    {
        // Runs after every Update, so the cuff follows visibility changes made to the arm that
        // frame.
        if (wearer) Show();
    }

    void Show()
    {
        if (!cuff) return;

        // Match the arm it sits on: hidden when the arm is hidden, same layer and shadows.
        bool on = !armRef || (armRef.enabled && armRef.gameObject.activeInHierarchy);
        if (cuff.activeSelf != on) cuff.SetActive(on);
        if (!on || !armRef) return;

        foreach (MeshRenderer r in cuff.GetComponentsInChildren<MeshRenderer>())
        {
            r.gameObject.layer = armRef.gameObject.layer;
            if (r.shadowCastingMode != armRef.shadowCastingMode) r.shadowCastingMode = armRef.shadowCastingMode;
        }
    }

    // ------------------------------------------------------------------

    void Shine()
    {
        // The greed fraction only exists on the wearer's client; other players see just the base
        // glow plus pulse. Greed is floored at 1 s to avoid dividing by zero.
        pulse = Mathf.MoveTowards(pulse, 0f, Time.deltaTime * 1.5f);
        float toGo = wearer && wearer.isLocal
            ? Mathf.Clamp01(fullFor / Mathf.Max(1f, Plugin.BraceletGreedSeconds.Value))
            : 0f;

        // At toGo 0.8, brightness is 1 + pulse + 2 + 0.6·sin(14·t), so the flicker speeds up as
        // death nears.
        float k = 1f + pulse + toGo * 2.5f
            + (toGo > 0.6f ? 0.6f * Mathf.Sin(Time.time * (6f + toGo * 10f)) : 0f);

        if (cuffGem) cuffGem.SetColor("_EmissionColor", Glow * 1.6f * k);
        if (cuffGlow) cuffGlow.intensity = 0.8f * k;
    }

    /// <summary>
    /// Fades the flash linearly from intensity 6 to zero over 1.2 s, then destroys its own object.
    /// </summary>
    class Fade : MonoBehaviour
    {
        Light l;
        float t;

        void Start()
        {
            l = GetComponent<Light>();
        }

        void Update()
        {
            t += Time.deltaTime;
            if (l) l.intensity = 6f * Mathf.Clamp01(1f - t / 1.2f);
            if (t > 1.2f) Destroy(gameObject);
        }
    }
}
