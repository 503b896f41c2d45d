namespace Quantum {
  using System.Runtime.CompilerServices;
  using System.Runtime.InteropServices;
  using Core;
  using Photon.Deterministic;
  using Physics3D;

  /// <summary>
  /// Manages a set of 3D physics joints.
  /// </summary>
  [StructLayout(LayoutKind.Explicit)]
  public unsafe partial struct PhysicsJoints3D : IComponent {

    /// <summary>
    /// The size of the PhysicsJoints3D component.
    /// </summary>
    public const int SIZE = 8;

    // private part
    private const int DEFAULT_CAPACITY = 4;

    // value type fields
    [FieldOffset(0)]
    [FramePrinter.PtrBuffer(typeof(Joint3D), nameof(_count))]
    private Ptr _jointsBuffer;

    // value type fields
    [FieldOffset(4)]
    private ushort _count;
    [FieldOffset(6)]
    private ushort _capacity;

    /// <summary>
    /// Gets the number of used joints.
    /// </summary>
    public ushort Count { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => _count; }
    /// <summary>
    /// Gets the number of allocated joints.
    /// </summary>
    public ushort Capacity { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => _capacity; }

    /// <summary>
    /// Adds a new joint to the set of joints.
    /// </summary>
    /// <param name="f">The current simulation frame.</param>
    /// <param name="joint">The joint to be added.</param>
    public void AddJoint(FrameBase f, ref Joint3D joint) {
      // EnsureCapacity guarantees at least one free slot before the count is post-incremented.
      var jointsPtr = EnsureCapacity(f);
      jointsPtr[_count++] = joint;
    }

    /// <summary>
    /// Removes all instances of joints with the specified user tag, or all joints if no tag is provided.
    /// </summary>
    /// <param name="f">Frame Accessor</param>
    /// <param name="userTag">The user tag used to identify the joint to remove. By default this method will remove ALL joints.</param>
    /// <returns>
    /// <c>true</c> if joints were successfully removed; otherwise, <c>false</c> if there are no joints to remove or none of them are matching the filter.
    /// </returns>
    public bool RemoveJoints(FrameBase f, int? userTag = null) {
      // The pointer is resolved before the empty check; it is used only when the count is
      // non-zero.
      var ptr = (Joint3D*)f.Heap.Void(_jointsBuffer);

      if (_count == 0) {
        return false;
      }
      
      var anyRemoved = false;

      if (userTag != null) {
        var tag = userTag.Value;
        // Scanning backwards lets each match be replaced by the last element without skipping it:
        // the element moved into slot i has already been checked.
        for (var i = _count - 1; i >= 0; i--) {
          var jointPtr = ptr + i;
          if (jointPtr->UserTag == tag) {
            _count--;
            anyRemoved = true;

            if (i < _count) {
              *jointPtr = ptr[_count];
            }
          }
        }
      } else {
        // Removing every joint only resets the count; the buffer and its capacity are kept for
        // reuse.
        _count = 0;
        anyRemoved = true;
      }

      return anyRemoved;
    }

    /// <summary>
    /// Removes a joint from the collection at the specified index.
    /// </summary>
    /// <param name="f">The current simulation frame.</param>
    /// <param name="index">The index of the joint.</param>
    public void RemoveAt(FrameBase f, int index) {
      if (_jointsBuffer.Offset == 0) {
        throw new System.NullReferenceException("The joints buffer is not allocated.");
      }

      if ((uint)index >= _count) {
        throw new System.ArgumentOutOfRangeException($"Index {index} is outside the valid range: [0, {_count}).");
      }
      
      // Ordered removal shifts the tail down by one slot. Removing index 1 of 4 moves 2 joints,
      // from slots 2 and 3 into slots 1 and 2.
      _count--;
      if (index < _count) {
        var ptr = (Joint3D*)f.Heap.Void(_jointsBuffer);
        Native.Utils.Move(dest: ptr + index, src: ptr + index + 1, sizeof(Joint3D) * (_count - index));
      }
    }

    /// <summary>
    /// Removes a joint from the collection at the specified index, disregarding the order.
    /// The removed item is replaced by the last element of the collection.
    /// </summary>
    /// <param name="f">The current simulation frame.</param>
    /// <param name="index">The index of the joint to be removed.</param>
    public void RemoveAtUnordered(FrameBase f, int index) {
      if (_jointsBuffer.Offset == 0) {
        throw new System.NullReferenceException("The joints buffer is not allocated.");
      }

      if ((uint)index >= _count) {
        throw new System.ArgumentOutOfRangeException($"Index {index} is outside the valid range: [0, {_count}).");
      }
      
      var ptr = (Joint3D*)f.Heap.Void(_jointsBuffer);
      _count--;
      // When the last element itself is removed, decrementing the count is enough.
      if (index < _count) {
        ptr[index] = ptr[_count];
      }
    }

    /// <summary>
    /// Tries to get the joint buffer.
    /// </summary>
    /// <param name="f">The current simulation frame.</param>
    /// <param name="joints">Joint buffer</param>
    /// <param name="count">Joint count</param>
    /// <returns>True if the joint buffer is allocated, otherwise false.</returns>
    public bool TryGetJoints(FrameBase f, out Joint3D* joints, out int count) {
      // An unallocated buffer is reported as no joints rather than as an error, unlike GetJoints.
      if (_jointsBuffer.Offset == 0) {
        count  = 0;
        joints = null;
        return false;
      }

      count  = _count;
      joints = (Joint3D*)f.Heap.Void(_jointsBuffer);
      return true;
    }

    /// <summary>
    /// Gets the joint buffer.
    /// </summary>
    /// <param name="f">The current simulation frame.</param>
    /// <param name="count">Joint count</param>
    /// <returns>Joint buffer pointer</returns>
    public Joint3D* GetJoints(FrameBase f, out int count) {
      if (_jointsBuffer.Offset == 0) {
        throw new System.NullReferenceException("The joints buffer is not allocated.");
      }
      count = _count;
      return (Joint3D*)f.Heap.Void(_jointsBuffer);
    }

    /// <summary>
    /// Capacity starts at 4 and doubles, 4 to 8 to 16, and is stored in a ushort.
    /// </summary>
    private Joint3D* EnsureCapacity(FrameBase f) {
      if (_count == _capacity) {
        if (_jointsBuffer.Offset != 0) {
          Assert.Check(_count > 0);
          Assert.Check(_capacity > 0);
          var jointsPtr = (Joint3D*)f.Heap.Void(_jointsBuffer);

          // The old buffer is handed to the frame's allocation tracking before the new buffer
          // replaces the handle.
          f.FrameMetaData->TrackAllocationInternal(f, _jointsBuffer);

          var newCapacity = _capacity * 2;
          var newBuffer = (Joint3D*)f.Heap.AllocateAndClear(sizeof(Joint3D) * newCapacity);
          // Only the old capacity's worth of joints is copied; the cleared upper half stays
          // zeroed.
          Native.Utils.Copy(dest: (void*)newBuffer, src: jointsPtr, sizeof(Joint3D) * _capacity);

          jointsPtr    = newBuffer;
          _capacity = (ushort)newCapacity;
          _jointsBuffer = f.Heap.Void(jointsPtr);
        } else {
          Assert.Check(_count == 0);
          Assert.Check(_capacity == 0);
          _capacity = DEFAULT_CAPACITY;
          _jointsBuffer = f.Heap.AllocateAndClearPtr(sizeof(Joint3D) * DEFAULT_CAPACITY);
        }
      }

      Assert.Check(_count < _capacity);
      return (Joint3D*)f.Heap.Void(_jointsBuffer);
    }

    internal static void OnAdded(FrameBase f, EntityRef entity, void* component) {
    }

    internal static void OnRemoved(FrameBase f, EntityRef entity, void* component) {
      var c = (PhysicsJoints3D*)component;
      // The buffer is freed and the handle reset so that a reused component starts again from the
      // empty, unallocated state.
      if (c->_jointsBuffer.Offset != 0) {
        f.Heap.Free(c->_jointsBuffer);
        c->_jointsBuffer = default;
      }

      c->_capacity = 0;
      c->_count   = 0;
    }

    /// <summary>
    /// Returns an iterator that allows iteration over the joints.
    /// </summary>
    /// <param name="f">The current simulation frame.</param>
    /// <param name="reverseOrder">(default: true) if reverse order should be used, set to false if you need forward order.</param>
    /// <returns>The joint 3D iterator, or a default iterator if no joint buffer is allocated.</returns>
    public JointsIterator3D GetIterator(FrameBase f, bool reverseOrder = true) {
      // The default iterator has a zero count, so MoveNext returns false at once.
      return _jointsBuffer.Offset != 0 ? new JointsIterator3D((Joint3D*)f.Heap.Void(_jointsBuffer), _count, reverseOrder) : default;
    }

    // value type nested types
    /// <summary>
    /// Represents an iterator for walking through the 3D joints of a joint set.
    /// </summary>
    public unsafe struct JointsIterator3D : System.Collections.Generic.IEnumerator<Joint3D> {
      private ushort   _count;
      private readonly short    _inc;
      private          short    _curIndex;
      private          Joint3D* _buffer;

      /// <summary>
      /// The index starts one step outside the range so the first MoveNext lands on the first
      /// element. In reverse with a count of 3 it starts at 3 and visits 2, 1, 0.
      /// </summary>
      internal JointsIterator3D(Joint3D* buffer, ushort count, bool reverseOrder) {
        if (reverseOrder) {
          _inc      = -1;
          _curIndex = (short)count;
        } else {
          _inc      = 1;
          _curIndex = -1;
        }

        _count  = count;
        _buffer = buffer;
      }

      /// <summary>
      /// Returns an enumerator that iterates through the collection.
      /// </summary>
      public JointsIterator3D GetEnumerator() {
        // Returns a copy, so foreach advances its own copy and this iterator's position is left
        // unchanged.
        return this;
      }

      /// <inheritdoc cref="System.Collections.IEnumerator.MoveNext"/>
      public bool MoveNext() {
        _curIndex += _inc;
        // Stepping past either end makes the index fall outside [0, count), which ends the
        // iteration in both directions.
        return _curIndex >= 0 && _curIndex < _count;
      }

      /// <inheritdoc cref="System.Collections.IEnumerator.Reset"/>
      public void Reset() {
        if (_inc == 1) {
          _curIndex = -1;
        } else {
          _curIndex = (short)_count;
        }
      }

      /// <summary>
      /// Gets a pointer to the current joint.
      /// </summary>
      public Joint3D* CurrentUnsafe {
        get {
          if (_buffer == null) {
            throw new System.NullReferenceException("The iterator buffer is null.");
          }
          if (_curIndex < 0 || _curIndex >= _count) {
            throw new System.ArgumentOutOfRangeException($"The current index {_curIndex} is outside the valid range [0, {_count}). ");
          }

          return _buffer + _curIndex;
        }
      }

      /// <summary>
      /// Gets the current joint.
      /// </summary>
      public Joint3D Current { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => *CurrentUnsafe; }

      /// <summary>
      /// Gets the current index of the iterator.
      /// </summary>
      public int CurrentIndex { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => _curIndex; }

      object System.Collections.IEnumerator.Current => Current;
      
      /// <inheritdoc cref="System.IDisposable.Dispose"/>
      public void Dispose() { }
    }
  }
}
