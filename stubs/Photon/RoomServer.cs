// Stand-in for Photon's room server: the master process relays events to the others over loopback TCP.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Photon.Realtime;
using UnityEngine;

namespace Photon.Pun
{
    // One TCP connection carrying length-prefixed frames; writes are serialized by a lock.
    internal sealed class Link
    {
        public readonly TcpClient Tcp;
        public int Actor;
        public string Nick;
        readonly BinaryReader reader;
        readonly BinaryWriter writer;

        public Link(TcpClient tcp)
        {
            Tcp = tcp;
            tcp.NoDelay = true;
            reader = new BinaryReader(tcp.GetStream());
            writer = new BinaryWriter(tcp.GetStream());
        }

        // A failed write is ignored: the reader thread notices the broken link and cleans up.
        public void Send(byte[] frame)
        {
            lock (writer)
            {
                try { writer.Write(frame.Length); writer.Write(frame); writer.Flush(); }
                catch (Exception) { }
            }
        }

        // Next frame, or null once the peer is gone.
        public BinaryReader Receive()
        {
            try
            {
                int n = reader.ReadInt32();
                byte[] b = reader.ReadBytes(n);
                return b.Length == n ? new BinaryReader(new MemoryStream(b)) : null;
            }
            catch (Exception) { return null; }
        }

        public void Close() { Tcp.Close(); }
    }

    // This process's side of a room: the server when master, the link to it otherwise.
    internal sealed class Session
    {
        const byte Hello = 1, Welcome = 2, Joined = 3, Left = 4, Event = 5;

        // Work for the main thread: membership changes and incoming events, in arrival order.
        public readonly ConcurrentQueue<Action> Inbox = new ConcurrentQueue<Action>();
        public Room Room;
        public int LocalActor;

        TcpListener listener;                                           // master only
        string hostNick;                                                // master only
        readonly Dictionary<int, Link> clients = new Dictionary<int, Link>(); // master only; also the lock
        int nextActor = 2;
        Link master;                                                    // joiners only
        volatile bool closed;

        public static Session Host(int port, string nick)
        {
            var s = new Session { LocalActor = 1, hostNick = nick, listener = new TcpListener(IPAddress.Loopback, port) };
            s.listener.Start();
            s.Room = new Room();
            s.Room.Add(1, nick);
            Run(s.AcceptLoop);
            return s;
        }

        public static Session Join(string host, int port, string nick)
        {
            var link = new Link(new TcpClient(host, port));
            link.Tcp.ReceiveTimeout = 5000;
            link.Send(Frame(Hello, w => w.Write(nick)));
            var r = link.Receive();
            if (r == null || r.ReadByte() != Welcome)
            {
                link.Close();
                throw new TimeoutException("The room master at " + host + ":" + port + " did not admit this player.");
            }
            link.Tcp.ReceiveTimeout = 0;
            var s = new Session { master = link, LocalActor = r.ReadInt32(), Room = new Room() };
            for (int n = r.ReadInt32(); n > 0; n--)
            {
                int a = r.ReadInt32();
                s.Room.Add(a, r.ReadString());
            }
            Run(s.ClientLoop);
            return s;
        }

        public void Raise(byte code, ReceiverGroup to, byte[] payload)
        {
            if (master != null) master.Send(EventFrame(code, LocalActor, to, payload));
            else Route(code, 1, to, payload);
        }

        public void Close()
        {
            closed = true;
            if (master != null)
            {
                master.Close();
                return;
            }
            listener.Stop();
            lock (clients)
            {
                foreach (var c in clients.Values) c.Close();
                clients.Clear();
            }
        }

        // Joiner: applies what the master sends until it goes away.
        void ClientLoop()
        {
            BinaryReader r;
            while ((r = master.Receive()) != null)
            {
                byte kind = r.ReadByte();
                if (kind == Joined)
                {
                    int a = r.ReadInt32();
                    string nick = r.ReadString();
                    Inbox.Enqueue(() => Room.Add(a, nick));
                }
                else if (kind == Left)
                {
                    int a = r.ReadInt32();
                    Inbox.Enqueue(() => Room.Remove(a));
                }
                else if (kind == Event)
                {
                    byte code = r.ReadByte();
                    int sender = r.ReadInt32();
                    r.ReadByte();
                    QueueEvent(code, sender, Rest(r));
                }
            }
            if (!closed) Inbox.Enqueue(() => PhotonNetwork.Lost(this));
        }

        // Master: takes connections until the listener stops.
        void AcceptLoop()
        {
            try
            {
                while (true)
                {
                    var link = new Link(listener.AcceptTcpClient());
                    Run(() => Serve(link));
                }
            }
            catch (Exception) { }
        }

        // Master: admits one joiner, relays its events, and announces its leaving.
        void Serve(Link link)
        {
            var r = link.Receive();
            if (r == null || r.ReadByte() != Hello)
            {
                link.Close();
                return;
            }
            link.Nick = r.ReadString();
            lock (clients)
            {
                if (closed)
                {
                    link.Close();
                    return;
                }
                link.Actor = nextActor++;
                link.Send(Frame(Welcome, w =>
                {
                    w.Write(link.Actor);
                    w.Write(clients.Count + 2);
                    w.Write(1);
                    w.Write(hostNick);
                    foreach (var c in clients.Values)
                    {
                        w.Write(c.Actor);
                        w.Write(c.Nick);
                    }
                    w.Write(link.Actor);
                    w.Write(link.Nick);
                }));
                Broadcast(Frame(Joined, w => { w.Write(link.Actor); w.Write(link.Nick); }));
                clients[link.Actor] = link;
                Inbox.Enqueue(() => Room.Add(link.Actor, link.Nick));
            }
            while ((r = link.Receive()) != null)
            {
                if (r.ReadByte() != Event) continue;
                byte code = r.ReadByte();
                r.ReadInt32();
                var to = (ReceiverGroup)r.ReadByte();
                Route(code, link.Actor, to, Rest(r));
            }
            link.Close();
            lock (clients)
            {
                if (closed || !clients.Remove(link.Actor)) return;
                Broadcast(Frame(Left, w => w.Write(link.Actor)));
                Inbox.Enqueue(() => Room.Remove(link.Actor));
            }
        }

        // Master: sends an event to its receivers; the master's own copy goes to its inbox.
        void Route(byte code, int sender, ReceiverGroup to, byte[] payload)
        {
            byte[] frame = EventFrame(code, sender, to, payload);
            lock (clients)
            {
                if (to != ReceiverGroup.MasterClient)
                {
                    foreach (var c in clients.Values)
                        if (to == ReceiverGroup.All || c.Actor != sender) c.Send(frame);
                }
                if (to != ReceiverGroup.Others || sender != 1) QueueEvent(code, sender, payload);
            }
        }

        void Broadcast(byte[] frame)
        {
            foreach (var c in clients.Values) c.Send(frame);
        }

        void QueueEvent(byte code, int sender, byte[] payload)
        {
            object data = Wire.Read(new BinaryReader(new MemoryStream(payload)));
            Inbox.Enqueue(() => PhotonNetwork.Deliver(code, sender, data));
        }

        static byte[] EventFrame(byte code, int sender, ReceiverGroup to, byte[] payload)
        {
            return Frame(Event, w => { w.Write(code); w.Write(sender); w.Write((byte)to); w.Write(payload); });
        }

        static byte[] Frame(byte kind, Action<BinaryWriter> body)
        {
            var m = new MemoryStream();
            var w = new BinaryWriter(m);
            w.Write(kind);
            body(w);
            w.Flush();
            return m.ToArray();
        }

        static byte[] Rest(BinaryReader r)
        {
            return r.ReadBytes((int)(r.BaseStream.Length - r.BaseStream.Position));
        }

        static void Run(ThreadStart work)
        {
            new Thread(work) { IsBackground = true }.Start();
        }
    }

    // Event payloads: a type tag, then the value; arrays carry their length.
    internal static class Wire
    {
        public static byte[] Pack(object value)
        {
            var m = new MemoryStream();
            var w = new BinaryWriter(m);
            Write(w, value);
            w.Flush();
            return m.ToArray();
        }

        static void Write(BinaryWriter w, object v)
        {
            switch (v)
            {
                case null: w.Write((byte)0); break;
                case byte b: w.Write((byte)1); w.Write(b); break;
                case int i: w.Write((byte)2); w.Write(i); break;
                case float f: w.Write((byte)3); w.Write(f); break;
                case bool b: w.Write((byte)4); w.Write(b); break;
                case string s: w.Write((byte)5); w.Write(s); break;
                case Vector3 p: w.Write((byte)6); w.Write(p.x); w.Write(p.y); w.Write(p.z); break;
                case int[] a: WriteArray(w, 8, a, w.Write); break;
                case float[] a: WriteArray(w, 9, a, w.Write); break;
                case string[] a: WriteArray(w, 10, a, e => Write(w, e)); break; // before object[]: string[] is one too
                case bool[] a: WriteArray(w, 11, a, w.Write); break;
                case object[] a when a.GetType() == typeof(object[]): WriteArray(w, 7, a, e => Write(w, e)); break;
                // Types other than these throw here, unlike Photon, whose serializer also handles
                // byte[], short, long, double and Hashtable, and, in PUN, types such as Vector2
                // and Quaternion.
                default: throw new ArgumentException("Photon cannot serialize a " + v.GetType().FullName);
            }
        }

        static void WriteArray<T>(BinaryWriter w, byte tag, T[] a, Action<T> write)
        {
            w.Write(tag);
            w.Write(a.Length);
            foreach (var e in a) write(e);
        }

        public static object Read(BinaryReader r)
        {
            switch (r.ReadByte())
            {
                case 0: return null;
                case 1: return r.ReadByte();
                case 2: return r.ReadInt32();
                case 3: return r.ReadSingle();
                case 4: return r.ReadBoolean();
                case 5: return r.ReadString();
                case 6: return new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                case 7: return ReadArray(r, Read);
                case 8: return ReadArray(r, x => x.ReadInt32());
                case 9: return ReadArray(r, x => x.ReadSingle());
                case 10: return ReadArray(r, x => (string)Read(x));
                case 11: return ReadArray(r, x => x.ReadBoolean());
                default: throw new InvalidDataException("Unknown payload type tag");
            }
        }

        static T[] ReadArray<T>(BinaryReader r, Func<BinaryReader, T> read)
        {
            var a = new T[r.ReadInt32()];
            for (int i = 0; i < a.Length; i++) a[i] = read(r);
            return a;
        }
    }
}
