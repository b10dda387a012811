// Stand-in for Unity.Netcode (Netcode for GameObjects) and Unity.Collections, which can't be had here. Processes
// on this machine meet over TCP: StartHost listens on ConnectionAddress:ConnectionPort (settings, default
// 127.0.0.1:7777), StartClient connects there. The host is client 0; each client gets the next id. Clients talk to
// the host only; the host's messages to all reach its own handlers too. Handlers run in NetworkManager's Update,
// on the main thread, in the order sent. Byte sizes: ulong 8, int 4, float 4, bool 1, Vector3 12, string a 4-byte
// length then its characters (2 bytes each). Only what src/ and the example call.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using UnityEngine;

namespace Unity.Collections
{
    public enum Allocator { Invalid, None, Temp, TempJob, Persistent }
}

namespace Unity.Netcode
{
    public enum NetworkDelivery { Unreliable, UnreliableSequenced, Reliable, ReliableSequenced, ReliableFragmentedSequenced }

    public sealed class FastBufferWriter : IDisposable
    {
        private readonly MemoryStream stream = new MemoryStream();
        private readonly BinaryWriter writer;
        private readonly int capacity;

        /// <summary>
        /// The allocator is ignored and the bytes live in a managed stream; Netcode allocates
        /// native memory with it, which Dispose must free.
        /// </summary>
        public FastBufferWriter(int size, Unity.Collections.Allocator allocator, int maxSize = -1)
        {
            writer = new BinaryWriter(stream);
            capacity = Math.Max(size, maxSize);
        }

        private BinaryWriter Reserve(int bytes)
        {
            if (stream.Length + bytes > capacity) throw new OverflowException("Writing past the end of the buffer");
            return writer;
        }

        public void WriteValueSafe(ulong value) { Reserve(8).Write(value); }
        public void WriteValueSafe(int value) { Reserve(4).Write(value); }
        public void WriteValueSafe(float value) { Reserve(4).Write(value); }
        public void WriteValueSafe(bool value) { Reserve(1).Write(value); }

        public void WriteValueSafe(Vector3 value)
        {
            Reserve(12);
            writer.Write(value.x);
            writer.Write(value.y);
            writer.Write(value.z);
        }

        public void WriteValueSafe(string s)
        {
            Reserve(4 + 2 * s.Length).Write(s.Length);
            foreach (char c in s) writer.Write((ushort)c);
        }

        internal byte[] ToArray() => stream.ToArray();

        public void Dispose() { writer.Dispose(); }
    }

    public sealed class FastBufferReader
    {
        private readonly BinaryReader reader;
        private readonly long length;

        /// <summary>
        /// copyAllocator is ignored; the reader gets its own array of the bytes written so far.
        /// </summary>
        public FastBufferReader(FastBufferWriter writer, Unity.Collections.Allocator copyAllocator) : this(writer.ToArray())
        {
        }

        internal FastBufferReader(byte[] bytes)
        {
            reader = new BinaryReader(new MemoryStream(bytes));
            length = bytes.Length;
        }

        public bool TryBeginRead(int bytes) => reader.BaseStream.Position + bytes <= length;

        private BinaryReader Need(int bytes)
        {
            if (!TryBeginRead(bytes)) throw new OverflowException("Reading past the end of the buffer");
            return reader;
        }

        public void ReadValueSafe(out ulong value) { value = Need(8).ReadUInt64(); }
        public void ReadValueSafe(out int value) { value = Need(4).ReadInt32(); }
        public void ReadValueSafe(out float value) { value = Need(4).ReadSingle(); }
        public void ReadValueSafe(out bool value) { value = Need(1).ReadBoolean(); }
        public void ReadValueSafe(out Vector3 value) { value = new Vector3(Need(12).ReadSingle(), reader.ReadSingle(), reader.ReadSingle()); }

        public void ReadValueSafe(out string value)
        {
            int n = Need(4).ReadInt32();
            Need(2 * n);
            char[] chars = new char[n];
            for (int i = 0; i < n; i++) chars[i] = (char)reader.ReadUInt16();
            value = new string(chars);
        }
    }

    public class NetworkPrefab
    {
        public GameObject Prefab;
    }

    public class NetworkPrefabs
    {
        public List<NetworkPrefab> Prefabs = new List<NetworkPrefab>();
    }

    public class NetworkConfig
    {
        public NetworkPrefabs Prefabs = new NetworkPrefabs();
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        /// <summary>
        /// Settable here; in Netcode, OwnerClientId is read-only to user code and set by spawning
        /// or an ownership change.
        /// </summary>
        public ulong OwnerClientId { get; set; }
    }

    public class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

        private readonly Dictionary<string, HandleNamedMessageDelegate> handlers = new Dictionary<string, HandleNamedMessageDelegate>();
        private readonly NetworkManager manager;

        internal CustomMessagingManager(NetworkManager manager) { this.manager = manager; }

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) { handlers[name] = callback; }

        /// <summary>
        /// networkDelivery is ignored: every message goes over one TCP stream, so all arrive
        /// reliably and in order.
        /// </summary>
        public void SendNamedMessage(string messageName, ulong clientId, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
        {
            manager.Send(messageName, clientId, messageStream.ToArray());
        }

        public void SendNamedMessageToAll(string messageName, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
        {
            byte[] payload = messageStream.ToArray();
            foreach (ulong id in manager.ConnectedIds()) manager.Send(messageName, id, payload);
        }

        internal void Deliver(string name, ulong sender, byte[] payload)
        {
            if (handlers.TryGetValue(name, out HandleNamedMessageDelegate handler)) handler(sender, new FastBufferReader(payload));
        }
    }

    [DefaultExecutionOrder(-1000)]
    public class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;

        private const byte Hello = 0, Connected = 1, Message = 2;

        public static NetworkManager Singleton { get; private set; }

        public string ConnectionAddress = "127.0.0.1";
        public ushort ConnectionPort = 7777;
        public NetworkConfig NetworkConfig = new NetworkConfig();

        public event Action<ulong> OnClientConnectedCallback;

        public ulong LocalClientId { get; private set; }
        public bool IsListening { get; private set; }
        public bool IsServer { get; private set; }
        public CustomMessagingManager CustomMessagingManager { get; private set; }

        private readonly ConcurrentQueue<Action> inbox = new ConcurrentQueue<Action>();
        private readonly Dictionary<ulong, Stream> peers = new Dictionary<ulong, Stream>();
        private TcpListener listener;
        private ulong nextClientId = 1;

        private void Awake() { Singleton = this; }

        public bool StartHost()
        {
            listener = new TcpListener(IPAddress.Parse(ConnectionAddress), ConnectionPort);
            listener.Start();
            Begin(ServerClientId, true);
            new Thread(AcceptLoop) { IsBackground = true }.Start();
            return true;
        }

        /// <summary>
        /// Blocks until the host answers with this client's id, so LocalClientId is set when
        /// StartClient returns; in Netcode a client learns its id only later, once the connection
        /// completes.
        /// </summary>
        public bool StartClient()
        {
            TcpClient client = new TcpClient();
            client.Connect(IPAddress.Parse(ConnectionAddress), ConnectionPort);
            Stream stream = client.GetStream();
            BinaryReader hello = new BinaryReader(stream);
            hello.ReadInt32();
            hello.ReadByte();
            ulong id = hello.ReadUInt64();
            lock (peers) peers[ServerClientId] = stream;
            Begin(id, false);
            StartReading(ServerClientId, stream);
            return true;
        }

        private void Begin(ulong localId, bool server)
        {
            Singleton = this;
            LocalClientId = localId;
            IsServer = server;
            IsListening = true;
            CustomMessagingManager = new CustomMessagingManager(this);
            inbox.Enqueue(() => OnClientConnectedCallback?.Invoke(localId));
        }

        public void Shutdown()
        {
            IsListening = false;
            listener?.Stop();
            listener = null;
            lock (peers)
            {
                foreach (Stream s in peers.Values) s.Dispose();
                peers.Clear();
            }
        }

        private void OnDestroy() { Shutdown(); }

        private void AcceptLoop()
        {
            try
            {
                while (true)
                {
                    Stream stream = listener.AcceptTcpClient().GetStream();
                    ulong id = nextClientId++;
                    List<ulong> others;
                    lock (peers) others = peers.Keys.ToList();
                    Write(stream, Hello, w => w.Write(id));
                    Write(stream, Connected, w => w.Write(ServerClientId));
                    foreach (ulong other in others)
                    {
                        Write(stream, Connected, w => w.Write(other));
                        WriteTo(other, Connected, w => w.Write(id));
                    }
                    lock (peers) peers[id] = stream;
                    inbox.Enqueue(() => OnClientConnectedCallback?.Invoke(id));
                    StartReading(id, stream);
                }
            }
            catch (Exception) when (!IsListening || listener == null)
            {
            }
        }

        private void StartReading(ulong peerId, Stream stream)
        {
            new Thread(() =>
            {
                BinaryReader reader = new BinaryReader(stream);
                try
                {
                    while (true)
                    {
                        byte[] frame = reader.ReadBytes(reader.ReadInt32());
                        BinaryReader body = new BinaryReader(new MemoryStream(frame));
                        byte kind = body.ReadByte();
                        if (kind == Connected)
                        {
                            ulong id = body.ReadUInt64();
                            inbox.Enqueue(() => OnClientConnectedCallback?.Invoke(id));
                        }
                        else if (kind == Message)
                        {
                            string name = body.ReadString();
                            byte[] payload = body.ReadBytes(frame.Length - (int)body.BaseStream.Position);
                            inbox.Enqueue(() => CustomMessagingManager?.Deliver(name, peerId, payload));
                        }
                    }
                }
                catch (Exception)
                {
                    if (!IsServer) inbox.Enqueue(Shutdown);
                }
            }) { IsBackground = true }.Start();
        }

        internal IEnumerable<ulong> ConnectedIds()
        {
            lock (peers) return new[] { ServerClientId }.Concat(peers.Keys.Where(k => k != ServerClientId)).ToList();
        }

        internal void Send(string name, ulong clientId, byte[] payload)
        {
            if (!IsListening) return;
            if (clientId == LocalClientId)
            {
                inbox.Enqueue(() => CustomMessagingManager?.Deliver(name, LocalClientId, payload));
                return;
            }
            WriteTo(IsServer ? clientId : ServerClientId, Message, w => { w.Write(name); w.Write(payload); });
        }

        private void WriteTo(ulong clientId, byte kind, Action<BinaryWriter> body)
        {
            Stream stream;
            lock (peers) peers.TryGetValue(clientId, out stream);
            if (stream != null) Write(stream, kind, body);
        }

        private static void Write(Stream stream, byte kind, Action<BinaryWriter> body)
        {
            MemoryStream frame = new MemoryStream();
            BinaryWriter w = new BinaryWriter(frame);
            w.Write(kind);
            body(w);
            byte[] bytes = frame.ToArray();
            lock (stream)
            {
                try
                {
                    stream.Write(BitConverter.GetBytes(bytes.Length), 0, 4);
                    stream.Write(bytes, 0, bytes.Length);
                }
                catch (Exception)
                {
                }
            }
        }

        // What arrived before this frame; what the handlers send now arrives on the next.
        private void Update()
        {
            for (int n = inbox.Count; n > 0 && inbox.TryDequeue(out Action action); n--) action();
        }
    }
}
