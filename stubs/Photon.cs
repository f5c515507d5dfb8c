// Stand-in for Photon PUN: one client in this process, whose RPCs run at once on itself when the target includes it.
using System;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace Photon.Pun
{
    public enum RpcTarget { All, MasterClient }

    [AttributeUsage(AttributeTargets.Method)]
    public class PunRPC : Attribute
    {
    }

    public class Player
    {
        public int ActorNumber { get; } = 1;
    }

    public static class PhotonNetwork
    {
        // The host joins a room by setting these.
        public static bool InRoom { get; set; }
        public static bool IsMasterClient { get; set; }
        public static Player LocalPlayer { get; } = new Player();
    }

    public class PhotonView : MonoBehaviour
    {
        // The host marks a view as another player's by setting this to false.
        public bool IsMine { get; set; } = true;

        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            if (target == RpcTarget.MasterClient && !PhotonNetwork.IsMasterClient) return;
            foreach (MonoBehaviour behaviour in gameObject.components.OfType<MonoBehaviour>().ToArray())
            {
                MethodInfo method = behaviour.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (method != null && method.IsDefined(typeof(PunRPC))) method.Invoke(behaviour, parameters);
            }
        }
    }

    public class MonoBehaviourPun : MonoBehaviour
    {
        public PhotonView photonView => GetComponent<PhotonView>();
    }
}
