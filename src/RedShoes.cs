using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

namespace LobCorpItems;

// Red Shoes: a valuable pair of high heels. Once a player has looked at the pair, the host
// waits a while and then picks one of the players who looked to wear them. A player holding
// the pair can also put it on. Worn shoes are strapped to the wearer's feet and cannot be
// picked up. The wearer keeps muttering about them, and the pair drops where the wearer
// stood when they die.
internal class RedShoes : MonoBehaviour
{
    internal const string LootName = "Valuable Red Shoes";
    internal const string DisplayName = "Red Shoes";

    // The wearer says one of these, chosen at random, as the shoes go on.
    private static readonly string[] Charmed =
    {
        "This is mine, I won't let anyone have it.",
        "An axe, where's an axe?",
        "These shoes are the most beautiful pair I've seen.",
    };

    // The wearer says one of these every so often while wearing them.
    private static readonly string[] Wearing =
    {
        "Where is everyone?",
        "Guys, look at me. I've got such nice shoes on.",
        "You all need to see how lovely my shoes are.",
        "Mister, please cut off my feet...",
    };

    private const string Mesh = "redshoe";
    private const float ShoeLength = 0.24f;
    private const float ShoeWidth = 0.102f;

    // All the shoes share one material.
    private static Material material;

    // Seconds until the wearer next mutters.
    private float mutterIn;

    private PhysGrabObject grab;
    private PhotonView view;
    private Collider[] colliders;
    private Renderer[] pairRenderers;

    // The wearer; null while the shoes are loose.
    private PlayerAvatar wearer;

    // Each player that has taken a good look at the pair, by photon view ID.
    private readonly HashSet<int> seenBy = new HashSet<int>();

    // Counts down to making the next wearer choice; negative until someone has looked.
    private float chooseIn = -1f;

    // Whether the local player's sighting has been reported, and the time to the next check.
    private bool reportedSeen;
    private float lookTimer;

    // The prompt a loose pair offers the local player who is holding one.
    private static string hint;

    // Where the wearer was standing on the last wearing frame: where the pair falls off to.
    private Vector3 lastFeet;
    private Vector3 lastFacing = Vector3.forward;

    // A shoe strapped to each of a wearer's feet, with the bone it is strapped to and the
    // renderer the game uses for that foot, so it can be hidden with it.
    private class Foot
    {
        public GameObject shoe;
        public Transform anchor;
        public Renderer reference;
    }

    // One entry per foot shown.
    private readonly List<Foot> feet = new List<Foot>();

    internal static void BuildAndRegister()
    {
        var loot = Loot.CloneValuable(Loot.Small, LootName, out var template, out var box);

        // The pair texture is used as the colour map. Where the shader has a smoothness map,
        // it is made from the same texture: points with a strong red are made glossy, all
        // others nearly matte.
        Texture2D artwork = Assets.LoadPalette("redshoe_albedo");
        material = Assets.MakeMaterial(template, DisplayName, artwork, 0.65f);

        // No rim light on the leather.
        if (material.HasProperty("_FresnelAmount"))
        {
            material.SetFloat("_FresnelAmount", 0f);
        }

        // Tell the log which properties the shader carries and what is in them.
        LogShader(material);

        if (material.HasProperty("_SmoothnessTexture"))
        {
            var pixels = artwork.GetPixels32();
            for (int i = 0; i < pixels.Length; i++)
            {
                // A red channel above 150 becomes fully glossy (255); anything else becomes 25.
                byte grey = pixels[i].r > 150 ? (byte)255 : (byte)25;
                pixels[i] = new Color32(grey, grey, grey, 255);
            }

            Texture2D mask = new Texture2D(artwork.width, artwork.height, TextureFormat.RGBA32, false);
            mask.name = "redshoe_smoothness";
            mask.wrapMode = TextureWrapMode.Repeat;
            // Point filtering keeps a hard edge between glossy and matte texels. Mipmaps are off,
            // as set at creation.
            mask.filterMode = FilterMode.Point;
            mask.SetPixels32(pixels);
            mask.Apply();
            material.SetTexture("_SmoothnessTexture", mask);
        }

        // The loose pair: one shoe each side of the middle.
        GameObject pair = new GameObject("Red Shoes Model") { layer = loot.layer };
        pair.transform.SetParent(loot.transform, false);
        foreach (float side in new[] { 1f, -1f })
        {
            GameObject shoe = Shoe(pair.transform, side);
            // The two shoes stand 0.136 m apart, centre to centre.
            shoe.transform.localPosition = new Vector3(0.068f * side, 0f, 0f);
            shoe.layer = loot.layer;
        }

        // The 0.25 × 0.06 × 0.25 m box is centred 0.03 m up, so its bottom sits at the pair's
        // origin.
        Loot.FitBox(box, new Bounds(new Vector3(0f, 0.03f, 0f), new Vector3(0.25f, 0.06f, 0.25f)));
        Loot.SetValue(loot, ValuableVolume.Type.Small, Plugin.ShoesValueMin.Value, Plugin.ShoesValueMax.Value, DisplayName);

        loot.AddComponent<RedShoes>();
        Loot.Register(loot, Plugin.ShoesSpawn.Value);
    }

    // Logs the name and value of every float, range, colour and texture property the shader carries.
    private static void LogShader(Material m)
    {
        Shader shader = m.shader;
        List<string> found = new List<string>();
        for (int i = 0; i < shader.GetPropertyCount(); i++)
        {
            string name = shader.GetPropertyName(i);
            switch (shader.GetPropertyType(i))
            {
                case UnityEngine.Rendering.ShaderPropertyType.Float:
                case UnityEngine.Rendering.ShaderPropertyType.Range:
                    found.Add($"{name}={m.GetFloat(name):0.##}");
                    break;
                case UnityEngine.Rendering.ShaderPropertyType.Color:
                    found.Add($"{name}={m.GetColor(name)}");
                    break;
                case UnityEngine.Rendering.ShaderPropertyType.Texture:
                    // An empty texture slot is logged as "none".
                    found.Add($"{name}={(m.GetTexture(name) ? m.GetTexture(name).name : "none")}");
                    break;
            }
        }

        Plugin.Log.LogInfo($"Red Shoes material: shader \"{shader.name}\": {string.Join(", ", found)}");
    }

    // One shoe, to stand on the loose pair or to be strapped to a foot. A negative side
    // mirrors it.
    private static GameObject Shoe(Transform parent, float side)
    {
        GameObject shoe = new GameObject(side > 0f ? "Red Shoe R" : "Red Shoe L");
        shoe.transform.SetParent(parent, false);
        // A side of -1 mirrors the shoe across X.
        shoe.transform.localScale = new Vector3(side, 1f, 1f);
        shoe.AddComponent<MeshFilter>().sharedMesh = Assets.LoadMesh(Mesh);
        shoe.AddComponent<MeshRenderer>().sharedMaterial = material;
        return shoe;
    }

    private void Start()
    {
        grab = GetComponent<PhysGrabObject>();
        view = GetComponent<PhotonView>();
        colliders = GetComponentsInChildren<Collider>(true);
        Transform pair = transform.Find("Red Shoes Model");
        // Without the model child the array is empty and the show and hide loops do nothing.
        pairRenderers = pair ? pair.GetComponentsInChildren<Renderer>(true) : new Renderer[0];
    }

    private static bool IsHost => SemiFunc.IsMasterClientOrSingleplayer();

    // Sightings and requests to put the pair on go to the host alone; putting the pair on
    // and taking it off are run by everyone.
    private void Send(string rpc, params object[] args)
    {
        // Any name other than WearRPC, PutOnRPC and SeenRPC falls through to TakeOffRPC in single
        // player, so a new RPC must be added to the chain before the final else.
        bool toHost = rpc == "SeenRPC" || rpc == "PutOnRPC";
        if (GameManager.Multiplayer() && view)
        {
            view.RPC(rpc, toHost ? RpcTarget.MasterClient : RpcTarget.All, args);
        }
        else if (rpc == "WearRPC")
        {
            WearRPC((int)args[0]);
        }
        else if (rpc == "PutOnRPC")
        {
            PutOnRPC((int)args[0]);
        }
        else if (rpc == "SeenRPC")
        {
            SeenRPC((int)args[0]);
        }
        else
        {
            TakeOffRPC();
        }
    }

    private void Update()
    {
        Tell.Tick();

        if (!grab)
        {
            return;
        }

        if (!wearer)
        {
            // The prompt shows for anyone holding the pair; pressing interact asks the host
            // to put it on your own feet.
            if (grab.grabbedLocal && ItemInfoUI.instance && Tell.ShowingNow == null)
            {
                ItemInfoUI.instance.ItemInfoText(null, Hint, false);
            }

            if (grab.grabbedLocal && SemiFunc.RunIsLevel() && PlayerAvatar.instance && PlayerAvatar.instance.photonView
                && PlayerController.instance && PlayerController.instance.InputDisableTimer <= 0f
                && SemiFunc.InputDown(InputKey.Interact))
            {
                // The host makes the decision; the holder only asks.
                Send("PutOnRPC", PlayerAvatar.instance.photonView.ViewID);
            }

            if (!SemiFunc.RunIsLevel())
            {
                return;
            }

            Look();

            if (IsHost)
            {
                Choose();
            }

            return;
        }

        // Nobody can pick up a worn pair.
        grab.OverrideGrabDisable(0.2f);
        grab.OverrideIndestructible(0.2f);
        if (grab.grabbedLocal && PhysGrabber.instance)
        {
            PhysGrabber.instance.ReleaseObject(view ? view.ViewID : -1, 0.1f);
        }

        if (IsHost)
        {
            // The wearer has died or been taken away: the pair comes off and is left where
            // they had stood.
            if (wearer.deadSet || wearer.isDisabled || !wearer.gameObject.activeInHierarchy)
            {
                TakeOff();
                return;
            }
        }

        // The wearer, and only the wearer, mutters about the shoes.
        if (wearer.isLocal && !wearer.isDisabled)
        {
            mutterIn -= Time.deltaTime;
            if (mutterIn <= 0f)
            {
                mutterIn = NextMutter();
                wearer.ChatMessageSend(Wearing[UnityEngine.Random.Range(0, Wearing.Length)], "en-US");
            }
        }
    }

    /// <summary>
    /// The Max keeps the range valid when the configured minimum exceeds the maximum. With a
    /// minimum of 30 and a maximum of 20, the wait is always 30 s.
    /// </summary>
    private static float NextMutter() => Random.Range(Plugin.ShoesMutterMin.Value, Mathf.Max(Plugin.ShoesMutterMin.Value, Plugin.ShoesMutterMax.Value));

    // Marks the local player as having looked at the pair, once they really have - an obstruction
    // between them and it does not count - and reports it to the host.
    private void Look()
    {
        // The timer only ticks until the sighting is reported, and the check runs every 0.25 s
        // rather than every frame.
        if (reportedSeen || (lookTimer -= Time.deltaTime) > 0f)
        {
            return;
        }

        lookTimer = 0.25f;

        PlayerAvatar p = PlayerAvatar.instance;
        Camera cam = CameraUtils.Instance ? CameraUtils.Instance.MainCamera : Camera.main;
        if (!p || p.isDisabled || !p.photonView || !cam)
        {
            return;
        }

        Vector3 aim = grab.centerPoint;
        Vector3 from = cam.transform.position;
        Vector3 toAim = aim - from;

        if (toAim.magnitude > Plugin.ShoesSightRange.Value || !SemiFunc.OnScreen(aim, 0f, 0f))
        {
            return;
        }

        // A wall between them and the pair means they have not seen it.
        foreach (RaycastHit h in Physics.RaycastAll(from, toAim, toAim.magnitude, SemiFunc.LayerMaskGetVisionObstruct(), QueryTriggerInteraction.Ignore))
        {
            // Hits on the pair's own parts or on the local player's body are not obstructions.
            if (h.transform.IsChildOf(transform) || h.transform.IsChildOf(p.transform))
            {
                continue;
            }

            // While someone holds the pair, a hit on its rigidbody is also ignored.
            if (grab.playerGrabbing.Count > 0 && h.rigidbody && h.rigidbody == grab.rb)
            {
                continue;
            }

            return;
        }

        reportedSeen = true;
        Send("SeenRPC", p.photonView.ViewID);
    }

    // Once the wait started by the first sighting runs out, picks a wearer at random among
    // the players who looked and are still standing.
    private void Choose()
    {
        // A negative value means nobody has looked yet.
        if (chooseIn < 0f)
        {
            return;
        }

        if ((chooseIn -= Time.deltaTime) > 0f)
        {
            return;
        }

        List<PlayerAvatar> who = new List<PlayerAvatar>();
        foreach (int id in seenBy)
        {
            PlayerAvatar p = SemiFunc.PlayerAvatarGetFromPhotonID(id);
            if (p && !p.isDisabled && p.gameObject.activeInHierarchy && p.photonView)
            {
                who.Add(p);
            }
        }

        // Players who have since died or left are skipped; with none left, the pick is retried
        // after 2 s.
        if (who.Count == 0)
        {
            // Everyone who looked has gone again; try again shortly.
            chooseIn = 2f;
            return;
        }

        Send("WearRPC", who[UnityEngine.Random.Range(0, who.Count)].photonView.ViewID);
    }

    // The prompt a loose pair offers the local player who is holding one.
    private static string Hint => hint ?? (hint = $"{DisplayName} <color=#FFFFFF>[{SemiFunc.InputDisplayReplaceTags("[interact]", "<u><b>", "</b></u>")}]</color>");

    [PunRPC]
    public void PutOnRPC(int playerViewID, PhotonMessageInfo info = default)
    {
        // Only the host decides, and only while nobody wears the pair; the request then goes out
        // as WearRPC to everyone.
        if (!IsHost || wearer)
        {
            return;
        }
        PlayerAvatar p = SemiFunc.PlayerAvatarGetFromPhotonID(playerViewID);
        if (p && !p.isDisabled && p.photonView)
        {
            Send("WearRPC", playerViewID);
        }
    }

    // A player has taken a good look at the pair. The first report starts the countdown.
    [PunRPC]
    public void SeenRPC(int playerViewID, PhotonMessageInfo info = default)
    {
        if (!IsHost || wearer)
        {
            return;
        }

        // HashSet.Add is false for a repeat report, and the countdown starts only while it is
        // negative. Later sightings join the pool without restarting the wait.
        if (seenBy.Add(playerViewID) && chooseIn < 0f)
        {
            chooseIn = UnityEngine.Random.Range(Plugin.ShoesDelayMin.Value, Mathf.Max(Plugin.ShoesDelayMin.Value, Plugin.ShoesDelayMax.Value));
        }
    }

    // The horizontal part of a direction, normalised; forward when there is none.
    private static Vector3 Flat(Vector3 v)
    {
        v.y = 0f;
        // A squared length of 1e-6 is a length of 0.001, so a direction pointing almost straight
        // up or down gives forward.
        return v.sqrMagnitude > 1e-6f ? v.normalized : Vector3.forward;
    }

    // Worn, the pair holds still at the wearer's feet; the host re-anchors it each physics step.
    private void FixedUpdate()
    {
        if (!wearer || !IsHost || !grab || !grab.rb)
        {
            return;
        }

        if (wearer.deadSet || wearer.isDisabled)
        {
            return;
        }

        // Where the wearer is, kept for when the pair falls off.
        lastFeet = wearer.transform.position;
        lastFacing = Flat(wearer.transform.forward);

        // The kinematic hold also lasts 0.2 s and is renewed each physics step while worn.
        grab.OverrideKinematic(0.2f);
        // This holds the pair 0.1 m above the wearer's position, turned to their horizontal
        // facing.
        grab.rb.MovePosition(wearer.transform.position + Vector3.up * 0.1f);
        grab.rb.MoveRotation(Quaternion.LookRotation(Flat(wearer.transform.forward)));
    }

    // The pair slips off where the wearer had stood: a little up and away, left to fall.
    private void TakeOff()
    {
        if (!wearer)
        {
            return;
        }

        // Send may run TakeOffRPC on this client at once, and that clears wearer, so the drop spot
        // is read first. A zero lastFeet means no physics step has run since the pair went on, so
        // the wearer's current position is used instead.
        Vector3 at = lastFeet != Vector3.zero ? lastFeet : wearer.transform.position;
        Send("TakeOffRPC");

        if (!grab || !grab.rb)
        {
            return;
        }

        grab.OverrideKinematic(0f);
        grab.rb.isKinematic = false;
        // The pair starts 0.5 m up and 0.3 m along the last facing, then is thrown at 1.5 m/s
        // upward plus 1 m/s forward.
        grab.Teleport(at + Vector3.up * 0.5f + lastFacing * 0.3f, Quaternion.LookRotation(lastFacing));
        grab.rb.linearVelocity = Vector3.up * 1.5f + lastFacing;
    }

    // The pair goes onto the feet of the wearer.
    [PunRPC]
    public void WearRPC(int playerViewID, PhotonMessageInfo info = default)
    {
        // Only a call sent by the master client is accepted.
        if (GameManager.Multiplayer() && !SemiFunc.MasterOnlyRPC(info))
        {
            return;
        }

        PlayerAvatar p = SemiFunc.PlayerAvatarGetFromPhotonID(playerViewID);
        // A second wear request while the pair is worn is ignored.
        if (!p || wearer)
        {
            return;
        }

        wearer = p;
        // This is reset so that a take-off before the first physics step does not use the previous
        // wearer's spot.
        lastFeet = Vector3.zero;

        // Colliders off, so the pair does not push against the wearer.
        foreach (Collider c in colliders)
        {
            if (c)
            {
                c.enabled = false;
            }
        }

        // Hidden while the worn shoes show, and shown again the moment the wearer is gone so
        // both can never be seen at once.
        foreach (Renderer r in pairRenderers)
        {
            if (r)
            {
                r.enabled = false;
            }
        }

        if (p.isLocal)
        {
            if (PhysGrabber.instance && grab && grab.grabbedLocal)
            {
                PhysGrabber.instance.ReleaseObject(view ? view.ViewID : -1, 0.1f);
            }

            Tell.Local("They won't come off.", 3f);

            // Straight away, so the point about how charming these shoes are is made at once.
            p.ChatMessageSend(Charmed[UnityEngine.Random.Range(0, Charmed.Length)], "en-US");

            mutterIn = NextMutter();
        }

        // One shoe is fitted to each of the wearer's feet.
        feet.Clear();
        Fit(p, SemiFunc.CosmeticType.SHOES_RIGHT, 1f);
        Fit(p, SemiFunc.CosmeticType.SHOES_LEFT, -1f);
    }

    // The pair leaves the wearer and can be seen and picked up again.
    [PunRPC]
    public void TakeOffRPC(PhotonMessageInfo info = default)
    {
        if (GameManager.Multiplayer() && !SemiFunc.MasterOnlyRPC(info))
        {
            return;
        }
        if (!wearer)
        {
            return;
        }

        wearer = null;
        ClearFeet();
        // Sightings, countdown and the local report are reset so the loose pair can be chosen
        // again from fresh looks.
        seenBy.Clear();
        chooseIn = -1f;
        reportedSeen = false;

        foreach (Collider c in colliders)
        {
            if (c)
            {
                c.enabled = true;
            }
        }

        foreach (Renderer r in pairRenderers)
        {
            if (r)
            {
                r.enabled = true;
            }
        }

        // Physics on the pair is driven by the host, so only the host lifts its kinematic hold.
        if (IsHost && grab)
        {
            grab.OverrideKinematic(0f);
        }
    }

    /// <summary>
    /// Worn shoes are children of the wearer's bones, not of this object, so they must be destroyed
    /// by hand or they outlive the pair.
    /// </summary>
    private void OnDestroy() => ClearFeet();

    private void ClearFeet()
    {
        foreach (Foot f in feet)
        {
            if (f.shoe)
            {
                Destroy(f.shoe);
            }
        }

        feet.Clear();
    }

    // Lays one shoe on one of the wearer's feet. The shoe is sized from the wearer's own
    // foot meshes on that side, placed at the foot in world space facing the body's way,
    // and then made a child of that foot's cosmetic attachment bone.
    private void Fit(PlayerAvatar p, SemiFunc.CosmeticType type, float side)
    {
        // The attachment bone the foot is strapped to; without one, no shoe is shown.
        Transform anchor = null;
        PlayerCosmetics cosmetics = p.playerCosmetics;
        var parent = cosmetics && cosmetics.cosmeticParents != null ? cosmetics.cosmeticParents.Find(x => x.cosmeticType == type) : null;
        if (parent != null)
        {
            anchor = parent.parent;
        }

        if (!anchor)
        {
            Plugin.Log.LogWarning($"Red Shoes: {p.name} has no {type} attachment point.");
            return;
        }

        // The wearer's own foot meshes on that side, taken from the first cosmetic slot
        // that has any; they give the size the shoe is scaled to.
        bool right = type == SemiFunc.CosmeticType.SHOES_RIGHT;
        // Slots are tried in this order; the first that yields any renderers is used alone.
        SemiFunc.CosmeticType[] slots = right
            ? new[] { SemiFunc.CosmeticType.SHOES_RIGHT, SemiFunc.CosmeticType.BARE_RIGHT, SemiFunc.CosmeticType.RUNNING_SHOE_R }
            : new[] { SemiFunc.CosmeticType.SHOES_LEFT, SemiFunc.CosmeticType.BARE_LEFT, SemiFunc.CosmeticType.RUNNING_SHOE_L };
        List<Renderer> shoeOf = new List<Renderer>();
        foreach (SemiFunc.CosmeticType slot in slots)
        {
            if (shoeOf.Count > 0)
            {
                break;
            }

            // This is reached only when an anchor was found, which needs cosmetics and its list to
            // be non-null.
            var entry = cosmetics.cosmeticParents.Find(x => x.cosmeticType == slot);
            if (entry?.baseMeshes == null)
            {
                continue;
            }

            foreach (Transform b in entry.baseMeshes)
            {
                if (b)
                {
                    shoeOf.AddRange(b.GetComponentsInChildren<Renderer>(true));
                }
            }
        }

        // Failing that, the avatar's leg renderers on that side.
        if (shoeOf.Count == 0 && p.playerAvatarVisuals)
        {
            foreach (Renderer r in p.playerAvatarVisuals.GetComponentsInChildren<Renderer>(true))
            {
                string n = r.name.ToLowerInvariant();
                if (n.Contains("leg"))
                {
                    bool onIt = right ? n.Contains("right") || n.EndsWith(" r") || n.EndsWith("_r") || n.EndsWith(".r") : n.Contains("left") || n.EndsWith(" l") || n.EndsWith("_l") || n.EndsWith(".l");
                    if (onIt)
                    {
                        shoeOf.Add(r);
                    }
                }
            }
        }

        // Only mesh and skinned mesh renderers have a mesh to measure.
        shoeOf.RemoveAll(r => !(r is MeshRenderer) && !(r is SkinnedMeshRenderer));

        // The extent of those meshes along the body's facing and across it, their middle,
        // and their lowest point.
        Vector3 body = Flat((p.playerAvatarVisuals ? p.playerAvatarVisuals.transform : p.transform).forward);
        Vector3 across = Vector3.Cross(Vector3.up, body);
        float length = 0f;
        float width = 0f;
        Vector3 mid = anchor.position;
        float lowest = anchor.position.y;
        if (shoeOf.Count > 0)
        {
            float aheadMin = float.MaxValue, aheadMax = float.MinValue;
            float acrossMin = float.MaxValue, acrossMax = float.MinValue;
            float lowY = float.MaxValue;
            Vector3 sum = Vector3.zero;
            int points = 0;
            foreach (Renderer r in shoeOf)
            {
                // Mesh bounds are in the mesh's local space and are turned into world space
                // through the renderer's transform below.
                Mesh shoeMesh = r is SkinnedMeshRenderer smr ? smr.sharedMesh : r.GetComponent<MeshFilter>()?.sharedMesh;
                if (!shoeMesh)
                {
                    continue;
                }

                Bounds b = shoeMesh.bounds;
                for (int i = 0; i < 8; i++)
                {
                    // The three bits of i pick min or max on x, y and z in turn. For example, i =
                    // 5 gives max.x, min.y, max.z, so all eight corners of the mesh box are
                    // visited.
                    Vector3 world = r.transform.TransformPoint(new Vector3(i % 2 == 0 ? b.min.x : b.max.x, (i / 2) % 2 == 0 ? b.min.y : b.max.y, i / 4 == 0 ? b.min.z : b.max.z));
                    float ahead = Vector3.Dot(world, body);
                    float sideways = Vector3.Dot(world, across);
                    aheadMin = Mathf.Min(aheadMin, ahead);
                    aheadMax = Mathf.Max(aheadMax, ahead);
                    acrossMin = Mathf.Min(acrossMin, sideways);
                    acrossMax = Mathf.Max(acrossMax, sideways);
                    lowY = Mathf.Min(lowY, world.y);
                    sum += world;
                    points++;
                }
            }

            if (points > 0)
            {
                length = aheadMax - aheadMin;
                width = acrossMax - acrossMin;
                lowest = lowY;
                // body and across are horizontal and at right angles, so the two projected middles
                // rebuild a world point. Its height is taken from the lowest corner rather than
                // the average.
                mid = body * ((aheadMin + aheadMax) / 2f) + across * ((acrossMin + acrossMax) / 2f) + Vector3.up * lowest;
            }
        }

        // The measured spot is trusted only close to the player; otherwise the shoe is set a
        // fixed distance out to its side, and a height far off is dropped.
        Vector3 drift = mid - p.transform.position;
        float tuckedOut = Vector3.Dot(drift, across);
        float forwardOfPlayer = Vector3.Dot(drift, body);
        // The measured middle is kept only within 0.2 m of the player on both horizontal axes. A
        // foot measured 0.35 m ahead, for example, is replaced by the fixed side offset with no
        // forward shift.
        if (shoeOf.Count == 0 || Mathf.Abs(tuckedOut) > 0.2f || Mathf.Abs(forwardOfPlayer) > 0.2f)
        {
            // For SHOES_RIGHT (where right is true), this is 0.07 m toward +across. across is up ×
            // facing, which points to the body's right; SHOES_LEFT gets -0.07 m.
            tuckedOut = 0.07f * (right ? 1f : -1f);
            forwardOfPlayer = 0f;
        }

        // Only a height offset within 0.15 m of the player's position is kept.
        if (shoeOf.Count == 0 || Mathf.Abs(drift.y) > 0.15f)
        {
            drift.y = 0f;
        }

        mid = p.transform.position + across * tuckedOut + body * forwardOfPlayer + Vector3.up * drift.y;

        // Sizes outside what a foot could plausibly be fall back to defaults.
        if (length < 0.04f || length > 0.6f)
        {
            length = 0.16f;
        }

        if (width < 0.03f || width > 0.4f)
        {
            // The fallback width follows the length: 0.16 m gives 0.072 m.
            width = length * 0.45f;
        }

        // The shoe is made at the scene root and is then parented with its world pose kept.
        GameObject shoe = Shoe(null, side);
        shoe.name = $"Red Shoe (worn) {type}";
        float fit = Plugin.ShoesFit.Value;
        float scaleX = width * fit / ShoeWidth;
        float scaleZ = length * fit / ShoeLength;
        // For example, with fit 1, a 0.09 m wide and 0.2 m long foot gives scaleX ≈ 0.88 and
        // scaleZ ≈ 0.83. Height takes the smaller of the two, and X carries the side's sign to
        // mirror the left shoe.
        shoe.transform.localScale = new Vector3(side * scaleX, Mathf.Min(scaleX, scaleZ), scaleZ);

        // Placed in world space, then strapped to the bone where it stands.
        shoe.transform.SetPositionAndRotation(mid, Quaternion.LookRotation(body));
        // Passing true keeps the world position and rotation just set, so the bone's own pose does
        // not move the shoe.
        shoe.transform.SetParent(anchor, true);

        Foot f = new Foot { shoe = shoe, anchor = anchor, reference = shoeOf.Count > 0 ? shoeOf[0] : null };
        feet.Add(f);

        Plugin.Log.LogInfo($"Red Shoes on {p.name} {type}: anchor \"{anchor.name}\", foot meshes [{string.Join(", ", shoeOf.ConvertAll(r => r.name))}], at {mid - p.transform.position} from the player, foot {length:F3} x {width:F3} m, shoe scale {shoe.transform.localScale}.");

        Show(f);
    }

    // While the pair is worn, each shoe follows the visibility of the foot it is strapped to.
    private void LateUpdate()
    {
        if (!wearer)
        {
            return;
        }

        foreach (Foot f in feet)
        {
            Show(f);
        }
    }

    // A shoe is there while the foot it is strapped to is, and hides the moment it
    // hides, taking on the foot's layer and shadow casting.
    private void Show(Foot f)
    {
        if (!f.shoe)
        {
            return;
        }

        // A shoe with a reference renderer follows that renderer. Without one, it follows whether
        // the anchor bone is active.
        bool wanted = f.anchor && (f.reference ? f.reference.enabled && f.reference.gameObject.activeInHierarchy : f.anchor.gameObject.activeInHierarchy);

        if (f.shoe.activeSelf != wanted)
        {
            f.shoe.SetActive(wanted);
        }

        if (!wanted || !f.reference)
        {
            return;
        }

        // The foot's layer is copied so that anything filtering the foot by layer filters the shoe
        // the same way.
        f.shoe.layer = f.reference.gameObject.layer;
        MeshRenderer m = f.shoe.GetComponent<MeshRenderer>();
        if (m && m.shadowCastingMode != f.reference.shadowCastingMode)
        {
            m.shadowCastingMode = f.reference.shadowCastingMode;
        }
    }
}
