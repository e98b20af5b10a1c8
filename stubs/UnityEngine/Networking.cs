// Stand-in for Unity's networking (UnityEngine.Networking): object ids, byte writers and readers, and
// the server's table of objects. The host plays the server; a test plays a client by setting
// NetworkServer.active to false.
using System.Collections.Generic;
using System.IO;

namespace UnityEngine.Networking
{
    public struct NetworkInstanceId
    {
        public uint Value;
        public NetworkInstanceId(uint value) { Value = value; }
    }

    public class NetworkWriter
    {
        private readonly MemoryStream stream = new MemoryStream();
        private readonly BinaryWriter writer;
        public NetworkWriter() { writer = new BinaryWriter(stream); }
        public void Write(NetworkInstanceId value) => writer.Write(value.Value);
        public byte[] ToArray() => stream.ToArray();
    }

    public class NetworkReader
    {
        private readonly BinaryReader reader;
        public NetworkReader(byte[] buffer) { reader = new BinaryReader(new MemoryStream(buffer)); }
        public NetworkInstanceId ReadNetworkId() => new NetworkInstanceId(reader.ReadUInt32());
    }

    public static class NetworkServer
    {
        public static bool active = true;
        private static readonly Dictionary<uint, GameObject> objects = new Dictionary<uint, GameObject>();

        // Stand-in only: gives a new object its id.
        public static NetworkInstanceId Spawn(GameObject obj)
        {
            var id = new NetworkInstanceId((uint)objects.Count + 1);
            objects[id.Value] = obj;
            return id;
        }

        public static GameObject FindLocalObject(NetworkInstanceId netId) =>
            objects.TryGetValue(netId.Value, out var obj) ? obj : null;
    }
}
