namespace Quantum {
  using System;
  using System.Reflection;
  using System.Runtime.InteropServices;

  public unsafe partial struct ComponentFilterStructMeta {

    /// <summary>
    /// Reads the layout of a filter struct: an optional <see cref="EntityRef"/> field and one
    /// pointer field per component type (e.g. <c>struct Filter { public EntityRef Entity; public
    /// Transform2D* Transform; public PhysicsBody2D* Body; }</c>). Other fields are ignored.
    /// The struct must be blittable, since the offsets come from its marshalled layout.
    /// </summary>
    /// <exception cref="InvalidOperationException">Thrown when the struct has no component pointer,
    /// more than <see cref="MAX_COMPONENT_TYPES"/>, the same component twice, or more than one
    /// EntityRef field.</exception>
    public static ComponentFilterStructMeta Create<T>() where T : unmanaged {
      var type = typeof(T);
      var meta = new ComponentFilterStructMeta();
      meta.EntityOffset = -1;

      var fields = type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
      // Declaration order is not guaranteed by reflection; offset order is.
      Array.Sort(fields, (a, b) => Marshal.OffsetOf(type, a.Name).ToInt64().CompareTo(Marshal.OffsetOf(type, b.Name).ToInt64()));

      foreach (var field in fields) {
        var offset = Marshal.OffsetOf(type, field.Name).ToInt32();

        if (field.FieldType == typeof(EntityRef)) {
          if (meta.EntityOffset >= 0) {
            throw new InvalidOperationException($"Filter struct {type.FullName} has more than one {nameof(EntityRef)} field.");
          }
          meta.EntityOffset = offset;
          continue;
        }

        if (!field.FieldType.IsPointer) {
          continue;
        }

        var componentType = field.FieldType.GetElementType();
        if (componentType == null || !typeof(IComponent).IsAssignableFrom(componentType)) {
          continue;
        }

        if (meta.ComponentCount == MAX_COMPONENT_TYPES) {
          throw new InvalidOperationException($"Filter struct {type.FullName} has more than {MAX_COMPONENT_TYPES} component fields.");
        }

        var componentIndex = ComponentTypeId.GetComponentIndex(componentType);
        if (meta.Set.IsSet(componentIndex)) {
          throw new InvalidOperationException($"Filter struct {type.FullName} has more than one field of component {componentType.Name}.");
        }

        meta.Set.Add(componentIndex);
        meta.ComponentOffsets[meta.ComponentCount] = offset;
        meta.ComponentTypes[meta.ComponentCount]   = componentIndex;
        meta.ComponentCount += 1;
      }

      if (meta.ComponentCount == 0) {
        throw new InvalidOperationException($"Filter struct {type.FullName} has no component pointer field.");
      }

      meta.SetRank = meta.Set.Rank;
      return meta;
    }

    /// <summary>
    /// Writes <paramref name="entity"/> and pointers to its components into the fields of the
    /// filter struct at <paramref name="target"/>. The entity must have every component of Set.
    /// </summary>
    internal void Fill(void* target, EntityRef entity, ComponentDataBuffer* buffers) {
      var bytes = (byte*)target;
      if (EntityOffset >= 0) {
        *(EntityRef*)(bytes + EntityOffset) = entity;
      }

      for (var i = 0; i < ComponentCount; ++i) {
        *(void**)(bytes + ComponentOffsets[i]) = buffers[ComponentTypes[i]].GetDataPointerFastUnsafe(entity);
      }
    }
  }
}
