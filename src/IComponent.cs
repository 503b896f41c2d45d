namespace Quantum {

  /// <summary>
  /// Marks an unmanaged struct as an entity component. The frame stores components of each
  /// registered type in its own ComponentDataBuffer; see <see cref="ComponentTypeId"/>.
  /// </summary>
  public interface IComponent {
  }

  /// <summary>
  /// Marks a component type of which at most one instance exists in a frame. It must be
  /// registered with <see cref="ComponentFlags.Singleton"/> so the buffer enforces that.
  /// </summary>
  public interface IComponentSingleton : IComponent {
  }
}
