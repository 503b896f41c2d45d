namespace Quantum {
  using System;
  using System.Collections;
  using System.Collections.Generic;

  /// <summary>
  /// Immutable sorted map (an AVL tree with path copying). Add, Set and TryRemove leave the map
  /// they are called on untouched and return a new map that shares every unchanged node with it,
  /// so copying a reference copies the whole map in O(1) and readers never need a lock.
  /// Keys are ordered by Comparer&lt;K&gt;.Default (ordinal for strings), which makes Visit and the
  /// enumerator go in ascending key order on every machine.
  /// </summary>
  public sealed class PersistentMap<K, V> {
    static readonly IComparer<K> _comparer = typeof(K) == typeof(string) ? (IComparer<K>)(object)StringComparer.Ordinal : Comparer<K>.Default;

    sealed class Node {
      public readonly K    Key;
      public readonly V    Value;
      public readonly Node Left;
      public readonly Node Right;
      public readonly int  Height;

      public Node(K key, V value, Node left, Node right) {
        Key    = key;
        Value  = value;
        Left   = left;
        Right  = right;
        Height = Math.Max(HeightOf(left), HeightOf(right)) + 1;
      }
    }

    readonly Node _root;
    readonly int  _count;

    public PersistentMap() {
    }

    PersistentMap(Node root, int count) {
      _root  = root;
      _count = count;
    }

    public int Count => _count;

    /// <summary>
    /// Returns a map with the pair added. Throws if the key is already present.
    /// </summary>
    public PersistentMap<K, V> Add(K key, V value) {
      var replaced = false;
      V   old      = default;
      var root     = Insert(_root, key, value, false, ref replaced, ref old);
      return new PersistentMap<K, V>(root, _count + 1);
    }

    /// <summary>
    /// Returns a map where key maps to value. If the key was present, its previous value is passed
    /// back in oldValue; otherwise oldValue is left as it was.
    /// </summary>
    public PersistentMap<K, V> Set(K key, V value, ref V oldValue) {
      var replaced = false;
      var root     = Insert(_root, key, value, true, ref replaced, ref oldValue);
      return new PersistentMap<K, V>(root, replaced ? _count : _count + 1);
    }

    public bool TryFind(K key, out V value) {
      var node = _root;
      while (node != null) {
        var c = _comparer.Compare(key, node.Key);
        if (c == 0) {
          value = node.Value;
          return true;
        }

        node = c < 0 ? node.Left : node.Right;
      }

      value = default;
      return false;
    }

    /// <summary>
    /// Returns a map without key and passes the removed value back in removedValue, or returns
    /// null (and leaves removedValue alone) when the key is not present.
    /// </summary>
    public PersistentMap<K, V> TryRemove(K key, ref V removedValue) {
      var removed = false;
      var root    = Remove(_root, key, ref removed, ref removedValue);
      if (removed == false) {
        return null;
      }

      return new PersistentMap<K, V>(root, _count - 1);
    }

    /// <summary>
    /// Calls callback for every pair in ascending key order.
    /// </summary>
    public void Visit(Action<K, V> callback) {
      foreach (var pair in this) {
        callback(pair.Key, pair.Value);
      }
    }

    /// <summary>
    /// Same as Visit(callback), passing state along so the callback needs no closure.
    /// </summary>
    public void Visit<TState>(Action<K, V, TState> callback, TState state) {
      foreach (var pair in this) {
        callback(pair.Key, pair.Value, state);
      }
    }

    public Enumerator GetEnumerator() {
      return new Enumerator(this);
    }

    static int HeightOf(Node node) {
      return node == null ? 0 : node.Height;
    }

    static Node Insert(Node node, K key, V value, bool allowReplace, ref bool replaced, ref V oldValue) {
      if (node == null) {
        return new Node(key, value, null, null);
      }

      var c = _comparer.Compare(key, node.Key);
      if (c == 0) {
        if (allowReplace == false) {
          throw new ArgumentException($"Key already added: {key}", nameof(key));
        }

        replaced = true;
        oldValue = node.Value;
        return new Node(key, value, node.Left, node.Right);
      }

      if (c < 0) {
        return Balance(node.Key, node.Value, Insert(node.Left, key, value, allowReplace, ref replaced, ref oldValue), node.Right);
      } else {
        return Balance(node.Key, node.Value, node.Left, Insert(node.Right, key, value, allowReplace, ref replaced, ref oldValue));
      }
    }

    static Node Remove(Node node, K key, ref bool removed, ref V removedValue) {
      if (node == null) {
        return null;
      }

      var c = _comparer.Compare(key, node.Key);
      if (c < 0) {
        var left = Remove(node.Left, key, ref removed, ref removedValue);
        return removed ? Balance(node.Key, node.Value, left, node.Right) : node;
      }

      if (c > 0) {
        var right = Remove(node.Right, key, ref removed, ref removedValue);
        return removed ? Balance(node.Key, node.Value, node.Left, right) : node;
      }

      removed      = true;
      removedValue = node.Value;

      if (node.Left == null) {
        return node.Right;
      }

      if (node.Right == null) {
        return node.Left;
      }

      // Two children: the smallest node of the right subtree takes the removed node's place.
      var successor = node.Right;
      while (successor.Left != null) {
        successor = successor.Left;
      }

      return Balance(successor.Key, successor.Value, node.Left, RemoveMin(node.Right));
    }

    static Node RemoveMin(Node node) {
      if (node.Left == null) {
        return node.Right;
      }

      return Balance(node.Key, node.Value, RemoveMin(node.Left), node.Right);
    }

    /// <summary>
    /// Builds a node from subtrees whose heights differ by at most two, rotating so that they
    /// differ by at most one.
    /// </summary>
    static Node Balance(K key, V value, Node left, Node right) {
      var diff = HeightOf(left) - HeightOf(right);

      if (diff > 1) {
        if (HeightOf(left.Left) >= HeightOf(left.Right)) {
          // single right rotation
          return new Node(left.Key, left.Value, left.Left, new Node(key, value, left.Right, right));
        }

        // left-right double rotation
        var lr = left.Right;
        return new Node(lr.Key, lr.Value, new Node(left.Key, left.Value, left.Left, lr.Left), new Node(key, value, lr.Right, right));
      }

      if (diff < -1) {
        if (HeightOf(right.Right) >= HeightOf(right.Left)) {
          // single left rotation
          return new Node(right.Key, right.Value, new Node(key, value, left, right.Left), right.Right);
        }

        // right-left double rotation
        var rl = right.Left;
        return new Node(rl.Key, rl.Value, new Node(key, value, left, rl.Left), new Node(right.Key, right.Value, rl.Right, right.Right));
      }

      return new Node(key, value, left, right);
    }

    /// <summary>
    /// In-order walk with an explicit stack. The map it walks never changes, so it stays valid
    /// whatever happens to the map's owner.
    /// </summary>
    public struct Enumerator : IEnumerator<KeyValuePair<K, V>> {
      readonly Node _root;
      Node[]        _stack;
      int           _depth;
      KeyValuePair<K, V> _current;

      internal Enumerator(PersistentMap<K, V> map) {
        var root = map._root;
        _root    = root;
        _stack   = root == null ? null : new Node[root.Height];
        _depth   = 0;
        _current = default;
        PushLeft(root);
      }

      public KeyValuePair<K, V> Current => _current;

      object IEnumerator.Current => _current;

      public bool MoveNext() {
        if (_depth == 0) {
          _current = default;
          return false;
        }

        var node = _stack[--_depth];
        _stack[_depth] = null;
        _current = new KeyValuePair<K, V>(node.Key, node.Value);
        PushLeft(node.Right);
        return true;
      }

      public void Reset() {
        if (_stack != null) {
          Array.Clear(_stack, 0, _stack.Length);
        }

        _depth   = 0;
        _current = default;
        PushLeft(_root);
      }

      public void Dispose() {
      }

      void PushLeft(Node node) {
        while (node != null) {
          _stack[_depth++] = node;
          node = node.Left;
        }
      }
    }
  }
}
