// Stand-in for REPOLib, the library the plugin registers its content through: it keeps the
// registries, refuses a duplicate or unfit prefab (logs an error, returns null), hands level
// valuables to the game's levels and items to the game's item list, and spawns network prefabs
// with their instantiation data.
using System.Collections.Generic;
using BepInEx;
using BepInEx.Logging;
using Photon.Pun;
using REPOLib.Modules;
using UnityEngine;

namespace REPOLib
{
    [BepInPlugin("REPOLib", "REPOLib", "2.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        internal static ManualLogSource Log;
        void Awake() => Log = Logger;
    }
}

namespace REPOLib.Objects.Sdk
{
    public class ValuableContent { }
}

namespace REPOLib.Modules
{
    public class PrefabRef
    {
        public string PrefabId { get; internal set; }
        public GameObject Prefab { get; internal set; }
    }

    public static class NetworkPrefabs
    {
        static readonly Dictionary<string, PrefabRef> prefabs = new Dictionary<string, PrefabRef>();
        public static IReadOnlyDictionary<string, PrefabRef> Registered => prefabs;

        public static PrefabRef RegisterNetworkPrefab(string prefabId, GameObject prefab)
        {
            if (!prefab || !prefab.GetComponent<PhotonView>()) return Refuse($"\"{prefabId}\" has no PhotonView to spawn it over the network.");
            if (prefabs.ContainsKey(prefabId)) return Refuse($"A network prefab \"{prefabId}\" is already registered.");
            REPOLib.Plugin.Log?.LogInfo($"Registered network prefab \"{prefabId}\".");
            return prefabs[prefabId] = new PrefabRef { PrefabId = prefabId, Prefab = prefab };
        }

        /// <summary>
        /// Here the copy is always made locally with Object.Instantiate, with InstantiationData set
        /// on it directly, and group is ignored; REPOLib itself spawns through Photon's room-object
        /// instantiation when in a multiplayer room.
        /// </summary>
        public static GameObject SpawnNetworkPrefab(PrefabRef prefabRef, Vector3 position, Quaternion rotation, byte group = 0, object[] data = null)
        {
            if (prefabRef == null || !prefabRef.Prefab) return null;
            GameObject spawned = Object.Instantiate(prefabRef.Prefab, position, rotation);
            spawned.GetComponent<PhotonView>().InstantiationData = data;
            return spawned;
        }

        internal static PrefabRef Refuse(string why)
        {
            REPOLib.Plugin.Log?.LogError(why);
            return null;
        }
    }

    public static class Valuables
    {
        static readonly List<GameObject> valuables = new List<GameObject>();
        public static IReadOnlyList<GameObject> Registered => valuables;

        public static PrefabRef RegisterValuable(GameObject prefab)
        {
            if (!prefab || !prefab.GetComponent<ValuableObject>()) return NetworkPrefabs.Refuse($"\"{(prefab ? prefab.name : "null")}\" is not a valuable.");
            PrefabRef registered = NetworkPrefabs.RegisterNetworkPrefab("Valuables/" + prefab.name, prefab);
            if (registered == null) return null;
            valuables.Add(prefab);
            foreach (Level level in RunManager.instance.levels) level.ValuablePresets.Add(prefab);
            return registered;
        }
    }

    public static class Items
    {
        static readonly List<ItemAttributes> items = new List<ItemAttributes>();
        public static IReadOnlyList<ItemAttributes> Registered => items;

        public static PrefabRef RegisterItem(ItemAttributes itemAttributes)
        {
            if (!itemAttributes || !itemAttributes.item || !itemAttributes.GetComponent<PhysGrabObject>())
                return NetworkPrefabs.Refuse("An item needs its Item and a PhysGrabObject.");
            PrefabRef registered = NetworkPrefabs.RegisterNetworkPrefab("Items/" + itemAttributes.item.name, itemAttributes.gameObject);
            if (registered == null) return null;
            items.Add(itemAttributes);
            StatsManager.instance.itemDictionary[itemAttributes.item.name] = itemAttributes.item;
            return registered;
        }
    }
}
