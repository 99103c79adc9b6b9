// Stand-in for Unity Netcode: peers in one process, joined by a loopback for named messages.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Unity.Collections;

namespace Unity.Netcode;

public enum NetworkDelivery { ReliableSequenced }

// One peer a player's game; Singleton is the one running now.
public class NetworkManager
{
    public const ulong ServerClientId = 0;
    public static NetworkManager Singleton;
    internal static readonly Dictionary<ulong, NetworkManager> peers = new();

    public readonly ulong LocalClientId;
    public readonly CustomMessagingManager CustomMessagingManager;
    public bool IsListening = true;
    public bool IsServer => LocalClientId == ServerClientId;

    public NetworkManager(ulong clientId)
    {
        LocalClientId = clientId;
        CustomMessagingManager = new CustomMessagingManager(this);
        peers[clientId] = this;
    }
}

public class CustomMessagingManager
{
    public delegate void HandleNamedMessageDelegate(ulong senderClientId, FastBufferReader messagePayload);

    private readonly NetworkManager owner;
    private readonly Dictionary<string, HandleNamedMessageDelegate> handlers = new();

    internal CustomMessagingManager(NetworkManager owner) => this.owner = owner;

    public void RegisterNamedMessageHandler(string name, HandleNamedMessageDelegate callback) => handlers[name] = callback;
    public void UnregisterNamedMessageHandler(string name) => handlers.Remove(name);

    /// <summary>
    /// The delivery mode is ignored, and the handler runs at once inside this call. Unity Netcode
    /// instead queues the message for its transport.
    /// </summary>
    public void SendNamedMessage(string name, ulong clientId, FastBufferWriter stream, NetworkDelivery delivery) =>
        Deliver(NetworkManager.peers[clientId], name, stream);

    public void SendNamedMessageToAll(string name, FastBufferWriter stream, NetworkDelivery delivery)
    {
        foreach (var peer in NetworkManager.peers.Values.Where(p => p != owner).ToList()) Deliver(peer, name, stream);
    }

    private void Deliver(NetworkManager target, string name, FastBufferWriter stream)
    {
        if (!target.CustomMessagingManager.handlers.TryGetValue(name, out var handler)) return;
        var running = NetworkManager.Singleton;
        NetworkManager.Singleton = target;
        try { handler(owner.LocalClientId, new FastBufferReader(stream.bytes.ToArray())); }
        finally { NetworkManager.Singleton = running; }
    }
}

public class FastBufferWriter : IDisposable
{
    internal readonly List<byte> bytes = new();
    /// <summary>
    /// Size and allocator are ignored and the list grows freely, whereas Unity Netcode's writer
    /// holds only the size given.
    /// </summary>
    public FastBufferWriter(int size, Allocator allocator) { }
    public void WriteValueSafe<T>(ref T value) where T : unmanaged => bytes.AddRange(MemoryMarshal.AsBytes(new ReadOnlySpan<T>(ref value)).ToArray());
    public void Dispose() { }
}

public class FastBufferReader
{
    private readonly byte[] bytes;
    private int read;
    internal FastBufferReader(byte[] bytes) => this.bytes = bytes;

    public void ReadValueSafe<T>(out T value) where T : unmanaged
    {
        value = MemoryMarshal.Read<T>(bytes.AsSpan(read));
        read += Unsafe.SizeOf<T>();
    }
}
