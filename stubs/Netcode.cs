// Stand-in for Unity Netcode for GameObjects: a host and its clients joined over a loopback TCP
// port, named messages handed to their handlers on the frame loop's thread, the buffers the
// messages are written with, and network ids for objects. Not Unity Netcode: a plain replacement.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using UnityEngine;

namespace Unity.Collections
{
    public enum Allocator { Invalid, None, Temp, TempJob, Persistent }
}

namespace Unity.Netcode
{
    public enum NetworkDelivery { Unreliable, UnreliableSequenced, Reliable, ReliableSequenced, ReliableFragmentedSequenced }

    /// <summary>
    /// A plain class whose constructor sets Singleton and hooks Pump to Frame.Tick, unlike Unity,
    /// where NetworkManager is a MonoBehaviour and the port belongs to the transport, not to the
    /// manager.
    /// </summary>
    public class NetworkManager
    {
        public const ulong ServerClientId = 0;
        public static NetworkManager Singleton { get; private set; }

        // The transport's setting: the loopback port the host listens on and clients join.
        public int Port = 7777;
        public bool IsListening { get; private set; }
        public bool IsServer { get; private set; }
        public bool IsHost => IsServer;
        public bool IsConnectedClient { get; private set; }
        public ulong LocalClientId { get; private set; }
        public IReadOnlyList<ulong> ConnectedClientsIds => new List<ulong>(_ids);
        public CustomMessagingManager CustomMessagingManager { get; private set; }
        public event Action<ulong> OnClientConnectedCallback;

        readonly List<ulong> _ids = new List<ulong>();
        readonly ConcurrentDictionary<ulong, Peer> _peers = new ConcurrentDictionary<ulong, Peer>();
        readonly ConcurrentQueue<(ulong sender, string name, byte[] data)> _inbox = new ConcurrentQueue<(ulong, string, byte[])>();
        TcpListener _listener;
        ulong _nextId = 1;

        public NetworkManager()
        {
            Singleton = this;
            Frame.Tick += Pump;
        }

        public bool StartHost()
        {
            _listener = new TcpListener(IPAddress.Loopback, Port);
            _listener.Start();
            IsServer = IsListening = IsConnectedClient = true;
            LocalClientId = ServerClientId;
            _ids.Add(ServerClientId);
            CustomMessagingManager = new CustomMessagingManager(this);
            new Thread(Accept) { IsBackground = true }.Start();
            _inbox.Enqueue((ServerClientId, null, null));
            return true;
        }

        public bool StartClient()
        {
            // Connect blocks and throws if no host listens, and the id is read before this
            // returns, unlike Unity, where StartClient returns at once and the connection
            // completes later.
            var tcp = new TcpClient();
            tcp.Connect(IPAddress.Loopback, Port);
            var peer = new Peer(tcp);
            // The host's first frame is this client's id.
            LocalClientId = peer.Reader.ReadUInt64();
            _peers[ServerClientId] = peer;
            IsListening = IsConnectedClient = true;
            CustomMessagingManager = new CustomMessagingManager(this);
            new Thread(() => Receive(ServerClientId, peer)) { IsBackground = true }.Start();
            _inbox.Enqueue((LocalClientId, null, null));
            return true;
        }

        public void Shutdown()
        {
            IsListening = IsConnectedClient = false;
            _listener?.Stop();
            foreach (var p in _peers.Values) p.Tcp.Close();
            _peers.Clear();
            // Unity keeps Singleton set after Shutdown and the manager can start again; here Pump
            // is unhooked, so a manager started again never delivers joins or messages.
            Frame.Tick -= Pump;
            if (Singleton == this) Singleton = null;
        }

        void Accept()
        {
            try
            {
                while (true)
                {
                    var peer = new Peer(_listener.AcceptTcpClient());
                    ulong id = _nextId++;
                    lock (peer) { peer.Writer.Write(id); peer.Writer.Flush(); }
                    _peers[id] = peer;
                    _inbox.Enqueue((id, null, null));
                    new Thread(() => Receive(id, peer)) { IsBackground = true }.Start();
                }
            }
            catch (Exception) { }
        }

        void Receive(ulong from, Peer peer)
        {
            try
            {
                while (true)
                {
                    string name = peer.Reader.ReadString();
                    byte[] data = peer.Reader.ReadBytes(peer.Reader.ReadInt32());
                    _inbox.Enqueue((from, name, data));
                }
            }
            catch (Exception) { }
            _peers.TryRemove(from, out _);
            if (!IsServer) IsConnectedClient = false;
        }

        internal void Send(ulong to, string name, byte[] data)
        {
            if (to == LocalClientId) { _inbox.Enqueue((LocalClientId, name, data)); return; }
            // A client reaches everyone through the host.
            if (!_peers.TryGetValue(IsServer ? to : ServerClientId, out var peer)) return;
            try
            {
                lock (peer) { peer.Writer.Write(name); peer.Writer.Write(data.Length); peer.Writer.Write(data); peer.Writer.Flush(); }
            }
            catch (IOException) { }
        }

        // On the frame loop: joins first, then the messages in the order they came.
        void Pump()
        {
            while (_inbox.TryDequeue(out var m))
            {
                if (m.name == null)
                {
                    if (IsServer && !_ids.Contains(m.sender)) _ids.Add(m.sender);
                    OnClientConnectedCallback?.Invoke(m.sender);
                }
                else CustomMessagingManager?.Handle(m.sender, m.name, m.data);
            }
        }

        sealed class Peer
        {
            internal readonly TcpClient Tcp;
            internal readonly BinaryReader Reader;
            internal readonly BinaryWriter Writer;
            internal Peer(TcpClient tcp)
            {
                Tcp = tcp;
                Reader = new BinaryReader(tcp.GetStream(), Encoding.UTF8);
                Writer = new BinaryWriter(tcp.GetStream(), Encoding.UTF8);
            }
        }
    }

    public class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);
        readonly NetworkManager _nm;
        readonly Dictionary<string, HandleNamedMessageDelegate> _handlers = new Dictionary<string, HandleNamedMessageDelegate>();

        internal CustomMessagingManager(NetworkManager nm) { _nm = nm; }

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate handler) => _handlers[name] = handler;

        /// <summary>
        /// The delivery argument is ignored: every message goes over the one TCP stream, so all of
        /// them arrive reliably and in order.
        /// </summary>
        public void SendNamedMessage(string name, ulong clientId, FastBufferWriter writer, NetworkDelivery delivery = NetworkDelivery.ReliableSequenced)
            => _nm.Send(clientId, name, writer.ToArray());

        internal void Handle(ulong sender, string name, byte[] data)
        {
            if (_handlers.TryGetValue(name, out var h)) h(sender, new FastBufferReader(data));
        }
    }

    public sealed class FastBufferWriter : IDisposable
    {
        readonly MemoryStream _ms = new MemoryStream();
        readonly BinaryWriter _w;
        readonly int _max;

        // Grows past its first size up to maxSize (-1: no growing).
        public FastBufferWriter(int size, Unity.Collections.Allocator allocator, int maxSize = -1)
        {
            _w = new BinaryWriter(_ms, Encoding.UTF8);
            _max = Math.Max(size, maxSize);
        }

        void Check() { if (_ms.Length > _max) throw new OverflowException("Writing past the end of the buffer"); }
        public void WriteValueSafe(byte v) { _w.Write(v); Check(); }
        public void WriteValueSafe(bool v) { _w.Write(v); Check(); }
        public void WriteValueSafe(int v) { _w.Write(v); Check(); }
        public void WriteValueSafe(string v) { _w.Write(v); Check(); }
        public void WriteValueSafe(Vector3 v) { _w.Write(v.x); _w.Write(v.y); _w.Write(v.z); Check(); }
        public byte[] ToArray() => _ms.ToArray();
        public void Dispose() => _w.Dispose();
    }

    /// <summary>
    /// Reading past the end throws EndOfStreamException from BinaryReader, unlike Unity, which
    /// throws OverflowException.
    /// </summary>
    public sealed class FastBufferReader
    {
        readonly BinaryReader _r;
        public FastBufferReader(byte[] data) { _r = new BinaryReader(new MemoryStream(data), Encoding.UTF8); }
        public void ReadValueSafe(out byte v) => v = _r.ReadByte();
        public void ReadValueSafe(out bool v) => v = _r.ReadBoolean();
        public void ReadValueSafe(out int v) => v = _r.ReadInt32();
        public void ReadValueSafe(out string v) => v = _r.ReadString();
        public void ReadValueSafe(out Vector3 v) => v = new Vector3(_r.ReadSingle(), _r.ReadSingle(), _r.ReadSingle());
    }

    public class NetworkObject : MonoBehaviour
    {
        static ulong _next = 1;
        /// <summary>
        /// The id is fixed when the component is created, unlike Unity, where it is assigned when
        /// the object is spawned.
        /// </summary>
        public ulong NetworkObjectId { get; } = _next++;
    }

    public abstract class NetworkBehaviour : MonoBehaviour
    {
        public NetworkObject NetworkObject => GetComponent<NetworkObject>();
        public ulong NetworkObjectId => NetworkObject != null ? NetworkObject.NetworkObjectId : 0;
        public bool IsServer => NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer;
    }
}
