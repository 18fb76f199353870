/*
 * A list with a key set once at construction, usable wherever an IGrouping is expected, starting
 * empty, with a capacity or pre-filled.
 */
namespace PelraRio.Classes.ClassModels
{
    public class GroupObject<TKey, TElement> : List<TElement>, IGrouping<TKey, TElement>
    {
        public TKey Key { get; private set; }

        public GroupObject(TKey key) { this.Key = key; }

        public GroupObject(TKey key, int capacity) : base(capacity) { this.Key = key; }

        public GroupObject(TKey key, IEnumerable<TElement> collection) : base(collection) { this.Key = key; }
    }
}
