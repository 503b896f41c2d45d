namespace Quantum {
  using System;
  using System.Runtime.CompilerServices;
  using Core;
  using Quantum.Collections;

  /// <summary>
  /// Iterates over all components of type <typeparamref name="T"/> in a frame, paired with their entities.
  /// </summary>
  public unsafe struct ComponentIterator<T> where T : unmanaged, IComponent {

    FrameBase _f;
    int _count;

    int _version;
    ComponentDataBuffer* _buffer;

    internal ComponentIterator(FrameBase f, ComponentDataBuffer* buffer) {
      // GetDataPointerByIndex results are read as T, which only holds when the stride equals
      // sizeof(T).
      Assert.Check(sizeof(T) == buffer->Stride);
      _f = f;
      _buffer = buffer;
      // Count and version are captured once, so components added after this point are not visited.
      _count = _buffer->Count;
      _version = _buffer->Version;
    }

    /// <summary>
    /// Get an enumerator that returns the components <typeparamref name="T"/> paired with the entities.
    /// </summary>
    public Enumerator GetEnumerator() {
      return new Enumerator(_f, this);
    }

    private void VerifyVersion() {
      // A changed version means the buffer was modified while iterating, which throws instead of
      // reading shifted slots.
      if (_version != _buffer->Version) {
        throw new InvalidOperationException($"Can't remove components of a type while iterating over the same type ({typeof(T).Name}).");
      }
    }

    /// <summary>
    /// Allows enumeration of <see cref="ComponentIterator{T}"/> using a foreach loop.
    /// </summary>
    public struct Enumerator {
      
      private FrameBase _f;
      private int _index;
      private ComponentIterator<T> _iterator;

      /// <summary>
      /// Constructs a new <see cref="Enumerator"/> object.
      /// </summary>
      public Enumerator(FrameBase f, ComponentIterator<T> iterator) {
        _f = f;
        // Starts at -1 so the first MoveNext moves to index 0, as foreach expects.
        _index = -1;
        _iterator = iterator;
      }

      /// <summary>
      /// Returns the current entity and its component.
      /// </summary>
      public EntityComponentPair<T> Current {
        get {
          if (_index < 0 || _index >= _iterator._count)
            throw new InvalidOperationException();
  
          EntityComponentPair<T> result;
          // The buffer is read at _index + 1, so enumerator index 0 maps to buffer slot 1.
          result.Component = *(T*)_iterator._buffer->GetDataPointerByIndex(_index+1);
          result.Entity   = _iterator._buffer->GetEntityRefByIndex(_index + 1);
          return result;
        }
      }
      
      /// <summary>Moves to the next entity that still has the component.</summary>
      /// <returns>True if such an entity is available otherwise false.</returns>
      public bool MoveNext() {
        // The version check runs on every step, so a removal of this component type fails on the
        // next MoveNext.
        _iterator.VerifyVersion();
        while (++_index < _iterator._count) {
          // Slots whose entity no longer has the component are skipped, so Current is never shown
          // for one of them.
          if (_f.Has(_iterator._buffer->GetEntityRefByIndex(_index+1), ComponentTypeId<T>.Id)) {
            return true;
          }
        }

        return false;

      }
    }
  }
}
