// Stand-in for the networking library's cloud relay: the hosting client listens on a TCP port and relays between
// the clients that join it. Messages carry events and RPCs (contents in ExitGames.Client.Photon.Protocol's format)
// and room changes; they are queued as they arrive and handed out on the main thread.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using ExitGames.Client.Photon;
using Photon.Realtime;

namespace Photon.Pun
{
    internal sealed class Transport
    {
        internal enum Kind : byte { Welcome, Joined, Left, Event, Rpc }

        internal struct Message
        {
            public Kind kind;
            public int actor;
            public ReceiverGroup to;
            public byte code;
            public int viewId;
            public string method;
            public object data;
        }

        private sealed class Peer
        {
            public int actor;
            public TcpClient client;
            public BinaryWriter writer;
        }

        private readonly ConcurrentQueue<Message> inbox = new ConcurrentQueue<Message>();
        private readonly List<Peer> peers = new List<Peer>();
        private TcpListener listener;
        private Peer server;
        private int nextActor = 2;
        private volatile bool closed;

        internal static Transport Host(string address, int port)
        {
            var t = new Transport { listener = new TcpListener(Resolve(address), port) };
            t.listener.Start();
            new Thread(t.AcceptLoop) { IsBackground = true, Name = "Room host" }.Start();
            return t;
        }

        internal static Transport Join(string address, int port, out int actor, out int[] actors)
        {
            var client = new TcpClient();
            client.Connect(Resolve(address), port);
            var t = new Transport { server = new Peer { actor = 1, client = client, writer = new BinaryWriter(client.GetStream()) } };
            var reader = new BinaryReader(client.GetStream());
            // A port that accepts but never welcomes is given up after 10 s (an IOException).
            client.ReceiveTimeout = 10000;
            try
            {
                Message welcome = ReadMessage(reader);
                actor = welcome.actor;
                actors = (int[])welcome.data;
            }
            catch
            {
                client.Close();
                throw;
            }
            client.ReceiveTimeout = 0;
            new Thread(() => t.ReadLoop(t.server, reader)) { IsBackground = true, Name = "Room guest" }.Start();
            return t;
        }

        private static IPAddress Resolve(string address) =>
            IPAddress.TryParse(address, out IPAddress ip) ? ip
                : Dns.GetHostAddresses(address).First(a => a.AddressFamily == AddressFamily.InterNetwork);

        internal IEnumerable<Message> Drain()
        {
            while (inbox.TryDequeue(out Message m)) yield return m;
        }

        internal void Loopback(Message m) => inbox.Enqueue(m);

        // From this client: a guest hands everything to the host, the host sends to the guests it names.
        internal void Send(Message m)
        {
            if (server != null) Write(server, m);
            else Route(m, null);
        }

        // At the host: what a guest sent (from) reaches the host itself and, unless it is for the master only, the
        // other guests; what the host sent reaches every guest.
        private void Route(Message m, Peer from)
        {
            if (from != null) inbox.Enqueue(m);
            if (m.to == ReceiverGroup.MasterClient) return;
            Peer[] targets;
            lock (peers) targets = peers.Where(p => p != from).ToArray();
            foreach (Peer p in targets) Write(p, m);
        }

        internal void Close()
        {
            closed = true;
            listener?.Stop();
            server?.client.Close();
            lock (peers) foreach (Peer p in peers) p.client.Close();
        }

        private void AcceptLoop()
        {
            while (!closed)
            {
                TcpClient client;
                try { client = listener.AcceptTcpClient(); }
                catch (SocketException) { return; }
                catch (ObjectDisposedException) { return; }
                var peer = new Peer { actor = nextActor++, client = client, writer = new BinaryWriter(client.GetStream()) };
                // The welcome goes out before the peer is added, so no broadcast reaches it first.
                lock (peers)
                {
                    int[] actors = new[] { 1 }.Concat(peers.Select(p => p.actor)).Concat(new[] { peer.actor }).ToArray();
                    Write(peer, new Message { kind = Kind.Welcome, actor = peer.actor, data = actors });
                    foreach (Peer p in peers) Write(p, new Message { kind = Kind.Joined, actor = peer.actor });
                    peers.Add(peer);
                }
                inbox.Enqueue(new Message { kind = Kind.Joined, actor = peer.actor });
                new Thread(() => ReadLoop(peer, new BinaryReader(client.GetStream()))) { IsBackground = true, Name = "Room peer" }.Start();
            }
        }

        private void ReadLoop(Peer from, BinaryReader reader)
        {
            try
            {
                while (!closed)
                {
                    Message m = ReadMessage(reader);
                    if (server != null) inbox.Enqueue(m);
                    else Route(m, from);
                }
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException || e is SocketException || e is EndOfStreamException) { }
            if (closed) return;
            if (server != null)
            {
                inbox.Enqueue(new Message { kind = Kind.Left, actor = 1 });
                return;
            }
            lock (peers) peers.Remove(from);
            inbox.Enqueue(new Message { kind = Kind.Left, actor = from.actor });
            Peer[] rest;
            lock (peers) rest = peers.ToArray();
            foreach (Peer p in rest) Write(p, new Message { kind = Kind.Left, actor = from.actor });
        }

        /// <summary>
        /// Each message goes as a length-prefixed frame over one TCP stream, so all arrive once and
        /// in order, even those sent unreliably. Photon's default UDP connection can drop or
        /// reorder unreliable sends.
        /// </summary>
        private static void Write(Peer p, Message m)
        {
            var body = new MemoryStream();
            var w = new BinaryWriter(body);
            w.Write((byte)m.kind);
            w.Write(m.actor);
            w.Write((byte)m.to);
            w.Write(m.code);
            w.Write(m.viewId);
            w.Write(m.method ?? "");
            Protocol.Write(w, m.data);
            lock (p)
            {
                try
                {
                    p.writer.Write((int)body.Length);
                    p.writer.Write(body.ToArray());
                    p.writer.Flush();
                }
                catch (Exception e) when (e is IOException || e is ObjectDisposedException) { }
            }
        }

        private static Message ReadMessage(BinaryReader r)
        {
            int length = r.ReadInt32();
            var body = new BinaryReader(new MemoryStream(r.ReadBytes(length)));
            var m = new Message
            {
                kind = (Kind)body.ReadByte(),
                actor = body.ReadInt32(),
                to = (ReceiverGroup)body.ReadByte(),
                code = body.ReadByte(),
                viewId = body.ReadInt32(),
                method = body.ReadString(),
            };
            m.data = Protocol.Read(body);
            return m;
        }
    }
}
