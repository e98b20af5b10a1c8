// Stand-in for R2API: content additions that the game load indexes, the stat hook that
// CharacterBody.RecalculateStats applies, language tokens that Language.GetString returns, and
// network messages written to bytes and delivered to the server.
using System;
using System.Collections.Generic;
using RoR2;
using UnityEngine.Networking;

namespace R2API
{
    public static class ContentAddition
    {
        internal static readonly List<BuffDef> buffDefs = new List<BuffDef>();

        public static bool AddBuffDef(BuffDef buffDef)
        {
            buffDefs.Add(buffDef);
            return true;
        }
    }

    public static class RecalculateStatsAPI
    {
        public class StatHookEventArgs
        {
            public float attackSpeedMultAdd;
        }

        public delegate void StatHookEventHandler(CharacterBody sender, StatHookEventArgs args);

        public static event StatHookEventHandler GetStatCoefficients;

        internal static StatHookEventArgs Collect(CharacterBody body)
        {
            var args = new StatHookEventArgs();
            GetStatCoefficients?.Invoke(body, args);
            return args;
        }
    }

    public static class LanguageAPI
    {
        public static void Add(Dictionary<string, string> tokens)
        {
            foreach (var token in tokens) { Language.strings[token.Key] = token.Value; }
        }
    }
}

namespace R2API.Networking
{
    [Flags]
    public enum NetworkDestination : byte { Clients = 1, Server = 2 }

    public static class NetworkingAPI
    {
        internal static readonly HashSet<Type> messageTypes = new HashSet<Type>();

        public static bool RegisterMessageType<TMessage>() where TMessage : Interfaces.INetMessage, new() =>
            messageTypes.Add(typeof(TMessage));
    }
}

namespace R2API.Networking.Interfaces
{
    public interface INetMessage
    {
        void Serialize(NetworkWriter writer);
        void Deserialize(NetworkReader reader);
        void OnReceived();
    }

    public static class NetMessageExtensions
    {
        // The message crosses as bytes: the server side reads a new message of the registered type.
        public static void Send(this INetMessage message, NetworkDestination destination)
        {
            var type = message.GetType();
            if (!NetworkingAPI.messageTypes.Contains(type))
            {
                throw new InvalidOperationException($"Network message type {type} is not registered.");
            }
            var writer = new NetworkWriter();
            message.Serialize(writer);
            // In this stub a message meant only for clients is written but never delivered; R2API
            // sends it over the network.
            if ((destination & NetworkDestination.Server) == 0) { return; }
            var received = (INetMessage)Activator.CreateInstance(type);
            received.Deserialize(new NetworkReader(writer.ToArray()));
            bool wasServer = NetworkServer.active;
            NetworkServer.active = true;
            try { received.OnReceived(); }
            finally { NetworkServer.active = wasServer; }
        }
    }
}
