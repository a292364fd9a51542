// Stand-in for R.E.P.O.'s own classes (the global namespace), the host game: its managers, the
// players, grabbing, items, valuables and levels, with the rules the plugin leans on. Hurt lowers
// health and at 0 the player dies; Heal goes up to the maximum; InputDisable blocks input for its
// time; Interact on a held item with an ItemToggle toggles it; an explosion hurts the players near
// it. What would be on screen (info box, chat, deaths, explosions, ...) is written to the console.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;
using UnityEngine.Audio;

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

    public static bool IsMasterClientOrSingleplayer() => true;
    public static bool IsMultiplayer() => false;
    public static bool RunIsLevel() => RunManager.instance && RunManager.instance.levels.Contains(RunManager.instance.levelCurrent);
    public static bool RunIsShop() => RunManager.instance && RunManager.instance.levelCurrent == RunManager.instance.levelShop;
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

    // The next level (or the shop) loads at the end of the frame; it is built once it has.
    public void ChangeLevel(bool _completedLevel, bool _levelFailed, ChangeLevelType _changeLevelType = ChangeLevelType.Normal)
    {
        if (_changeLevelType == ChangeLevelType.Shop) levelCurrent = levelShop;
        else levelCurrent = levels[levelsCompleted++ % levels.Count];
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

    void Awake()
    {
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
        ItemEquippable slot = GetComponent<ItemEquippable>();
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
