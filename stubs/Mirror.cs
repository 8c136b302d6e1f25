// Stand-in for Mirror networking in host mode: the host's own client reaches the server over a local
// connection, and other players are remote connections in this process whose replies are kept.
// Every message goes through Writer<T>/Reader<T> over real bytes.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Mirror
{
    public interface NetworkMessage { }
    public static class Channels { public const int Reliable = 0; }
    public static class Writer<T> { public static Action<NetworkWriter, T> write; }
    public static class Reader<T> { public static Func<NetworkReader, T> read; }

    public sealed class NetworkWriter
    {
        readonly MemoryStream stream = new MemoryStream(); readonly BinaryWriter writer;
        public NetworkWriter() { writer = new BinaryWriter(stream); }
        public void WriteString(string value) { writer.Write(value != null); if (value != null) writer.Write(value); }
        public void WriteDouble(double value) => writer.Write(value);
        public void WriteBool(bool value) => writer.Write(value);
        public byte[] ToArray() { writer.Flush(); return stream.ToArray(); }
        /// <summary>A message's bytes: its type's name, then what its Writer writes.</summary>
        internal static byte[] Pack<T>(T message) { var w = new NetworkWriter(); w.WriteString(typeof(T).FullName); Writer<T>.write(w, message); return w.ToArray(); }
    }

    public sealed class NetworkReader
    {
        readonly BinaryReader reader;
        public NetworkReader(byte[] bytes) { reader = new BinaryReader(new MemoryStream(bytes)); }
        public string ReadString() => reader.ReadBoolean() ? reader.ReadString() : null;
        public double ReadDouble() => reader.ReadDouble();
        public bool ReadBool() => reader.ReadBoolean();
    }

    public sealed class NetworkConnectionToClient
    {
        static int nextId;
        readonly List<byte[]> received = new List<byte[]>();
        public readonly int connectionId = nextId++;
        public bool isAuthenticated = true;
        public NetworkIdentity identity;
        internal bool isLocal;
        /// <summary>
        /// channelId is ignored here, and each message is handled before Send returns. Mirror
        /// routes messages through its transport, and handles the host's own connection from a
        /// queue in a later update.
        /// </summary>
        public void Send<T>(T message, int channelId = Channels.Reliable) where T : struct, NetworkMessage
        {
            byte[] bytes = NetworkWriter.Pack(message);
            if (isLocal) NetworkClient.Receive(bytes); else received.Add(bytes);
        }
        /// <summary>The last message of type T that this remote player received, read back from its bytes.</summary>
        public T? LastReceived<T>() where T : struct, NetworkMessage
        {
            foreach (byte[] bytes in Enumerable.Reverse(received))
            {
                var reader = new NetworkReader(bytes);
                if (reader.ReadString() == typeof(T).FullName) return Reader<T>.read(reader);
            }
            return null;
        }
        /// <summary>Sends a request to the server on this remote player's behalf.</summary>
        public void SendToServer<T>(T message) where T : struct, NetworkMessage => NetworkServer.Receive(this, NetworkWriter.Pack(message));
    }

    public static class NetworkServer
    {
        static readonly Dictionary<string, (Action<NetworkConnectionToClient, NetworkReader> handle, bool auth)> handlers = new Dictionary<string, (Action<NetworkConnectionToClient, NetworkReader>, bool)>();
        public static bool active { get; internal set; }
        public static readonly Dictionary<int, NetworkConnectionToClient> connections = new Dictionary<int, NetworkConnectionToClient>();
        public static NetworkConnectionToClient localConnection { get; internal set; }
        public static void ReplaceHandler<T>(Action<NetworkConnectionToClient, T> handler, bool requireAuthentication = true) where T : struct, NetworkMessage =>
            handlers[typeof(T).FullName] = ((conn, reader) => handler(conn, Reader<T>.read(reader)), requireAuthentication);
        internal static void Shutdown() { active = false; localConnection = null; handlers.Clear(); }
        internal static void Receive(NetworkConnectionToClient conn, byte[] bytes)
        {
            var reader = new NetworkReader(bytes);
            if (active && connections.ContainsValue(conn) && handlers.TryGetValue(reader.ReadString(), out var handler) && (conn.isAuthenticated || !handler.auth)) handler.handle(conn, reader);
        }
    }

    public static class NetworkClient
    {
        static readonly Dictionary<string, Action<NetworkReader>> handlers = new Dictionary<string, Action<NetworkReader>>();
        public static bool active { get; internal set; }
        public static bool isConnected { get; internal set; }
        public static void ReplaceHandler<T>(Action<T> handler, bool requireAuthentication = true) where T : struct, NetworkMessage =>
            handlers[typeof(T).FullName] = reader => handler(Reader<T>.read(reader));
        internal static void Shutdown() => handlers.Clear();
        /// <summary>
        /// Without a connection the message is dropped silently, where Mirror logs an error.
        /// </summary>
        public static void Send<T>(T message, int channelId = Channels.Reliable) where T : struct, NetworkMessage { if (isConnected) NetworkServer.Receive(NetworkServer.localConnection, NetworkWriter.Pack(message)); }
        internal static void Receive(byte[] bytes)
        {
            var reader = new NetworkReader(bytes);
            if (isConnected && handlers.TryGetValue(reader.ReadString(), out var handler)) handler(reader);
        }
    }

    public static class NetworkTime { public static double time => Time.unscaledTimeAsDouble; }

    public sealed class NetworkIdentity : Behaviour { public bool isLocalPlayer; }
    public class NetworkBehaviour : MonoBehaviour { public bool isLocalPlayer => GetComponent<NetworkIdentity>()?.isLocalPlayer ?? false; }

    public class NetworkManager : MonoBehaviour
    {
        public static NetworkManager singleton;
        private void Awake() => singleton = this;
        public void StartHost()
        {
            NetworkServer.active = true; OnStartServer();
            NetworkServer.localConnection = new NetworkConnectionToClient { isLocal = true };
            NetworkServer.connections[NetworkServer.localConnection.connectionId] = NetworkServer.localConnection;
            NetworkClient.active = NetworkClient.isConnected = true; OnClientConnect();
        }
        public void StopHost()
        {
            OnStopClient(); NetworkClient.active = NetworkClient.isConnected = false;
            foreach (var conn in NetworkServer.connections.Values.ToList()) Disconnect(conn);
            NetworkServer.Shutdown(); NetworkClient.Shutdown();
        }
        /// <summary>A remote player connects to this host.</summary>
        public NetworkConnectionToClient Connect() { var conn = new NetworkConnectionToClient(); NetworkServer.connections[conn.connectionId] = conn; OnServerAddPlayer(conn); return conn; }
        public void Disconnect(NetworkConnectionToClient conn) { NetworkServer.connections.Remove(conn.connectionId); if (conn.identity != null) Destroy(conn.identity.gameObject); }
        public virtual void OnStartServer() { }
        /// <summary>
        /// This calls OnServerAddPlayer for the host at once. Mirror's default instead readies the
        /// client and asks the server, by message, to add a player.
        /// </summary>
        public virtual void OnClientConnect() => OnServerAddPlayer(NetworkServer.localConnection);
        public virtual void OnStopClient() { }
        public virtual void OnServerAddPlayer(NetworkConnectionToClient conn) { }
        public virtual void OnServerSceneChanged(string sceneName) { }
        /// <summary>
        /// The scene loads synchronously and OnServerSceneChanged runs at once. Mirror instead
        /// loads the scene asynchronously, tells clients to change scene, and calls
        /// OnServerSceneChanged only after loading ends.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void ServerChangeScene(string newSceneName) { SceneManager.LoadScene(newSceneName); OnServerSceneChanged(newSceneName); }
    }
}
