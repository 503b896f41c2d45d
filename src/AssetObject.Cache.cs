/*
 * Caches AssetObject instances for lookup by AssetGuid and, when the asset has a path, also by
 * path. Each index is a private AssetDictionary, a chained hash table where writers serialize on a
 * lock and readers walk the arrays without locking. AddToCache registers the guid first and adds
 * the path only when that guid was new. RemoveFromCache undoes the same two steps and asserts that
 * the path entry holds the very object removed by guid, which keeps both indexes in step while all
 * changes go through these two methods.
 */
namespace Quantum
{
  using System;
  using System.Collections.Generic;
  using System.Runtime.CompilerServices;
  using Quantum.Collections;

  class AssetObjectCache
  {
    private readonly AssetDictionary<AssetGuid, AssetObject> _byGuidCache = new AssetDictionary<AssetGuid, AssetObject>();
    private readonly AssetDictionary<String, AssetObject> _byPathCache = new AssetDictionary<string, AssetObject>();

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public Boolean TryGet(AssetGuid guid, out AssetObject obj)
    {
      return _byGuidCache.TryGet(guid, out obj);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public Boolean TryGet(String path, out AssetObject obj)
    {
      return _byPathCache.TryGet(path, out obj);
    }

    public void AddToCache(AssetObject asset)
    {
      // A guid already present leaves both indexes untouched, so a repeated add never reaches the
      // path index.
      if (_byGuidCache.TryAdd(asset.Guid, asset) == false)
      {
        // native asset, already in cache
        return;
      }
      else
      {
        if (asset.HasPath == false)
        {
          // no path, return
          return;
        }
        
        var success = _byPathCache.TryAdd(asset.Path, asset);
        // Two assets with different guids but the same path trip this assert.
        Assert.Always(success, success);
      }
    }

    public void RemoveFromCache(AssetGuid guid)
    {
      if (_byGuidCache.TryRemove(guid, out var asset) == false)
      {
        // ok, probably NativeAsset
        return;
      }
      
      Assert.Always(asset.IsNotNull(), asset);

      if (asset.HasPath == false)
      {
        // no path, don't bother removing anything else
        return;
      }
      
      var b = _byPathCache.TryRemove(asset.Path, out var entry);
      Assert.Always(b, b);
      // The path entry must be the same instance that was stored under the guid.
      Assert.Always(ReferenceEquals(asset, entry), asset, entry);
    }

    /// <summary>
    /// Hash table that keeps entries in one array chained by index. Slot 0 is never handed out, so
    /// 0 marks both an empty bucket and the end of a chain, which is why Count starts at 1.
    /// </summary>
    private class AssetDictionary<K, V> where K : IEquatable<K> where V : class
    {
      /// <summary>
      /// Snapshot of the table. Expand replaces the whole object, so a reader holding an older
      /// State still sees arrays that match its Capacity.
      /// </summary>
      private class State
      {
        /// <summary>
        /// FreeHead heads a list of removed slots linked through Entry.Next, FreeCount counts them,
        /// and Count is the next slot never used.
        /// </summary>
        public Int32 FreeHead;
        public Int32 FreeCount;
        public Int32 Count;
        public Int32 Capacity;
        public Int32[] Buckets;
        public Entry[] Entries;
      }

      private struct Entry
      {
        public K Key;
        public V Value;
        /// <summary>
        /// Full hash kept so Expand can rebucket without calling GetHashCode again.
        /// </summary>
        public UInt32 Hash;
        public Int32 Next;
      }

      private Object _lock;
      /// <summary>
      /// Held as object so it can be swapped with Interlocked.Exchange and read with Volatile.Read.
      /// </summary>
      private Object _state;

      public AssetDictionary() : this(32)
      {
      }

      public AssetDictionary(Int32 capacity)
      {
        capacity = QCollectionsUtils.GetNextPrime(capacity);
        _lock = new Object();
        _state = new State()
        {
          Count    = 1,
          Capacity = capacity,
          Buckets  = new Int32[capacity],
          Entries  = new Entry[capacity],
        };
      }

      public Boolean TryGet(K key, out V value)
      {
        var state   = (State)_state;
        var hash    = (UInt32)key.GetHashCode();
        // With a capacity of 37, a hash of 100 lands in bucket 100 % 37 = 26.
        var bucket  = hash % (UInt32)state.Capacity;
        var i       = state.Buckets[bucket];
        var expired = false;
        // The walk takes no lock, so a miss can come from an Add that published a new chain head
        // or an Expand that swapped the state after the reads above. On a miss the state and
        // bucket head are read once more, and the chain is walked a second time only if either
        // changed.
        while (true)
        {
          while (i != 0)
          {
            if (state.Entries[i].Key.Equals(key))
            {
              value = state.Entries[i].Value;
              return true;
            }

            i = state.Entries[i].Next;
          }

          if (expired)
          {
            value = null;
            return false;
          }
          else
          {
            expired = true;
            
            // refresh state and bucket index
            var newState     = (State)System.Threading.Volatile.Read(ref _state);
            var newI         = System.Threading.Volatile.Read(ref state.Buckets[bucket]);

            if (newState == state && i == newI)
            {
              break;
            }

            state   = newState;
            i       = newI;
          }
        }

        value = null;
        return false;
      }

      public Boolean TryAdd(K key, V value)
      {
        return Add(key, value, true);
      }

      private Boolean Add(K key, V value, Boolean attempt)
      {
        lock (_lock)
        {
          var state = (State)_state;
          // The duplicate check runs under the same lock as every insert and removal.
          if (TryExists(state, key) == true)
          {
            if (attempt == true)
            {
              return false;
            }
            else
            {
              throw new ArgumentException("Key already exists");
            }
          }

          int i;
          // Freed slots are reused before any new slot is taken.
          if (state.FreeCount > 0)
          {
            Assert.Check(state.FreeHead != 0); 
            i = state.FreeHead;
            state.FreeHead = state.Entries[i].Next;
            --state.FreeCount;
          }
          else
          {
            // Growth happens only when the free list is empty, so every slot from 1 to Count-1 is
            // live when Expand runs.
            if (state.Count == state.Capacity)
            {
              Expand(state);
              // Expand published a new State, so writing continues into its arrays, not the old
              // ones.
              state = (State)_state;
            }

            i = state.Count++;
          }

          var hash = (UInt32)key.GetHashCode();
          var bucket = hash % (UInt32)state.Capacity;
          state.Entries[i].Hash = hash;
          // New entries go to the head of their bucket's chain.
          state.Entries[i].Next = state.Buckets[bucket];
          state.Entries[i].Key = key;
          state.Entries[i].Value = value;
          // The barrier makes all entry fields visible before the bucket points at the entry, so a
          // lock-free TryGet never follows a half-filled entry.
          System.Threading.Interlocked.MemoryBarrier();
          System.Threading.Interlocked.Exchange(ref state.Buckets[bucket], i);
          return true;
        }
      }

      public Boolean TryRemove(K key, out V value)
      {
        lock (_lock)
        {
          var state  = (State)_state;
          var hash   = (UInt32)key.GetHashCode();
          var bucket = hash % (UInt32)state.Capacity;
          var i      = state.Buckets[bucket];
          var last   = 0;
          while (i != 0)
          {
            if (state.Entries[i].Key.Equals(key))
            {
              // A match at the chain head is unlinked through the bucket, any other through the
              // previous entry.
              if (last == 0)
              {
                state.Buckets[bucket] = state.Entries[i].Next;
              }
              else
              {
                state.Entries[last].Next = state.Entries[i].Next;
              }

              value                      = state.Entries[i].Value;
              // The slot is cleared so it drops its key and value, then pushed onto the free list
              // through its Next field.
              state.Entries[i]           = default;
              state.Entries[i].Next      = state.FreeHead;
              ++state.FreeCount;
              state.FreeHead             = i;
              return true;
            }

            last = i;
            i    = state.Entries[i].Next;
          }

          value = null;
          return false;
        }
      }

      private Boolean TryExists(State state, K key)
      {
        var hash   = (UInt32)key.GetHashCode();
        var bucket = hash % (UInt32)state.Capacity;
        var i      = System.Threading.Thread.VolatileRead(ref state.Buckets[bucket]);
        while (i != 0)
        {
          if (state.Entries[i].Key.Equals(key))
          {
            return true;
          }

          i = state.Entries[i].Next;
        }

        return false;
      }

      private void Expand(State state)
      {
        // The next prime must be larger than the current capacity or the table could not grow.
        var newCapacity = QCollectionsUtils.GetNextPrime(state.Capacity);
        Assert.Check(newCapacity > state.Capacity);

        var buckets = new Int32[newCapacity];
        var entries = new Entry[newCapacity];

        Array.Copy(state.Entries, 0, entries, 0, state.Capacity);

        // Indexes start at 1 because 0 is the sentinel. Since every slot below Count is live here,
        // the new State leaves FreeHead and FreeCount at zero.
        for (var i = 1; i < state.Count; i++)
        {
          var bucket = entries[i].Hash % newCapacity;
          entries[i].Next = buckets[bucket];
          buckets[bucket] = i;
        }

        System.Threading.Interlocked.MemoryBarrier();
        System.Threading.Interlocked.Exchange(ref _state, new State()
        {
          Buckets  = buckets,
          Entries  = entries,
          Capacity = newCapacity,
          Count    = state.Count,
        });
      }

      public IEnumerable<K> Keys
      {
        get
        {
          // The lock stays held across each yield, so inserts and removals block until enumeration
          // ends or the enumerator is disposed.
          lock (_lock)
          {
            var state   = (State)_state;
            var buckets = state.Buckets;

            for (var j = 0; j < buckets.Length; j++)
            {
              var i = buckets[j];

              while (i != 0)
              {
                yield return state.Entries[i].Key;
                i = state.Entries[i].Next;
              }
            }
          }
        }
      }

      public IEnumerable<V> Values
      {
        get
        {
          lock (_lock)
          {
            var state   = (State)_state;
            var buckets = state.Buckets;

            for (var j = 0; j < buckets.Length; j++)
            {
              var i = buckets[j];

              while (i != 0)
              {
                yield return state.Entries[i].Value;
                i = state.Entries[i].Next;
              }
            }
          }
        }
      }
    }
  }
}
