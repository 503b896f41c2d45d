namespace Quantum {

  /// <summary>
  /// Per-type cache of the registration data of component <typeparamref name="T"/>, so hot paths
  /// read the id without a dictionary lookup. Builder.Add&lt;T&gt; fills it together with the
  /// tables of the non-generic <see cref="ComponentTypeId"/>; until then Id is 0, the reserved
  /// slot that no buffer uses.
  /// </summary>
  public static class ComponentTypeId<T> where T : unmanaged, IComponent {
    public static int Id;
    public static int Size;
    public static ComponentFlags Flags;
    public static ComponentCallbacks Callbacks;
  }
}
