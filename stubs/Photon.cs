// Stand-in for Photon PUN (Photon.Pun, Photon.Realtime, ExitGames.Client.Photon), the game's
// network: offline and single player. Views get their IDs when they wake, PhotonView.Find looks
// them up, and an RPC calls the [PunRPC] method in this process.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Photon.Realtime;
using UnityEngine;

namespace Photon.Realtime
{
    public class Player
    {
        public bool IsMasterClient => true;
    }
}

namespace ExitGames.Client.Photon
{
    public class Hashtable { }
}

namespace Photon.Pun
{
    public enum RpcTarget { All, Others, MasterClient }

    [AttributeUsage(AttributeTargets.Method)] public sealed class PunRPC : Attribute { }

    public struct PhotonMessageInfo
    {
        public Player Sender { get; internal set; }
    }

    public static class PhotonNetwork
    {
        public static Player LocalPlayer { get; } = new Player();
    }

    public class PhotonView : MonoBehaviour
    {
        static readonly Dictionary<int, PhotonView> views = new Dictionary<int, PhotonView>();
        static int lastViewID = 1000;

        public int ViewID { get; private set; }
        public object[] InstantiationData { get; internal set; }
        public Player Owner => PhotonNetwork.LocalPlayer;

        void Awake()
        {
            ViewID = ++lastViewID;
            views[ViewID] = this;
        }

        void OnDestroy() => views.Remove(ViewID);

        public static PhotonView Find(int viewID) => views.TryGetValue(viewID, out PhotonView v) && v ? v : null;

        // Every client here is this one, so All and MasterClient run the method now; Others reach no one.
        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            if (target == RpcTarget.Others) return;
            var info = new PhotonMessageInfo { Sender = PhotonNetwork.LocalPlayer };
            foreach (MonoBehaviour mb in gameObject.components.OfType<MonoBehaviour>().ToArray())
                foreach (MethodInfo m in mb.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    if (m.Name != methodName || !m.IsDefined(typeof(PunRPC))) continue;
                    ParameterInfo[] ps = m.GetParameters();
                    object[] args = ps.Length == parameters.Length + 1 && ps[ps.Length - 1].ParameterType == typeof(PhotonMessageInfo)
                        ? parameters.Append(info).ToArray() : parameters;
                    try { m.Invoke(mb, args); }
                    catch (TargetInvocationException e) { EngineLoop.LogError(e.InnerException); }
                }
        }
    }
}
