/*
 * Stand-in for Netcode for GameObjects (Unity.Netcode) and the Allocator of Unity.Collections, the
 * game's network layer, which can't be had here. It does the real work over loopback TCP: a host
 * listens on a port, clients connect to it, the host gives each client an id (its own is 0) and
 * raises OnClientConnectedCallback for it, and named messages travel between the processes. What
 * arrives is handled on the main thread, in the NetworkManager's Update.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Unity.Collections;
using UnityEngine;

namespace Unity.Collections
{
    public enum Allocator
    {
        Temp
    }
}

namespace Unity.Netcode
{
    public enum NetworkDelivery
    {
        ReliableSequenced
    }

    public class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;

        /// <summary>
        /// Peers by client id: on the host its clients, on a client the host under id 0. Touched on
        /// the main thread only; the socket threads hand what they read to the queue.
        /// </summary>
        private readonly Dictionary<ulong, TcpClient> peers = new Dictionary<ulong, TcpClient>();
        private readonly ConcurrentQueue<Action> arrived = new ConcurrentQueue<Action>();
        private TcpListener listener;
        private ulong nextClientId = 1;

        public static NetworkManager Singleton { get; private set; }

        public bool IsListening { get; private set; }
        public bool IsServer { get; private set; }
        public ulong LocalClientId { get; private set; }
        public CustomMessagingManager CustomMessagingManager { get; private set; }

        public IReadOnlyList<ulong> ConnectedClientsIds => new[] { LocalClientId }.Concat(peers.Keys).ToList();

        public event Action<ulong> OnClientConnectedCallback;

        /// <summary>
        /// Listens on the loopback port. False when the port can't be had.
        /// </summary>
        public bool StartHost(int port)
        {
            // Real Netcode's StartHost and StartClient take no port, because the transport holds
            // it. This stub instead takes the port here and uses only loopback TCP.
            try
            {
                listener = new TcpListener(IPAddress.Loopback, port);
                listener.Start();
            }
            catch (SocketException e)
            {
                Console.WriteLine($"[Netcode] Could not host on port {port}: {e.Message}");
                return false;
            }

            IsServer = true;
            // Real Netcode also raises OnClientConnectedCallback for the host's own id and on a
            // client for its own connection. In this stub, only the host raises it, once for each
            // client that joins.
            Started(ServerClientId);
            new Thread(AcceptClients) { IsBackground = true }.Start();
            return true;
        }

        /// <summary>
        /// Connects to a host on this machine and takes the id the host gives. False when no host
        /// answers on the port.
        /// </summary>
        public bool StartClient(int port)
        {
            TcpClient host = new TcpClient();
            ulong id;
            try
            {
                host.Connect(IPAddress.Loopback, port);
                id = new BinaryReader(host.GetStream()).ReadUInt64();
            }
            catch (Exception e) when (e is SocketException || e is IOException)
            {
                Console.WriteLine($"[Netcode] Could not connect to a host on port {port}: {e.Message}");
                host.Dispose();
                return false;
            }

            Started(id);
            Add(ServerClientId, host);
            return true;
        }

        private void Started(ulong localClientId)
        {
            LocalClientId = localClientId;
            CustomMessagingManager = new CustomMessagingManager(this);
            IsListening = true;
        }

        private void AcceptClients()
        {
            try
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    arrived.Enqueue(() => Connected(client));
                }
            }
            catch (Exception e) when (e is SocketException || e is ObjectDisposedException)
            {
            }
        }

        private void Connected(TcpClient client)
        {
            ulong id = nextClientId++;
            try
            {
                BinaryWriter writer = new BinaryWriter(client.GetStream());
                writer.Write(id);
                writer.Flush();
            }
            catch (IOException)
            {
                client.Dispose();
                return;
            }

            Add(id, client);
            OnClientConnectedCallback?.Invoke(id);
        }

        private void Add(ulong id, TcpClient peer)
        {
            peers[id] = peer;
            new Thread(() => Read(id, peer)) { IsBackground = true }.Start();
        }

        private void Read(ulong id, TcpClient peer)
        {
            try
            {
                BinaryReader reader = new BinaryReader(peer.GetStream());
                while (true)
                {
                    string name = reader.ReadString();
                    byte[] payload = reader.ReadBytes(reader.ReadInt32());
                    arrived.Enqueue(() => CustomMessagingManager?.Receive(id, name, payload));
                }
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException)
            {
            }

            arrived.Enqueue(() => Disconnected(id, peer));
        }

        private void Disconnected(ulong id, TcpClient peer)
        {
            if (peers.TryGetValue(id, out TcpClient known) && known == peer)
                peers.Remove(id);

            peer.Dispose();
            // A client that has lost its host is no longer in a session.
            if (!IsServer)
                IsListening = false;
        }

        internal void Send(ulong clientId, string name, byte[] payload)
        {
            if (!peers.TryGetValue(clientId, out TcpClient peer))
                return;

            try
            {
                BinaryWriter writer = new BinaryWriter(peer.GetStream());
                writer.Write(name);
                writer.Write(payload.Length);
                writer.Write(payload);
                writer.Flush();
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException)
            {
            }
        }

        private void Awake()
        {
            Singleton = this;
        }

        private void Update()
        {
            while (arrived.TryDequeue(out Action action))
                action();
        }

        private void OnDestroy()
        {
            listener?.Stop();
            foreach (TcpClient peer in peers.Values)
                peer.Dispose();

            peers.Clear();
            IsListening = false;
            if (Singleton == this)
                Singleton = null;
        }
    }

    public class CustomMessagingManager
    {
        public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

        private readonly NetworkManager manager;
        private readonly Dictionary<string, HandleNamedMessageDelegate> handlers = new Dictionary<string, HandleNamedMessageDelegate>();

        internal CustomMessagingManager(NetworkManager manager)
        {
            this.manager = manager;
        }

        public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) => handlers[name] = callback;

        public void UnregisterNamedMessageHandler(string name) => handlers.Remove(name);

        public void SendNamedMessage(string messageName, ulong clientId, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
        {
            // The delivery argument is ignored here, while real Netcode hands it to the transport.
            // Every message goes over the single ordered TCP stream.
            manager.Send(clientId, messageName, messageStream.ToArray());
        }

        /// <summary>
        /// Sends to every other peer: from the host, to all of its clients.
        /// </summary>
        public void SendNamedMessageToAll(string messageName, FastBufferWriter messageStream, NetworkDelivery networkDelivery = NetworkDelivery.ReliableSequenced)
        {
            byte[] payload = messageStream.ToArray();
            foreach (ulong clientId in manager.ConnectedClientsIds.Where(id => id != manager.LocalClientId))
                manager.Send(clientId, messageName, payload);
        }

        internal void Receive(ulong senderClientId, string name, byte[] payload)
        {
            if (handlers.TryGetValue(name, out HandleNamedMessageDelegate handler))
                handler(senderClientId, new FastBufferReader(payload));
        }
    }

    public class FastBufferWriter : IDisposable
    {
        private readonly MemoryStream buffer;
        private readonly BinaryWriter writer;

        public FastBufferWriter(int size, Allocator allocator)
        {
            // The allocator is ignored and the MemoryStream grows as needed. Real Netcode
            // allocates with the given allocator, and its WriteValueSafe throws an
            // OverflowException once writes pass the size.
            buffer = new MemoryStream(size);
            writer = new BinaryWriter(buffer);
        }

        public void WriteValueSafe(ulong value) => writer.Write(value);

        public void WriteValueSafe(int value) => writer.Write(value);

        internal byte[] ToArray() => buffer.ToArray();

        public void Dispose() => writer.Dispose();
    }

    public class FastBufferReader
    {
        private readonly BinaryReader reader;

        internal FastBufferReader(byte[] payload)
        {
            reader = new BinaryReader(new MemoryStream(payload));
        }

        /// <summary>
        /// Reading past the end throws an EndOfStreamException from BinaryReader here, whereas real
        /// Netcode's ReadValueSafe throws an OverflowException.
        /// </summary>
        public void ReadValueSafe(out ulong value) => value = reader.ReadUInt64();

        public void ReadValueSafe(out int value) => value = reader.ReadInt32();
    }
}
