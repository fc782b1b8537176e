// Stand-in for Photon Realtime's room and player types and ExitGames' event data and send options.
using System.Collections.Generic;

namespace Photon.Realtime
{
    // The room this process is in; changed only on the main thread.
    public class Room
    {
        public Dictionary<int, Player> Players { get; } = new Dictionary<int, Player>();
        public int MasterClientId => 1;

        internal Room() { }

        public Player GetPlayer(int actorNumber)
        {
            return Players.TryGetValue(actorNumber, out var p) ? p : null;
        }

        internal void Add(int actor, string nick)
        {
            Players[actor] = new Player(actor, nick) { room = this };
        }

        internal void Remove(int actor) { Players.Remove(actor); }
    }

    public class Player
    {
        internal Room room;
        public int ActorNumber { get; }
        public string NickName { get; set; }
        public bool IsMasterClient => room != null && room.MasterClientId == ActorNumber;

        internal Player(int actor, string nick)
        {
            ActorNumber = actor;
            NickName = nick;
        }
    }

    public interface IOnEventCallback
    {
        void OnEvent(ExitGames.Client.Photon.EventData photonEvent);
    }

    public class RaiseEventOptions
    {
        public ReceiverGroup Receivers;
    }

    public enum ReceiverGroup { Others = 0, All = 1, MasterClient = 2 }
}

namespace ExitGames.Client.Photon
{
    public class EventData
    {
        public byte Code { get; set; }
        public int Sender { get; set; }
        public object CustomData { get; set; }
    }

    // Everything goes over TCP, so unreliable sends arrive too.
    public struct SendOptions
    {
        public static readonly SendOptions SendReliable = new SendOptions();
        public static readonly SendOptions SendUnreliable = new SendOptions();
    }
}
