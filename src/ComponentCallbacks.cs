/*
 * Holds the serialize delegate of one component type together with its optional added and removed
 * delegates, which are stored per type index in the component registry.
 */
namespace Quantum {

  /// <summary>
  /// Serialize, add and remove callbacks of a component type.
  /// </summary>
  public struct ComponentCallbacks {
    public ComponentSerializeDelegate Serialize;
    public ComponentChangedDelegate OnAdded;
    public ComponentChangedDelegate OnRemoved;

    /// <summary>
    /// Leaves both change delegates null, for types that need no add or remove handling.
    /// </summary>
    public ComponentCallbacks(ComponentSerializeDelegate serialize) {
      Serialize = serialize;
      OnAdded = null;
      OnRemoved = null;
    }

    public ComponentCallbacks(ComponentSerializeDelegate serialize, ComponentChangedDelegate onAdded, ComponentChangedDelegate onRemoved) {
      Serialize = serialize;
      OnAdded = onAdded;
      OnRemoved = onRemoved;
    }
  }
}
