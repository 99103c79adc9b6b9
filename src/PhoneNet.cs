/*
 * Sends phone events to every player over a Netcode named custom message that carries a one-byte
 * kind and a position. A host sends the message to all players and runs the event itself; a client
 * sends it only to the host, which sends it on to all players and runs it, and every receiver runs
 * it. Register must run before any message can arrive, and StartOfRound.Awake calls it for each
 * round.
 */
using System;
using Unity.Netcode;
using UnityEngine;
using static EmergencyPhone.EmergencyPhonePlugin;

namespace EmergencyPhone
{
    /// <summary>
    /// Co-op sync for phone events other than the plain call. The exploding phone is
    /// sent through the host to every player, and each of them spawns the explosion.
    /// </summary>
    internal static class PhoneNet
    {
        /// <summary>
        /// Serialized as a single byte. Run uses the kind only in its log lines.
        /// </summary>
        internal enum Kind : byte { Explode }

        private const string MessageName = "EmergencyPhone.Event";
        /// <summary>
        /// Passed to Landmine.SpawnExplosion as its kill and damage ranges.
        /// </summary>
        private const float KillRange = 5.7f;
        private const float DamageRange = 6f;

        /// <summary>Registers the message handler once the network manager is up.</summary>
        internal static void Register()
        {
            NetworkManager nm = NetworkManager.Singleton;
            if (nm == null || nm.CustomMessagingManager == null) return;
            // Unregistering first means repeated Register calls leave exactly one handler.
            nm.CustomMessagingManager.UnregisterNamedMessageHandler(MessageName);
            nm.CustomMessagingManager.RegisterNamedMessageHandler(MessageName, Receive);
        }

        /// <summary>Host: runs and forwards to clients. Client: asks the host to run and forward it.</summary>
        internal static void Broadcast(Kind kind, Vector3 position)
        {
            Log.LogInfo($"Broadcast {kind}.");
            NetworkManager nm = NetworkManager.Singleton;
            // With no active network session the event runs only locally.
            if (nm == null || !nm.IsListening || nm.CustomMessagingManager == null)
            {
                Run(kind, position);
                return;
            }
            using (FastBufferWriter writer = Write(kind, position))
            {
                if (nm.IsServer)
                {
                    nm.CustomMessagingManager.SendNamedMessageToAll(MessageName, writer, NetworkDelivery.ReliableSequenced);
                    Run(kind, position);
                }
                else
                {
                    // The sending client does not run the event here; it runs when the host's copy
                    // comes back to it.
                    nm.CustomMessagingManager.SendNamedMessage(MessageName, NetworkManager.ServerClientId, writer, NetworkDelivery.ReliableSequenced);
                }
            }
        }

        private static FastBufferWriter Write(Kind kind, Vector3 position)
        {
            // 16 bytes holds the 1-byte kind plus a 12-byte Vector3. Callers dispose the Temp
            // writer through using.
            FastBufferWriter writer = new FastBufferWriter(16, Unity.Collections.Allocator.Temp);
            byte raw = (byte)kind;
            writer.WriteValueSafe(ref raw);
            writer.WriteValueSafe(ref position);
            return writer;
        }

        private static void Receive(ulong senderId, FastBufferReader reader)
        {
            // Fields are read in the same order Write wrote them.
            reader.ReadValueSafe(out byte raw);
            reader.ReadValueSafe(out Vector3 position);
            NetworkManager nm = NetworkManager.Singleton;
            // A host receiving a client's request sends it on to all players, then runs it; a
            // client receiving the host's copy only runs it.
            if (nm != null && nm.IsServer)
            {
                using (FastBufferWriter writer = Write((Kind)raw, position))
                {
                    nm.CustomMessagingManager.SendNamedMessageToAll(MessageName, writer, NetworkDelivery.ReliableSequenced);
                }
            }
            Run((Kind)raw, position);
        }

        /// <summary>Runs on every client.</summary>
        private static void Run(Kind kind, Vector3 position)
        {
            Log.LogInfo($"Running {kind}.");
            try
            {
                Landmine.SpawnExplosion(position, true, KillRange, DamageRange);
            }
            catch (Exception e)
            {
                Log.LogWarning($"Couldn't run phone event {kind}: {e.Message}");
            }
        }
    }
}
