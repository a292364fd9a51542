/*
 * Turns a small valuable into a worthless, unbreakable box with a button on its lid, registers it
 * as a network prefab, and lets the host place one copy per level at a random chance. Only the
 * host watches the box: each new grab counts as a press and picks an outcome, which is then sent
 * to every client. Each client runs PressRPC itself to sink the button, play sounds and apply that
 * outcome. The Overlay class owns one screen canvas that lasts across scenes and draws the cracked
 * glass and the fake crash. The presses and last statics are shared by every box and only
 * LevelReady resets them, so it must run at the start of each level.
 */
using System.Collections;
using System.Collections.Generic;
using Photon.Pun;
using REPOLib.Modules;
using UnityEngine;
using UnityEngine.UI;

namespace LobCorpItems;

/// <summary>
/// A box that turns up in some levels, with a button on its lid that you must
/// not press. Grabbing it presses the button, and every press picks an outcome,
/// harsher ones becoming possible the more it has been pressed this level.
/// </summary>
internal class DontTouchMe : MonoBehaviour
{
    internal const string PrefabName = "Valuable DontTouchMe";
    internal const string DisplayName = "Don't Touch Me";

    const string Mesh = "dtm", ButtonMesh = "dtm_button", Albedo = "dtm_albedo";
    const string PressSound = "dtm_press", CrackSound = "dtm_crack", CrashSound = "dtm_crash";
    const string CrackTex = "dtm_crack", CrashTex = "dtm_crash";

    /// <summary>
    /// Sizes in world units, used for both colliders and every spawn height: the box stands BoxH
    /// tall and its button adds ButtonH on top.
    /// </summary>
    const float BoxW = 0.28f, BoxH = 0.29f, ButtonH = 0.05f;

    /// <summary>
    /// Null until BuildAndRegister has run; LevelReady and SpawnForTest both check it before
    /// spawning anything.
    /// </summary>
    static PrefabRef prefab;
    /// <summary>
    /// The host's press count for this level, shared by all boxes; it gates the outcome tiers.
    /// </summary>
    static int presses;

    PhysGrabObject grab;
    PhotonView view;
    Transform button;
    /// <summary>
    /// nextPress is the earliest Time.time a new press counts; buttonDown is the Time.time when the
    /// sunk-button animation ends.
    /// </summary>
    float nextPress, buttonDown;

    internal static void BuildAndRegister()
    {
        var item = Loot.CloneValuable(Loot.Small, PrefabName, out var baseMat, out var baseCol);
        Loot.Feel(item, "Medium", "Strong+");

        // Not a valuable: it is worth nothing and can't break.
        var source = item.GetComponent<ValuableObject>();
        // The presets are copied across before the ValuableObject is removed, so the box still
        // gets the cloned physics, sound and durability settings.
        var kept = item.AddComponent<NotValuableObject>();
        if (source)
        {
            kept.physAttributePreset = source.physAttributePreset;
            kept.audioPreset = source.audioPreset;
            kept.durabilityPreset = source.durabilityPreset;
            // DestroyImmediate removes it at once, so the registered prefab carries only the
            // NotValuableObject.
            Object.DestroyImmediate(source);
        }
        kept.hasHealth = false;

        var tex = Assets.LoadTexture(Albedo);
        // Trilinear filtering with anisotropy keeps the lid texture sharp at low viewing angles.
        tex.filterMode = FilterMode.Trilinear;
        tex.anisoLevel = 4;
        var mat = Assets.MakeMaterial(baseMat, DisplayName, tex, 0.35f);

        var model = new GameObject("Don't Touch Me Model") { layer = item.layer };
        // Passing false keeps the model's local transform at zero, so the meshes sit on the item's
        // origin.
        model.transform.SetParent(item.transform, false);
        Part(model.transform, "Box", Mesh, mat, item.layer);
        Part(model.transform, "Button", ButtonMesh, mat, item.layer);

        // The main collider runs from y 0 to BoxH, so its centre is 0.145; the button box sits on
        // top with its centre at 0.29 + 0.025 = 0.315 and is 0.17 wide.
        Loot.FitBox(baseCol, new Bounds(new Vector3(0, BoxH / 2, 0), new Vector3(BoxW, BoxH, BoxW)));
        Loot.AddBox(baseCol, new Bounds(new Vector3(0, BoxH + ButtonH / 2, 0), new Vector3(0.17f, ButtonH, 0.17f)));

        // The component is added before Register, so every spawned copy carries it.
        item.AddComponent<DontTouchMe>();
        prefab = Loot.Register(item, false);
    }

    /// <summary>
    /// Each part gets its own child object with a shared mesh and material on the item's layer;
    /// Start finds the button by the names given here.
    /// </summary>
    static void Part(Transform parent, string name, string mesh, Material mat, int layer)
    {
        var part = new GameObject(name) { layer = layer };
        part.transform.SetParent(parent, false);
        part.AddComponent<MeshFilter>().sharedMesh = Assets.LoadMesh(mesh);
        part.AddComponent<MeshRenderer>().sharedMaterial = mat;
    }

    internal static void LevelReady()
    {
        presses = 0;
        // Both resets come before the early return, so clients and non-level scenes also start
        // every level with no presses and no previous outcome.
        last = -1;
        if (prefab == null || !SemiFunc.IsMasterClientOrSingleplayer() || !SemiFunc.RunIsLevel()) return;

        var chance = Random.value;
        // With DtmChance at 0.3, a roll of 0.25 places a box and a roll of 0.3 or more does not.
        if (chance >= Plugin.DtmChance.Value)
        {
            Plugin.Log.LogInfo($"Don't Touch Me isn't in this level (rolled {chance:0.00}, needs under {Plugin.DtmChance.Value:0.00}).");
            return;
        }

        // First the level's own valuable spots, where nothing else already sits...
        var spots = new List<ValuableVolume>(Object.FindObjectsByType<ValuableVolume>(
            FindObjectsInactive.Exclude, FindObjectsSortMode.None));
        // Keeps only volume types whose enum values lie from Small to Big inclusive, so this
        // relies on the enum's order.
        spots.RemoveAll(s => s.VolumeType < ValuableVolume.Type.Small || s.VolumeType > ValuableVolume.Type.Big);
        // Each tried spot is removed, so up to 30 different spots are tried and none twice.
        for (var tries = 0; tries < 30 && spots.Count > 0; tries++)
        {
            var spot = spots[Random.Range(0, spots.Count)];
            spots.Remove(spot);

            var at = spot.transform.position + Vector3.up * ButtonH;
            var cramped = false;
            // A spot counts as taken only if a collider belonging to a PhysGrabObject lies within
            // 0.3 of a point 0.2 above it; walls and floor don't count.
            foreach (var hit in Physics.OverlapSphere(at + Vector3.up * 0.2f, 0.3f,
                -1, QueryTriggerInteraction.Ignore))
            {
                if (hit.GetComponentInParent<PhysGrabObject>())
                {
                    cramped = true;
                    break;
                }
            }
            if (!cramped)
            {
                NetworkPrefabs.SpawnNetworkPrefab(prefab, at, Quaternion.Euler(0, Random.Range(0f, 360f), 0));
                Plugin.Log.LogInfo("Don't Touch Me turned up.");
                return;
            }
        }

        // ...and failing that, somewhere along a walkway, never in the start
        // or truck rooms.
        var paths = LevelGenerator.Instance ? LevelGenerator.Instance.LevelPathPoints : null;
        if (paths != null && paths.Count > 0)
        {
            // Points are drawn with repeats, and points that get skipped still use up one of the
            // 60 tries.
            for (var tries = 0; tries < 60; tries++)
            {
                var point = paths[Random.Range(0, paths.Count)];
                if (!point || point.inStartRoom || point.Truck || (point.Room && point.Room.Truck)) continue;
                // The box is tried up to 1.2 away from the path point in any direction, and Floor
                // decides whether that place will do.
                if (!Floor(point.transform.position + Random.insideUnitSphere * 1.2f, out var at)) continue;

                NetworkPrefabs.SpawnNetworkPrefab(prefab, at, Quaternion.Euler(0, Random.Range(0f, 360f), 0));
                Plugin.Log.LogInfo("Don't Touch Me turned up (by a walkway: no free valuable spot).");
                return;
            }
        }

        Plugin.Log.LogInfo("Don't Touch Me: nowhere to put it this level.");
    }

    // A flat floor below the point, and nothing in the way just above it.
    static bool Floor(Vector3 near, out Vector3 at)
    {
        at = default;
        // The ray starts 1 unit above the point and is 3 long, so it finds floor from 1 above to 2
        // below; a normal.y under 0.9 rejects slopes steeper than about 26 degrees.
        if (!Physics.Raycast(near + Vector3.up, Vector3.down, out var floor, 3f,
            -1, QueryTriggerInteraction.Ignore) || floor.normal.y < 0.9f)
        {
            return false;
        }
        at = floor.point + Vector3.up * ButtonH;
        // The sphere's centre is 0.3 above the spawn point and its radius is 0.3, so its bottom
        // stays ButtonH above the floor; any collider at all inside it rejects the place.
        foreach (var hit in Physics.OverlapSphere(at + Vector3.up * 0.3f, 0.3f, -1, QueryTriggerInteraction.Ignore))
        {
            if (hit) return false;
        }
        return true;
    }

    /// <summary>
    /// Test: puts one on the floor in front of you (host only).
    /// </summary>
    internal static string SpawnForTest()
    {
        if (prefab == null) return "Don't Touch Me isn't registered";
        if (!SemiFunc.IsMasterClientOrSingleplayer()) return "Only the host can place Don't Touch Me";

        var player = PlayerAvatar.instance;
        if (!player) return "Join a level first";

        // Moved transforms are synced first so the raycasts in Floor see where things are now.
        Physics.SyncTransforms();
        var look = (Camera.main ? Camera.main.transform : player.transform).forward;
        look.y = 0;
        // When the view points almost straight up or down, the flattened vector is nearly zero, so
        // the body's facing is used instead.
        if (look.sqrMagnitude < 0.0001f) look = player.transform.forward;
        look.Normalize();

        // Up to 20 places are tried in order: 1.5 m first, then 1, 2.2 and 0.7 m, each straight
        // ahead and then at ±25 and ±50 degrees. The first clear place wins.
        foreach (var distance in new[] { 1.5f, 1f, 2.2f, 0.7f })
        {
            foreach (var angle in new[] { 0f, 25f, -25f, 50f, -50f })
            {
                if (!Floor(player.transform.position + Quaternion.Euler(0, angle, 0) * look * distance, out var at)) continue;

                // Rotated by -look, the box's forward points back toward the player.
                NetworkPrefabs.SpawnNetworkPrefab(prefab, at, Quaternion.LookRotation(-look));
                return $"Placed Don't Touch Me {Vector3.Distance(at, player.transform.position):0.0} m away";
            }
        }
        return "No clear floor in front of you for Don't Touch Me";
    }

    /// <summary>
    /// The avatars that were grabbing in the previous host frame, used to tell a new grab from a
    /// held one.
    /// </summary>
    readonly HashSet<PlayerAvatar> holding = new HashSet<PlayerAvatar>();

    enum Outcome
    {
        /// <summary>
        /// The order matters: each index matches Tier and is sent over the RPC as an int.
        /// </summary>
        Crack, Die, Explode, Blast, Crash, Limbs
    }

    // How many presses this level each outcome needs, in the order above.
    static readonly int[] Tier = { 1, 2, 2, 3, 4, 1 };
    /// <summary>
    /// Static, so no two presses in a row give the same outcome, even on different boxes.
    /// </summary>
    static int last = -1;

    void Start()
    {
        grab = GetComponent<PhysGrabObject>();
        view = GetComponent<PhotonView>();
        button = transform.Find("Don't Touch Me Model/Button");
    }

    void Update()
    {
        Tell.Tick();

        // While held, it shows its name like a valuable does, unless a message
        // is showing.
        if (grab && grab.grabbedLocal && ItemInfoUI.instance && Tell.ShowingNow == null)
        {
            ItemInfoUI.instance.ItemInfoText(null, DisplayName, false);
        }

        if (button)
        {
            // After a press, buttonDown - Time.time falls from 0.4 to 0, so the button rises from
            // 0.03 below rest back to rest; 0.2 s in, it sits 0.015 down. Before any press the
            // value is negative and clamps to 0.
            button.localPosition = Vector3.down * (0.03f * Mathf.Clamp01(buttonDown - Time.time) / 0.4f);
        }

        // The rest runs only on the host in a level, so one machine decides every press.
        if (!SemiFunc.IsMasterClientOrSingleplayer() || !SemiFunc.RunIsLevel() || !grab) return;

        // A press is a player who has just grabbed it; at most one every 1.5 seconds.
        PlayerAvatar presser = null;
        foreach (var p in grab.playerGrabbing)
        {
            // If several players grab in the same frame, the last one found becomes the presser.
            if (p && p.playerAvatar && !holding.Contains(p.playerAvatar)) presser = p.playerAvatar;
        }
        // The set is rebuilt every frame, so letting go and grabbing again is a new press.
        holding.Clear();
        foreach (var p in grab.playerGrabbing)
        {
            if (p && p.playerAvatar) holding.Add(p.playerAvatar);
        }
        // A grab made during the 1.5 s cooldown is already recorded in holding, so it is dropped
        // and not saved for later.
        if (!presser || Time.time < nextPress) return;
        nextPress = Time.time + 1.5f;

        presses++;
        var allowed = new List<Outcome>();
        for (var i = 0; i < Tier.Length; i++)
        {
            if (presses >= Tier[i]) allowed.Add((Outcome)i);
        }
        // Removing the previous outcome means at press 1, after a Crack, only Limbs can follow.
        if (allowed.Count > 1) allowed.Remove((Outcome)last);
        var outcome = allowed[Random.Range(0, allowed.Count)];
        last = (int)outcome;

        // Only Blast sends points, but the others send an empty array so the RPC arguments keep
        // the same shape.
        var points = outcome == Outcome.Blast ? BlastPoints() : new Vector3[0];
        var presserId = presser.photonView ? presser.photonView.ViewID : -1;
        Plugin.Log.LogInfo($"Don't Touch Me pressed ({presses}): {outcome}.");

        if (SemiFunc.IsMultiplayer() && view)
        {
            // RpcTarget.All also runs the RPC on the host itself.
            view.RPC(nameof(PressRPC), RpcTarget.All, (int)outcome, presserId, points);
        }
        else
        {
            // Offline there is no RPC, so the same method is called directly.
            PressRPC((int)outcome, presserId, points);
        }
    }

    /// <summary>
    /// The players, their live enemies and a few random walkway spots. Chosen
    /// once by the host so every screen blows up in the same places.
    /// </summary>
    static Vector3[] BlastPoints()
    {
        // Players are marked 0.6 above their feet and enemies 0.5 above theirs; with 4 players, 2
        // enemies and DtmBlastSpots at 3, up to 9 points result, and walkway picks can repeat.
        var points = new List<Vector3>();
        foreach (var player in SemiFunc.PlayerGetList())
        {
            if (player && !player.isDisabled) points.Add(player.transform.position + Vector3.up * 0.6f);
        }
        if (EnemyDirector.instance && EnemyDirector.instance.enemiesSpawned != null)
        {
            foreach (var parent in EnemyDirector.instance.enemiesSpawned)
            {
                if (parent && parent.Enemy && parent.Enemy.gameObject.activeInHierarchy)
                {
                    points.Add(parent.Enemy.transform.position + Vector3.up * 0.5f);
                }
            }
        }
        var paths = LevelGenerator.Instance ? LevelGenerator.Instance.LevelPathPoints : null;
        if (paths != null && paths.Count > 0)
        {
            for (var i = 0; i < Plugin.DtmBlastSpots.Value; i++)
            {
                var point = paths[Random.Range(0, paths.Count)];
                if (point) points.Add(point.transform.position + Vector3.up * 0.5f);
            }
        }
        return points.ToArray();
    }

    [PunRPC]
    public void PressRPC(int outcome, int presserViewID, Vector3[] points)
    {
        // Every client sinks the button and plays the press sound for 0.4 s.
        buttonDown = Time.time + 0.4f;
        Assets.Play(Assets.LoadSound(PressSound), transform, 1f, 15f);

        var local = PlayerAvatar.instance;
        // In single player the local avatar is always the presser; in multiplayer the presser is
        // found by comparing photon view IDs.
        var mine = local && (!SemiFunc.IsMultiplayer() || (local.photonView && local.photonView.ViewID == presserViewID));
        var presser = mine ? local : SemiFunc.PlayerAvatarGetFromPhotonID(presserViewID);
        Plugin.Log.LogInfo($"Don't Touch Me: {(Outcome)outcome} (pressed by {(mine ? "this player" : presser ? presser.playerName : "someone unknown")}).");

        switch ((Outcome)outcome)
        {
            // Cracks appear only on the presser's screen.
            case Outcome.Crack:
                if (mine)
                {
                    Overlay.Crack();
                    Assets.Play(Assets.LoadSound(CrackSound), CameraT, 1f, 5f);
                    Tell.Local("Oh no, don't do that.");
                }
                break;

            case Outcome.Limbs:
                // Sever is called on every client that can find the presser, not only on the
                // presser's own.
                if (presser) Limbs.Sever(presser);
                if (mine) Tell.Local("Your arms come off.");
                break;

            case Outcome.Die:
                // Only the presser's own client calls PlayerDeath on its player.
                if (mine)
                {
                    Tell.Local("We told you not to touch it.");
                    presser.PlayerDeath(-1);
                }
                break;

            case Outcome.Explode:
                // Explode and Blast go off on every client, each running its own explosion at the
                // same places.
                Boom(transform.position + Vector3.up * 0.2f, 1.2f);
                break;

            case Outcome.Blast:
                StartCoroutine(Blast(points));
                break;

            case Outcome.Crash:
                // The coroutine runs on the overlay, which lasts across scenes, so destroying the
                // box doesn't stop it.
                Overlay.Instance.StartCoroutine(Overlay.Crash());
                break;
        }
    }

    static Transform CameraT
    {
        get
        {
            // Uses the game's camera when there is one, otherwise Camera.main; null if neither
            // exists.
            var camera = CameraUtils.Instance ? CameraUtils.Instance.MainCamera : Camera.main;
            return camera ? camera.transform : null;
        }
    }

    IEnumerator Blast(Vector3[] points)
    {
        // The points go off in turn, 0.04 s apart.
        foreach (var at in points)
        {
            Boom(at, 1.2f);
            yield return new WaitForSeconds(0.04f);
        }
    }

    /// <summary>
    /// One shared explosion component, made the first time it is needed and kept across scenes.
    /// </summary>
    static ParticleScriptExplosion explosion;

    static void Boom(Vector3 at, float size)
    {
        if (!explosion)
        {
            // The game's own explosion, borrowed from the explosive grenade.
            ExplosionPreset preset = null;
            var grenade = Resources.Load<GameObject>("Items/Item Grenade Explosive");
            var child = grenade ? grenade.GetComponentInChildren<ParticleScriptExplosion>(true) : null;
            if (child) preset = child.explosionPreset;

            // Failing that, any explosion preset that is loaded.
            if (!preset)
            {
                var presets = Resources.FindObjectsOfTypeAll<ExplosionPreset>();
                if (presets.Length > 0) preset = presets[0];
            }

            if (!preset)
            {
                Plugin.Log.LogWarning("Don't Touch Me: no explosion to borrow.");
                return;
            }

            var owner = new GameObject("LobCorpItems Explosions");
            Object.DontDestroyOnLoad(owner);
            explosion = owner.AddComponent<ParticleScriptExplosion>();
            explosion.explosionPreset = preset;
        }
        // Set again on every call, before each Spawn; the damage comes from the DtmBlastDamage
        // setting.
        explosion.playerHitFullRuckusOverride = true;
        explosion.Spawn(at, size, Plugin.DtmBlastDamage.Value, 160, 4f);
    }

    // The screen overlays: cracked glass, and the fake crash.
    internal class Overlay : MonoBehaviour
    {
        /// <summary>
        /// Made the first time Instance is read, then reused.
        /// </summary>
        static Overlay instance;
        readonly List<RawImage> cracks = new List<RawImage>();
        RawImage crash;
        string crackLevel;

        internal static Overlay Instance
        {
            get
            {
                if (instance) return instance;
                var root = new GameObject("LobCorpItems Screen");
                DontDestroyOnLoad(root);
                var canvas = root.AddComponent<Canvas>();
                canvas.renderMode = RenderMode.ScreenSpaceOverlay;
                canvas.sortingOrder = 30000;  // Over the game's own screens, too.
                var overlay = root.AddComponent<Overlay>();
                instance = overlay;
                return overlay;
            }
        }

        /// <summary>
        /// Each layer stretches over the whole screen, with anchors 0 to 1 and zero offsets, and
        /// doesn't catch clicks.
        /// </summary>
        RawImage Layer(string tex)
        {
            var part = new GameObject(tex);
            part.transform.SetParent(transform, false);
            var image = part.AddComponent<RawImage>();
            image.texture = Assets.LoadTexture(tex);
            image.raycastTarget = false;
            var rect = image.rectTransform;
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = rect.offsetMax = Vector2.zero;
            return image;
        }

        internal static void Crack()
        {
            var o = Instance;
            // Cracks left from an earlier level are removed before a new one is added.
            if (o.crackLevel != LevelName)
            {
                foreach (var c in o.cracks) if (c) Destroy(c.gameObject);
                o.cracks.Clear();
            }

            var crack = o.Layer(CrackTex);
            // The number of cracks already on screen this level; it sets how far the new one is
            // scaled and moved.
            var level = o.cracks.Count;
            var mirrorX = Random.value < 0.5f;
            // The first crack can only be flipped left to right; later ones can also be flipped
            // top to bottom.
            var mirrorY = level > 0 && Random.value < 0.5f;
            // A negative uvRect width or height flips the texture along that axis.
            crack.uvRect = new Rect(mirrorX ? 1 : 0, mirrorY ? 1 : 0, mirrorX ? -1 : 1, mirrorY ? -1 : 1);
            if (level > 0)
            {
                // The third crack (level 2) is scaled to 1.5, moved up to 300 by 160 from the
                // centre and turned up to 25 degrees either way.
                crack.rectTransform.localScale = Vector3.one * (1f + 0.25f * level);
                crack.rectTransform.anchoredPosition = new Vector2(Random.Range(-300f, 300f), Random.Range(-160f, 160f));
                crack.rectTransform.localRotation = Quaternion.Euler(0, 0, Random.Range(-25f, 25f));
            }
            o.cracks.Add(crack);
            o.crackLevel = LevelName;
        }

        /// <summary>
        /// The completed-level count is added to the name, so playing the same map again counts as
        /// a new level; it is empty without a RunManager.
        /// </summary>
        static string LevelName => RunManager.instance && RunManager.instance.levelCurrent
            ? RunManager.instance.levelCurrent.name + RunManager.instance.levelsCompleted
            : "";

        void Update()
        {
            // New level, new glass.
            if (cracks.Count > 0 && (!SemiFunc.RunIsLevel() || LevelName != crackLevel))
            {
                foreach (var crack in cracks) if (crack) Destroy(crack.gameObject);
                cracks.Clear();
            }
        }

        // A fake crash: the screen freezes and glitches, then the crash picture
        // shows and the sound stops. The host's (or a single player's) game
        // really closes; everyone else gets the game back.
        internal static IEnumerator Crash()
        {
            var o = Instance;
            Assets.Play(Assets.LoadSound(CrashSound), CameraT, 1f, 5f);

            // The screen is captured as it is, then shown frozen, stripe by
            // stripe, while the game itself sits still.
            yield return new WaitForEndOfFrame();
            var shot = ScreenCapture.CaptureScreenshotAsTexture();
            // Each of the 14 strips shows its own slice of the capture at its own height; strip 0
            // covers the bottom 1/14, about 0.071, of both the screen and the texture.
            var strips = new RawImage[14];
            for (var i = 0; i < strips.Length; i++)
            {
                var part = new GameObject("Frozen " + i);
                part.transform.SetParent(o.transform, false);
                var image = strips[i] = part.AddComponent<RawImage>();
                image.texture = shot;
                image.raycastTarget = false;
                var rect = image.rectTransform;
                rect.anchorMin = new Vector2(0, i / (float)strips.Length);
                rect.anchorMax = new Vector2(1, (i + 1) / (float)strips.Length);
                rect.offsetMin = rect.offsetMax = Vector2.zero;
                image.uvRect = new Rect(0, i / (float)strips.Length, 1, 1f / strips.Length);
            }
            foreach (var crack in o.cracks)
            {
                // The cracks are moved after the strips so they stay on top of the frozen picture.
                if (crack) crack.transform.SetAsLastSibling();  // Over the picture.
            }
            // With timeScale at 0, every wait below uses real time; a scaled wait would never end.
            Time.timeScale = 0;
            if (PlayerController.instance) PlayerController.instance.InputDisable(10);

            var startedAt = Time.realtimeSinceStartup;
            while (Time.realtimeSinceStartup - startedAt < 2.7f)
            {
                // Each 0.04 to 0.16 s step has a 35% chance to glitch, and then each strip has a
                // 40% chance to shift sideways by up to 0.08, for 2.7 s of real time.
                var broken = Random.value < 0.35f;
                for (var i = 0; i < strips.Length; i++)
                {
                    float offset = broken && Random.value < 0.4f ? Random.Range(-0.08f, 0.08f) : 0;
                    strips[i].uvRect = new Rect(offset, i / (float)strips.Length, 1, 1f / strips.Length);
                }
                yield return new WaitForSecondsRealtime(Random.Range(0.04f, 0.16f));
            }

            // All audio stops as the crash picture appears.
            AudioListener.pause = true;
            // The crash layer is made once and then reused for later crashes.
            if (!o.crash) o.crash = o.Layer(CrashTex);
            o.crash.transform.SetAsLastSibling();
            o.crash.enabled = true;
            yield return new WaitForSecondsRealtime(3.5f);

            if (SemiFunc.IsMasterClientOrSingleplayer())
            {
                Plugin.Log.LogInfo("Don't Touch Me: the host's game closes.");
                // On the host or in single player, the game really closes here.
                Application.Quit();
                yield break;
            }

            // Everyone else: the break ends, the game goes on.
            foreach (var strip in strips) if (strip) Destroy(strip.gameObject);
            Destroy(shot);
            Time.timeScale = 1;
            yield return new WaitForSecondsRealtime(4f);
            // The crash picture stays up, and sound stays off, for 4 more seconds of real time
            // after play resumes.
            AudioListener.pause = false;
            o.crash.enabled = false;
        }
    }
}
