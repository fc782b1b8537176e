// Stand-in for Photon PUN's client API, over the loopback room server in RoomServer.cs.
using System;
using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Realtime;
using UnityEngine;

namespace Photon.Pun
{
    public static class PhotonNetwork
    {
        public const int MAX_VIEW_IDS = 1000;

        static Session session;
        static bool hooked;
        static string nickName = "Player";
        static readonly Player offline = new Player(1, nickName);
        static readonly List<object> targets = new List<object>();

        public static string NickName
        {
            get => nickName;
            set { nickName = value; LocalPlayer.NickName = value; }
        }

        public static bool InRoom => session != null;
        public static Room CurrentRoom => session?.Room;
        public static bool IsMasterClient => session != null && session.LocalActor == session.Room.MasterClientId;
        public static Player LocalPlayer => session != null ? session.Room.GetPlayer(session.LocalActor) : offline;

        public static Player[] PlayerList =>
            session == null ? new[] { offline } : session.Room.Players.Values.OrderBy(p => p.ActorNumber).ToArray();

        // Becomes master client (actor 1) of a room served on 127.0.0.1:port.
        public static void HostRoom(int port)
        {
            Disconnect();
            session = Session.Host(port, nickName);
            Hook();
        }

        // Joins the room served at host:port; throws when the master does not admit us within 5 s.
        public static void JoinRoom(string host, int port)
        {
            Disconnect();
            session = Session.Join(host, port, nickName);
            Hook();
        }

        // Leaves the room and closes the sockets; queued events are dropped.
        public static void Disconnect()
        {
            var s = session;
            session = null;
            s?.Close();
        }

        public static void AddCallbackTarget(object target)
        {
            if (!targets.Contains(target)) targets.Add(target);
        }

        public static void RemoveCallbackTarget(object target) { targets.Remove(target); }

        public static bool RaiseEvent(byte eventCode, object eventContent, RaiseEventOptions raiseEventOptions, SendOptions sendOptions)
        {
            if (session == null) return false;
            byte[] payload = Wire.Pack(eventContent); // ArgumentException for types the wire can't carry
            session.Raise(eventCode, raiseEventOptions?.Receivers ?? ReceiverGroup.Others, payload);
            return true;
        }

        static void Hook()
        {
            if (hooked) return;
            hooked = true;
            EngineLoop.BeforeUpdate += Dispatch;
        }

        // Runs, on the main thread, what the socket threads queued before this frame.
        static void Dispatch()
        {
            var s = session;
            if (s == null) return;
            for (int n = s.Inbox.Count; n > 0 && session == s && s.Inbox.TryDequeue(out var apply); n--) apply();
        }

        internal static void Deliver(byte code, int sender, object data)
        {
            var ev = new EventData { Code = code, Sender = sender, CustomData = data };
            foreach (var t in targets.ToArray())
            {
                if (!(t is IOnEventCallback cb) || !targets.Contains(t)) continue;
                try { cb.OnEvent(ev); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }

        // The master went away: we are out of the room.
        internal static void Lost(Session s)
        {
            if (session == s) Disconnect();
        }
    }

    public class PhotonView : MonoBehaviour
    {
        int viewId;

        // Setting the id also sets creator and owner from its actor prefix, as PUN does.
        public int ViewID
        {
            get => viewId;
            set { viewId = value; CreatorActorNr = OwnerActorNr = value / PhotonNetwork.MAX_VIEW_IDS; }
        }

        public int OwnerActorNr { get; set; }
        public int CreatorActorNr { get; private set; }

        public Player Owner => PhotonNetwork.CurrentRoom != null
            ? PhotonNetwork.CurrentRoom.GetPlayer(OwnerActorNr)
            : OwnerActorNr == 1 ? PhotonNetwork.LocalPlayer : null;
    }
}
