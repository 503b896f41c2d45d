namespace Quantum {

  /// <summary>
  /// Marks the editor-side prototype classes (component, struct, union and dictionary entry
  /// prototypes) that are materialized into simulation data.
  /// </summary>
  public interface IPrototype {
  }

  /// <summary>
  /// Marks a typed component prototype reference. An implementing struct must have the layout of
  /// <see cref="ComponentPrototypeRef"/>: FrameBase.FindPrototype reads it as one.
  /// </summary>
  /// <typeparam name="TPrototype">The prototype type the reference resolves to.</typeparam>
  public interface IComponentPrototypeRef<TPrototype> where TPrototype : ComponentPrototype {
  }

  /// <summary>
  /// How a FrameTimerPrototype gives its duration.
  /// </summary>
  public enum FrameTimerPrototypeMode {
    Frames,
    Seconds
  }
}
