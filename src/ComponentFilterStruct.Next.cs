namespace Quantum {
  using Core;

  public unsafe ref partial struct ComponentFilterStruct<T> where T : unmanaged {

    /// <summary>
    /// Iterates the entities that have every component of the filter struct plus the given
    /// any/without sets. Without a window the smallest of the component buffers drives the walk;
    /// with <paramref name="offset"/>/<paramref name="count"/> the buffer of the first component
    /// field does, so slices computed from its component count cover every entity exactly once.
    /// </summary>
    internal ComponentFilterStruct(FrameBase f, ComponentFilterStructMeta meta, ComponentSet without, ComponentSet any, int? offset, int? count) {
      _meta    = meta;
      _buffers = f.GetDataBuffer(0);

      var primary = _buffers + meta.ComponentTypes[0];
      if (!offset.HasValue && !count.HasValue) {
        for (var i = 1; i < meta.ComponentCount; ++i) {
          var candidate = _buffers + meta.ComponentTypes[i];
          if (candidate->Count < primary->Count) {
            primary = candidate;
          }
        }
      }

      var iterator = new ComponentBlockIterator(primary, offset ?? 0, count ?? -1);
      _state = new ComponentFilterState(f, meta.Set, any, without, iterator);
    }

    /// <summary>
    /// Moves to the next matching entity and writes it, and pointers to its components, into
    /// the fields of <paramref name="filter"/>.
    /// </summary>
    /// <returns>False when there are no more entities; <paramref name="filter"/> is then left as
    /// it was.</returns>
    public bool Next(T* filter) {
      if (!_state.NextUnsafe(out var entity)) {
        return false;
      }

      _meta.Fill(filter, entity, _buffers);
      return true;
    }
  }
}
