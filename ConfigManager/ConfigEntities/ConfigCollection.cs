/*
 * A List<T> whose equality compares items in order, so two collections with the same items in the
 * same sequence count as equal.
 */
using System.Collections.Generic;
using System.Linq;

namespace ConfigManager.ConfigEntities
{
    /// <summary>
    /// A setting holding a list of entries, compared by value.
    /// </summary>
    public class ConfigCollection<T> : List<T>
    {
        public ConfigCollection()
        {
        }

        public ConfigCollection(IEnumerable<T> items) : base(items)
        {
        }

        public static ConfigCollection<T> CreateEmpty()
        {
            return new ConfigCollection<T>();
        }

        public override bool Equals(object obj)
        {
            return obj is ConfigCollection<T> other && this.SequenceEqual(other);
        }

        public override int GetHashCode()
        {
            // Hashes the joined text from ToString, so items 1 and 2 hash the string "{ 1 }, { 2
            // }".
            return ToString().GetHashCode();
        }

        public override string ToString()
        {
            return string.Join(", ", this.Select(item => "{ " + item + " }"));
        }
    }
}
