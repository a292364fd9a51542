// Stand-in for R.E.P.O.'s own classes (the global namespace), the host game: its managers, the
// players, grabbing, items, valuables and levels, with the rules the plugin leans on. Hurt lowers
// health and at 0 the player dies; Heal goes up to the maximum; InputDisable blocks input for its
// time; Interact on a held item with an ItemToggle toggles it; an explosion hurts the players near
// it. Its boot builds the shaders, presets and vanilla prefabs the plugin builds on, the managers
// and the local player; a level gets a floor, valuable spots, walkways, enemies and the level loot,
// then GenerateDoneApply. What would be on screen (info box, chat, deaths, explosions, ...) is
// written to the console.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;
using Shade = UnityEngine.Rendering.ShaderPropertyType;

public enum InputKey { Jump, Crouch, Grab, Interact }

public class SemiFunc
{
    public enum itemType { item_upgrade, healthPack, item_power_crystal }
    public enum itemVolume { small, medium, large }
    public enum CosmeticType { Hat, Hair, HairAndHat, HairShort, Shirt, LeftArm, RightArm, SHOES_RIGHT, SHOES_LEFT, BARE_RIGHT, BARE_LEFT, RUNNING_SHOE_R, RUNNING_SHOE_L }

    public static PlayerAvatar PlayerAvatarGetFromPhotonID(int photonID)
    {
        PhotonView view = PhotonView.Find(photonID);
        return view ? view.GetComponent<PlayerAvatar>() : null;
    }

    /// <summary>
    /// Fixed to true in this stub. In the game it is false on a client that is not the host of a
    /// multiplayer session.
    /// </summary>
    public static bool IsMasterClientOrSingleplayer() => true;
    /// <summary>
    /// Always false here, so callers always take their single-player branch. The game answers true
    /// in a multiplayer session.
    /// </summary>
    public static bool IsMultiplayer() => false;
    public static bool RunIsLevel() => RunManager.instance && RunManager.instance.levels.Contains(RunManager.instance.levelCurrent);
    public static bool RunIsShop() => RunManager.instance && RunManager.instance.levelCurrent == RunManager.instance.levelShop;
    /// <summary>
    /// Only [interact] is replaced, and always with E. The game shows the key the player has bound
    /// and handles its other input tags too.
    /// </summary>
    public static string InputDisplayReplaceTags(string text, string prefix, string suffix) => text.Replace("[interact]", prefix + "E" + suffix);
    public static bool InputDown(InputKey key) => Game.Input.Down(key);
    public static bool InputHold(InputKey key) => Game.Input.Held(key);
    public static bool MasterOnlyRPC(PhotonMessageInfo info) => info.Sender == null || info.Sender.IsMasterClient;
    public static List<PlayerAvatar> PlayerGetList() => GameDirector.instance.PlayerList;
    public static string PlayerGetSteamID(PlayerAvatar player) => player.steamID;
    public static int LayerMaskGetVisionObstruct() => ~(1 << Game.PlayerLayer);

    public static bool OnScreen(Vector3 position, float paddWidth, float paddHeight)
    {
        Camera cam = CameraUtils.Instance ? CameraUtils.Instance.MainCamera : null;
        if (!cam) return false;
        Vector3 v = cam.WorldToViewportPoint(position);
        return v.z > 0f && v.x >= -paddWidth && v.x <= 1f + paddWidth && v.y >= -paddHeight && v.y <= 1f + paddHeight;
    }
}

public class GameManager : MonoBehaviour
{
    /// <summary>
    /// Fixed to false here, whereas the game reports whether the session is multiplayer.
    /// </summary>
    public static bool Multiplayer() => false;
}

public class GameDirector : MonoBehaviour
{
    public static GameDirector instance;
    public List<PlayerAvatar> PlayerList = new List<PlayerAvatar>();
    void Awake() => instance = this;
}

public class Level : ScriptableObject
{
    public List<GameObject> ValuablePresets = new List<GameObject>();
}

public class RunManager : MonoBehaviour
{
    public enum ChangeLevelType { Normal, Shop }
    public static RunManager instance;
    public List<Level> levels = new List<Level>();
    public Level levelShop, levelLobby, levelCurrent;
    public int levelsCompleted;
    void Awake() => instance = this;

    // The next level (or the shop, or the same level when not completed) loads at the end of the frame; it is built once it has.
    public void ChangeLevel(bool _completedLevel, bool _levelFailed, ChangeLevelType _changeLevelType = ChangeLevelType.Normal)
    {
        if (_changeLevelType == ChangeLevelType.Shop) levelCurrent = levelShop;
        else if (_completedLevel) levelCurrent = levels[levelsCompleted++ % levels.Count];
        foreach (PlayerAvatar p in GameDirector.instance.PlayerList) p.spawned = false;
        UnityEngine.SceneManagement.SceneManager.LoadScene(levelCurrent.name);
    }
}

public class StatsManager : MonoBehaviour
{
    public static StatsManager instance;
    public Dictionary<string, Item> itemDictionary = new Dictionary<string, Item>();
    public Dictionary<string, int> playerHealth = new Dictionary<string, int>();
    public Dictionary<string, int> playerUpgradeHealth = new Dictionary<string, int>(), playerUpgradeStamina = new Dictionary<string, int>(),
        playerUpgradeExtraJump = new Dictionary<string, int>(), playerUpgradeLaunch = new Dictionary<string, int>(),
        playerUpgradeTumbleClimb = new Dictionary<string, int>(), playerUpgradeTumbleWings = new Dictionary<string, int>(),
        playerUpgradeMapPlayerCount = new Dictionary<string, int>(), playerUpgradeRange = new Dictionary<string, int>(),
        playerUpgradeSpeed = new Dictionary<string, int>(), playerUpgradeStrength = new Dictionary<string, int>(),
        playerUpgradeThrow = new Dictionary<string, int>(), playerUpgradeCrouchRest = new Dictionary<string, int>(),
        playerUpgradeDeathHeadBattery = new Dictionary<string, int>();
    void Awake() => instance = this;
    public void SetPlayerHealth(string _steamID, int _health) => playerHealth[_steamID] = _health;
}

// Each upgrade changes the player's count and returns it; health, stamina and strength also
// change the player: 20 max health, 10 energy and 0.2 grab strength an upgrade.
public class PunManager : MonoBehaviour
{
    public static PunManager instance;
    void Awake() => instance = this;

    static StatsManager Stats => StatsManager.instance;
    static int Add(Dictionary<string, int> counts, string steamID, int value) => counts[steamID] = counts.GetValueOrDefault(steamID) + value;
    static PlayerAvatar Who(string steamID) => GameDirector.instance.PlayerList.FirstOrDefault(p => p && p.steamID == steamID);

    public int UpgradePlayerHealth(string _steamID, int value)
    {
        PlayerAvatar p = Who(_steamID);
        if (p)
        {
            PlayerHealth h = p.playerHealth;
            h.maxHealth += 20 * value;
            h.health = Mathf.Min(h.health + 20 * value, h.maxHealth);
            if (h.health <= 0) p.PlayerDeath(-1);
        }
        return Add(Stats.playerUpgradeHealth, _steamID, value);
    }

    public int UpgradePlayerEnergy(string _steamID, int value)
    {
        PlayerAvatar p = Who(_steamID);
        if (p && p.isLocal && PlayerController.instance)
        {
            PlayerController c = PlayerController.instance;
            c.EnergyStart += 10 * value;
            c.EnergyCurrent = Mathf.Min(c.EnergyCurrent, c.EnergyStart);
        }
        return Add(Stats.playerUpgradeStamina, _steamID, value);
    }

    public int UpgradePlayerGrabStrength(string _steamID, int value)
    {
        PlayerAvatar p = Who(_steamID);
        if (p) p.physGrabber.grabStrength += 0.2f * value;
        return Add(Stats.playerUpgradeStrength, _steamID, value);
    }

    public int UpgradePlayerExtraJump(string _steamID, int value) => Add(Stats.playerUpgradeExtraJump, _steamID, value);
    public int UpgradePlayerTumbleLaunch(string _steamID, int value) => Add(Stats.playerUpgradeLaunch, _steamID, value);
    public int UpgradePlayerTumbleClimb(string _steamID, int value) => Add(Stats.playerUpgradeTumbleClimb, _steamID, value);
    public int UpgradePlayerTumbleWings(string _steamID, int value) => Add(Stats.playerUpgradeTumbleWings, _steamID, value);
    public int UpgradeMapPlayerCount(string _steamID, int value) => Add(Stats.playerUpgradeMapPlayerCount, _steamID, value);
    public int UpgradePlayerGrabRange(string _steamID, int value) => Add(Stats.playerUpgradeRange, _steamID, value);
    public int UpgradePlayerSprintSpeed(string _steamID, int value) => Add(Stats.playerUpgradeSpeed, _steamID, value);
    public int UpgradePlayerThrowStrength(string _steamID, int value) => Add(Stats.playerUpgradeThrow, _steamID, value);
    public int UpgradePlayerCrouchRest(string _steamID, int value) => Add(Stats.playerUpgradeCrouchRest, _steamID, value);
    public int UpgradeDeathHeadBattery(string _steamID, int value) => Add(Stats.playerUpgradeDeathHeadBattery, _steamID, value);
}

public class CosmeticAsset : ScriptableObject
{
    public SemiFunc.CosmeticType type;
}

// The local player's cosmetics, as indices into the asset list; saving writes them to the profile.
public class MetaManager : MonoBehaviour
{
    public static MetaManager instance;
    public List<CosmeticAsset> cosmeticAssets = new List<CosmeticAsset>();
    public List<int> cosmeticEquipped = new List<int>();
    void Awake() => instance = this;

    public void CosmeticUnequip(CosmeticAsset asset, bool updateLocal, bool keepSlot) => cosmeticEquipped.Remove(cosmeticAssets.IndexOf(asset));
    /// <summary>
    /// Nothing is stored in this stub: Save only prints the list. The game keeps the list in the
    /// player's saved profile.
    /// </summary>
    public void Save() => Game.Show("Cosmetics saved: " + string.Join(", ", Equipped().Select(a => a.name)) + ".");
    public void CosmeticPlayerUpdateLocal(bool updateVisuals, bool updateOthers)
    {
        if (PlayerAvatar.instance) PlayerAvatar.instance.playerCosmetics.cosmeticEquipped = Equipped();
    }

    List<CosmeticAsset> Equipped() => cosmeticEquipped.Where(i => i >= 0 && i < cosmeticAssets.Count).Select(i => cosmeticAssets[i]).ToList();
}

public class ItemInfoUI : MonoBehaviour
{
    public static ItemInfoUI instance;
    public string text = "";
    float writtenAt;
    void Awake() => instance = this;

    // The box shows a text while it is written; a new text is shown once.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ItemInfoText(ItemAttributes _itemAttributes, string message, bool enemy = false)
    {
        writtenAt = Time.time;
        if (message == text) return;
        text = message;
        Game.Show("Info: " + message.Replace("\n", " / "));
    }

    void Update()
    {
        if (text != "" && Time.time - writtenAt > 0.5f) text = "";
    }
}

public class Aim : MonoBehaviour
{
    public enum State { Default, Grabbable, Dark, Unknown, Destroy, Stackable, Examine }
    public static Aim instance;
    public State state;
    void Awake() => instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetState(State _state) => state = _state;
}

public class AudioManager : MonoBehaviour
{
    public static AudioManager instance;
    public AudioMixerGroup SoundMasterGroup;
    void Awake() => instance = this;
}

public class CameraUtils : MonoBehaviour
{
    public static CameraUtils Instance;
    public Camera MainCamera;
    void Awake() => Instance = this;
}

// Pulls the local view toward a point for a short time.
public class CameraAim : MonoBehaviour
{
    public static CameraAim Instance;
    internal Vector3 target;
    internal float timer;
    void Awake() => Instance = this;
    void Update() => timer -= Time.deltaTime;

    /// <summary>
    /// speed, obj and priority are ignored here, so the latest call always wins and the view turns
    /// at once. The game uses them to ease the turn and to choose between competing requests.
    /// </summary>
    public void AimTargetSet(Vector3 position, float time, float speed, GameObject obj, int priority)
    {
        target = position;
        timer = time;
    }
}

public class CameraGlitch : MonoBehaviour
{
    public static CameraGlitch Instance;
    void Awake() => Instance = this;
    /// <summary>
    /// Does nothing here; the game plays a short glitch effect on the camera.
    /// </summary>
    public void PlayShort() { }
}

public class PhysAttribute : ScriptableObject { public float mass = 1f; }
public class Durability : ScriptableObject { }
public class PhysAudio : ScriptableObject { }
public class ExplosionPreset : ScriptableObject { }
public class Value : ScriptableObject { public float valueMin, valueMax; }

public class Item : ScriptableObject
{
    public string itemName;
    public string itemNameLocalized;
    public string description;
    public SemiFunc.itemType itemType;
    public SemiFunc.itemVolume itemVolume;
    public Value value;
}

public class ItemAttributes : MonoBehaviour { public Item item; }
public class ItemGun : MonoBehaviour { public GameObject muzzleFlashPrefab, bulletPrefab; }
public class PropLight : MonoBehaviour { public Light lightComponent; }
public class ItemHealthPack : MonoBehaviour { public MeshRenderer mesh; public PropLight propLight; }
public class SemiIconMaker : MonoBehaviour { public Camera iconCamera; public RenderTexture renderTexture; }

// Using a held item: Interact while holding it flips the toggle, with who pressed it.
public class ItemToggle : MonoBehaviour
{
    public bool toggleState;
    public int playerTogglePhotonID = -1;
    PhysGrabObject grab;
    void Awake() => grab = GetComponent<PhysGrabObject>();

    void Update()
    {
        if (grab && grab.grabbedLocal && SemiFunc.InputDown(InputKey.Interact) && PlayerAvatar.instance)
            ToggleItem(!toggleState, PlayerAvatar.instance.photonView.ViewID);
    }

    public void ToggleItem(bool toggle, int player = -1)
    {
        toggleState = toggle;
        playerTogglePhotonID = player;
    }
}

// An inventory slot holds the item: it goes with its owner, out of hand.
public class ItemEquippable : MonoBehaviour
{
    public bool isEquipped;
    internal PlayerAvatar owner;
    public PlayerAvatar GetOwnerPlayerAvatar() => owner;
}

public class NotValuableObject : MonoBehaviour
{
    public PhysAttribute physAttributePreset;
    public PhysAudio audioPreset;
    public float audioPresetPitch = 1f;
    public Durability durabilityPreset;
    public bool hasHealth = true;
}

public class ValuableVolume : MonoBehaviour
{
    public enum Type { Tiny, Small, Medium, Big, Wide, Tall, VeryTall }
    public Type VolumeType;
}

public class ValuableObject : MonoBehaviour
{
    public PhysAudio audioPreset;
    public float audioPresetPitch = 1f;
    public PhysAttribute physAttributePreset;
    public Durability durabilityPreset;
    public ValuableVolume.Type volumeType;
    public Value valuePreset;
    public float dollarValueCurrent, dollarValueOriginal;
    public PhotonView photonView;
    bool valueSet;

    void Awake() => photonView = GetComponent<PhotonView>();

    // The host draws the value from the preset's range.
    void Start()
    {
        if (!valueSet && valuePreset) DollarValueSetRPC(Mathf.Round(UnityEngine.Random.Range(valuePreset.valueMin, valuePreset.valueMax)));
    }

    [PunRPC]
    public void DollarValueSetRPC(float value)
    {
        dollarValueOriginal = dollarValueCurrent = value;
        valueSet = true;
    }
}

public class PhysGrabObjectImpactDetector : MonoBehaviour
{
    public bool inCart;
    public PhysAudio impactAudio;
    public float impactAudioPitch = 1f;
    public bool audioActive;
}

// Anything a player can pick up. Held, it sits at its grabber's hold point; in an inventory, it
// goes with its owner. The overrides last for the time given and are renewed by their callers.
public class PhysGrabObject : MonoBehaviour
{
    public bool grabbed, grabbedLocal;
    public List<PhysGrabber> playerGrabbing = new List<PhysGrabber>();
    public PhysGrabObjectImpactDetector impactDetector;
    public Rigidbody rb;
    public PhotonView photonView;
    public Vector3 centerPoint;
    internal float grabDisableTimer, zeroGravityTimer, kinematicTimer;
    bool madeKinematic;
    ItemEquippable slot;

    void Awake()
    {
        slot = GetComponent<ItemEquippable>();
        rb = GetComponent<Rigidbody>();
        photonView = GetComponent<PhotonView>();
        impactDetector = GetComponent<PhysGrabObjectImpactDetector>();
    }

    void Update()
    {
        float dt = Time.deltaTime;
        grabDisableTimer -= dt;
        zeroGravityTimer -= dt;
        kinematicTimer -= dt;
        playerGrabbing.RemoveAll(g => !g || g.grabbedPhysGrabObject != this);
        grabbed = playerGrabbing.Count > 0;
        grabbedLocal = playerGrabbing.Any(g => g.playerAvatar && g.playerAvatar.isLocal);
        centerPoint = Center();
    }

    void FixedUpdate()
    {
        if (!rb) return;
        rb.useGravity = zeroGravityTimer <= 0f;
        if (kinematicTimer > 0f) { rb.isKinematic = madeKinematic = true; }
        else if (madeKinematic) { rb.isKinematic = madeKinematic = false; }
        if (playerGrabbing.Count > 0 && playerGrabbing[0])
        {
            rb.position += playerGrabbing[0].physGrabPointPullerPosition - Center();
            rb.linearVelocity = rb.angularVelocity = Vector3.zero;
        }
        else if (slot && slot.isEquipped && slot.owner)
        {
            rb.position = slot.owner.transform.position + Vector3.up;
            rb.linearVelocity = Vector3.zero;
        }
    }

    internal Vector3 Center()
    {
        BoxCollider[] boxes = GetComponentsInChildren<BoxCollider>(true).Where(b => b.enabled).ToArray();
        if (boxes.Length == 0) return transform.position;
        Vector3 sum = Vector3.zero;
        foreach (BoxCollider b in boxes) sum += b.transform.TransformPoint(b.center);
        return sum / boxes.Length;
    }

    public void OverrideZeroGravity(float time = 0.1f) => zeroGravityTimer = Mathf.Max(zeroGravityTimer, time);
    public void OverrideGrabDisable(float time) => grabDisableTimer = Mathf.Max(grabDisableTimer, time);

    // Held here, an object sits at the hold point and nothing breaks: its feel in hand doesn't matter.
    public void OverrideTorqueStrength(float value, float time = 0.1f) { }
    /// <summary>
    /// These bodies are empty in this stub. In the game, each changes how the held object handles
    /// (torque, drag, mass, hold height) or keeps it from breaking, for the time given.
    /// </summary>
    public void OverrideAngularDrag(float value, float time = 0.1f) { }
    public void OverrideMass(float value, float time = 0.1f) { }
    public void OverrideGrabVerticalPosition(float pos) { }
    public void OverrideIndestructible(float time = 0.1f) { }

    public void OverrideKinematic(float time = 0.1f)
    {
        kinematicTimer = time;
        if (time <= 0f && madeKinematic && rb) rb.isKinematic = madeKinematic = false;
    }

    public void Teleport(Vector3 position, Quaternion rotation)
    {
        transform.SetPositionAndRotation(position, rotation);
        if (rb) rb.linearVelocity = rb.angularVelocity = Vector3.zero;
    }
}

// A player's hands: what they hold, and the point in front of their view it is held at.
public class PhysGrabber : MonoBehaviour
{
    public static PhysGrabber instance;
    public PlayerAvatar playerAvatar;
    public bool isRotating;
    public Quaternion physRotation = Quaternion.identity;
    public Vector3 cameraRelativeGrabbedForward, cameraRelativeGrabbedUp;
    public float grabStrength = 1f;
    public Vector3 physGrabPointPullerPosition;
    public bool grabbed;
    public PhysGrabObject grabbedPhysGrabObject;
    internal float grabDisableTimer;

    public void OverrideGrabDisable(float time) => grabDisableTimer = Mathf.Max(grabDisableTimer, time);

    public void ReleaseObject(int _photonViewID, float _disableTimer = 0.1f)
    {
        Release();
        grabDisableTimer = Mathf.Max(grabDisableTimer, _disableTimer);
    }

    internal void Release()
    {
        if (grabbedPhysGrabObject) grabbedPhysGrabObject.playerGrabbing.Remove(this);
        grabbedPhysGrabObject = null;
        grabbed = false;
    }

    // Takes an object in hand; the reason it can't, or null.
    internal string Grab(PhysGrabObject target)
    {
        if (playerAvatar.deadSet || playerAvatar.isDisabled) return "the player is dead";
        if (grabDisableTimer > 0f) return "grabbing is disabled";
        if (target.grabDisableTimer > 0f) return target.name + " can't be grabbed";
        ItemEquippable slot = target.GetComponent<ItemEquippable>();
        if (slot && slot.isEquipped) return target.name + " is in an inventory";
        Release();
        grabbedPhysGrabObject = target;
        grabbed = true;
        target.playerGrabbing.Add(this);
        target.grabbed = true;
        target.grabbedLocal = target.grabbedLocal || playerAvatar.isLocal;
        return null;
    }

    void Update()
    {
        grabDisableTimer -= Time.deltaTime;
        if (grabbedPhysGrabObject && !grabbedPhysGrabObject.gameObject.activeInHierarchy) Release();
        Transform eye = playerAvatar.isLocal && CameraUtils.Instance ? CameraUtils.Instance.MainCamera.transform : null;
        physGrabPointPullerPosition = eye ? eye.position + eye.forward * 1.2f
            : playerAvatar.transform.position + Vector3.up * 1.3f + playerAvatar.transform.forward * 1.2f;
    }
}

public class PlayerAvatarVisuals : MonoBehaviour { public Transform attachPointTopHeadMiddle; }
public class FlashlightController : MonoBehaviour { public bool hideFlashlight; }
public class PlayerLocalCamera : MonoBehaviour { public Transform GetOverrideTransform() => transform; }

public class PlayerCosmetics : MonoBehaviour
{
    [Serializable]
    public class CosmeticParent
    {
        public SemiFunc.CosmeticType cosmeticType;
        public Transform parent;
        public List<Transform> baseMeshes = new List<Transform>();
    }

    public List<CosmeticParent> cosmeticParents = new List<CosmeticParent>();
    public List<CosmeticAsset> cosmeticEquipped = new List<CosmeticAsset>();
}

public class PlayerDeathHead : MonoBehaviour
{
    public PhysGrabObject physGrabObject;
    public bool triggered;
    public float triggeredTimer;
    void Awake() => physGrabObject = GetComponent<PhysGrabObject>();
    void Update() => triggeredTimer -= Time.deltaTime;
}

public class PlayerHealth : MonoBehaviour
{
    public int health = 100, maxHealth = 100;
    public PlayerAvatar playerAvatar;
    public PhotonView photonView;

    public void Heal(int healAmount, bool effect)
    {
        if (playerAvatar.deadSet || healAmount <= 0) return;
        health = Mathf.Min(health + healAmount, maxHealth);
    }

    public void Hurt(int damage, bool savingGrace, int enemyIndex = -1, bool hurtByEnemy = false)
    {
        if (playerAvatar.deadSet || damage <= 0) return;
        health = Mathf.Max(0, health - damage);
        if (health == 0) playerAvatar.PlayerDeath(enemyIndex);
    }

    public void HurtOther(int damage, Vector3 hurtPosition, bool savingGrace, int enemyIndex, bool hurtByEnemy) => Hurt(damage, savingGrace, enemyIndex, hurtByEnemy);

    [PunRPC]
    public void UpdateHealthRPC(int healthNew, int healthMax, bool effect, bool savingGrace)
    {
        health = healthNew;
        maxHealth = healthMax;
    }
}

public class PlayerAvatar : MonoBehaviour
{
    public static PlayerAvatar instance;
    public bool isDisabled, isTumbling, deadSet, isLocal, spawned;
    public PlayerHealth playerHealth;
    public PhotonView photonView;
    public PlayerDeathHead playerDeathHead;
    public PhysGrabber physGrabber;
    public PlayerAvatarVisuals playerAvatarVisuals;
    public FlashlightController flashlightController;
    public PlayerLocalCamera localCamera;
    public PlayerCosmetics playerCosmetics;
    public string steamID, playerName;
    public Rigidbody rb;

    // The body falls, the hands let go, and the head drops where the player stood.
    public void PlayerDeath(int enemyIndex)
    {
        if (deadSet) return;
        deadSet = isDisabled = true;
        playerHealth.health = 0;
        physGrabber.Release();
        Transform head = playerDeathHead.transform;
        head.SetPositionAndRotation(transform.position + Vector3.up * 1.5f, transform.rotation);
        playerDeathHead.gameObject.SetActive(true);
        playerDeathHead.triggered = true;
        playerDeathHead.triggeredTimer = 0.5f;
        Game.Show(playerName + " dies.");
    }

    internal void Revive()
    {
        if (!deadSet) return;
        deadSet = isDisabled = false;
        playerHealth.health = playerHealth.maxHealth;
        playerDeathHead.triggered = false;
        playerDeathHead.gameObject.SetActive(false);
        Game.Show(playerName + " is revived.");
    }

    /// <summary>
    /// Only printed here; the game sends the message to the other players.
    /// </summary>
    public void ChatMessageSend(string _message, string _language) => Game.Show($"Chat: {playerName}: {_message}");
}

// The local player's body: crouching, energy, input lock and the view, which it carries along.
public class PlayerController : MonoBehaviour
{
    public static PlayerController instance;
    public bool Crouching;
    public float EnergyCurrent = 40f, EnergyStart = 40f;
    public float InputDisableTimer;
    public PlayerAvatar playerAvatarScript;
    public Rigidbody rb;
    internal bool crouchKey;
    internal float pitch;
    float crouchTimer, speedTimer, speedMultiplier = 1f;

    public void InputDisable(float time) => InputDisableTimer = Mathf.Max(InputDisableTimer, time);
    public void CrouchOverride(float time) => crouchTimer = Mathf.Max(crouchTimer, time);

    public void OverrideSpeed(float speedMulti, float time)
    {
        speedMultiplier = speedMulti;
        speedTimer = Mathf.Max(speedTimer, time);
    }

    internal string CantMove => playerAvatarScript.deadSet ? "the player is dead" : InputDisableTimer > 0f ? "input is disabled"
        : speedTimer > 0f && speedMultiplier <= 0f ? "the player can't move" : null;

    void Update()
    {
        float dt = Time.deltaTime;
        InputDisableTimer = Mathf.Max(0f, InputDisableTimer - dt);
        crouchTimer -= dt;
        speedTimer -= dt;
        Crouching = crouchKey || crouchTimer > 0f;
    }

    void LateUpdate()
    {
        Transform body = playerAvatarScript.transform;
        body.position = transform.position;
        Transform eye = CameraUtils.Instance.MainCamera.transform;
        eye.position = body.position + Vector3.up * (Crouching ? 1f : 1.6f);
        eye.rotation = CameraAim.Instance.timer > 0f && CameraAim.Instance.target != eye.position
            ? Quaternion.LookRotation(CameraAim.Instance.target - eye.position)
            : Quaternion.Euler(pitch, body.eulerAngles.y, 0f);
    }
}

public class LevelPoint : MonoBehaviour
{
    public bool inStartRoom, Truck;
    public RoomVolume Room;
}

public class RoomVolume : MonoBehaviour { public bool Truck; }
public class Enemy : MonoBehaviour { }
public class EnemyParent : MonoBehaviour { public Enemy Enemy; }

public class EnemyDirector : MonoBehaviour
{
    public static EnemyDirector instance;
    public List<EnemyParent> enemiesSpawned = new List<EnemyParent>();
    void Awake() => instance = this;
    /// <summary>
    /// No enemy is touched in this stub. The game sends the enemies within the radius to
    /// investigate the point.
    /// </summary>
    public void SetInvestigate(Vector3 position, float radius) => Game.Show($"Enemies are sent to {position} (radius {radius}).");
}

public class ParticleScriptExplosion : MonoBehaviour
{
    public ExplosionPreset explosionPreset;
    public bool playerHitFullRuckusOverride;

    // Players within three times the size are hurt by the damage.
    public void Spawn(Vector3 position, float size, int damage, int enemyDamage, float forceMulti)
    {
        Game.Show($"Explosion at {position}.");
        foreach (PlayerAvatar p in GameDirector.instance.PlayerList.ToList())
            if (p && !p.deadSet && Vector3.Distance(p.transform.position + Vector3.up, position) <= size * 3f)
                p.playerHealth.Hurt(damage, false);
    }
}

public class LevelGenerator : MonoBehaviour
{
    public static LevelGenerator Instance;
    public bool Generated;
    public List<LevelPoint> LevelPathPoints = new List<LevelPoint>();
    void Awake() => Instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GenerateDoneApply() => Generated = true;
}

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
