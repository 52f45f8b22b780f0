// Stands in for REPOLib.Modules: named events, delivered at once to every handler of that name in this process.
using System;
using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;

namespace REPOLib.Modules
{
    public class NetworkedEvent
    {
        internal static readonly List<NetworkedEvent> Events = new List<NetworkedEvent>();
        private readonly Action<EventData> eventAction;

        public NetworkedEvent(string name, Action<EventData> eventAction)
        {
            Name = name;
            this.eventAction = eventAction;
            Events.Add(this);
        }

        public string Name { get; }

        public void RaiseEvent(object eventContent, RaiseEventOptions raiseEventOptions, SendOptions sendOptions) =>
            Deliver(Name, eventContent, PhotonNetwork.LocalPlayer?.ActorNumber ?? -1);

        // The host's part: an event that arrives from the given actor.
        public static void Deliver(string name, object eventContent, int sender)
        {
            foreach (NetworkedEvent networkedEvent in Events.Where(e => e.Name == name).ToList())
                networkedEvent.eventAction(new EventData { Sender = sender, CustomData = eventContent });
        }
    }

    public static class NetworkingEvents
    {
        public static readonly RaiseEventOptions RaiseAll = new RaiseEventOptions();
    }
}
