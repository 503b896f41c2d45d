/*
 * Hash set that takes a lock on its inner set around every add, remove and snapshot.
 */
using System.Collections.Generic;
using System.Linq;

namespace Quantum {
    
    [System.Obsolete]
    [LastSupportedVersion("3.0")]
    internal class SynchonizedSet<T> {
        private readonly HashSet<T> _values = new HashSet<T>();

        public T[] Values {
            get {
                lock (_values) {
                    // Returns a copy, so callers can iterate it while other threads keep changing
                    // the set.
                    return _values.ToArray();
                }
            }
        }
        
        public void Add(T value) {
            lock (_values) {
                _values.Add(value);
            }
        }

        public void Remove(T value) {
            lock (_values) {
                _values.Remove(value);
            }
        }
    }
}
