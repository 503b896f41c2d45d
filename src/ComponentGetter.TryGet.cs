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

      _meta.Fill(result, entity, f.GetDataBuffer(0));
      return true;
    }
  }
}
