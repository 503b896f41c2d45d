namespace Quantum {
  using System;
  using System.Runtime.InteropServices;

  /// <summary>
  /// A link from a prototype field to another entity of the same map (or, in a stand-alone
  /// prototype, to the entity itself with scene index 0). It stores the scene index plus one, so
  /// the default value is the invalid link.
  /// </summary>
  [Serializable]
  [StructLayout(LayoutKind.Explicit)]
  public struct MapEntityId : IEquatable<MapEntityId> {
    /// <summary>
    /// The scene index plus one; 0 means no entity.
    /// </summary>
    [FieldOffset(0)]
    public int Value;

    public bool IsValid => Value > 0;

    /// <summary>
    /// The index into the map's entity table, -1 for an invalid link.
    /// </summary>
    public int SceneIndex => Value - 1;

    public bool Equals(MapEntityId other) => Value == other.Value;
    public override bool Equals(object obj) => obj is MapEntityId other && Equals(other);
    public override int GetHashCode() => Value;

    public override string ToString() {
      return IsValid ? $"[MapEntityId {SceneIndex}]" : "[MapEntityId Invalid]";
    }
  }
}
