/*
 * Serializable, read-only pair of owner and name; Scanner results are lists of these.
 */
using System;
namespace Alvolia
{
    [Serializable]
    public class LocalRecords
    {
        public LocalRecords(String owner, String name)
        {
            Owner = owner;
            Name = name;
        }
        public String Owner { get; }
        public String Name { get; }
    }
}
