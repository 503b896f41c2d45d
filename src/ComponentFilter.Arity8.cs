namespace Quantum {
  using System;
  using System.Runtime.CompilerServices;
  using Core;
  using Quantum.Collections;

  /// <summary>
  /// Iterates over all entities that have each of the eight component types.
  /// </summary>
  public unsafe ref struct ComponentFilter<T0,T1,T2,T3,T4,T5,T6,T7>
    where T0 : unmanaged, IComponent
    where T1 : unmanaged, IComponent
    where T2 : unmanaged, IComponent
    where T3 : unmanaged, IComponent
    where T4 : unmanaged, IComponent
    where T5 : unmanaged, IComponent
    where T6 : unmanaged, IComponent
    where T7 : unmanaged, IComponent
  {

    /// <summary>
    /// Holds the iteration position and the with, any and without sets; the buffer pointers below
    /// are only used to turn each matched entity into component addresses.
    /// </summary>
    ComponentFilterState _state;

    readonly ComponentDataBuffer* _t0;
    readonly ComponentDataBuffer* _t1;
    readonly ComponentDataBuffer* _t2;
    readonly ComponentDataBuffer* _t3;
    readonly ComponentDataBuffer* _t4;
    readonly ComponentDataBuffer* _t5;
    readonly ComponentDataBuffer* _t6;
    readonly ComponentDataBuffer* _t7;

    /// <summary>
    /// Construct a filter from the given arguments.
    /// </summary>
    internal ComponentFilter(FrameBase f, ComponentSet with, ComponentSet any, ComponentSet without) {
      _t0 =  f.GetDataBuffer<T0>();
      _t1 =  f.GetDataBuffer<T1>();
      _t2 =  f.GetDataBuffer<T2>();
      _t3 =  f.GetDataBuffer<T3>();
      _t4 =  f.GetDataBuffer<T4>();
      _t5 =  f.GetDataBuffer<T5>();
      _t6 =  f.GetDataBuffer<T6>();
      _t7 =  f.GetDataBuffer<T7>();

      // Picks the buffer with the fewest components as the one to walk, since every match must
      // appear in all eight buffers. For example, with counts 500, 40 and 900, the 40-entry buffer
      // is walked and each candidate is checked against the rest.
      ComponentBlockIterator primaryCull = new ComponentBlockIterator(_t0);
      int minCount =  _t0->Count;
      // Strict less-than keeps the earlier type on a tie, so equal counts cull by the
      // lowest-numbered type.
      if (_t1->Count < minCount) {
        primaryCull =  new ComponentBlockIterator(_t1);
        minCount =  _t1->Count;
      }
      if (_t2->Count < minCount) {
        primaryCull =  new ComponentBlockIterator(_t2);
        minCount =  _t2->Count;
      }
      if (_t3->Count < minCount) {
        primaryCull =  new ComponentBlockIterator(_t3);
        minCount =  _t3->Count;
      }
      if (_t4->Count < minCount) {
        primaryCull =  new ComponentBlockIterator(_t4);
        minCount =  _t4->Count;
      }
      if (_t5->Count < minCount) {
        primaryCull =  new ComponentBlockIterator(_t5);
        minCount =  _t5->Count;
      }
      if (_t6->Count < minCount) {
        primaryCull =  new ComponentBlockIterator(_t6);
        minCount =  _t6->Count;
      }
      if (_t7->Count < minCount) {
        primaryCull =  new ComponentBlockIterator(_t7);
        minCount =  _t7->Count;
      }
      _state = new ComponentFilterState(f, with, any, without, primaryCull);
    }

    /// <summary>
    /// Whether the filter should be culled by the primary component.
    /// Filters generally cull by the shortest buffer, but in the event that you have a filter that will find no results but uses two very common components,
    /// you may wish to cull by the second smallest component buffer.
    /// </summary>
    public bool UseCulling {
      // The property is the inverse of the stored flag, so setting it to true clears
      // _cullingSuccess.
      get { return !_state._cullingSuccess; }
      set { _state._cullingSuccess = !value; }
    }

    /// <summary>
    /// Run the iterator, returning the entity and component values.
    /// Method returns false when there are no more values.
    /// <remarks>
    /// Component values are returned by value, meaning they can't be modified.
    /// </remarks>
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public bool Next(out EntityRef entity, out T0 component0, out T1 component1, out T2 component2, out T3 component3, out T4 component4, out T5 component5, out T6 component6, out T7 component7) {
      T0* p0;
      T1* p1;
      T2* p2;
      T3* p3;
      T4* p4;
      T5* p5;
      T6* p6;
      T7* p7;
      // Values are copied out of the pointers at once; later changes to the stored components do
      // not show in these copies.
      if (NextUnsafe(out entity, out p0, out p1, out p2, out p3, out p4, out p5, out p6, out p7)) {
        component0 = *p0;
        component1 = *p1;
        component2 = *p2;
        component3 = *p3;
        component4 = *p4;
        component5 = *p5;
        component6 = *p6;
        component7 = *p7;
        return true;
      } else {
        // Outputs are set to defaults on exhaustion because out parameters must be assigned on
        // every path.
        component0 = default(T0);
        component1 = default(T1);
        component2 = default(T2);
        component3 = default(T3);
        component4 = default(T4);
        component5 = default(T5);
        component6 = default(T6);
        component7 = default(T7);
        return false;
      }
    }

    /// <summary>
    /// Run the iterator, returning the entity and component pointers.
    /// Method returns false when there are no more values.
    /// <remarks>
    /// Component values are returned as pointers and cannot be used outside of ISystem update, 
    /// component changes will not be automatically flagged.
    /// </remarks>
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public bool NextUnsafe(out EntityRef entity, out T0* component0, out T1* component1, out T2* component2, out T3* component3, out T4* component4, out T5* component5, out T6* component6, out T7* component7) {
      if (_state.NextUnsafe(out EntityRef e)) {
        entity = e;
        // The address math below steps by sizeof(T0), so it is only right when that equals the
        // buffer's stride.
        Assert.Check(sizeof(T0) == _t0->_stride);
        _t0->AssertHandleVersion(e);
        // The sparse table maps an entity index to a dense slot, and each slot is split into a
        // block and an offset. For example, with a block capacity of 64, slot 130 is block 2,
        // offset 2, at PackedData + 2 * sizeof(T0).
        int index = _t0->_sparse[e.Index];
        component0 = (T0*)(_t0->_blocksList[index / _t0->_blockCapacity].PackedData + sizeof(T0) * (index % _t0->_blockCapacity));

        Assert.Check(sizeof(T1) == _t1->_stride);
        _t1->AssertHandleVersion(e);
        index = _t1->_sparse[e.Index];
        component1 = (T1*)(_t1->_blocksList[index / _t1->_blockCapacity].PackedData + sizeof(T1) * (index % _t1->_blockCapacity));

        Assert.Check(sizeof(T2) == _t2->_stride);
        _t2->AssertHandleVersion(e);
        index = _t2->_sparse[e.Index];
        component2 = (T2*)(_t2->_blocksList[index / _t2->_blockCapacity].PackedData + sizeof(T2) * (index % _t2->_blockCapacity));

        Assert.Check(sizeof(T3) == _t3->_stride);
        _t3->AssertHandleVersion(e);
        index = _t3->_sparse[e.Index];
        component3 = (T3*)(_t3->_blocksList[index / _t3->_blockCapacity].PackedData + sizeof(T3) * (index % _t3->_blockCapacity));

        Assert.Check(sizeof(T4) == _t4->_stride);
        _t4->AssertHandleVersion(e);
        index = _t4->_sparse[e.Index];
        component4 = (T4*)(_t4->_blocksList[index / _t4->_blockCapacity].PackedData + sizeof(T4) * (index % _t4->_blockCapacity));

        Assert.Check(sizeof(T5) == _t5->_stride);
        _t5->AssertHandleVersion(e);
        index = _t5->_sparse[e.Index];
        component5 = (T5*)(_t5->_blocksList[index / _t5->_blockCapacity].PackedData + sizeof(T5) * (index % _t5->_blockCapacity));

        Assert.Check(sizeof(T6) == _t6->_stride);
        _t6->AssertHandleVersion(e);
        index = _t6->_sparse[e.Index];
        component6 = (T6*)(_t6->_blocksList[index / _t6->_blockCapacity].PackedData + sizeof(T6) * (index % _t6->_blockCapacity));

        Assert.Check(sizeof(T7) == _t7->_stride);
        _t7->AssertHandleVersion(e);
        index = _t7->_sparse[e.Index];
        component7 = (T7*)(_t7->_blocksList[index / _t7->_blockCapacity].PackedData + sizeof(T7) * (index % _t7->_blockCapacity));
        return true;
      } else {
        // On exhaustion every pointer is null and the entity is default, so callers must check the
        // return value before dereferencing anything.
        entity = default(EntityRef);
        component0 = default(T0*);
        component1 = default(T1*);
        component2 = default(T2*);
        component3 = default(T3*);
        component4 = default(T4*);
        component5 = default(T5*);
        component6 = default(T6*);
        component7 = default(T7*);
        return false;
      }
    }

  }
}
