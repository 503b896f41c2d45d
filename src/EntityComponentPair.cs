namespace Quantum {

  /// <summary>
  /// An entity together with a copy of one of its components, as yielded by
  /// <see cref="ComponentIterator{T}"/>.
  /// </summary>
  public struct EntityComponentPair<T> where T : unmanaged, IComponent {
    public EntityRef Entity;
    public T Component;
  }
}
