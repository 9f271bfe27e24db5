// Stand-in for Photon PUN. There is no server: this client is the whole room, the host sets
// whether it is in a room and its master client, and an RPC runs here at once on the components of
// the view's GameObject.
using System;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace Photon.Pun
{
    public enum RpcTarget
    {
        All
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class PunRPC : Attribute
    {
    }

    public static class PhotonNetwork
    {
        public static bool InRoom { get; set; }

        public static bool IsMasterClient { get; set; }

        /// <summary>
        /// Creates a copy of the item database's prefab of that name, or nothing when there is none.
        /// </summary>
        public static GameObject InstantiateItemRoom(string prefabName, Vector3 position, Quaternion rotation)
        {
            if (!ItemDatabase.TryGetItem(prefabName, out Item prefab))
            {
                return null;
            }

            GameObject copy = new GameObject(prefab.name);
            copy.transform.position = position;
            copy.transform.rotation = rotation;
            copy.AddComponent<Item>().itemID = prefab.itemID;
            return copy;
        }
    }

    public sealed class PhotonView : MonoBehaviour
    {
        public int ViewID { get; set; }

        public bool IsMine { get; set; } = true;

        public static PhotonView Find(int viewID)
        {
            return FindObjectsOfType<PhotonView>(true).FirstOrDefault(view => view.ViewID == viewID);
        }

        /// <summary>
        /// Calls the [PunRPC] method of that name on every component of this GameObject that has
        /// one; a name that none has is an error.
        /// </summary>
        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            bool found = false;
            foreach (Component component in gameObject.components.ToArray())
            {
                MethodInfo method = component.GetType()
                    .GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                    .FirstOrDefault(candidate => candidate.Name == methodName && candidate.IsDefined(typeof(PunRPC)));
                if (method != null)
                {
                    EngineHost.Invoke(method, component, parameters);
                    found = true;
                }
            }

            if (!found)
            {
                throw new MissingMethodException(name, methodName);
            }
        }
    }
}
