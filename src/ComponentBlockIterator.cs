namespace Quantum {
  using System;
  using System.Runtime.CompilerServices;
  using Quantum.Core;

  /// <summary>
  /// Walks the entries of one component buffer block by block. Each step yields a run of
  /// consecutive slots of a single block: the entity handles and the component data of those
  /// slots. The run can include entries whose component is pending removal, or whose entity was
  /// destroyed this frame; callers that care check the entity's component mask.
  /// </summary>
  /// <remarks>
  /// Positions are counted like <see cref="ComponentDataBuffer.Count"/>: offset 0 is the first
  /// used entry (dense index 1, since dense index 0 is reserved). The end of the range is fixed
  /// when the iterator is created or reset, so entries added while iterating are not visited.
  /// </remarks>
  public unsafe struct ComponentBlockIterator {
    private readonly ComponentDataBuffer* _buffer;
    private int _offset;
    private int _count;
    private int _current;
    private int _end;

    /// <summary>
    /// Iterates over every entry of <paramref name="buffer"/>.
    /// </summary>
    internal ComponentBlockIterator(ComponentDataBuffer* buffer) : this(buffer, 0, -1) {
    }

    /// <summary>
    /// Iterates over <paramref name="count"/> entries starting at <paramref name="offset"/>; a
    /// negative count means up to the last entry.
    /// </summary>
    internal ComponentBlockIterator(ComponentDataBuffer* buffer, int offset, int count) {
      Assert.Check(buffer != null);
      _buffer  = buffer;
      _offset  = offset;
      _count   = count;
      _current = 0;
      _end     = 0;
      SetWindow(offset, count);
    }

    /// <summary>
    /// Restarts at the beginning of the current window, which is re-clamped to the entries the
    /// buffer holds now.
    /// </summary>
    public void Reset() {
      SetWindow(_offset, _count);
    }

    /// <summary>
    /// Restarts over <paramref name="count"/> entries starting at <paramref name="offset"/>.
    /// </summary>
    public void Reset(int offset, int count) {
      if (offset < 0) {
        throw new ArgumentOutOfRangeException(nameof(offset), offset, "Offset must not be negative.");
      }
      if (count < 0) {
        throw new ArgumentOutOfRangeException(nameof(count), count, "Count must not be negative.");
      }
      _offset = offset;
      _count  = count;
      SetWindow(offset, count);
    }

    /// <summary>
    /// Gets the next run of entries, all from the same block.
    /// </summary>
    /// <param name="entities">The entity handles of the run.</param>
    /// <param name="data">The component data of the first entry; entries are Stride bytes apart.</param>
    /// <param name="count">The number of entries in the run, at least 1 when true is returned.</param>
    /// <returns>False when the window is exhausted.</returns>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public bool NextBlock(out EntityRef* entities, out byte* data, out int count) {
      // The buffer only shrinks when removals are committed; never read past its live end.
      var end = Math.Min(_end, _buffer->_count);
      if (_current >= end) {
        entities = null;
        data     = null;
        count    = 0;
        return false;
      }

      var blockCapacity = _buffer->_blockCapacity;
      var block         = _current / blockCapacity;
      var slot          = _current % blockCapacity;
      var run           = Math.Min(blockCapacity - slot, end - _current);

      entities = _buffer->_blocksList[block].PackedHandles + slot;
      data     = _buffer->_blocksList[block].PackedData + _buffer->_stride * slot;
      count    = run;
      _current += run;
      return true;
    }

    private void SetWindow(int offset, int count) {
      // Dense index 0 is the reserved null slot, so entry positions start at dense index 1.
      var first = 1 + Math.Max(0, offset);
      var last  = _buffer->_count;
      if (count >= 0) {
        last = (int)Math.Min((long)first + count, last);
      }
      _current = first;
      _end     = Math.Max(first, last);
    }
  }

  /// <summary>
  /// Typed block iterator over the components <typeparamref name="T"/> of a frame. Obtained from
  /// <c>FrameBase.Unsafe.GetComponentBlockIterator&lt;T&gt;()</c> or
  /// <see cref="FrameThreadSafe.GetComponentBlockIterator{T}(int, int)"/>, the latter to split the
  /// entries into slices for several threads.
  /// </summary>
  public unsafe struct ComponentBlockIterator<T> where T : unmanaged, IComponent {
    private readonly FrameBase _frame;
    private ComponentBlockIterator _blocks;
    private EntityRef* _entities;
    private T* _components;
    private int _index;
    private int _blockCount;

    internal ComponentBlockIterator(FrameBase frame, ComponentDataBuffer* buffer) : this(frame, buffer, 0, -1) {
    }

    internal ComponentBlockIterator(FrameBase frame, ComponentDataBuffer* buffer, int offset, int count) {
      Assert.Check(buffer->_stride == sizeof(T));
      _frame      = frame;
      _blocks     = new ComponentBlockIterator(buffer, offset, count);
      _entities   = null;
      _components = null;
      _index      = 0;
      _blockCount = 0;
    }

    /// <summary>
    /// Gets the next run of entries of one block, including entries pending removal.
    /// </summary>
    public bool NextBlock(out EntityRef* entities, out T* components, out int count) {
      if (_blocks.NextBlock(out entities, out var data, out count)) {
        components = (T*)data;
        return true;
      }
      components = null;
      return false;
    }

    /// <summary>
    /// Gets the next entity that still has the component, and a pointer to that component.
    /// </summary>
    public bool Next(out EntityRef entity, out T* component) {
      var typeId = ComponentTypeId<T>.Id;
      for (;;) {
        while (_index < _blockCount) {
          var i = _index++;
          // Entries stay in the buffer until removals are committed; skip the ones whose entity
          // was destroyed or whose component was removed this frame.
          if (_frame.Has(_entities[i], typeId)) {
            entity    = _entities[i];
            component = _components + i;
            return true;
          }
        }

        if (!NextBlock(out _entities, out _components, out _blockCount)) {
          _index    = 0;
          entity    = default;
          component = null;
          return false;
        }
        _index = 0;
      }
    }
  }
}
