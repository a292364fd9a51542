/*
 * Dresses a stripped valuable as a player's arm. Start reads a player view ID and a side from the
 * Photon instantiation data and hands them to Dress, which copies that arm's mesh and materials,
 * takes the impact sound from the owner's death head, and refits the box collider through
 * Loot.FitBox. OnDestroy destroys the material copies this instance made.
 */
using UnityEngine;

namespace LobCorpItems;

/// <summary>A valuable that takes on the mesh, materials and impact sound of a player's arm.</summary>
internal class SeveredArm : MonoBehaviour
{
    public BoxCollider box;
    private bool dressed;
    private Material[] ownMats;

    private static readonly int HurtAmount = Shader.PropertyToID("_ColorOverlayAmount");   // overlay tint, cleared on the copied materials

    private void Start()
    {
        object[] d = GetComponent<Photon.Pun.PhotonView>()?.InstantiationData;
        if (d != null && d.Length >= 2) Dress((int)d[0], (int)d[1]);
    }

    internal void Dress(int playerViewID, int side)
    {
        // dressed is set only after a renderer is found, so a call that finds no arm can be
        // repeated later.
        if (dressed) return;

        PlayerAvatar owner = SemiFunc.PlayerAvatarGetFromPhotonID(playerViewID);
        MeshRenderer src = Limbs.ArmRenderer(owner, side);
        if (!src) return;
        dressed = true;

        // borrow the death head's impact sound: its detector's, else its preset
        PlayerDeathHead head = owner.playerDeathHead;
        PhysGrabObjectImpactDetector detector = head ? head.GetComponent<PhysGrabObjectImpactDetector>() : null;
        NotValuableObject nv = head ? head.GetComponent<NotValuableObject>() : null;
        // The detector's impact audio wins; the death head's own preset is the fallback, and its
        // pitch is used when present, else 1.
        PhysAudio impact = detector && detector.impactAudio ? detector.impactAudio : nv ? nv.audioPreset : null;
        if (impact)
        {
            float pitch = nv ? nv.audioPresetPitch : 1f;
            ValuableObject vo = GetComponent<ValuableObject>();
            if (vo) { vo.audioPreset = impact; vo.audioPresetPitch = pitch; }
            PhysGrabObjectImpactDetector d = GetComponent<PhysGrabObjectImpactDetector>();
            if (d) { d.impactAudio = impact; d.impactAudioPitch = pitch; d.audioActive = true; }
        }

        Transform model = transform.Find("Arm Model");
        MeshFilter srcMesh = src.GetComponent<MeshFilter>();
        model.GetComponent<MeshFilter>().sharedMesh = srcMesh.sharedMesh;

        Material[] mats = src.sharedMaterials;
        for (int i = 0; i < mats.Length; i++)
            if (mats[i])
            {
                // Copies keep the overlay reset from touching the player's own materials; this
                // instance owns them.
                mats[i] = new Material(mats[i]);
                if (mats[i].HasProperty(HurtAmount)) mats[i].SetFloat(HurtAmount, 0f);
            }
        model.GetComponent<MeshRenderer>().sharedMaterials = ownMats = mats;

        model.localScale = src.transform.lossyScale;
        if (box)                                                                  // fit the collider to the worn mesh
        {
            Bounds b = srcMesh.sharedMesh.bounds;
            Bounds fit = new(Vector3.Scale(b.center, model.localScale), Vector3.Scale(b.size, model.localScale));
            // Example: a mesh of size (0.05, 0.4, 0.05) at scale 1 becomes (0.06, 0.48, 0.06),
            // then (0.08, 0.48, 0.08).
            fit.size = Vector3.Max(fit.size * 1.2f, Vector3.one * 0.08f);         // with a minimum size on each axis
            Loot.FitBox(box, fit);
        }
    }

    private void OnDestroy() { if (ownMats != null) foreach (var m in ownMats) if (m) Destroy(m); }
}
