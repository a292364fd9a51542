using System;
using System.Collections.Generic;
using REPOLib.Modules;
using UnityEngine;

namespace LobCorpItems;

/// <summary>Everything needed to turn a vanilla valuable into one of ours without writing a 3D model.</summary>
internal static class Loot
{
    /// <summary>Borrows an opaque base material and the impact sound from a vanilla valuable.</summary>
    internal static void LookLike(GameObject go, string path, ref Material baseMat)
    {
        GameObject src = Resources.Load<GameObject>(path);
        if (!src) { Plugin.Log.LogWarning($"{go.name}: no \"{path}\" to borrow a look from."); return; }
        foreach (MeshRenderer r in src.GetComponentsInChildren<MeshRenderer>(true))
            if (r.sharedMaterial && r.sharedMaterial.renderQueue < 2500) { baseMat = r.sharedMaterial; break; }

        ValuableObject from = src.GetComponent<ValuableObject>();
        ValuableObject dest = go.GetComponent<ValuableObject>();
        if (from && dest && from.audioPreset) dest.audioPreset = from.audioPreset;
    }

    /// <summary>Frames an item's icon camera onto its model: optionally pitches the anchor, then backs off until every corner of the bounds fits the view and clears the near plane.</summary>
    internal static void FrameIcon(GameObject root, Bounds local, float pitch = 0f, float margin = 1.15f)
    {
        Transform anchor = root.transform.Find("SemiIcon Maker");
        if (!anchor) return;
        SemiIconMaker maker = anchor.GetComponent<SemiIconMaker>();
        Camera c = maker && maker.iconCamera ? maker.iconCamera : anchor.GetComponentInChildren<Camera>(true);
        Transform eye = c ? c.transform : anchor;
        // Turns the anchor about the camera's own right axis, tilting the view by pitch degrees.
        if (pitch != 0f) anchor.rotation = Quaternion.AngleAxis(pitch, eye.right) * anchor.rotation;

        // the horizontal extent follows the render texture's aspect
        float yScale = Mathf.Tan((c ? c.fieldOfView : 30f) * 0.5f * Mathf.Deg2Rad);
        // A 2:1 render texture doubles that, to about 1.155; without a texture the view is taken
        // as square.
        float xScale = yScale * (maker && maker.renderTexture ? (float)maker.renderTexture.width / maker.renderTexture.height : 1f);

        Transform tr = root.transform;
        // Camera axes in the root's local space, so the local bounds' corners can be measured
        // against them.
        Vector3 fw = tr.InverseTransformDirection(eye.forward), rt = tr.InverseTransformDirection(eye.right), up = tr.InverseTransformDirection(eye.up);
        float extra = 0f, behind = 0f;
        for (int i = 0; i < 8; i++)
        {
            // Bits 0, 1 and 2 of i pick the sign on x, y and z, giving all eight corners.
            Vector3 e = Vector3.Scale(local.extents, new(((i & 1) == 0) ? -1 : 1, ((i & 2) == 0) ? -1 : 1, ((i & 4) == 0) ? -1 : 1));
            float x = Vector3.Dot(e, rt), y = Vector3.Dot(e, up), z = Vector3.Dot(e, fw);
            // A corner at offset x and depth z fits once the centre is at least margin·|x|/xScale
            // − z away: x 0.5, xScale 0.5, z 0 and margin 1 need a distance of 1.
            extra = Mathf.Max(extra, margin * Mathf.Abs(x) / xScale - z, margin * Mathf.Abs(y) / yScale - z);
            behind = Mathf.Max(behind, -z);   // how far this corner sits behind the centre, seen from the camera
        }
        // Keeps the deepest-forward corner 2 cm beyond the near clip plane.
        if (c) extra = Mathf.Max(extra, behind + c.nearClipPlane + 0.02f);   // and never inside the near plane
        Vector3 target = tr.TransformPoint(local.center - fw * extra);
        // Moving the anchor by the camera's offset lands the child camera on the target without
        // changing its aim.
        anchor.position += target - eye.position;                             // the anchor keeps its aim and slides until the camera is at the target
    }
    internal const string SolidSmall = "Valuables/02 Small/Valuable Museum Car";
    internal static readonly string[] Small = { "Valuables/02 Small/Valuable Wizard Love Potion", SolidSmall };
    internal static readonly string[] Big = { "Valuables/04 Big/Valuable Manor Television", "Valuables/04 Big/Valuable Museum Boombox" };

    /// <summary>Registers a valuable either as level loot or as a network prefab that is only spawned.</summary>
    internal static PrefabRef Register(GameObject loot, bool inLevels)
    {
        // Spawn-only items are addressed as "Valuables/" plus the item name.
        PrefabRef prefab = inLevels ? Valuables.RegisterValuable(loot) : NetworkPrefabs.RegisterNetworkPrefab("Valuables/" + loot.name, loot);
        // Failing loudly here stops an unregistered item from being built on.
        if (prefab == null) throw new Exception($"REPOLib refused to register {loot.name}.");
        Plugin.Log.LogInfo($"Registered {loot.name}{(inLevels ? " (level loot)." : " (spawned only).")}");
        return prefab;
    }

    internal static void Mass(GameObject go, float mass)
    {
        ValuableObject v = go.GetComponent<ValuableObject>();
        if (!v) return;
        PhysAttribute attr = ScriptableObject.CreateInstance<PhysAttribute>();
        attr.name = "PhysAttribute " + go.name;
        attr.mass = mass;
        // Keeps the new preset alive across scene loads while the prefab refers to it.
        UnityEngine.Object.DontDestroyOnLoad(attr);
        v.physAttributePreset = attr;
    }

    /// <summary>Picks a mass, durability and crunch from the game's own presets, by the name the preset carries.</summary>
    internal static void Feel(GameObject go, string mass, string durability = null, string sound = null)
    {
        ValuableObject v = go.GetComponent<ValuableObject>();
        if (!v) return;
        // The lookup is built once, on the first call; presets loaded later are not added.
        if (presets == null)
        {
            presets = new();
            // FindObjectsOfTypeAll only sees loaded assets, so the valuables must be loaded first.
            Resources.LoadAll<GameObject>("Valuables"); // loads the valuables so the presets they use are in memory
            // Keys carry the type prefix whether or not the asset name already has it; when two
            // assets map to the same key, the last one wins.
            foreach (var p in Resources.FindObjectsOfTypeAll<PhysAttribute>()) presets["PhysAttribute " + p.name.Replace("PhysAttribute ", "")] = p;
            foreach (var d in Resources.FindObjectsOfTypeAll<Durability>()) presets["Durability " + d.name.Replace("Durability ", "").Trim()] = d;
            foreach (var a in Resources.FindObjectsOfTypeAll<PhysAudio>()) presets["PhysAudio " + a.name.Replace("PhysAudio - ", "")] = a;
        }
        // A null name, or one with no match, leaves that preset as it was.
        if (mass != null)
        {
            PhysAttribute pm = Preset<PhysAttribute>("PhysAttribute " + mass);
            if (pm) v.physAttributePreset = pm;
        }
        if (durability != null)
        {
            Durability dd = Preset<Durability>("Durability " + durability);
            if (dd) v.durabilityPreset = dd;
        }
        if (sound != null)
        {
            PhysAudio sa = Preset<PhysAudio>("PhysAudio " + sound);
            if (sa) v.audioPreset = sa;
        }

        static T Preset<T>(string key) where T : UnityEngine.Object
            => presets.TryGetValue(key, out var found) ? found as T : null;
    }
    private static Dictionary<string, UnityEngine.Object> presets;

    /// <summary>An inactive, hidden holder kept across scenes for the prefabs we derive from the game's own assets.</summary>
    internal static GameObject Holder(string name)
    {
        GameObject go = new("LobCorpItems Prefabs " + name);
        // Clones parented here are inactive too, so their scripts do not wake while being
        // stripped.
        go.SetActive(false);
        go.hideFlags = HideFlags.HideAndDontSave;
        UnityEngine.Object.DontDestroyOnLoad(go);
        return go;
    }

    /// <summary>Takes a vanilla valuable and strips it down to a shell of its own: networking, grabbing and value stay; scripts, sounds, renderers, lights and all but one box collider go.</summary>
    internal static GameObject CloneValuable(string[] bases, string name, out Material baseMat, out BoxCollider box)
    {
        GameObject src = null;
        foreach (string path in bases)
        {
            src = Resources.Load<GameObject>(path);
            // The first path that loads with both a ValuableObject and a box collider wins.
            if (src && src.GetComponent<ValuableObject>() && src.GetComponentInChildren<BoxCollider>(true)) break;
            src = null;
        }
        if (!src) throw new Exception($"No vanilla valuable to build on (looked for {string.Join(", ", bases)}).");
        GameObject go = UnityEngine.Object.Instantiate(src, Holder(name).transform);
        go.name = name;

        // keep only the components the item needs; remove sounds, hide renderers and lights, keep one box collider
        foreach (MonoBehaviour mb in go.GetComponentsInChildren<MonoBehaviour>(true))
            if (mb && !Keep.Contains(mb.GetType().Name)) UnityEngine.Object.DestroyImmediate(mb);
        foreach (AudioSource a in go.GetComponentsInChildren<AudioSource>(true)) UnityEngine.Object.DestroyImmediate(a);
        baseMat = null;
        foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true))
        {
            // Takes the first mesh renderer's material, opaque or not.
            if (!baseMat && r is MeshRenderer mr) baseMat = mr.sharedMaterial;
            r.enabled = false;
        }
        foreach (Light l in go.GetComponentsInChildren<Light>(true)) l.enabled = false;
        box = null;
        foreach (Collider c in go.GetComponentsInChildren<Collider>(true))
        {
            // The first box collider found is kept; every other collider is disabled.
            if (!box && c is BoxCollider bc) { box = bc; continue; }
            c.enabled = false;
        }
        if (!box) throw new Exception($"\"{src.name}\" has no box collider to reuse.");
        // FitBox resets the collider's own transform, which on the root would move the whole item.
        if (box.gameObject == go)
        {
            // the collider sits on the root, so give the clone its own child box instead
            GameObject own = new("Valuable Box Collider") { layer = go.layer, tag = go.tag };
            own.transform.SetParent(go.transform, false);
            BoxCollider nb = own.AddComponent<BoxCollider>();
            nb.sharedMaterial = box.sharedMaterial;
            box.enabled = false;
            box = nb;
        }
        else box.transform.SetParent(go.transform, false);

        return go;
    }

    /// <summary>Resets the collider's transform and fits it to the given bounds.</summary>
    internal static void FitBox(BoxCollider box, Bounds b)
    {
        Transform t = box.transform;
        t.localPosition = Vector3.zero;
        t.localRotation = Quaternion.identity;
        t.localScale = Vector3.one;
        box.center = b.center;
        box.size = b.size;
    }

    /// <summary>Another collider on the same prefab, fitted to its own part of the model.</summary>
    internal static BoxCollider AddBox(BoxCollider like, Bounds b)
    {
        // A copy of the collider's object, so layer, tag and physics material come along.
        GameObject go = UnityEngine.Object.Instantiate(like.gameObject, like.transform.parent, false);
        go.name = like.gameObject.name + " (extra)";
        BoxCollider box = go.GetComponent<BoxCollider>();
        FitBox(box, b);
        return box;
    }

    /// <summary>Sets an item's valuable size and the range of value it spawns with.</summary>
    internal static void SetValue(GameObject go, ValuableVolume.Type volume, int min, int max, string label)
    {
        ValuableObject v = go.GetComponent<ValuableObject>();
        v.volumeType = volume;
        Value val = ScriptableObject.CreateInstance<Value>();
        val.name = "Value - " + label;
        val.valueMin = min;
        // the maximum is never below the minimum
        val.valueMax = Mathf.Max(min, max);
        UnityEngine.Object.DontDestroyOnLoad(val);
        v.valuePreset = val;
    }

    // --- steady in hand ---------------------------------------------------
    //
    // While an item is held, each grabbing player's grab orientation is set so the item faces along the
    // horizontal direction of that player's view. Torque is stiffened (weaker while the player rotates it),
    // angular drag is raised, and the mass can be overridden for as long as it is held.
    internal static void HoldUpright(PhysGrabObject pgo, float torque = 6f, float massWhileHeld = -1f)
    {
        // Does nothing unless the item is held.
        if (!pgo || !pgo.grabbed) return;
        bool turning = false;
        foreach (PhysGrabber g in pgo.playerGrabbing)
        {
            if (!g || !g.playerAvatar || !g.playerAvatar.localCamera) continue;
            // One rotating grabber is enough to drop the torque to 2 for everyone.
            if (g.isRotating) turning = true;
            else
            {
                Transform cam = g.playerAvatar.localCamera.GetOverrideTransform();
                if (!cam) continue;
                // the view's facing, flattened to the horizontal
                Vector3 f = cam.forward;
                f.y = 0f;
                // A horizontal length below about 0.03 means the view is nearly vertical.
                if (f.sqrMagnitude < 1e-3f) f = cam.up; // looking straight up or down: use the view's up instead
                f.y = 0f;
                // Reversed, so the stored forward points back toward the viewer.
                f = -f.normalized;
                // expressed relative to the camera and the grabber's rotation
                Quaternion invP = Quaternion.Inverse(g.physRotation);
                g.cameraRelativeGrabbedForward = invP * cam.InverseTransformDirection(f);
                g.cameraRelativeGrabbedUp = invP * cam.InverseTransformDirection(Vector3.up);
            }
        }
        pgo.OverrideTorqueStrength(turning ? 2f : torque, 0.1f);
        pgo.OverrideAngularDrag(20f, 0.1f);
        if (massWhileHeld > 0f) pgo.OverrideMass(massWhileHeld, 0.1f);
    }

    // components a cloned valuable keeps
    private static readonly HashSet<string> Keep = new()
    {
        "PhotonView","PhotonTransformView","PhotonRigidbodyView","ValuableObject","PhysGrabObject",
        "PhysGrabObjectImpactDetector","RoomVolumeCheck","PhysGrabObjectBoxCollider","PhysGrabObjectCollider",
        "PhysGrabObjectMeshCollider","NotValuableObject",
    };
}
