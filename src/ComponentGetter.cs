namespace Quantum {
  using System.Runtime.CompilerServices;
  using Core;
  using Quantum.Collections;

  /// <summary>
  /// A runtime struct that optimizes component retrieval via a pre-calculated ComponentTypeId
  /// </summary>
  public unsafe partial struct ComponentGetter<T> where T : unmanaged {

    ComponentFilterStructMeta _meta;
    
    internal ComponentGetter(ComponentFilterStructMeta meta) {
      _meta = meta;
    }

    /// <summary>
    /// Query a component by entity.
    /// </summary>
    public bool TryGet(FrameBase f, EntityRef entity, out T result) {
      // Copies into a local through the pointer overload, so result is written only once, after
      // the lookup is done.
      T r = default;
      if (TryGet(f, entity, &r)) {
        result = r;
        return true;
      }

      // On a miss, result is the default value of T, not left over data.
      result = default;
      return false;
    }
  }
}
