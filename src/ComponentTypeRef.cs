namespace Quantum {
  using System;
  using System.Runtime.InteropServices;

  /// <summary>
  /// A stable 4-byte reference to a component type that, unlike the component index, does not
  /// depend on registration order. It is a hash of the type's full name, so it is the same on
  /// every platform and in every build.
  /// </summary>
  [Serializable]
  [StructLayout(LayoutKind.Explicit)]
  public struct ComponentTypeRef : IEquatable<ComponentTypeRef> {
    /// <summary>
    /// 0 means no type.
    /// </summary>
    [FieldOffset(0)]
    public int RawValue;

    public bool IsValid => RawValue != 0;

    public static ComponentTypeRef FromType(Type type) {
      return new ComponentTypeRef { RawValue = HashTypeName(type.FullName) };
    }

    public bool Is<T>() where T : unmanaged, IComponent {
      return RawValue == TypeCache<T>.RawValue;
    }

    /// <summary>
    /// 32-bit FNV-1a over the UTF-16 code units of the name. String.GetHashCode is randomized per
    /// process, so it cannot be used for a value that is stored in assets and sent over the network.
    /// </summary>
    private static int HashTypeName(string name) {
      unchecked {
        uint hash = 2166136261;
        for (int i = 0; i < name.Length; ++i) {
          hash ^= name[i];
          hash *= 16777619;
        }
        // 0 is reserved for "no type".
        return hash == 0 ? 1 : (int)hash;
      }
    }

    private static class TypeCache<T> {
      public static readonly int RawValue = FromType(typeof(T)).RawValue;
    }

    public static bool operator ==(ComponentTypeRef a, ComponentTypeRef b) => a.RawValue == b.RawValue;
    public static bool operator !=(ComponentTypeRef a, ComponentTypeRef b) => a.RawValue != b.RawValue;

    public bool Equals(ComponentTypeRef other) => RawValue == other.RawValue;
    public override bool Equals(object obj) => obj is ComponentTypeRef other && Equals(other);
    public override int GetHashCode() => RawValue;

    public override string ToString() => $"[ComponentTypeRef: {RawValue:X8}]";
  }
}
