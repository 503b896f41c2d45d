/*
 * Iterates the entities of a frame that match a component filter, and yields each entity together
 * with two to seven of its components, either as copies or as raw pointers. Each constructor
 * fetches one data buffer per component type from the frame. It picks the buffer with the fewest
 * components to drive iteration and hands that iterator, with the with, any and without sets, to a
 * ComponentFilterState. Next delegates to NextUnsafe. NextUnsafe asks the state for the next
 * entity, then finds each component's address through that buffer's sparse index and fixed-size
 * blocks.
 */
#define DEBUG
using System;
using UnityEngine;
using Quantum;

namespace Quantum {
  /// <summary>
  /// Filter over two component types. As a ref struct it can only live on the stack: it cannot be
  /// boxed, stored in a class field or captured by a lambda or iterator, so its raw buffer pointers
  /// are held no longer than the method that uses it.
  /// </summary>
  public ref struct ComponentFilter<T0,T1> where T0 : unmanaged, IComponent where T1 : unmanaged, IComponent {
    /// <summary>
    /// Holds the iteration cursor and the with, any and without sets; every call to NextUnsafe
    /// advances it.
    /// </summary>
    Quantum.Core.ComponentFilterState _state;
    /// <summary>
    /// Pointer to the frame's storage for T0; readonly fixes which buffer is used, not the data
    /// inside it.
    /// </summary>
    unsafe readonly ComponentDataBuffer* _t0;
    unsafe readonly ComponentDataBuffer* _t1;
    
    
    /// <summary>
    /// Stored inverted, so setting UseCulling to false writes true into _cullingSuccess, and
    /// reading back negates it again, returning exactly what was set.
    /// </summary>
    public bool UseCulling { get => !_state._cullingSuccess; set => _state._cullingSuccess = !value; }

    
    /// <summary>
    /// The buffers are taken from f once, here, so every later Next call reads whatever those
    /// buffers hold at that time.
    /// </summary>
    internal unsafe ComponentFilter(Quantum.Core.FrameBase f, ComponentSet with, ComponentSet any, ComponentSet without) {
      _t0 = f.GetDataBuffer<T0>();
      _t1 = f.GetDataBuffer<T1>();
      
      
      // Start with T0 as the driving buffer and replace it only when another buffer is strictly
      // smaller; on equal counts the earlier type wins.
      ComponentBlockIterator iterator = new ComponentBlockIterator(_t0);
      int min = _t0->Count;
      
      // An entity carrying every listed type appears in each buffer, so scanning the smallest one
      // bounds the candidates. For example, if T0 has 500 entries and T1 has 40, iteration walks
      // T1 and visits at most 40 entities.
      if (_t1->Count < min) { iterator = new ComponentBlockIterator(_t1); min = _t1->Count; }
      
      // Built last because it needs the iterator chosen above; the sets are passed through
      // unchanged.
      _state = new Quantum.Core.ComponentFilterState(f, with, any, without, iterator);
    }
    
    /// <summary>
    /// Next is a thin copy-out wrapper; the inlining hint lets the JIT fold it into the caller's
    /// loop.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    public unsafe bool Next(out EntityRef entity, out T0 component0 , out T1 component1) {
      T0* component0_ptr;
      T1* component1_ptr;
      
      // The components are copied by value through the pointers, so changes to the out values
      // never reach the frame; use NextUnsafe to write in place.
      if (NextUnsafe(out entity, out component0_ptr, out component1_ptr)) {
        component0 = *component0_ptr;
        component1 = *component1_ptr;
        
        return true;
      }
      
      // C# requires out parameters to be assigned on every path, so the end-of-iteration path
      // fills them with defaults.
      component0 = default;
      component1 = default;
      return false;
    }
    
    [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    public unsafe bool NextUnsafe(out EntityRef entity, out T0* component0, out T1* component1) {
      
      // The state picks the entity; everything below only turns that entity into component
      // addresses and assumes the entity is present in each buffer.
      if (_state.NextUnsafe(out entity)) {
        {
          // The address arithmetic uses sizeof(T0) as the slot width, so it must equal the
          // buffer's stride or the pointer would land mid-component.
          Assert.Check(sizeof(T0) == _t0->_stride);
          // Checks the entity handle against the T0 buffer before its slot is read.
          _t0->AssertHandleVersion(entity);
          // _sparse maps the entity's index to its dense position inside this buffer's packed
          // storage.
          int index = _t0->_sparse[entity.Index];
          // The dense position is split into a block and a slot. With _blockCapacity 128 and index
          // 300: block 300/128 = 2, slot 300%128 = 44, and for a 16-byte T0 the pointer is 44*16 =
          // 704 bytes past that block's PackedData. Writes through it change the component in
          // place.
          component0 = (T0*)(_t0->_blocksList[index / _t0->_blockCapacity].PackedData + sizeof(T0) * (index % _t0->_blockCapacity));
        }
        
        {
          Assert.Check(sizeof(T1) == _t1->_stride);
          _t1->AssertHandleVersion(entity);
          // T1 has its own sparse map and block capacity, so the same entity usually sits at a
          // different dense index here than in _t0.
          int index = _t1->_sparse[entity.Index];
          component1 = (T1*)(_t1->_blocksList[index / _t1->_blockCapacity].PackedData + sizeof(T1) * (index % _t1->_blockCapacity));
        }
        
        
        return true;
      }
      
      // On exhaustion every out is cleared: entity becomes default and the pointers become null,
      // so they must not be dereferenced after a false return.
      entity = default;
      component0 = default;
      component1 = default;
      return false;
    }
  }
}

namespace Quantum {
  /// <summary>
  /// Same scheme for three component types, with one buffer pointer per type.
  /// </summary>
  public ref struct ComponentFilter<T0,T1,T2> where T0 : unmanaged, IComponent where T1 : unmanaged, IComponent where T2 : unmanaged, IComponent {
    Quantum.Core.ComponentFilterState _state;
    unsafe readonly ComponentDataBuffer* _t0;
    unsafe readonly ComponentDataBuffer* _t1;
    unsafe readonly ComponentDataBuffer* _t2;
    
    
    /// <summary>
    /// Inverted mapping: UseCulling true is stored as _cullingSuccess false.
    /// </summary>
    public bool UseCulling { get => !_state._cullingSuccess; set => _state._cullingSuccess = !value; }

    
    internal unsafe ComponentFilter(Quantum.Core.FrameBase f, ComponentSet with, ComponentSet any, ComponentSet without) {
      _t0 = f.GetDataBuffer<T0>();
      _t1 = f.GetDataBuffer<T1>();
      _t2 = f.GetDataBuffer<T2>();
      
      
      ComponentBlockIterator iterator = new ComponentBlockIterator(_t0);
      int min = _t0->Count;
      
      // Each comparison is against the smallest count seen so far, not against T0. With counts
      // 200, 50, 50, T1 is chosen here.
      if (_t1->Count < min) { iterator = new ComponentBlockIterator(_t1); min = _t1->Count; }
      // For the same counts 50 < 50 is false, so T1 stays as the driver.
      if (_t2->Count < min) { iterator = new ComponentBlockIterator(_t2); min = _t2->Count; }
      
      _state = new Quantum.Core.ComponentFilterState(f, with, any, without, iterator);
    }
    
    [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    public unsafe bool Next(out EntityRef entity, out T0 component0 , out T1 component1 , out T2 component2) {
      T0* component0_ptr;
      T1* component1_ptr;
      T2* component2_ptr;
      
      // All three pointers are resolved before any copy is taken; a false return skips the
      // dereferences entirely.
      if (NextUnsafe(out entity, out component0_ptr, out component1_ptr, out component2_ptr)) {
        component0 = *component0_ptr;
        component1 = *component1_ptr;
        component2 = *component2_ptr;
        
        return true;
      }
      
      component0 = default;
      component1 = default;
      component2 = default;
      return false;
    }
    
    [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    public unsafe bool NextUnsafe(out EntityRef entity, out T0* component0, out T1* component1, out T2* component2) {
      
      // One state step yields one entity, and all three lookups below use that same entity.
      if (_state.NextUnsafe(out entity)) {
        {
          Assert.Check(sizeof(T0) == _t0->_stride);
          _t0->AssertHandleVersion(entity);
          int index = _t0->_sparse[entity.Index];
          // Only the element width comes from sizeof(T0); block count and capacity come from the
          // buffer itself.
          component0 = (T0*)(_t0->_blocksList[index / _t0->_blockCapacity].PackedData + sizeof(T0) * (index % _t0->_blockCapacity));
        }
        
        {
          Assert.Check(sizeof(T1) == _t1->_stride);
          _t1->AssertHandleVersion(entity);
          int index = _t1->_sparse[entity.Index];
          component1 = (T1*)(_t1->_blocksList[index / _t1->_blockCapacity].PackedData + sizeof(T1) * (index % _t1->_blockCapacity));
        }
        
        
        {
          // T2 gets the same stride assertion and handle check as the earlier types before its
          // pointer is formed.
          Assert.Check(sizeof(T2) == _t2->_stride);
          _t2->AssertHandleVersion(entity);
          int index = _t2->_sparse[entity.Index];
          component2 = (T2*)(_t2->_blocksList[index / _t2->_blockCapacity].PackedData + sizeof(T2) * (index % _t2->_blockCapacity));
        }
        
        return true;
      }
      
      // Assigning nulls and a default entity satisfies the out rules and leaves no stale address
      // from an earlier call.
      entity = default;
      component0 = default;
      component1 = default;
      component2 = default;
      return false;
    }
  }
}

namespace Quantum {
  /// <summary>
  /// Four-type variant; only the number of buffers and outputs differs.
  /// </summary>
  public ref struct ComponentFilter<T0,T1,T2,T3> where T0 : unmanaged, IComponent where T1 : unmanaged, IComponent where T2 : unmanaged, IComponent where T3 : unmanaged, IComponent {
    Quantum.Core.ComponentFilterState _state;
    unsafe readonly ComponentDataBuffer* _t0;
    unsafe readonly ComponentDataBuffer* _t1;
    unsafe readonly ComponentDataBuffer* _t2;
    unsafe readonly ComponentDataBuffer* _t3;
    
    
    /// <summary>
    /// Because the flag is negated both ways, toggling UseCulling twice restores the original
    /// state.
    /// </summary>
    public bool UseCulling { get => !_state._cullingSuccess; set => _state._cullingSuccess = !value; }

    
    internal unsafe ComponentFilter(Quantum.Core.FrameBase f, ComponentSet with, ComponentSet any, ComponentSet without) {
      _t0 = f.GetDataBuffer<T0>();
      _t1 = f.GetDataBuffer<T1>();
      _t2 = f.GetDataBuffer<T2>();
      _t3 = f.GetDataBuffer<T3>();
      
      
      // The first buffer is the fallback driver, so if every count is equal T0's buffer is
      // scanned.
      ComponentBlockIterator iterator = new ComponentBlockIterator(_t0);
      int min = _t0->Count;
      
      if (_t1->Count < min) { iterator = new ComponentBlockIterator(_t1); min = _t1->Count; }
      if (_t2->Count < min) { iterator = new ComponentBlockIterator(_t2); min = _t2->Count; }
      // Example with counts 90, 120, 30, 30: T2 is taken at the T2 check and kept here because 30
      // < 30 fails, so 30 candidates are walked.
      if (_t3->Count < min) { iterator = new ComponentBlockIterator(_t3); min = _t3->Count; }
      
      // The chosen iterator is handed to the state along with the three sets.
      _state = new Quantum.Core.ComponentFilterState(f, with, any, without, iterator);
    }
    
    [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    public unsafe bool Next(out EntityRef entity, out T0 component0 , out T1 component1 , out T2 component2 , out T3 component3) {
      T0* component0_ptr;
      T1* component1_ptr;
      T2* component2_ptr;
      T3* component3_ptr;
      
      // A successful step yields four copies of one entity's components, taken in parameter order.
      if (NextUnsafe(out entity, out component0_ptr, out component1_ptr, out component2_ptr, out component3_ptr)) {
        component0 = *component0_ptr;
        component1 = *component1_ptr;
        component2 = *component2_ptr;
        component3 = *component3_ptr;
        
        return true;
      }
      
      // Defaults are written only after NextUnsafe has already cleared the pointer locals.
      component0 = default;
      component1 = default;
      component2 = default;
      component3 = default;
      return false;
    }
    
    [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    public unsafe bool NextUnsafe(out EntityRef entity, out T0* component0, out T1* component1, out T2* component2, out T3* component3) {
      
      if (_state.NextUnsafe(out entity)) {
        {
          // The checks run once per type on every step, so their cost grows with the number of
          // types in the filter.
          Assert.Check(sizeof(T0) == _t0->_stride);
          _t0->AssertHandleVersion(entity);
          int index = _t0->_sparse[entity.Index];
          component0 = (T0*)(_t0->_blocksList[index / _t0->_blockCapacity].PackedData + sizeof(T0) * (index % _t0->_blockCapacity));
        }
        
        {
          Assert.Check(sizeof(T1) == _t1->_stride);
          _t1->AssertHandleVersion(entity);
          int index = _t1->_sparse[entity.Index];
          // Block index and slot use integer division and remainder, so dense index 127 with
          // capacity 128 lands in block 0, slot 127, and 128 starts block 1, slot 0.
          component1 = (T1*)(_t1->_blocksList[index / _t1->_blockCapacity].PackedData + sizeof(T1) * (index % _t1->_blockCapacity));
        }
        
        
        {
          Assert.Check(sizeof(T2) == _t2->_stride);
          _t2->AssertHandleVersion(entity);
          int index = _t2->_sparse[entity.Index];
          component2 = (T2*)(_t2->_blocksList[index / _t2->_blockCapacity].PackedData + sizeof(T2) * (index % _t2->_blockCapacity));
        }
        
        
        {
          Assert.Check(sizeof(T3) == _t3->_stride);
          _t3->AssertHandleVersion(entity);
          int index = _t3->_sparse[entity.Index];
          // Pointer for T3 is computed from _t3's own fields only, so a wrong stride in one buffer
          // cannot skew another type's address.
          component3 = (T3*)(_t3->_blocksList[index / _t3->_blockCapacity].PackedData + sizeof(T3) * (index % _t3->_blockCapacity));
        }
        
        return true;
      }
      
      // Exhausted iteration leaves all five outputs zeroed: a default entity and four null
      // pointers.
      entity = default;
      component0 = default;
      component1 = default;
      component2 = default;
      component3 = default;
      return false;
    }
  }
}

namespace Quantum {
  /// <summary>
  /// Five-type variant of the same filter.
  /// </summary>
  public ref struct ComponentFilter<T0,T1,T2,T3,T4> where T0 : unmanaged, IComponent where T1 : unmanaged, IComponent where T2 : unmanaged, IComponent where T3 : unmanaged, IComponent where T4 : unmanaged, IComponent {
    Quantum.Core.ComponentFilterState _state;
    unsafe readonly ComponentDataBuffer* _t0;
    unsafe readonly ComponentDataBuffer* _t1;
    unsafe readonly ComponentDataBuffer* _t2;
    unsafe readonly ComponentDataBuffer* _t3;
    unsafe readonly ComponentDataBuffer* _t4;
    
    
    /// <summary>
    /// The property only flips the stored flag; whatever effect it has on iteration comes from the
    /// state that owns the flag.
    /// </summary>
    public bool UseCulling { get => !_state._cullingSuccess; set => _state._cullingSuccess = !value; }

    
    internal unsafe ComponentFilter(Quantum.Core.FrameBase f, ComponentSet with, ComponentSet any, ComponentSet without) {
      _t0 = f.GetDataBuffer<T0>();
      _t1 = f.GetDataBuffer<T1>();
      _t2 = f.GetDataBuffer<T2>();
      _t3 = f.GetDataBuffer<T3>();
      _t4 = f.GetDataBuffer<T4>();
      
      
      // Iterator and min begin at T0; each later buffer can displace them only by a strictly lower
      // Count.
      ComponentBlockIterator iterator = new ComponentBlockIterator(_t0);
      int min = _t0->Count;
      
      if (_t1->Count < min) { iterator = new ComponentBlockIterator(_t1); min = _t1->Count; }
      if (_t2->Count < min) { iterator = new ComponentBlockIterator(_t2); min = _t2->Count; }
      if (_t3->Count < min) { iterator = new ComponentBlockIterator(_t3); min = _t3->Count; }
      // With counts 10, 10, 10, 10, 3, only T4 is strictly smaller, so T4's buffer drives
      // iteration and at most 3 entities are visited.
      if (_t4->Count < min) { iterator = new ComponentBlockIterator(_t4); min = _t4->Count; }
      
      _state = new Quantum.Core.ComponentFilterState(f, with, any, without, iterator);
    }
    
    [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    public unsafe bool Next(out EntityRef entity, out T0 component0 , out T1 component1 , out T2 component2 , out T3 component3 , out T4 component4) {
      T0* component0_ptr;
      T1* component1_ptr;
      T2* component2_ptr;
      T3* component3_ptr;
      T4* component4_ptr;
      
      // The pointer locals are declared unassigned because NextUnsafe's out parameters guarantee
      // they are set on both return paths.
      if (NextUnsafe(out entity, out component0_ptr, out component1_ptr, out component2_ptr, out component3_ptr, out component4_ptr)) {
        component0 = *component0_ptr;
        component1 = *component1_ptr;
        component2 = *component2_ptr;
        component3 = *component3_ptr;
        component4 = *component4_ptr;
        
        return true;
      }
      
      // Component outputs are cleared here; entity was already set to default inside NextUnsafe.
      component0 = default;
      component1 = default;
      component2 = default;
      component3 = default;
      component4 = default;
      return false;
    }
    
    [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    public unsafe bool NextUnsafe(out EntityRef entity, out T0* component0, out T1* component1, out T2* component2, out T3* component3, out T4* component4) {
      
      if (_state.NextUnsafe(out entity)) {
        {
          Assert.Check(sizeof(T0) == _t0->_stride);
          _t0->AssertHandleVersion(entity);
          int index = _t0->_sparse[entity.Index];
          // Same split as for the other types: dense index divided by block capacity picks the
          // block, and the remainder times the element size gives the byte offset.
          component0 = (T0*)(_t0->_blocksList[index / _t0->_blockCapacity].PackedData + sizeof(T0) * (index % _t0->_blockCapacity));
        }
        
        {
          Assert.Check(sizeof(T1) == _t1->_stride);
          _t1->AssertHandleVersion(entity);
          int index = _t1->_sparse[entity.Index];
          component1 = (T1*)(_t1->_blocksList[index / _t1->_blockCapacity].PackedData + sizeof(T1) * (index % _t1->_blockCapacity));
        }
        
        
        {
          Assert.Check(sizeof(T2) == _t2->_stride);
          _t2->AssertHandleVersion(entity);
          int index = _t2->_sparse[entity.Index];
          component2 = (T2*)(_t2->_blocksList[index / _t2->_blockCapacity].PackedData + sizeof(T2) * (index % _t2->_blockCapacity));
        }
        
        
        {
          Assert.Check(sizeof(T3) == _t3->_stride);
          _t3->AssertHandleVersion(entity);
          int index = _t3->_sparse[entity.Index];
          component3 = (T3*)(_t3->_blocksList[index / _t3->_blockCapacity].PackedData + sizeof(T3) * (index % _t3->_blockCapacity));
        }
        
        
        {
          Assert.Check(sizeof(T4) == _t4->_stride);
          _t4->AssertHandleVersion(entity);
          int index = _t4->_sparse[entity.Index];
          // T4's address is formed the same way, from its own buffer.
          component4 = (T4*)(_t4->_blocksList[index / _t4->_blockCapacity].PackedData + sizeof(T4) * (index % _t4->_blockCapacity));
        }
        
        return true;
      }
      
      // The false path zeroes all six outputs so a caller's loop can stop on the return value
      // alone.
      entity = default;
      component0 = default;
      component1 = default;
      component2 = default;
      component3 = default;
      component4 = default;
      return false;
    }
  }
}

namespace Quantum {
  /// <summary>
  /// Six-type variant of the same filter.
  /// </summary>
  public ref struct ComponentFilter<T0,T1,T2,T3,T4,T5> where T0 : unmanaged, IComponent where T1 : unmanaged, IComponent where T2 : unmanaged, IComponent where T3 : unmanaged, IComponent where T4 : unmanaged, IComponent where T5 : unmanaged, IComponent {
    Quantum.Core.ComponentFilterState _state;
    unsafe readonly ComponentDataBuffer* _t0;
    unsafe readonly ComponentDataBuffer* _t1;
    unsafe readonly ComponentDataBuffer* _t2;
    unsafe readonly ComponentDataBuffer* _t3;
    unsafe readonly ComponentDataBuffer* _t4;
    unsafe readonly ComponentDataBuffer* _t5;
    
    
    /// <summary>
    /// Writing UseCulling true stores false in the shared state flag.
    /// </summary>
    public bool UseCulling { get => !_state._cullingSuccess; set => _state._cullingSuccess = !value; }

    
    internal unsafe ComponentFilter(Quantum.Core.FrameBase f, ComponentSet with, ComponentSet any, ComponentSet without) {
      _t0 = f.GetDataBuffer<T0>();
      _t1 = f.GetDataBuffer<T1>();
      _t2 = f.GetDataBuffer<T2>();
      _t3 = f.GetDataBuffer<T3>();
      _t4 = f.GetDataBuffer<T4>();
      _t5 = f.GetDataBuffer<T5>();
      
      
      // Selection scans types in declaration order, so among buffers with equal smallest counts
      // the lowest-numbered type drives the scan.
      ComponentBlockIterator iterator = new ComponentBlockIterator(_t0);
      int min = _t0->Count;
      
      if (_t1->Count < min) { iterator = new ComponentBlockIterator(_t1); min = _t1->Count; }
      if (_t2->Count < min) { iterator = new ComponentBlockIterator(_t2); min = _t2->Count; }
      if (_t3->Count < min) { iterator = new ComponentBlockIterator(_t3); min = _t3->Count; }
      if (_t4->Count < min) { iterator = new ComponentBlockIterator(_t4); min = _t4->Count; }
      // The last candidate. After it, min holds the smallest Count and is not used again.
      if (_t5->Count < min) { iterator = new ComponentBlockIterator(_t5); min = _t5->Count; }
      
      // The state receives only the driving iterator; the other five buffers are consulted per
      // entity in NextUnsafe.
      _state = new Quantum.Core.ComponentFilterState(f, with, any, without, iterator);
    }
    
    [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    public unsafe bool Next(out EntityRef entity, out T0 component0 , out T1 component1 , out T2 component2 , out T3 component3 , out T4 component4 , out T5 component5) {
      T0* component0_ptr;
      T1* component1_ptr;
      T2* component2_ptr;
      T3* component3_ptr;
      T4* component4_ptr;
      T5* component5_ptr;
      
      // The six copies are taken only on success, each read through the pointer NextUnsafe just
      // produced.
      if (NextUnsafe(out entity, out component0_ptr, out component1_ptr, out component2_ptr, out component3_ptr, out component4_ptr, out component5_ptr)) {
        component0 = *component0_ptr;
        component1 = *component1_ptr;
        component2 = *component2_ptr;
        component3 = *component3_ptr;
        component4 = *component4_ptr;
        component5 = *component5_ptr;
        
        return true;
      }
      
      component0 = default;
      component1 = default;
      component2 = default;
      component3 = default;
      component4 = default;
      component5 = default;
      return false;
    }
    
    [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    public unsafe bool NextUnsafe(out EntityRef entity, out T0* component0, out T1* component1, out T2* component2, out T3* component3, out T4* component4, out T5* component5) {
      
      // Each successful step performs six sparse lookups and six address computations for one
      // entity.
      if (_state.NextUnsafe(out entity)) {
        {
          Assert.Check(sizeof(T0) == _t0->_stride);
          _t0->AssertHandleVersion(entity);
          int index = _t0->_sparse[entity.Index];
          // Example with _blockCapacity 64 and index 64: block 1, slot 0, so the pointer is
          // PackedData of the second block with no offset.
          component0 = (T0*)(_t0->_blocksList[index / _t0->_blockCapacity].PackedData + sizeof(T0) * (index % _t0->_blockCapacity));
        }
        
        {
          Assert.Check(sizeof(T1) == _t1->_stride);
          _t1->AssertHandleVersion(entity);
          int index = _t1->_sparse[entity.Index];
          component1 = (T1*)(_t1->_blocksList[index / _t1->_blockCapacity].PackedData + sizeof(T1) * (index % _t1->_blockCapacity));
        }
        
        
        {
          Assert.Check(sizeof(T2) == _t2->_stride);
          _t2->AssertHandleVersion(entity);
          int index = _t2->_sparse[entity.Index];
          component2 = (T2*)(_t2->_blocksList[index / _t2->_blockCapacity].PackedData + sizeof(T2) * (index % _t2->_blockCapacity));
        }
        
        
        {
          Assert.Check(sizeof(T3) == _t3->_stride);
          _t3->AssertHandleVersion(entity);
          int index = _t3->_sparse[entity.Index];
          component3 = (T3*)(_t3->_blocksList[index / _t3->_blockCapacity].PackedData + sizeof(T3) * (index % _t3->_blockCapacity));
        }
        
        
        {
          Assert.Check(sizeof(T4) == _t4->_stride);
          _t4->AssertHandleVersion(entity);
          int index = _t4->_sparse[entity.Index];
          component4 = (T4*)(_t4->_blocksList[index / _t4->_blockCapacity].PackedData + sizeof(T4) * (index % _t4->_blockCapacity));
        }
        
        
        {
          Assert.Check(sizeof(T5) == _t5->_stride);
          _t5->AssertHandleVersion(entity);
          int index = _t5->_sparse[entity.Index];
          // Last of the six lookups; the order of the blocks does not matter because each writes
          // only its own out parameter.
          component5 = (T5*)(_t5->_blocksList[index / _t5->_blockCapacity].PackedData + sizeof(T5) * (index % _t5->_blockCapacity));
        }
        
        return true;
      }
      
      // Every pointer is set to null on exhaustion, matching the other variants.
      entity = default;
      component0 = default;
      component1 = default;
      component2 = default;
      component3 = default;
      component4 = default;
      component5 = default;
      return false;
    }
  }
}

namespace Quantum {
  /// <summary>
  /// Seven-type variant, the widest shown, with one buffer pointer, lookup and output per type.
  /// </summary>
  public ref struct ComponentFilter<T0,T1,T2,T3,T4,T5,T6> where T0 : unmanaged, IComponent where T1 : unmanaged, IComponent where T2 : unmanaged, IComponent where T3 : unmanaged, IComponent where T4 : unmanaged, IComponent where T5 : unmanaged, IComponent where T6 : unmanaged, IComponent {
    Quantum.Core.ComponentFilterState _state;
    unsafe readonly ComponentDataBuffer* _t0;
    unsafe readonly ComponentDataBuffer* _t1;
    unsafe readonly ComponentDataBuffer* _t2;
    unsafe readonly ComponentDataBuffer* _t3;
    unsafe readonly ComponentDataBuffer* _t4;
    unsafe readonly ComponentDataBuffer* _t5;
    unsafe readonly ComponentDataBuffer* _t6;
    
    
    /// <summary>
    /// Same negated flag as every other variant.
    /// </summary>
    public bool UseCulling { get => !_state._cullingSuccess; set => _state._cullingSuccess = !value; }

    
    internal unsafe ComponentFilter(Quantum.Core.FrameBase f, ComponentSet with, ComponentSet any, ComponentSet without) {
      _t0 = f.GetDataBuffer<T0>();
      _t1 = f.GetDataBuffer<T1>();
      _t2 = f.GetDataBuffer<T2>();
      _t3 = f.GetDataBuffer<T3>();
      _t4 = f.GetDataBuffer<T4>();
      _t5 = f.GetDataBuffer<T5>();
      _t6 = f.GetDataBuffer<T6>();
      
      
      // The driving buffer is chosen once; later changes in buffer counts do not change which
      // buffer this instance walks.
      ComponentBlockIterator iterator = new ComponentBlockIterator(_t0);
      int min = _t0->Count;
      
      if (_t1->Count < min) { iterator = new ComponentBlockIterator(_t1); min = _t1->Count; }
      if (_t2->Count < min) { iterator = new ComponentBlockIterator(_t2); min = _t2->Count; }
      if (_t3->Count < min) { iterator = new ComponentBlockIterator(_t3); min = _t3->Count; }
      if (_t4->Count < min) { iterator = new ComponentBlockIterator(_t4); min = _t4->Count; }
      if (_t5->Count < min) { iterator = new ComponentBlockIterator(_t5); min = _t5->Count; }
      // With counts 8, 8, 8, 8, 8, 8, 2, only T6 is strictly smaller, so T6's buffer is walked and
      // at most 2 entities are visited.
      if (_t6->Count < min) { iterator = new ComponentBlockIterator(_t6); min = _t6->Count; }
      
      _state = new Quantum.Core.ComponentFilterState(f, with, any, without, iterator);
    }
    
    [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    public unsafe bool Next(out EntityRef entity, out T0 component0 , out T1 component1 , out T2 component2 , out T3 component3 , out T4 component4 , out T5 component5 , out T6 component6) {
      T0* component0_ptr;
      T1* component1_ptr;
      T2* component2_ptr;
      T3* component3_ptr;
      T4* component4_ptr;
      T5* component5_ptr;
      T6* component6_ptr;
      
      // Copies are only as consistent as the buffers at this moment, since they are read straight
      // through the pointers just computed.
      if (NextUnsafe(out entity, out component0_ptr, out component1_ptr, out component2_ptr, out component3_ptr, out component4_ptr, out component5_ptr, out component6_ptr)) {
        component0 = *component0_ptr;
        component1 = *component1_ptr;
        component2 = *component2_ptr;
        component3 = *component3_ptr;
        component4 = *component4_ptr;
        component5 = *component5_ptr;
        component6 = *component6_ptr;
        
        return true;
      }
      
      // All seven component outputs fall back to default when iteration ends.
      component0 = default;
      component1 = default;
      component2 = default;
      component3 = default;
      component4 = default;
      component5 = default;
      component6 = default;
      return false;
    }
    
    [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    public unsafe bool NextUnsafe(out EntityRef entity, out T0* component0, out T1* component1, out T2* component2, out T3* component3, out T4* component4, out T5* component5, out T6* component6) {
      
      // Seven sparse lookups follow each entity the state returns.
      if (_state.NextUnsafe(out entity)) {
        {
          Assert.Check(sizeof(T0) == _t0->_stride);
          _t0->AssertHandleVersion(entity);
          int index = _t0->_sparse[entity.Index];
          // The arithmetic needs _blockCapacity above zero, because it is the divisor for both
          // block and slot.
          component0 = (T0*)(_t0->_blocksList[index / _t0->_blockCapacity].PackedData + sizeof(T0) * (index % _t0->_blockCapacity));
        }
        
        {
          Assert.Check(sizeof(T1) == _t1->_stride);
          _t1->AssertHandleVersion(entity);
          int index = _t1->_sparse[entity.Index];
          component1 = (T1*)(_t1->_blocksList[index / _t1->_blockCapacity].PackedData + sizeof(T1) * (index % _t1->_blockCapacity));
        }
        
        
        {
          Assert.Check(sizeof(T2) == _t2->_stride);
          _t2->AssertHandleVersion(entity);
          int index = _t2->_sparse[entity.Index];
          component2 = (T2*)(_t2->_blocksList[index / _t2->_blockCapacity].PackedData + sizeof(T2) * (index % _t2->_blockCapacity));
        }
        
        
        {
          Assert.Check(sizeof(T3) == _t3->_stride);
          _t3->AssertHandleVersion(entity);
          int index = _t3->_sparse[entity.Index];
          component3 = (T3*)(_t3->_blocksList[index / _t3->_blockCapacity].PackedData + sizeof(T3) * (index % _t3->_blockCapacity));
        }
        
        
        {
          Assert.Check(sizeof(T4) == _t4->_stride);
          _t4->AssertHandleVersion(entity);
          int index = _t4->_sparse[entity.Index];
          component4 = (T4*)(_t4->_blocksList[index / _t4->_blockCapacity].PackedData + sizeof(T4) * (index % _t4->_blockCapacity));
        }
        
        
        {
          Assert.Check(sizeof(T5) == _t5->_stride);
          _t5->AssertHandleVersion(entity);
          int index = _t5->_sparse[entity.Index];
          component5 = (T5*)(_t5->_blocksList[index / _t5->_blockCapacity].PackedData + sizeof(T5) * (index % _t5->_blockCapacity));
        }
        
        
        {
          Assert.Check(sizeof(T6) == _t6->_stride);
          _t6->AssertHandleVersion(entity);
          int index = _t6->_sparse[entity.Index];
          // The final pointer is formed like the others, from T6's buffer alone.
          component6 = (T6*)(_t6->_blocksList[index / _t6->_blockCapacity].PackedData + sizeof(T6) * (index % _t6->_blockCapacity));
        }
        
        return true;
      }
      
      // On exhaustion the entity and all seven pointers are cleared before returning false.
      entity = default;
      component0 = default;
      component1 = default;
      component2 = default;
      component3 = default;
      component4 = default;
      component5 = default;
      component6 = default;
      return false;
    }
  }
}
