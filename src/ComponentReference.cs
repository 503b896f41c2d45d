namespace Quantum {
  using System;
  using System.Collections.Generic;
  using System.Runtime.InteropServices;

  /// <summary>
  /// Reference to a component using Entity/Type.
  /// </summary>
  [StructLayout(LayoutKind.Explicit)]
  struct ComponentReference : IEquatable<ComponentReference> {

    /// <summary>
    /// 8 bytes for EntityRef, 4 for the component id and 4 of padding, so the struct is 16 bytes.
    /// </summary>
    public const int SIZE = 16;
    
    /// <summary>
    /// An ECS generated entity reference.
    /// </summary>
    [FieldOffset(0)]
    public EntityRef Entity;

    /// <summary>
    /// An ECS component type id.
    /// </summary>
    [FieldOffset(8)]
    public int Component;

    /// <summary>
    /// 4 byte padding for memory alignment.
    /// </summary>
    [FieldOffset(12)]
    int _padding;

    /// <summary>
    /// Returns an <see cref="IEqualityComparer{T}"/> where T is <see cref="ComponentReference"/>.
    /// </summary>
    public static IEqualityComparer<ComponentReference> Comparer => new EntityComponentEqualityComparer();
    
    public ComponentReference(EntityRef entity, int component) {
      Entity    = entity;
      Component = component;
      // Padding is zeroed so two equal references have identical bytes.
      _padding = 0;
    }

    /// <summary>
    /// Compares this <see cref="ComponentReference"/> against another <see cref="ComponentReference"/> by using the <see cref="Entity"/> and <see cref="Component"/> type.
    /// </summary>
    public bool Equals(ComponentReference other) {
      return Entity.Equals(other.Entity) && Component == other.Component;
    }

    /// <summary>
    /// Checks whether the given object is a <see cref="ComponentReference"/> and if so calls <see cref="Equals(ComponentReference)"/> with it.
    /// </summary>
    public override bool Equals(object obj) {
      return obj is ComponentReference && Equals((ComponentReference)obj);
    }

    /// <summary>
    /// Returns a hash code of this <see cref="ComponentReference"/>. Uses <see cref="Entity"/> as the default hash.
    /// </summary>
    public override int GetHashCode() {
      // Multiply first, then XOR: (entityHash * 397) ^ Component, so the same type on different
      // entities gives different hashes.
      return Entity.GetHashCode() * 397 ^ Component;
    }

    /// <summary>
    /// Compares <see cref="ComponentReference"/> values by entity and component type.
    /// </summary>
    sealed class EntityComponentEqualityComparer : IEqualityComparer<ComponentReference> {
      public bool Equals(ComponentReference x, ComponentReference y) {
        return x.Entity.Equals(y.Entity) && x.Component == y.Component;
      }

      public int GetHashCode(ComponentReference obj) {
        // Must match ComponentReference.GetHashCode so both ways of hashing give the same buckets.
        return obj.Entity.GetHashCode() * 397 ^ obj.Component;
      }
    }
  }
}
