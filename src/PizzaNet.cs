using System;
using System.IO;
using Unity.Collections;
using Unity.Netcode;

namespace PoisonMysteryPizza
{
    /// <summary>
    /// The mod's one named message. Every op travels in it as a length-prefixed byte array whose
    /// first byte is the op; PizzaManager.HandleMessage reads the rest.
    /// </summary>
    internal static class PizzaNet
    {
        private const string MessageName = "PoisonMysteryPizza";

        /// <summary>
        /// The messaging manager the handler is registered on. A new session brings a new one, so
        /// comparing against it tells whether this session has registered yet.
        /// </summary>
        private static CustomMessagingManager _registeredOn;

        public static bool IsServer => NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer;

        /// <summary>
        /// True only on the call that registered the handler, so the caller can do its
        /// once-per-session work then. False while there is no network yet.
        /// </summary>
        public static bool EnsureRegistered()
        {
            NetworkManager nm = NetworkManager.Singleton;
            if (nm == null || nm.CustomMessagingManager == null || _registeredOn == nm.CustomMessagingManager)
            {
                return false;
            }
            nm.CustomMessagingManager.RegisterNamedMessageHandler(MessageName, Receive);
            _registeredOn = nm.CustomMessagingManager;
            return true;
        }

        /// <summary>Lets the next session register again.</summary>
        public static void Forget()
        {
            try
            {
                if (_registeredOn != null) _registeredOn.UnregisterNamedMessageHandler(MessageName);
            }
            catch (Exception e)
            {
                Plugin.Log.LogDebug($"Unregistering the message handler failed: {e.Message}");
            }
            _registeredOn = null;
        }

        private static void Receive(ulong sender, FastBufferReader reader)
        {
            reader.ReadValueSafe(out int length);
            byte[] data = new byte[length];
            reader.ReadBytesSafe(ref data, length);
            if (PizzaManager.Instance == null) return;
            try
            {
                PizzaManager.Instance.HandleMessage(sender, data);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"Bad pizza message from {sender}: {e.Message}");
            }
        }

        public static byte[] Build(byte op, Action<BinaryWriter> write)
        {
            using (var ms = new MemoryStream())
            using (var w = new BinaryWriter(ms))
            {
                w.Write(op);
                write?.Invoke(w);
                w.Flush();
                return ms.ToArray();
            }
        }

        public static void ToServer(byte[] data) => ToClient(NetworkManager.ServerClientId, data);

        public static void ToClient(ulong clientId, byte[] data)
        {
            NetworkManager nm = NetworkManager.Singleton;
            if (nm == null || nm.CustomMessagingManager == null) return;
            using (FastBufferWriter writer = Pack(data))
            {
                nm.CustomMessagingManager.SendNamedMessage(MessageName, clientId, writer, NetworkDelivery.ReliableSequenced);
            }
        }

        public static void ToClients(byte[] data)
        {
            NetworkManager nm = NetworkManager.Singleton;
            if (nm == null || nm.CustomMessagingManager == null || !nm.IsServer) return;
            using (FastBufferWriter writer = Pack(data))
            {
                nm.CustomMessagingManager.SendNamedMessageToAll(MessageName, writer, NetworkDelivery.ReliableSequenced);
            }
        }

        private static FastBufferWriter Pack(byte[] data)
        {
            var writer = new FastBufferWriter(data.Length + sizeof(int), Allocator.Temp);
            writer.WriteValueSafe(data.Length);
            writer.WriteBytesSafe(data);
            return writer;
        }
    }
}
