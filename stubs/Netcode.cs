// Stand-in for Unity Netcode for GameObjects: NetworkManager, NetworkObject, NetworkBehaviour,
// NetworkObjectReference, named messages and the fast buffers. Host and clients are separate
// processes joined over TCP on the loopback address. The host sends every spawn and despawn to the
// clients (and what is already spawned to a client that joins); named messages go between the
// host and its clients. Incoming traffic is handled on the main thread at the start of a frame.
// Not Netcode: written from what the plug-in, the game stand-in and the example call.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using UnityEngine;

namespace Unity.Collections
{
    public enum Allocator { Invalid, None, Temp, TempJob, Persistent }
}

namespace Unity.Netcode
{
    public enum NetworkDelivery { Unreliable, UnreliableSequenced, Reliable, ReliableSequenced, ReliableFragmentedSequenced }

    public struct FastBufferWriter : IDisposable
    {
        private MemoryStream _stream;

        /// <summary>
        /// Here size is only the starting capacity and maxSize is ignored, so writes keep growing
        /// the stream. In Netcode, a writer whose maxSize is left at -1 cannot grow past size, and
        /// its safe writes throw OverflowException.
        /// </summary>
        public FastBufferWriter(int size, Collections.Allocator allocator, int maxSize = -1)
        {
            _stream = new MemoryStream(Math.Max(size, 0));
        }

        public void WriteValueSafe<T>(in T value) where T : unmanaged
        {
            T copy = value;
            _stream.Write(MemoryMarshal.AsBytes(MemoryMarshal.CreateSpan(ref copy, 1)));
        }

        public void WriteBytesSafe(byte[] value, int size = -1, int offset = 0)
            => _stream.Write(value, offset, size < 0 ? value.Length - offset : size);

        public byte[] ToArray() => _stream.ToArray();

        public void Dispose() { }
    }

    public struct FastBufferReader : IDisposable
    {
        private readonly byte[] _buffer;

        public FastBufferReader(byte[] buffer, Collections.Allocator copyAllocator, int length = -1, int offset = 0)
        {
            _buffer = buffer.Skip(offset).Take(length < 0 ? buffer.Length - offset : length).ToArray();
            Position = 0;
        }

        public int Length => _buffer.Length;
        public int Position { get; private set; }

        private void Need(int bytes)
        {
            if (Position + bytes > _buffer.Length) throw new OverflowException("Reading past the end of the buffer");
        }

        public void ReadValueSafe<T>(out T value) where T : unmanaged
        {
            Need(Marshal.SizeOf<T>());
            value = MemoryMarshal.Read<T>(new ReadOnlySpan<byte>(_buffer, Position, Marshal.SizeOf<T>()));
            Position += Marshal.SizeOf<T>();
        }

        public void ReadBytesSafe(ref byte[] value, int size, int offset = 0)
        {
            Need(size);
            Array.Copy(_buffer, Position, value, offset, size);
            Position += size;
        }

        public void Dispose() { }
    }

    public sealed class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

        private readonly NetworkManager _manager;
        private readonly Dictionary<string, HandleNamedMessageDelegate> _handlers = new Dictionary<string, HandleNamedMessageDelegate>();

        internal CustomMessagingManager(NetworkManager manager)
        {
            _manager = manager;
        }

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) => _handlers[name] = callback;

        public void UnregisterNamedMessageHandler(string name) => _handlers.Remove(name);

        /// <summary>
        /// The delivery mode is ignored. Every frame goes over one TCP stream per peer, so every
        /// message arrives reliably and in order, whatever mode is asked for.
        /// </summary>
        public void SendNamedMessage(string messageName, ulong clientId, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
            => _manager.SendNamed(messageName, clientId, messageStream.ToArray());

        /// <summary>From the host, to every client.</summary>
        public void SendNamedMessageToAll(string messageName, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
        {
            foreach (ulong id in _manager.ConnectedClientsIds.Where(id => id != _manager.LocalClientId))
                _manager.SendNamed(messageName, id, messageStream.ToArray());
        }

        internal void Deliver(string name, ulong sender, byte[] payload)
        {
            if (_handlers.TryGetValue(name, out HandleNamedMessageDelegate handler))
                handler(sender, new FastBufferReader(payload, Collections.Allocator.Temp));
        }
    }

    public sealed class NetworkSpawnManager
    {
        public readonly Dictionary<ulong, NetworkObject> SpawnedObjects = new Dictionary<ulong, NetworkObject>();
    }

    public sealed class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;

        // Prefabs by name: the name stands in for Netcode's prefab hash.
        private static readonly Dictionary<string, GameObject> Prefabs = new Dictionary<string, GameObject>();

        private enum Kind : byte { Welcome = 1, Spawn, Despawn, DespawnRequest, Named }

        // Connected peers, touched only on the main thread; a client waits in _joining until the
        // main thread takes it in and sends it what already exists.
        private readonly Dictionary<ulong, Stream> _peers = new Dictionary<ulong, Stream>();
        private readonly ConcurrentDictionary<ulong, Stream> _joining = new ConcurrentDictionary<ulong, Stream>();
        private readonly ConcurrentQueue<(ulong from, byte[] frame)> _inbox = new ConcurrentQueue<(ulong, byte[])>();
        private TcpListener _listener;
        private TcpClient _client;
        private ulong _nextClientId = 1;
        private ulong _nextObjectId = 1;

        public static NetworkManager Singleton { get; private set; }

        /// <summary>Stands in for the transport's connection data.</summary>
        public string ConnectionAddress = "127.0.0.1";
        public ushort ConnectionPort = 7777;

        public bool IsServer { get; private set; }
        public bool IsClient { get; private set; }
        public ulong LocalClientId { get; private set; }
        public NetworkSpawnManager SpawnManager { get; } = new NetworkSpawnManager();
        public CustomMessagingManager CustomMessagingManager { get; private set; }
        public IReadOnlyList<ulong> ConnectedClientsIds => IsServer ? new[] { ServerClientId }.Concat(_peers.Keys).ToList() : new List<ulong> { ServerClientId, LocalClientId };

        public event Action<ulong> OnClientConnectedCallback;
        public event Action<ulong> OnClientDisconnectCallback;

        private void Awake()
        {
            Singleton = this;
            EngineLoop.FrameStarting += Poll;
        }

        internal static void AddPrefab(GameObject prefab)
        {
            prefab.GetComponent<NetworkObject>().PrefabName = prefab.name;
            Prefabs[prefab.name] = prefab;
        }

        public void AddNetworkPrefab(GameObject prefab) => AddPrefab(prefab);

        public bool StartHost()
        {
            _listener = new TcpListener(IPAddress.Parse(ConnectionAddress), ConnectionPort);
            _listener.Start();
            ConnectionPort = (ushort)((IPEndPoint)_listener.LocalEndpoint).Port;
            IsServer = IsClient = true;
            LocalClientId = ServerClientId;
            CustomMessagingManager = new CustomMessagingManager(this);
            new Thread(Accept) { IsBackground = true }.Start();
            return true;
        }

        /// <summary>Connects and waits for the host to hand out this client's id.</summary>
        public bool StartClient()
        {
            try
            {
                // Netcode's StartClient returns true once the transport starts and connects
                // afterwards. This stub instead blocks until the welcome frame arrives, and it
                // returns false at once when the connection is refused.
                _client = new TcpClient(ConnectionAddress, ConnectionPort) { NoDelay = true };
            }
            catch (SocketException)
            {
                return false;
            }
            Stream stream = _client.GetStream();
            byte[] welcome = ReadFrame(stream);
            LocalClientId = BitConverter.ToUInt64(welcome, 1);
            _peers[ServerClientId] = stream;
            IsClient = true;
            CustomMessagingManager = new CustomMessagingManager(this);
            _inbox.Enqueue((LocalClientId, new[] { (byte)Kind.Welcome }));
            StartReading(ServerClientId, stream);
            return true;
        }

        /// <summary>
        /// Netcode's Shutdown also despawns and destroys the spawned objects. This stub leaves
        /// SpawnedObjects and the objects in the scene as they are, and it raises no disconnect
        /// callback itself.
        /// </summary>
        public void Shutdown()
        {
            _listener?.Stop();
            _client?.Close();
            foreach (Stream s in _peers.Values) s.Close();
            _peers.Clear();
            IsServer = IsClient = false;
            CustomMessagingManager = null;
        }

        private void Accept()
        {
            try
            {
                while (true)
                {
                    TcpClient c = _listener.AcceptTcpClient();
                    c.NoDelay = true;
                    ulong id = _nextClientId++;
                    Stream s = c.GetStream();
                    WriteFrame(s, Frame(Kind.Welcome, w => w.Write(id)));
                    _joining[id] = s;
                    _inbox.Enqueue((id, new[] { (byte)Kind.Welcome }));
                    StartReading(id, s);
                }
            }
            catch (Exception)
            {
                // The listener was stopped.
            }
        }

        private void StartReading(ulong from, Stream stream)
        {
            new Thread(() =>
            {
                try
                {
                    while (true) _inbox.Enqueue((from, ReadFrame(stream)));
                }
                catch (Exception)
                {
                    // An empty frame marks the end of the connection.
                    _inbox.Enqueue((from, new byte[0]));
                }
            }) { IsBackground = true }.Start();
        }

        private static byte[] ReadFrame(Stream s)
        {
            byte[] len = ReadExactly(s, 4);
            return ReadExactly(s, BitConverter.ToInt32(len, 0));
        }

        private static byte[] ReadExactly(Stream s, int count)
        {
            byte[] b = new byte[count];
            for (int read = 0; read < count;)
            {
                int n = s.Read(b, read, count - read);
                if (n <= 0) throw new EndOfStreamException();
                read += n;
            }
            return b;
        }

        private static void WriteFrame(Stream s, byte[] frame)
        {
            lock (s)
            {
                s.Write(BitConverter.GetBytes(frame.Length), 0, 4);
                s.Write(frame, 0, frame.Length);
            }
        }

        private static byte[] Frame(Kind kind, Action<BinaryWriter> write)
        {
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            w.Write((byte)kind);
            write(w);
            return ms.ToArray();
        }

        private void Send(ulong to, byte[] frame)
        {
            if (!_peers.TryGetValue(to, out Stream s)) return;
            try
            {
                WriteFrame(s, frame);
            }
            catch (IOException)
            {
                // The reader notices the closed connection.
            }
        }

        private void SendToClients(byte[] frame)
        {
            if (!IsServer) return;
            foreach (ulong id in _peers.Keys.ToList()) Send(id, frame);
        }

        internal void SendNamed(string name, ulong to, byte[] payload)
            => Send(to, Frame(Kind.Named, w => { w.Write(name); w.Write(LocalClientId); w.Write(payload.Length); w.Write(payload); }));

        /// <summary>
        /// Only the prefab name, id, owner, position and rotation are sent. Scale and parent are
        /// not sent, unlike Netcode, so a client's copy is a root object with the prefab's own
        /// scale.
        /// </summary>
        private static byte[] SpawnFrame(NetworkObject o) => Frame(Kind.Spawn, w =>
        {
            Transform t = o.transform;
            w.Write(o.PrefabName);
            w.Write(o.NetworkObjectId);
            w.Write(o.OwnerClientId);
            foreach (float f in new[] { t.position.x, t.position.y, t.position.z, t.rotation.x, t.rotation.y, t.rotation.z, t.rotation.w }) w.Write(f);
        });

        internal void ServerSpawn(NetworkObject o)
        {
            o.NetworkObjectId = _nextObjectId++;
            o.IsSpawned = true;
            SpawnManager.SpawnedObjects[o.NetworkObjectId] = o;
            SendToClients(SpawnFrame(o));
        }

        internal void Despawned(NetworkObject o)
        {
            SpawnManager.SpawnedObjects.Remove(o.NetworkObjectId);
            o.IsSpawned = false;
            if (IsServer) SendToClients(Frame(Kind.Despawn, w => w.Write(o.NetworkObjectId)));
        }

        internal void RequestDespawn(NetworkObject o) => Send(ServerClientId, Frame(Kind.DespawnRequest, w => w.Write(o.NetworkObjectId)));

        private void Poll()
        {
            while (_inbox.TryDequeue(out var item))
            {
                try
                {
                    Handle(item.from, item.frame);
                }
                catch (Exception e)
                {
                    Console.WriteLine("[Netcode] bad message from " + item.from + ": " + e.Message);
                }
            }
        }

        private void Handle(ulong from, byte[] frame)
        {
            if (frame.Length == 0)
            {
                _peers.Remove(from);
                OnClientDisconnectCallback?.Invoke(IsServer ? from : LocalClientId);
                return;
            }
            var r = new BinaryReader(new MemoryStream(frame, 1, frame.Length - 1));
            switch ((Kind)frame[0])
            {
                case Kind.Welcome:
                    // A joining client gets what already exists before anything else.
                    if (IsServer && _joining.TryRemove(from, out Stream joined))
                    {
                        _peers[from] = joined;
                        foreach (NetworkObject o in SpawnManager.SpawnedObjects.Values.ToList()) Send(from, SpawnFrame(o));
                    }
                    OnClientConnectedCallback?.Invoke(from);
                    break;
                case Kind.Spawn:
                    ClientSpawn(r);
                    break;
                case Kind.Despawn:
                    if (SpawnManager.SpawnedObjects.TryGetValue(r.ReadUInt64(), out NetworkObject gone))
                    {
                        Despawned(gone);
                        Destroy(gone.gameObject);
                    }
                    break;
                case Kind.DespawnRequest:
                    if (IsServer && SpawnManager.SpawnedObjects.TryGetValue(r.ReadUInt64(), out NetworkObject asked)) asked.Despawn();
                    break;
                case Kind.Named:
                    string name = r.ReadString();
                    ulong sender = r.ReadUInt64();
                    byte[] payload = r.ReadBytes(r.ReadInt32());
                    CustomMessagingManager?.Deliver(name, sender, payload);
                    break;
            }
        }

        private void ClientSpawn(BinaryReader r)
        {
            string prefabName = r.ReadString();
            ulong id = r.ReadUInt64();
            ulong owner = r.ReadUInt64();
            var pos = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
            var rot = new Quaternion(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
            if (!Prefabs.TryGetValue(prefabName, out GameObject prefab))
            {
                Console.WriteLine("[Netcode] unknown network prefab " + prefabName);
                return;
            }
            GameObject go = Instantiate(prefab, pos, rot);
            NetworkObject o = go.GetComponent<NetworkObject>();
            o.NetworkObjectId = id;
            o.OwnerClientId = owner;
            o.IsSpawned = true;
            SpawnManager.SpawnedObjects[id] = o;
            go.SetActive(true);
        }
    }

    public sealed class NetworkObject : MonoBehaviour
    {
        internal string PrefabName;

        public ulong NetworkObjectId { get; internal set; }
        public bool IsSpawned { get; internal set; }
        public ulong OwnerClientId { get; internal set; }
        public bool IsOwner => NetworkManager.Singleton != null && OwnerClientId == NetworkManager.Singleton.LocalClientId;

        /// <summary>
        /// This stub has no server check. Netcode throws NotServerException when a client calls
        /// Spawn. Here a client numbers the object from its own counter, lists it only in its own
        /// table and sends nothing, because SendToClients returns early off the host.
        /// </summary>
        public void Spawn(bool destroyWithScene = false)
        {
            if (!IsSpawned) NetworkManager.Singleton.ServerSpawn(this);
        }

        /// <summary>On a client this asks the host to despawn it.</summary>
        public void Despawn(bool destroy = true)
        {
            NetworkManager nm = NetworkManager.Singleton;
            if (!IsSpawned || nm == null) return;
            // On a client, Netcode would throw NotServerException. This stub forwards a request to
            // the host instead, and the object stays spawned until the host's Despawn frame comes
            // back.
            if (!nm.IsServer)
            {
                nm.RequestDespawn(this);
                return;
            }
            nm.Despawned(this);
            if (destroy) Destroy(gameObject);
        }

        /// <summary>
        /// Netcode lets only the server change ownership, and it tells the clients. Here only the
        /// local OwnerClientId changes, with no check and nothing sent, so other processes keep the
        /// old owner.
        /// </summary>
        public void ChangeOwnership(ulong newOwnerClientId) => OwnerClientId = newOwnerClientId;

        private void OnDestroy()
        {
            NetworkManager nm = NetworkManager.Singleton;
            if (IsSpawned && nm != null) nm.Despawned(this);
        }
    }

    public abstract class NetworkBehaviour : MonoBehaviour
    {
        public NetworkObject NetworkObject
        {
            get
            {
                for (Transform t = transform; t != null; t = t.parent)
                {
                    NetworkObject o = t.GetComponent<NetworkObject>();
                    if (o != null) return o;
                }
                return null;
            }
        }

        public ulong NetworkObjectId => NetworkObject != null ? NetworkObject.NetworkObjectId : 0;
        public bool IsOwner => NetworkObject != null && NetworkObject.IsOwner;
    }

    public struct NetworkObjectReference
    {
        public ulong NetworkObjectId { get; }

        public NetworkObjectReference(NetworkObject networkObject)
        {
            // Netcode throws ArgumentException for a null or unspawned object. Here null gives a
            // NullReferenceException. An unspawned object gives its current id: 0 if it was never
            // spawned, or its old id after a despawn.
            NetworkObjectId = networkObject.NetworkObjectId;
        }

        public static implicit operator NetworkObjectReference(NetworkObject networkObject) => new NetworkObjectReference(networkObject);

        public bool TryGet(out NetworkObject networkObject, NetworkManager networkManager = null)
        {
            networkManager = networkManager ?? NetworkManager.Singleton;
            networkObject = null;
            return networkManager != null && networkManager.SpawnManager.SpawnedObjects.TryGetValue(NetworkObjectId, out networkObject);
        }
    }
}
