// Stands in for Photon PUN (Photon.Pun, Photon.Realtime, ExitGames.Client.Photon): one room seen from
// this client, its master, room objects copied from registered prefabs, and the shared clock.
using System.Collections.Generic;
using System.Linq;
using Photon.Realtime;
using UnityEngine;

namespace Photon.Realtime
{
    public class Player
    {
        public Player(int actorNumber) => ActorNumber = actorNumber;
        public int ActorNumber { get; }
    }

    public class Room
    {
        public Dictionary<int, Player> Players { get; } = new Dictionary<int, Player>();
        public int PlayerCount => Players.Count;
        public Player GetPlayer(int id) => Players.GetValueOrDefault(id);
    }

    public class RaiseEventOptions { }
}

namespace Photon.Pun
{
    public class PhotonView : MonoBehaviour
    {
        public int ViewID;
        public int OwnerActorNr;

        public static PhotonView Find(int viewID) => Object.All<PhotonView>(true).FirstOrDefault(view => view.ViewID == viewID);
    }

    public struct PhotonMessageInfo
    {
        public Player Sender;
    }

    public static class PhotonNetwork
    {
        private static int masterActor;
        private static int lastViewId;

        public static Room CurrentRoom { get; private set; }
        public static Player LocalPlayer { get; private set; }
        public static Player MasterClient => CurrentRoom?.GetPlayer(masterActor);
        public static bool InRoom => CurrentRoom != null;
        public static bool IsMasterClient => LocalPlayer != null && MasterClient == LocalPlayer;
        /// <summary>
        /// A local real-time clock; in PUN, PhotonNetwork.Time is the server time, kept in step
        /// across the room's clients.
        /// </summary>
        public static double Time => UnityEngine.Time.realtimeSinceStartupAsDouble;

        // The host's part: a room of actors 1..players, in which this client is actor 1 and the master.
        public static void FillRoom(int players)
        {
            CurrentRoom = new Room();
            for (int actor = 1; actor <= players; actor++)
                CurrentRoom.Players[actor] = new Player(actor);
            LocalPlayer = CurrentRoom.Players[1];
            masterActor = 1;
        }

        // The host's part: the player leaves, its objects go, and a master who left is replaced.
        public static void PlayerLeft(int actor)
        {
            CurrentRoom.Players.Remove(actor);
            foreach (PhotonView view in Object.FindObjectsOfType<PhotonView>().Where(view => view.OwnerActorNr == actor))
                Object.Destroy(view.gameObject);
            if (actor == masterActor)
                masterActor = CurrentRoom.Players.Keys.Min();
        }

        /// <summary>
        /// Works on any client here; PUN lets only the master client instantiate room objects.
        /// </summary>
        public static GameObject InstantiateRoomObject(string prefabName, Vector3 position, Quaternion rotation, byte group = 0, object[] data = null)
        {
            GameObject copy = Resources.Load<GameObject>(prefabName).Clone();
            copy.transform.position = position;
            copy.transform.localRotation = rotation;
            copy.SetActive(true);
            foreach (PhotonView view in copy.GetComponentsInChildren<PhotonView>(true))
            {
                view.ViewID = ++lastViewId;
                view.OwnerActorNr = 0;
            }
            return copy;
        }

        /// <summary>
        /// Destroys only on this client; PUN also sends the destruction to the other clients.
        /// </summary>
        public static void Destroy(GameObject targetGo) => Object.Destroy(targetGo);

        /// <summary>
        /// The master changes at once here; in PUN the call only sends a request, and the new
        /// master is known after the server confirms it.
        /// </summary>
        public static bool SetMasterClient(Player masterClientPlayer)
        {
            if (!IsMasterClient || masterClientPlayer == null || !CurrentRoom.Players.ContainsKey(masterClientPlayer.ActorNumber))
                return false;
            masterActor = masterClientPlayer.ActorNumber;
            return true;
        }
    }
}

namespace ExitGames.Client.Photon
{
    public class EventData
    {
        public int Sender { get; set; }
        public object CustomData { get; set; }
    }

    public struct SendOptions
    {
        public bool Reliability;
        public static readonly SendOptions SendReliable = new SendOptions { Reliability = true };
    }
}
