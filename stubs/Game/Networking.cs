// Stand-in for the game's networking (not the real one): the local server, its connection, net objects, spawn message, item spawners.
using System.Runtime.CompilerServices;
using GameStandIn;
using Il2CppGB.Core;
using Il2CppGB.Data.Loading;
using Il2CppGB.Networking.Messages;
using UnityEngine;
using UnityEngine.Networking;

namespace UnityEngine.Networking
{
    public class NetworkConnection : Il2CppSystem.Object
    {
        public bool isReady = true;
    }

    // The hosting side: active while a local match is hosted, with the host's own local connection.
    public static class NetworkServer
    {
        public static bool active { get; private set; }
        public static Il2CppSystem.Collections.Generic.List<NetworkConnection> localConnections { get; } = new Il2CppSystem.Collections.Generic.List<NetworkConnection>();

        internal static void Listen()
        {
            active = true;
            localConnections.Clear();
            localConnections.Add(new NetworkConnection());
        }

        internal static void Shutdown() { active = false; localConnections.Clear(); }

        public static void Destroy(GameObject obj) { if (obj != null) Object.Destroy(obj); }
    }
}

namespace Il2CppCoreNet.Objects
{
    public class NetPlayer : MonoBehaviour
    {
        public GameObject Instance => gameObject;
    }
}

namespace Il2CppGB.Networking.Objects
{
    // A beast's net object: knows its colour slot (given when it spawned).
    public class NetBeast : Il2CppCoreNet.Objects.NetPlayer
    {
        public int colourIndex;
    }
}

namespace Il2CppGB.Networking.Messages
{
    public class NetSpawnObjectMessage : Il2CppSystem.Object
    {
        public int index;
        public Vector3 position;
        public bool randomRotate;

        public NetSpawnObjectMessage(int index, Vector3 position, bool randomRotate)
        {
            this.index = index; this.position = position; this.randomRotate = randomRotate;
        }
    }
}

namespace Il2CppGB.Networking.Components.Server
{
    // Handles clients' spawn requests: each passes AuthenticateRequest first, then the spawn list's entry appears.
    public class GBServerItemSpawner : MonoBehaviour
    {
        // Debug spawning is off in a normal match, so requests are refused.
        public bool allowDebugSpawning;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool AuthenticateRequest(NetworkConnection conn)
        {
            return NetworkServer.active && conn != null && conn.isReady && allowDebugSpawning;
        }

        public void ReceiveSpawnActorRequest(NetSpawnObjectMessage msg, NetworkConnection conn)
        {
            if (!AuthenticateRequest(conn)) return;
            Spawn(msg);
        }

        public void ReceiveSpawnRequest(NetSpawnObjectMessage msg, NetworkConnection conn)
        {
            if (!AuthenticateRequest(conn)) return;
            Spawn(msg);
        }

        private static void Spawn(NetSpawnObjectMessage msg)
        {
            SpawnList list = Global.Instance?.SceneLoader?.SpawnList;
            if (msg == null || list == null || msg.index < 0 || msg.index >= list.Spawnables.Length) return;
            SpawnList.SpawnInfo info = list.Spawnables[msg.index];
            Quaternion rot = msg.randomRotate ? Quaternion.Euler(0f, Random.Range(0f, 360f), 0f) : Quaternion.identity;
            if (info.Type == SpawnList.SpawnType.Actor) World.SpawnBeast(info.Item, msg.position, rot, true);
            else World.SpawnObject(info.Item, msg.position, rot);
        }
    }
}

namespace Il2CppGB.Networking.Components.Client
{
    public class GBClientItemSpawnInterface : MonoBehaviour
    {
        // Where the cursor points: the main camera's view ray meeting the map's ground plane.
        public Vector3 GetCursorWorldPosition()
        {
            Camera cam = Camera.main;
            float ground = World.GroundY;
            if (cam != null)
            {
                Vector3 o = cam.transform.position, d = cam.transform.forward;
                if (d.y < -0.01f) return o + d * ((ground - o.y) / d.y);
            }
            return World.PlayersCentre();
        }
    }
}
