namespace Quantum {
  using Core;

  public unsafe partial struct ComponentGetter<T> where T : unmanaged {

    /// <summary>
    /// Fills the EntityRef and component pointer fields of <paramref name="result"/> for
    /// <paramref name="entity"/> if it exists and has every component of the struct; otherwise
    /// <paramref name="result"/> is not written.
    /// </summary>
    public bool TryGet(FrameBase f, EntityRef entity, T* result) {
      if (!f.Exists(entity) || !f.Has(entity, _meta.Set)) {
        return false;
      }

      var bytes = (byte*)result;
      if (_meta.EntityOffset >= 0) {
        *(EntityRef*)(bytes + _meta.EntityOffset) = entity;
      }

      for (var i = 0; i < _meta.ComponentCount; ++i) {
        *(void**)(bytes + _meta.ComponentOffsets[i]) = f.Unsafe.GetPointer(entity, _meta.ComponentTypes[i]);
      }

      return true;
    }
  }
}
