namespace Quantum {
  using System.Runtime.CompilerServices;
  using Core;
  using Quantum.Collections;

  /// <summary>
  /// Iterates over the entities matching a filter whose components are described by a struct.
  /// </summary>
  public unsafe ref partial struct ComponentFilterStruct<T> where T : unmanaged 
  {
    private ComponentFilterState _state;
    private ComponentFilterStructMeta _meta;
    private ComponentDataBuffer* _buffers;
    
    /// <summary>
    /// Whether the filter should be culled by the primary component.
    /// Filters generally cull by the shortest buffer, but in the event that you have a filter that will find no results but uses two very common components,
    /// you may wish to cull by the second smallest component buffer.
    /// </summary>
    public bool UseCulling {
      // Same inverted flag as in ComponentFilter: true means culling by the primary buffer is
      // still on.
      get { return !_state._cullingSuccess; }
      set { _state._cullingSuccess = !value; }
    }
    
    /// <summary>
    /// Reset the component filter to the beginning of the list.
    /// </summary>
    public void Reset() {
      _state.Reset();
    }

    /// <summary>
    /// Reset the component filter to a new offset and count.
    /// </summary>
    public void Reset(int offset, int count) {
      // Restarts iteration over a sub-range, for example to split one filter's work into slices.
      _state.Reset(offset, count);
    }


  }
}
