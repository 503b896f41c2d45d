/*
 * Walks the entities that hold T0, yielding each entity with either a copy of its component or a
 * pointer into the data buffer. ComponentFilterState advances over T0's blocks, applying the any
 * and without sets, and yields the next entity. NextUnsafe then finds the component through the
 * buffer's sparse table. The pointer stays valid only as long as the buffer's blocks are
 * unchanged.
 */
using System.Runtime.CompilerServices;
using Quantum.Core;

namespace Quantum {
  
  /// <summary>
  /// Used to iterate over all entities with a specific component.
  /// </summary>
  /// <typeparam name="T0">The component type to iterate over.</typeparam>
  public ref struct ComponentFilter<T0>
    where T0 : unmanaged, IComponent {
    private ComponentFilterState _state;
    private readonly unsafe ComponentDataBuffer* _t0;
    /// <summary>
    /// Inverts the state's _cullingSuccess flag.
    /// </summary>
    public bool UseCulling { get => !_state._cullingSuccess; set => _state._cullingSuccess = !value; }
    
    // Constructor assuming the buffers are already initialized
    internal unsafe ComponentFilter(FrameBase f, ComponentSet with, ComponentSet any, ComponentSet without) {
      _t0 = f.GetDataBuffer<T0>();
      var               iter0 = new ComponentBlockIterator(_t0);
      
      _state = new ComponentFilterState(f, ComponentTypeId<T0>.Id, any, without, iter0);
    }
    
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public unsafe bool Next(out EntityRef entity, out T0 component0) {
      // Copies the component out; writes to component0 do not reach the frame.
      if (NextUnsafe(out entity, out T0* ptr0)) {
        component0 =  *ptr0;
        return true;
      } else {
        component0 = default;
        return false;
      }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public unsafe bool NextUnsafe(out EntityRef entity, out T0* component0) {
      if (_state.NextUnsafeSingle(out EntityRef r0)) {
        entity = r0;
        Assert.Check(sizeof(T0) == _t0->_stride);
        _t0->AssertHandleVersion(r0);
        var index0 = _t0->_sparse[r0.Index];
        // Same block and slot split as the buffer's own lookups, using sizeof(T0), which the
        // assert above ties to _stride.
        component0 = (T0*) (_t0->_blocksList[index0 / _t0->_blockCapacity].PackedData + sizeof(T0) * (index0 % _t0->_blockCapacity));

        return true;
      } else {
        entity = default;
        component0 = default;

        return false;
      }
    }
  }
}
