// Stand-in for UnityEngine.Networking: one player hosts, so the server is always active; the
// writer and reader carry a state's extra values through a plain queue.
using System.Collections.Generic;

namespace UnityEngine.Networking
{
    public static class NetworkServer
    {
        public static bool active => true;
    }

    public class NetworkWriter
    {
        internal readonly Queue<object> values = new Queue<object>();
        public void Write(byte value) => values.Enqueue(value);
        public void Write(bool value) => values.Enqueue(value);
        public void Write(GameObject value) => values.Enqueue(value);
    }

    public class NetworkReader
    {
        private readonly Queue<object> values;
        public NetworkReader(NetworkWriter writer) { values = new Queue<object>(writer.values); }
        public byte ReadByte() => (byte)values.Dequeue();
        public bool ReadBoolean() => (bool)values.Dequeue();
        public GameObject ReadGameObject() => (GameObject)values.Dequeue();
    }
}

namespace Unity
{
    // The mod names this namespace in a using; nothing in it is called.
    internal static class Namespace { }
}
