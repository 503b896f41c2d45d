/*
 * Carries what a component prototype needs while it is materialized onto an entity. That is the
 * target entity, the source prototype, the component type index, and an optional table from map
 * entity scene indices to live entities.
 */
namespace Quantum
{
  public readonly struct PrototypeMaterializationContext
  {
    public readonly EntityRef Entity;
    public readonly EntityPrototypeRef EntityPrototypeRef;
    public readonly int ComponentTypeIndex;
    public readonly ComponentPrototypeSet ComponentPrototypeSet;
    public readonly EntityRef[] MapEntities;
    public readonly object UserData;

    public PrototypeMaterializationContext(
      EntityRef entity,
      EntityPrototypeRef prototypeRef,
      ComponentPrototypeSet set,
      int componentIndex,
      EntityRef[] mapEntities = default,
      object userData = default)
    {
      Entity                 = entity;
      EntityPrototypeRef     = prototypeRef;
      ComponentPrototypeSet  = set;
      ComponentTypeIndex     = componentIndex;
      MapEntities            = mapEntities;
      UserData               = userData;
    }

    /// <summary>
    /// Rebuilt on each access from the prototype's asset and inner id plus the type ref for
    /// ComponentTypeIndex.
    /// </summary>
    public ComponentPrototypeRef ComponentPrototypeRef =>
      new ComponentPrototypeRef()
      {
        Asset          = EntityPrototypeRef.Asset,
        InnerAssetId   = EntityPrototypeRef.InnerAssetId,
        ComponentType  = ComponentTypeId.GetComponentTypeRef(ComponentTypeIndex)
      };

    [System.Obsolete("Use " + nameof(EntityPrototypeContainer) + " instead.")]
    public ComponentPrototypeSet EntityPrototypeContainer => ComponentPrototypeSet;
    
    /// <summary>
    /// Without a MapEntities table, only scene index 0 is accepted, and it maps to Entity itself.
    /// With a table, the index must lie within it. Returns false for an out-of-range index or for a
    /// slot holding an invalid EntityRef, though that slot's value is still output.
    /// </summary>
    public bool TryGetEntityRef(MapEntityId id, out EntityRef entityRef)
    {
      var index = id.SceneIndex;
      if (MapEntities == null)
      {
        if (index != 0)
        {
          entityRef = default;
          return false;
        }

        entityRef = Entity;
      }
      else
      {
        if (index < 0 || index >= MapEntities.Length)
        {
          entityRef = default;
          return false;
        }

        entityRef = MapEntities[index];
      }

      return entityRef.IsValid;
    }
  }
}
