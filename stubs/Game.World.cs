// Stand-in for R.E.P.O.'s world (the global namespace), the host game: its boot (shaders, presets,
// the vanilla prefabs the plugin builds on, the managers and the local player), its levels (a
// floor, valuable spots, walkways, enemies, the level loot, then GenerateDoneApply) and what a
// player does (frames at 60 a second, keys, walking, looking, grabbing, the inventory).
using System;
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;
using Shade = UnityEngine.Rendering.ShaderPropertyType;

public static class Game
{
    public const int PlayerLayer = 16;
    static readonly Dictionary<PlayerAvatar, HashSet<Transform>> bodies = new Dictionary<PlayerAvatar, HashSet<Transform>>();
    static Material surface, skin;
    static Mesh box;

    // What the screen would show.
    public static void Show(string line) => Console.WriteLine("[Game] " + line);

    public static class Input
    {
        static readonly HashSet<InputKey> down = new HashSet<InputKey>(), held = new HashSet<InputKey>();
        static bool Free => PlayerAvatar.instance && !PlayerAvatar.instance.deadSet && (!PlayerController.instance || PlayerController.instance.InputDisableTimer <= 0f);
        internal static bool Down(InputKey key) => down.Contains(key) && Free;
        internal static bool Held(InputKey key) => held.Contains(key) && Free;
        public static void Press(InputKey key) { down.Add(key); held.Add(key); }
        public static void Release(InputKey key) => held.Remove(key);
        internal static void EndFrame() => down.Clear();
    }

    public static void Step()
    {
        EngineLoop.Step();
        Input.EndFrame();
    }

    public static void Run(float seconds)
    {
        for (int i = Mathf.RoundToInt(seconds * 60f); i > 0 && !EngineLoop.QuitRequested; i--) Step();
    }

    public static void Boot()
    {
        BuildAssets();
        var managers = new GameObject("Game Managers");
        Object.DontDestroyOnLoad(managers);
        foreach (Type t in new[] { typeof(RunManager), typeof(GameDirector), typeof(StatsManager), typeof(PunManager), typeof(MetaManager),
            typeof(ItemInfoUI), typeof(AudioManager), typeof(EnemyDirector), typeof(Aim), typeof(CameraAim), typeof(CameraGlitch), typeof(CameraUtils) })
            managers.AddComponent(t);

        var mixer = new AudioMixer { name = "Mixer" };
        foreach (string g in new[] { "Master", "Sound Effects", "Music" }) mixer.groups.Add(new AudioMixerGroup { name = g, audioMixer = mixer });
        AudioManager.instance.SoundMasterGroup = mixer.groups[0];

        RunManager run = RunManager.instance;
        foreach (string level in new[] { "Level - Manor", "Level - Arctic", "Level - Wizard", "Level - Museum" }) run.levels.Add(Asset<Level>(level));
        run.levelShop = Asset<Level>("Level - Shop");
        run.levelCurrent = run.levelLobby = Asset<Level>("Level - Lobby");

        MetaManager meta = MetaManager.instance;
        foreach (var (name, type) in new[] { ("Hair Messy", SemiFunc.CosmeticType.Hair), ("Cap Over Hair", SemiFunc.CosmeticType.HairAndHat),
            ("Hair Buzz", SemiFunc.CosmeticType.HairShort), ("Shirt Plain", SemiFunc.CosmeticType.Shirt), ("Glove Left", SemiFunc.CosmeticType.LeftArm) })
        {
            CosmeticAsset c = Asset<CosmeticAsset>(name);
            c.type = type;
            meta.cosmeticAssets.Add(c);
        }
        meta.cosmeticEquipped.AddRange(new[] { 0, 3 });

        var eye = new GameObject("Main Camera") { tag = "MainCamera" };
        Object.DontDestroyOnLoad(eye);
        CameraUtils.Instance.MainCamera = eye.AddComponent<Camera>();
        eye.AddComponent<PlayerLocalCamera>();

        AddPlayer("Player", true, Vector3.zero);
        meta.CosmeticPlayerUpdateLocal(true, true);
        SceneManager.sceneLoaded += (scene, mode) => Arrive();
    }

    static T Asset<T>(string name) where T : ScriptableObject
    {
        T a = ScriptableObject.CreateInstance<T>();
        a.name = name;
        return a;
    }

    static GameObject Part(string name, Transform parent, Vector3 at)
    {
        var go = new GameObject(name);
        if (parent) go.transform.SetParent(parent, false);
        else { go.scene = SceneManager.Assets; EngineLoop.Refresh(go); }
        go.transform.localPosition = at;
        return go;
    }

    static Mesh Box(string name, Vector3 size)
    {
        var m = new Mesh { name = name };
        var corners = new Vector3[8];
        for (int i = 0; i < 8; i++) corners[i] = Vector3.Scale(size * 0.5f, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
        m.vertices = corners;
        m.RecalculateBounds();
        return m;
    }

    static void Drawn(GameObject go, Mesh mesh, Material mat)
    {
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        go.AddComponent<MeshRenderer>().sharedMaterial = mat;
    }

    static BoxCollider Solid(Transform parent, string name, Vector3 center, Vector3 size, int layer = 0)
    {
        GameObject go = Part(name, parent, Vector3.zero);
        go.layer = layer;
        BoxCollider c = go.AddComponent<BoxCollider>();
        c.center = center;
        c.size = size;
        return c;
    }

    // The shaders, presets and prefabs the game ships with, at the paths it loads them from.
    static void BuildAssets()
    {
        new Shader("Standard", 2000, ("_Color", Shade.Color), ("_MainTex", Shade.Texture), ("_Glossiness", Shade.Range), ("_GlossMapScale", Shade.Range),
            ("_SmoothnessTextureChannel", Shade.Float), ("_Metallic", Shade.Range), ("_MetallicGlossMap", Shade.Texture), ("_SpecGlossMap", Shade.Texture),
            ("_BumpMap", Shade.Texture), ("_EmissionColor", Shade.Color), ("_EmissionMap", Shade.Texture), ("_Mode", Shade.Float),
            ("_SrcBlend", Shade.Float), ("_DstBlend", Shade.Float), ("_ZWrite", Shade.Float));
        new Shader("Particles/Standard Unlit", 3000, ("_MainTex", Shade.Texture), ("_Color", Shade.Color), ("_Mode", Shade.Float),
            ("_SrcBlend", Shade.Float), ("_DstBlend", Shade.Float), ("_ZWrite", Shade.Float));
        new Shader("Sprites/Default", 3000, ("_MainTex", Shade.Texture), ("_Color", Shade.Color));
        var lit = new Shader("Game/Surface", 2000, ("_BaseColor", Shade.Color), ("_BaseTexture", Shade.Texture), ("_NormalTexture", Shade.Texture),
            ("_Smoothness", Shade.Range), ("_EmissionColor", Shade.Color), ("_FresnelAmount", Shade.Range), ("_ColorOverlayAmount", Shade.Range));
        var sparks = new Shader("Game/Particles Unlit", 3000, ("_MainTex", Shade.Texture), ("_TintColor", Shade.Color), ("_SrcBlend", Shade.Float), ("_DstBlend", Shade.Float));

        surface = new Material(lit) { name = "Valuable Surface" };
        skin = new Material(lit) { name = "Player Skin" };
        var spark = new Material(sparks) { name = "Gun Spark" };
        spark.SetFloat("_DstBlend", (float)BlendMode.One);
        box = Box("Valuable Box", new Vector3(0.3f, 0.3f, 0.3f));

        var presets = new Dictionary<string, ScriptableObject>();
        foreach (var (name, mass) in new[] { ("Light++", 0.3f), ("Light", 0.8f), ("Medium", 2f), ("Heavy", 5f) })
            presets[name] = new PhysAttribute { name = "PhysAttribute " + name, mass = mass };
        foreach (string name in new[] { "Fragile", "Strong", "Strong+", "Indestructible" }) presets[name] = Asset<Durability>("Durability " + name);
        foreach (string name in new[] { "Flesh Small", "Metal Small", "Glass", "Wood Big" }) presets[name] = Asset<PhysAudio>("PhysAudio - " + name);

        Valuable("Valuables/02 Small/Valuable Wizard Love Potion", ValuableVolume.Type.Small, presets, "Light", "Fragile", "Glass");
        Valuable("Valuables/02 Small/Valuable Museum Car", ValuableVolume.Type.Small, presets, "Light", "Strong", "Metal Small");
        Valuable("Valuables/04 Big/Valuable Manor Television", ValuableVolume.Type.Big, presets, "Heavy", "Fragile", "Glass");
        Valuable("Valuables/04 Big/Valuable Museum Boombox", ValuableVolume.Type.Big, presets, "Medium", "Strong", "Wood Big");

        GameObject pack = Pickup("Items/Item Health Pack Small");
        Value price = Asset<Value>("Value - Health Pack Small");
        price.valueMin = 500;
        price.valueMax = 800;
        Item item = Asset<Item>("Item Health Pack Small");
        item.itemName = "Health Pack";
        item.itemType = SemiFunc.itemType.healthPack;
        item.value = price;
        pack.AddComponent<ItemAttributes>().item = item;
        ItemHealthPack heal = pack.AddComponent<ItemHealthPack>();
        pack.AddComponent<ItemToggle>();
        pack.AddComponent<ItemEquippable>();
        pack.AddComponent<NotValuableObject>();
        GameObject look = Part("Mesh", pack.transform, Vector3.zero);
        Drawn(look, box, surface);
        heal.mesh = look.GetComponent<MeshRenderer>();
        GameObject lamp = Part("Prop Light", pack.transform, Vector3.up * 0.2f);
        heal.propLight = lamp.AddComponent<PropLight>();
        heal.propLight.lightComponent = lamp.AddComponent<Light>();
        Solid(pack.transform, "Semi Box Collider", Vector3.zero, Vector3.one);
        GameObject icon = Part("SemiIcon Maker", pack.transform, new Vector3(0f, 0f, -1f));
        SemiIconMaker maker = icon.AddComponent<SemiIconMaker>();
        maker.iconCamera = Part("Icon Camera", icon.transform, Vector3.zero).AddComponent<Camera>();
        maker.iconCamera.enabled = false;
        maker.renderTexture = new RenderTexture(256, 128, 16);
        Part("Sparkles", pack.transform, Vector3.zero).AddComponent<ParticleSystem>().GetComponent<ParticleSystemRenderer>().sharedMaterial = spark;

        GameObject grenade = Pickup("Items/Item Grenade Explosive");
        Part("Explosion", grenade.transform, Vector3.zero).AddComponent<ParticleScriptExplosion>().explosionPreset = Asset<ExplosionPreset>("Explosion Preset Grenade");

        GameObject gun = Pickup("Items/Item Gun Handgun");
        ItemGun shots = gun.AddComponent<ItemGun>();
        foreach (string name in new[] { "Muzzle Flash", "Bullet" })
        {
            GameObject fx = Part(name, null, Vector3.zero);
            fx.AddComponent<ParticleSystem>().GetComponent<ParticleSystemRenderer>().sharedMaterial = spark;
            if (name == "Bullet") shots.bulletPrefab = fx; else shots.muzzleFlashPrefab = fx;
        }
    }

    static GameObject Pickup(string path)
    {
        GameObject go = Part(path.Substring(path.LastIndexOf('/') + 1), null, Vector3.zero);
        go.AddComponent<PhotonView>();
        go.AddComponent<Rigidbody>();
        go.AddComponent<PhysGrabObject>();
        go.AddComponent<PhysGrabObjectImpactDetector>();
        Resources.Add(path, go);
        return go;
    }

    static void Valuable(string path, ValuableVolume.Type volume, Dictionary<string, ScriptableObject> presets, string mass, string durability, string sound)
    {
        GameObject go = Pickup(path);
        ValuableObject v = go.AddComponent<ValuableObject>();
        v.volumeType = volume;
        v.physAttributePreset = (PhysAttribute)presets[mass];
        v.durabilityPreset = (Durability)presets[durability];
        v.audioPreset = (PhysAudio)presets[sound];
        v.valuePreset = Asset<Value>("Value - " + go.name);
        v.valuePreset.valueMin = 1000;
        v.valuePreset.valueMax = 2000;
        go.GetComponent<PhysGrabObjectImpactDetector>().impactAudio = v.audioPreset;
        go.AddComponent<ValuableSparkle>();
        go.AddComponent<AudioSource>();
        go.AddComponent<Light>();
        Drawn(Part("Mesh", go.transform, Vector3.zero), box, surface);
        Solid(go.transform, "Collider", Vector3.up * 0.15f, new Vector3(0.3f, 0.3f, 0.3f));
    }

    // A player's body, in the layout the game's code looks things up by: both arm roots with their
    // "mesh_arm" renderers, the legs and feet, the top of the head, the cosmetic parents, the
    // flashlight, the hands and the death head.
    public static PlayerAvatar AddPlayer(string name, bool local, Vector3 at)
    {
        var root = new GameObject(name) { layer = PlayerLayer };
        Object.DontDestroyOnLoad(root);
        root.transform.position = at;
        PlayerAvatar p = root.AddComponent<PlayerAvatar>();
        p.playerName = name;
        p.isLocal = local;
        p.steamID = "7656119" + (GameDirector.instance.PlayerList.Count + 1).ToString("D10");
        p.photonView = root.AddComponent<PhotonView>();
        p.rb = root.AddComponent<Rigidbody>();
        p.rb.isKinematic = true;
        Solid(root.transform, "Collider", Vector3.up * 0.9f, new Vector3(0.5f, 1.8f, 0.5f), PlayerLayer);
        p.playerHealth = root.AddComponent<PlayerHealth>();
        p.playerHealth.playerAvatar = p;
        p.playerHealth.photonView = p.photonView;
        p.playerCosmetics = root.AddComponent<PlayerCosmetics>();
        p.playerCosmetics.cosmeticEquipped.Add(MetaManager.instance.cosmeticAssets[0]);

        Transform visuals = Part("Visuals", root.transform, Vector3.zero).transform;
        p.playerAvatarVisuals = visuals.gameObject.AddComponent<PlayerAvatarVisuals>();
        p.playerAvatarVisuals.attachPointTopHeadMiddle = Part("Attach Top Head Middle", visuals, Vector3.up * 1.8f).transform;
        Mesh arm = Box("Arm", new Vector3(0.1f, 0.55f, 0.1f)), foot = Box("Foot", new Vector3(0.1f, 0.08f, 0.22f)), leg = Box("Leg", new Vector3(0.12f, 0.8f, 0.12f));
        Transform[] arms = new Transform[2], feet = new Transform[2];
        for (int side = 0; side < 2; side++)
        {
            float x = side == 0 ? -0.3f : 0.3f;
            string s = side == 0 ? "l" : "r";
            Transform armRoot = Part(side == 0 ? "Player Spring Impulse - Arm Left" : "Player Spring Impulse - Arm Right", visuals, new Vector3(x, 1.1f, 0f)).transform;
            Drawn((arms[side] = Part("mesh_arm_" + s, armRoot, Vector3.zero).transform).gameObject, arm, skin);
            Drawn(Part("mesh_leg_" + s, visuals, new Vector3(x / 3f, 0.45f, 0f)), leg, skin);
            Drawn((feet[side] = Part("mesh_foot_" + s, visuals, new Vector3(x / 3f, 0.04f, 0.04f)).transform).gameObject, foot, skin);
        }
        void Cosmetic(SemiFunc.CosmeticType type, Vector3 where, params Transform[] meshes)
            => p.playerCosmetics.cosmeticParents.Add(new PlayerCosmetics.CosmeticParent
            { cosmeticType = type, parent = Part("Cosmetic " + type, visuals, where).transform, baseMeshes = meshes.ToList() });
        Cosmetic(SemiFunc.CosmeticType.Shirt, Vector3.up * 1.2f);
        Cosmetic(SemiFunc.CosmeticType.LeftArm, new Vector3(-0.3f, 1.1f, 0f), arms[0]);
        Cosmetic(SemiFunc.CosmeticType.SHOES_RIGHT, new Vector3(0.1f, 0f, 0f));
        Cosmetic(SemiFunc.CosmeticType.SHOES_LEFT, new Vector3(-0.1f, 0f, 0f));
        Cosmetic(SemiFunc.CosmeticType.BARE_RIGHT, new Vector3(0.1f, 0f, 0f), feet[1]);
        Cosmetic(SemiFunc.CosmeticType.BARE_LEFT, new Vector3(-0.1f, 0f, 0f), feet[0]);
        p.flashlightController = Part("Flashlight", visuals, new Vector3(0.2f, 1.3f, 0.2f)).AddComponent<FlashlightController>();
        p.physGrabber = Part("Grabber", root.transform, Vector3.up * 1.5f).AddComponent<PhysGrabber>();
        p.physGrabber.playerAvatar = p;

        var head = new GameObject(name + " Death Head");
        head.SetActive(false);
        Object.DontDestroyOnLoad(head);
        head.AddComponent<PhotonView>();
        head.AddComponent<Rigidbody>();
        head.AddComponent<PhysGrabObject>();
        head.AddComponent<PhysGrabObjectImpactDetector>().impactAudio = Resources.FindObjectsOfTypeAll<PhysAudio>().First(a => a.name.Contains("Flesh"));
        head.AddComponent<NotValuableObject>().audioPreset = head.GetComponent<PhysGrabObjectImpactDetector>().impactAudio;
        Solid(head.transform, "Collider", Vector3.zero, Vector3.one * 0.3f);
        p.playerDeathHead = head.AddComponent<PlayerDeathHead>();

        if (local)
        {
            PlayerAvatar.instance = p;
            PhysGrabber.instance = p.physGrabber;
            p.localCamera = CameraUtils.Instance.MainCamera.GetComponent<PlayerLocalCamera>();
            var body = new GameObject("Player Controller");
            Object.DontDestroyOnLoad(body);
            body.transform.position = at;
            PlayerController c = PlayerController.instance = body.AddComponent<PlayerController>();
            c.playerAvatarScript = p;
            c.rb = body.AddComponent<Rigidbody>();
            c.rb.isKinematic = true;
        }
        p.spawned = true;
        GameDirector.instance.PlayerList.Add(p);
        bodies[p] = new HashSet<Transform>(root.GetComponentsInChildren<Transform>(true));
        return p;
    }

    // What has been put on a player's body besides its own parts.
    public static string[] Worn(PlayerAvatar p)
        => p.GetComponentsInChildren<Transform>(true).Where(t => !bodies[p].Contains(t) && bodies[p].Contains(t.parent) && t.gameObject.activeSelf)
            .Select(t => t.name).ToArray();

    // A level or the shop has loaded: a level is built, then everyone is put at the start.
    static void Arrive()
    {
        RunManager run = RunManager.instance;
        BoxCollider floor = new GameObject("Floor").AddComponent<BoxCollider>();
        floor.center = new Vector3(0f, -0.5f, 30f);
        floor.size = new Vector3(200f, 1f, 120f);
        Show($"{run.levelCurrent.name} loads (level {run.levelsCompleted}).");
        LevelGenerator generator = new GameObject("Level Generator").AddComponent<LevelGenerator>();
        if (SemiFunc.RunIsLevel()) BuildLevel(generator, run.levelCurrent);
        foreach (PlayerAvatar p in GameDirector.instance.PlayerList)
        {
            p.Revive();
            if (p.isLocal)
            {
                PlayerController.instance.transform.position = Vector3.zero;
                p.transform.SetPositionAndRotation(Vector3.zero, Quaternion.identity);
            }
            p.spawned = true;
        }
        generator.GenerateDoneApply();
    }

    // Spots for valuables of every size, 25 m apart and away from the start, three of each;
    // walkways in the start room, the truck and between the spots; three enemies; one of each
    // level valuable at a spot of its size.
    static void BuildLevel(LevelGenerator generator, Level level)
    {
        var types = (ValuableVolume.Type[])Enum.GetValues(typeof(ValuableVolume.Type));
        var free = new List<ValuableVolume>();
        for (int i = 0; i < types.Length * 3; i++)
        {
            ValuableVolume spot = new GameObject("Valuable Volume " + i).AddComponent<ValuableVolume>();
            spot.VolumeType = types[i % types.Length];
            spot.transform.position = new Vector3(-75f + 25f * (i % 7), 0f, 30f + 25f * (i / 7));
            free.Add(spot);
        }
        RoomVolume Room(string name, bool truck)
        {
            RoomVolume room = new GameObject(name).AddComponent<RoomVolume>();
            room.Truck = truck;
            return room;
        }
        RoomVolume start = Room("Room Start", false), truckRoom = Room("Room Truck", true), hall = Room("Room Hall", false);
        void Point(Vector3 at, RoomVolume room)
        {
            LevelPoint point = new GameObject("Level Point").AddComponent<LevelPoint>();
            point.transform.position = at;
            point.Room = room;
            point.inStartRoom = room == start;
            point.Truck = room == truckRoom;
            generator.LevelPathPoints.Add(point);
        }
        foreach (float x in new[] { -3f, 0f, 3f }) Point(new Vector3(x, 0f, 4f), start);
        foreach (float x in new[] { -1.5f, 1.5f }) Point(new Vector3(x, 0f, -8f), truckRoom);
        for (int i = 0; i < 18; i++) Point(new Vector3(-62.5f + 25f * (i % 6), 0f, 17.5f + 25f * (i / 6)), hall);

        EnemyDirector.instance.enemiesSpawned.Clear();
        foreach (Vector3 at in new[] { new Vector3(-40f, 0f, 70f), new Vector3(40f, 0f, 70f), new Vector3(0f, 0f, 90f) })
        {
            EnemyParent enemy = new GameObject("Enemy - Hunter").AddComponent<EnemyParent>();
            enemy.transform.position = at;
            enemy.Enemy = Part("Enemy", enemy.transform, Vector3.zero).AddComponent<Enemy>();
            EnemyDirector.instance.enemiesSpawned.Add(enemy);
        }

        foreach (GameObject prefab in level.ValuablePresets)
        {
            ValuableVolume.Type size = prefab.GetComponent<ValuableObject>().volumeType;
            ValuableVolume spot = free.FirstOrDefault(s => s.VolumeType == size);
            if (!spot) { Show($"No {size} spot left for {prefab.name}."); continue; }
            free.Remove(spot);
            Object.Instantiate(prefab, spot.transform.position, spot.transform.rotation);
        }
    }

    // What the player does.

    public static string Move(float x, float z)
    {
        PlayerController c = PlayerController.instance;
        string why = c.CantMove;
        if (why != null) return why;
        var step = new Vector3(x, 0f, z);
        c.transform.position += step;
        c.EnergyCurrent = Mathf.Max(0f, c.EnergyCurrent - step.magnitude);
        return null;
    }

    public static void Look(float pitch) => PlayerController.instance.pitch = pitch;
    public static void Crouch(bool down) => PlayerController.instance.crouchKey = down;

    public static string Grab(PhysGrabObject target) => PhysGrabber.instance.Grab(target);

    public static void Drop() => PhysGrabber.instance.Release();

    public static string Pocket(PhysGrabObject target)
    {
        ItemEquippable slot = target.GetComponent<ItemEquippable>();
        if (!slot) return target.name + " doesn't fit in an inventory slot";
        if (slot.isEquipped) return target.name + " is already in an inventory";
        if (PhysGrabber.instance.grabbedPhysGrabObject == target) PhysGrabber.instance.Release();
        slot.isEquipped = true;
        slot.owner = PlayerAvatar.instance;
        return null;
    }

    public static string Unpocket(PhysGrabObject target)
    {
        ItemEquippable slot = target.GetComponent<ItemEquippable>();
        if (!slot || !slot.isEquipped || slot.owner != PlayerAvatar.instance) return target.name + " isn't in the inventory";
        slot.isEquipped = false;
        slot.owner = null;
        return Grab(target);
    }

    // A registered prefab on the floor in front of the player.
    public static GameObject Spawn(GameObject prefab, float metres)
    {
        Transform body = PlayerAvatar.instance.transform;
        Vector3 ahead = CameraUtils.Instance.MainCamera.transform.forward;
        ahead.y = 0f;
        ahead = ahead.sqrMagnitude > 1e-4f ? ahead.normalized : body.forward;
        return Object.Instantiate(prefab, body.position + ahead * metres, Quaternion.LookRotation(-ahead));
    }
}

// A vanilla valuable's own script; the plugin strips it from its clones.
public class ValuableSparkle : MonoBehaviour { }
