namespace Quantum.Core {
  using System;

  public abstract unsafe partial class FrameBase {
    /// <summary>
    /// Adds each component of <paramref name="set"/> to <paramref name="entity"/> through its
    /// prototype. Components the entity had already are recorded in
    /// <paramref name="overwrittenComponents"/> when one is given.
    /// </summary>
    /// <returns>True if at least one component was newly added.</returns>
    private bool MaterializePrototypeInternal(EntityRef entity, ComponentPrototypeSet set, EntityPrototypeRef prototypeRef, EntityRef[] mapEntities = null, ComponentSet* overwrittenComponents = null) {
      Assert.Check(set.IsValid, "Prototype {0} has no components", prototypeRef);

      var componentAdded = false;
      foreach (var prototype in set.Components) {
        if (prototype == null) {
          continue;
        }

        var componentIndex = prototype.ComponentTypeId;
        if (overwrittenComponents != null && Has(entity, componentIndex)) {
          overwrittenComponents->Add(componentIndex);
        }

        var context = new PrototypeMaterializationContext(entity, prototypeRef, set, componentIndex, mapEntities);
        componentAdded |= prototype.AddToEntity(this, entity, in context);
      }

      return componentAdded;
    }
  }
}
