using System;
using System.Runtime.InteropServices;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Deterministic;
using Quantum.Core;
using Quantum.Physics2D;

namespace Quantum {
  /// <summary>
  /// This complex component contains a list of joint instances. These joints are dynamically allocated and freed through AddJoint/RemoveJoints functions.
  /// AddJoint copies the joint to the joints list.
  /// Internally, joints are constantly rebuilt while kept into the component. The component serves as a persistent "template" for them.
  /// </summary>
  /// <remarks>
  /// The list capacity expands as needed during simulation, so it is advised to call Game.UpdateCallbackListCapacity() during loading 
  /// to adjust the initial allocation according to the expected worst-case.
  /// </remarks>
  [StructLayout(LayoutKind.Explicit)]
  public unsafe partial struct PhysicsJoints2D : IComponent {
    /// <summary>
    /// A 4-byte Ptr plus two ushorts make 8 bytes, so Count and Capacity are capped at 65535.
    /// </summary>
    public const int SIZE = 8;
    private const int DEFAULT_CAPACITY = 4;

    [FieldOffset(0)]
    [FramePrinter.PtrBufferAttribute(typeof(Joint), nameof(_count))]
    private Ptr     _jointsBuffer;
    [FieldOffset(4)]
    private ushort  _count;
    [FieldOffset(6)]
    private ushort  _capacity;

    public ushort Count {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get => _count;
    }

    public ushort Capacity {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get => _capacity;
    }

    /// <summary>
    /// Copies the passed joint to the end of the joints list.
    /// </summary>
    /// <param name="f">Frame context</param>
    /// <param name="joint">Initialized joint data</param>
    public void AddJoint(FrameBase f, ref Joint joint) {
      // EnsureCapacity makes sure a free slot exists before the joint is copied in at index Count.
      var jointsBuffer = EnsureCapacity(f);
      *(jointsBuffer + _count++) = joint;
    }

    /// <summary>
    /// Removes all joints if userTag is null, or removes all joints with matching a specific UserTag.
    /// </summary>
    /// <param name="f">Frame context</param>
    /// <param name="userTag">If the tag is not set, all joints are removed, otherwise only joints with matching User Tag.<br/>Default: null</param>
    /// <returns>True when any joint was removed, false otherwise. It could be False when userTag is set and no matching joint was found.</returns>
    public bool RemoveJoints(FrameBase f, int? userTag = null) {
      // The buffer is read before the count check. It is only dereferenced when count is nonzero.
      var buffer = (Joint*)f.Heap.Void(_jointsBuffer);
      if (_count == 0) {
        return false;
      }
      var ret = false;
      if (userTag.HasValue) {
        var tag = userTag.Value;
        // The loop walks backwards, so the last element swapped into slot i has already been
        // checked. Order is not kept.
        for (var i = _count - 1; i >= 0; --i) {
          var it = buffer + i;
          if (it->UserTag == tag) {
            --_count;
            ret = true;
            if (i < _count) {
              *it = buffer[_count];
            }
          }
        }
      } else {
        // Removing all joints only resets the count. The buffer and capacity stay for reuse.
        _count = 0;
        ret = true;
      }

      return ret;
    }

    /// <summary>
    /// Removes a joint at a specific index. The joints are remain in the same order meaning all following indexes get decreased by one.
    /// </summary>
    /// <param name="f">Frame context</param>
    /// <param name="index">Index of the joint to be removed</param>
    /// <exception cref="NullReferenceException"></exception>
    /// <exception cref="ArgumentOutOfRangeException"></exception>
    public void RemoveAt(FrameBase f, int index) {
      if (_jointsBuffer == default) {
        throw new NullReferenceException("The joints buffer is not allocated.");
      }
      // The unsigned cast rejects negative indexes with the same comparison.
      if ((uint)index >= _count) {
        throw new ArgumentOutOfRangeException($"Index {index} is outside the valid range: [0, {_count}).");
      }
      --_count;
      if (index < _count) {
        var buffer = (byte*)f.Heap.Void(_jointsBuffer);
        var jointOffset = index * sizeof(Joint);
        // Moves the tail down by one joint. Bytes moved = (new count × joint size) − offset, which
        // is exactly the joints after index.
        Photon.Deterministic.Native.Utils.Move(buffer + jointOffset, buffer + jointOffset + sizeof(Joint), (_count * sizeof(Joint) - jointOffset));
      }
    }

    /// <summary>
    /// Removes a joint at a specific index. The last joint gets moved to the index, changing the order ot the following joints.
    /// </summary>
    /// <param name="f">Frame context</param>
    /// <param name="index">Index of the joint to be removed</param>
    /// <exception cref="NullReferenceException"></exception>
    /// <exception cref="ArgumentOutOfRangeException"></exception>
    public void RemoveAtUnordered(FrameBase f, int index) {
      if (_jointsBuffer == default) {
        throw new NullReferenceException("The joints buffer is not allocated.");
      }
      if ((uint)index >= _count) {
        throw new ArgumentOutOfRangeException($"Index {index} is outside the valid range: [0, {_count}).");
      }
      --_count;
      if (index < _count) {
        var buffer = (Joint*)f.Heap.Void(_jointsBuffer);
        // The last joint fills the gap. This is O(1), but it changes the order.
        buffer[index] = buffer[_count];
      }
    }

    /// <summary>
    /// Try to retrieve the joints buffer and the count of the joints in it.
    /// </summary>
    /// <param name="f">Frame context</param>
    /// <param name="joints">Output joints buffer</param>
    /// <param name="count">Output count of joints</param>
    /// <returns>Returns true if the joints component is valid to process, otherwise returns false if the component data not present or invalid.</returns>
    public bool TryGetJoints(FrameBase f, out Joint* joints, out int count) {
      // Returns false only when no buffer was ever allocated. An allocated buffer with zero joints
      // returns true with count 0.
      if (_jointsBuffer == default) {
        count = 0;
        joints = default;
        return false;
      }
      count = _count;
      joints = (Joint*)f.Heap.Void(_jointsBuffer);
      return true;
    }

    /// <summary>
    /// Get the joints buffer and the count of the joints in it.
    /// Throws when the buffer is `null`, meaning that no joints were added. Check if there is at least one joint using `TryGetJoints()` function, `Count` property or a joints iterator. 
    /// </summary>
    /// <param name="f">Frame context</param>
    /// <param name="count">Output count of joints</param>
    /// <returns>Returns the pointer to an buffer of <see cref="Joint"/> structs. The buffer is allocated in frame memory, so it is not guaranteed that the data is valid over the tick. Otherwise throws an exception.</returns>
    /// <exception cref="NullReferenceException"></exception>
    public Joint* GetJoints(FrameBase f, out int count) {
      if (_jointsBuffer == default) {
        throw new NullReferenceException("The joints buffer is not allocated.");
      }
      count = _count;
      return (Joint*)f.Heap.Void(_jointsBuffer);
    }

    /// <summary>
    /// Capacity doubles from 4. The ushort cast wraps once the value passes 65535.
    /// </summary>
    private Joint* EnsureCapacity(FrameBase f) {
      if (_count == _capacity) {
        if (_jointsBuffer != default) {
          Assert.Check(_count > 0);
          Assert.Check(_capacity > 0);
          var oldData = (Joint*)f.Heap.Void(_jointsBuffer);
          // The old block's Ptr goes to TrackAllocationInternal instead of being freed right here.
          f.FrameMetaData->TrackAllocationInternal(f, _jointsBuffer);
          var newCapacity  = _capacity * 2;
          var newData      = (Joint*)f.Heap.AllocateAndClear(sizeof(Joint) * newCapacity);
          // Only the old capacity is copied. The new upper half stays zeroed from
          // AllocateAndClear.
          Photon.Deterministic.Native.Utils.Copy(newData, oldData, sizeof(Joint) * _capacity);
          oldData          = newData;
          _capacity      = (ushort)newCapacity;
          _jointsBuffer    = f.Heap.Void(newData);
        } else {
          Assert.Check(_count == 0);
          Assert.Check(_capacity == 0);
          _capacity   = DEFAULT_CAPACITY;
          _jointsBuffer = f.Heap.AllocateAndClearPtr(sizeof(Joint) * DEFAULT_CAPACITY);
        }
      }
      Assert.Check(_count < _capacity);
      return (Joint*)f.Heap.Void(_jointsBuffer);
    }

    internal static void OnAdded(FrameBase f, EntityRef entity, void* component) { }

    /// <summary>
    /// Frees the buffer and zeroes the fields, so a reused component starts out empty.
    /// </summary>
    internal static void OnRemoved(FrameBase f, EntityRef entity, void* component) {
      var joints = (PhysicsJoints2D*)component;
      if (joints->_jointsBuffer != default) {
        f.Heap.Free(joints->_jointsBuffer);
        joints->_jointsBuffer = default;
      }

      joints->_capacity = 0;
      joints->_count    = 0;
    }

    /// <summary>
    /// With no buffer, a default iterator is returned. Its count is 0, so MoveNext always returns
    /// false.
    /// </summary>
    public JointsIterator GetIterator(FrameBase f, bool reverseOrder = true) {
      return _jointsBuffer != default 
               ? new JointsIterator((Joint*)f.Heap.Void(_jointsBuffer), _count, reverseOrder) 
               : default;
    }

    public struct JointsIterator : IEnumerator<Joint> {
      private unsafe Joint* _buffer;
      private ushort _count;
      /// <summary>
      /// The index is a short, so starting a reverse iteration at count is only exact up to 32767
      /// joints.
      /// </summary>
      private short _curIndex;
      private readonly short _inc;

      internal unsafe JointsIterator(Joint* buffer, ushort count, bool reverseOrder) {
        if (reverseOrder) {
          _inc = -1;
          // Iteration starts one step outside the range, so the first MoveNext lands on the first
          // element: count−1 in reverse, 0 going forwards.
          _curIndex = (short)count;
        } else {
          _inc = 1;
          _curIndex = -1;
        }
        _count = count;
        _buffer = buffer;
      }

      /// <summary>
      /// Returns a copy so foreach can be used. Moving the copy does not move this iterator.
      /// </summary>
      public JointsIterator GetEnumerator() => this;

      public bool MoveNext() {
        _curIndex += _inc;
        return _curIndex >= 0 && _curIndex < _count;
      }

      public void Reset() {
        if (_inc == 1) {
          _curIndex = -1;
        } else {
          _curIndex = (short)_count;
        }
      }

      public unsafe Joint* CurrentUnsafe {
        get {
          if (_buffer == null) {
            throw new NullReferenceException("The iterator buffer is null.");
          }
          // Current is only valid after MoveNext has returned true.
          if (_curIndex < 0 || _curIndex >= _count) {
            throw new ArgumentOutOfRangeException($"The current index {_curIndex} is outside the valid range [0, {_count}). ");
          }

          return _buffer + _curIndex;
        }
      }

      public unsafe Joint Current {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => *CurrentUnsafe;
      }

      public int CurrentIndex {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => _curIndex;
      }

      object IEnumerator.Current => Current;

      public void Dispose() { }
    }
  }
}
