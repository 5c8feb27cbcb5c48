// Stand-in for the engine's netcode (Unity.Netcode, Unity.Collections): a host and its clients
// linked over TCP on 127.0.0.1, named messages between them, and the buffers they are written in.
// The host is client 0; clients get 1, 2, ... Received messages are handled in the frame step.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using UnityEngine;

namespace Unity.Collections
{
    /// <summary>
    /// Accept and read threads push raw messages into one queue, and the frame step drains it on
    /// the main thread, so joins, leaves and named-message handlers only ever run there.
    /// </summary>
    public enum Allocator { Invalid, None, Temp, TempJob, Persistent }
}

namespace Unity.Netcode
{
    using Unity.Collections;

    public enum NetworkDelivery { Unreliable, UnreliableSequenced, Reliable, ReliableSequenced, ReliableFragmentedSequenced }

    public class FastBufferWriter : IDisposable
    {
        private readonly MemoryStream _ms = new MemoryStream();
        private readonly BinaryWriter _w;
        /// <summary>
        /// The size and allocator are ignored and the buffer grows without limit, unlike Unity's
        /// FastBufferWriter, whose WriteValueSafe throws once its fixed size is used up.
        /// </summary>
        public FastBufferWriter(int size, Allocator allocator) { _w = new BinaryWriter(_ms); }
        public void WriteValueSafe(byte v) => _w.Write(v);
        public void WriteValueSafe(bool v) => _w.Write(v);
        public void WriteValueSafe(int v) => _w.Write(v);
        public void WriteValueSafe(float v) => _w.Write(v);
        public void WriteValueSafe(string v) => _w.Write(v);
        public void WriteValueSafe(Vector3 v) { _w.Write(v.x); _w.Write(v.y); _w.Write(v.z); }
        public byte[] ToArray() { _w.Flush(); return _ms.ToArray(); }
        public void Dispose() => _w.Dispose();
    }

    public class FastBufferReader
    {
        private readonly BinaryReader _r;
        public FastBufferReader(byte[] data) { _r = new BinaryReader(new MemoryStream(data)); }
        public void ReadValueSafe(out byte v) => v = _r.ReadByte();
        public void ReadValueSafe(out bool v) => v = _r.ReadBoolean();
        public void ReadValueSafe(out int v) => v = _r.ReadInt32();
        public void ReadValueSafe(out float v) => v = _r.ReadSingle();
        public void ReadValueSafe(out string v) => v = _r.ReadString();
        public void ReadValueSafe(out Vector3 v) => v = new Vector3(_r.ReadSingle(), _r.ReadSingle(), _r.ReadSingle());
    }

    public class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);
        private readonly Dictionary<string, HandleNamedMessageDelegate> _handlers = new Dictionary<string, HandleNamedMessageDelegate>();
        private readonly NetworkManager _nm;
        internal CustomMessagingManager(NetworkManager nm) { _nm = nm; }

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate handler) => _handlers[name] = handler;

        /// <summary>
        /// The delivery mode is ignored: every message goes over the one TCP stream, in order and
        /// reliably.
        /// </summary>
        public void SendNamedMessage(string name, ulong clientId, FastBufferWriter writer, NetworkDelivery delivery) =>
            _nm.Send(clientId, name, writer.ToArray());

        internal void Handle(ulong sender, string name, byte[] payload)
        {
            if (_handlers.TryGetValue(name, out var h)) h(sender, new FastBufferReader(payload));
        }
    }

    public class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;
        public static NetworkManager Singleton { get; private set; }

        public bool IsServer { get; private set; }
        public bool IsListening { get; private set; }
        public bool IsConnectedClient { get; private set; }
        public ulong LocalClientId { get; private set; }
        public CustomMessagingManager CustomMessagingManager { get; private set; }
        private readonly List<ulong> _clients = new List<ulong>();
        public IReadOnlyList<ulong> ConnectedClientsIds => _clients;

        /// <summary>What the link's threads have received, handled in the frame step.</summary>
        private readonly ConcurrentQueue<(ulong from, string name, byte[] data)> _inbox = new ConcurrentQueue<(ulong, string, byte[])>();
        private readonly ConcurrentDictionary<ulong, Stream> _links = new ConcurrentDictionary<ulong, Stream>();
        private TcpListener _listener;
        private TcpClient _server;
        private long _nextId;
        /// <summary>Names the link's own events; no named message starts with it.</summary>
        private const string Joined = "\0joined", Left = "\0left";

        private void Awake() { if (Singleton == null) Singleton = this; }
        private void OnDestroy() { Shutdown(); if (Singleton == this) Singleton = null; }

        /// <summary>
        /// This takes the port directly and returns nothing, unlike Unity's StartHost, which takes
        /// no arguments and returns whether it started.
        /// </summary>
        public void StartHost(int port)
        {
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            Begin(true, 0);
            _clients.Add(0);
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        var c = _listener.AcceptTcpClient();
                        c.NoDelay = true;
                        ulong id = (ulong)Interlocked.Increment(ref _nextId);
                        var s = c.GetStream();
                        _links[id] = s;
                        Write(s, Joined, BitConverter.GetBytes(id));
                        _inbox.Enqueue((id, Joined, null));
                        Read(id, s);
                    }
                }
                catch (Exception) { }
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// This takes the port and returns nothing, and it throws once the retries run out, where
        /// Unity's StartClient returns a bool and reports a failed connection later.
        /// </summary>
        public void StartClient(int port)
        {
            // A host that is still starting gets five seconds to listen, as a connect timeout would.
            for (int tries = 50; ; tries--)
            {
                try { _server = new TcpClient { NoDelay = true }; _server.Connect(IPAddress.Loopback, port); break; }
                catch (SocketException) when (tries > 0) { Thread.Sleep(100); }
            }
            Begin(false, ulong.MaxValue);
            _links[ServerClientId] = _server.GetStream();
            Read(ServerClientId, _server.GetStream());
        }

        private void Begin(bool host, ulong id)
        {
            IsServer = host; IsListening = true; IsConnectedClient = host; LocalClientId = id;
            CustomMessagingManager = new CustomMessagingManager(this);
        }

        public void Shutdown()
        {
            IsListening = IsConnectedClient = false;
            _listener?.Stop();
            _server?.Close();
            foreach (var s in _links.Values) s.Close();
            _links.Clear(); _clients.Clear();
        }

        private void Read(ulong from, Stream s)
        {
            new Thread(() =>
            {
                try
                {
                    var r = new BinaryReader(s);
                    while (true) { string name = r.ReadString(); _inbox.Enqueue((from, name, r.ReadBytes(r.ReadInt32()))); }
                }
                catch (Exception) { _inbox.Enqueue((from, Left, null)); }
            }) { IsBackground = true }.Start();
        }

        /// <summary>A message goes out in one piece, so the link doesn't hold back its tail.</summary>
        private static void Write(Stream s, string name, byte[] data)
        {
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            w.Write(name); w.Write(data.Length); w.Write(data);
            lock (s) s.Write(ms.GetBuffer(), 0, (int)ms.Length);
        }

        /// <summary>A message to this peer itself is handled in the next frame; to an unknown peer it is dropped.</summary>
        internal void Send(ulong to, string name, byte[] data)
        {
            if (!IsListening) return;
            if (to == LocalClientId) { _inbox.Enqueue((to, name, data)); return; }
            if (_links.TryGetValue(IsServer ? to : ServerClientId, out var s))
                try { Write(s, name, data); } catch (IOException) { }
        }

        private void Update()
        {
            while (IsListening && _inbox.TryDequeue(out var m))
            {
                if (m.name == Joined && IsServer) _clients.Add(m.from);
                else if (m.name == Joined) { LocalClientId = BitConverter.ToUInt64(m.data, 0); IsConnectedClient = true; _clients.Add(LocalClientId); }
                else if (m.name == Left) { _links.TryRemove(m.from, out _); _clients.Remove(m.from); if (!IsServer) IsConnectedClient = false; }
                else CustomMessagingManager.Handle(m.from, m.name, m.data);
            }
        }
    }
}
