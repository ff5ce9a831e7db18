/*
 * Abstract base for scans that gather LocalRecords into Rezultati. Subclasses supply Count, Delete
 * and Rezultati, and may override Analyse, whose base version finds nothing and returns true.
 */
using System;
using System.Collections.Generic;
namespace Alvolia
{
    [Serializable]
    public abstract class Scanner
    {
        public Int32 EventOnEvery;
        public List<String> ExcludedList = new List<String>();
        // Raised on every EventOnEvery-th item found; a handler that answers false stops the scan.
        public event Func<int, bool> ItemCollected;
        public virtual bool Analyse()
        {
            return true;
        }
        public abstract int Delete();
        public abstract int Count { get; }
        public virtual void Clear()
        {
            Rezultati.Clear();
        }
        public abstract List<LocalRecords> Rezultati { get; }
        protected bool OnItemCollected(int count)
        {
            var handler = ItemCollected;
            // With EventOnEvery at 5, counts 5, 10 and 15 reach the handler, and every other count
            // returns true at once.
            if (handler == null || count % EventOnEvery != 0)
                return true;
            return handler(count);
        }
    }
}
