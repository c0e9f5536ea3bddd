// Stand-in for GH_IO (not the real SDK): a key-value chunk that objects write to and read from,
// with only the members the Orca plug-in calls.
using System.Collections.Generic;

namespace GH_IO.Serialization
{
    public interface GH_IWriter
    {
        void SetInt32(string itemName, int itemValue);
        void SetDouble(string itemName, double itemValue);
        void SetString(string itemName, string itemValue);
        void SetBoolean(string itemName, bool itemValue);
        GH_IWriter CreateChunk(string chunkName, int chunkIndex);
    }

    public interface GH_IReader
    {
        bool TryGetInt32(string itemName, ref int itemValue);
        bool TryGetDouble(string itemName, ref double itemValue);
        bool TryGetString(string itemName, ref string itemValue);
        bool ItemExists(string itemName);
        bool GetBoolean(string itemName);
        GH_IReader FindChunk(string chunkName, int chunkIndex);
    }

    /// <summary>Named values and indexed child chunks; a Try* call leaves the ref untouched when the item is absent.</summary>
    public sealed class GH_Chunk : GH_IWriter, GH_IReader
    {
        readonly Dictionary<string, object> _items = new Dictionary<string, object>();
        readonly Dictionary<string, GH_Chunk> _chunks = new Dictionary<string, GH_Chunk>();

        public GH_Chunk(string name) { Name = name; }

        public string Name { get; }

        public void SetInt32(string itemName, int itemValue) => _items[itemName] = itemValue;
        public void SetDouble(string itemName, double itemValue) => _items[itemName] = itemValue;
        public void SetString(string itemName, string itemValue) => _items[itemName] = itemValue;
        public void SetBoolean(string itemName, bool itemValue) => _items[itemName] = itemValue;

        public GH_IWriter CreateChunk(string chunkName, int chunkIndex)
            => _chunks[chunkName + ":" + chunkIndex] = new GH_Chunk(chunkName);

        public bool TryGetInt32(string itemName, ref int itemValue) => TryGet(itemName, ref itemValue);
        public bool TryGetDouble(string itemName, ref double itemValue) => TryGet(itemName, ref itemValue);
        public bool TryGetString(string itemName, ref string itemValue) => TryGet(itemName, ref itemValue);
        public bool ItemExists(string itemName) => _items.ContainsKey(itemName);

        /// <summary>Throws when the item is absent or not a boolean; check with ItemExists first.</summary>
        public bool GetBoolean(string itemName) => (bool)_items[itemName];

        public GH_IReader FindChunk(string chunkName, int chunkIndex)
            => _chunks.TryGetValue(chunkName + ":" + chunkIndex, out var chunk) ? chunk : null;

        bool TryGet<T>(string itemName, ref T value)
        {
            if (!_items.TryGetValue(itemName, out object v) || !(v is T t)) return false;
            value = t;
            return true;
        }
    }
}
