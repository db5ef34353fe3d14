// Stand-in for Photon PUN and REPOLib's networking and chat-command modules. Nothing goes over a
// wire: an event raised in a room lands in NetworkedEvent.Outbox as Photon would send it to the other
// peers, and NetworkedEvent.Receive hands an incoming event to the handler registered under its name.
using System;
using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;

namespace ExitGames.Client.Photon
{
    public struct SendOptions
    {
        public bool Reliability;
        public static readonly SendOptions SendReliable = new() { Reliability = true };
    }

    public sealed class EventData
    {
        public object CustomData { get; set; }
    }
}

namespace Photon.Realtime
{
    public enum ReceiverGroup { Others }

    public sealed class RaiseEventOptions
    {
        public ReceiverGroup Receivers { get; set; }
    }
}

namespace Photon.Pun
{
    public static class PhotonNetwork
    {
        public static bool InRoom { get; set; }
        public static bool IsMasterClient { get; set; }
    }

    public sealed class PhotonView : UnityEngine.MonoBehaviour
    {
        public int ViewID { get; set; }
    }
}

namespace REPOLib.Modules
{
    public sealed class NetworkedEvent
    {
        static readonly Dictionary<string, NetworkedEvent> Registered = new();
        /// <summary>Events sent to the other peers, oldest first.</summary>
        public static readonly List<(string Name, object Content)> Outbox = new();

        readonly Action<EventData> _eventAction;

        public NetworkedEvent(string name, Action<EventData> eventAction)
        {
            Name = name;
            _eventAction = eventAction;
            Registered[name] = this;
        }

        public string Name { get; }
        public static IReadOnlyCollection<string> Names => Registered.Keys;

        /// <summary>Outside a room Photon sends nothing.</summary>
        public void RaiseEvent(object eventContent, RaiseEventOptions raiseEventOptions, SendOptions sendingOptions)
        {
            if (PhotonNetwork.InRoom) Outbox.Add((Name, eventContent));
        }

        /// <summary>An event from another peer arrives.</summary>
        public static void Receive(string name, object content)
        {
            if (Registered.TryGetValue(name, out NetworkedEvent e)) e._eventAction(new EventData { CustomData = content });
        }
    }

    public static class Commands
    {
        public static void RegisterCommand(DebugCommandHandler.ChatCommand command) => DebugCommandHandler.Commands[command.Name] = command;
    }
}
