/*
 * Sets a View component holding the referenced entity view asset; AddToEntity returns true only
 * when Set reports ComponentAdded.
 */
using System;
using Quantum.Core;

namespace Quantum.Prototypes {
  [Serializable]
  [Prototype(typeof(View))]
  public class ViewPrototype : ComponentPrototype<View> {
    public AssetRef<EntityView> Current;

    public void Materialize(FrameBase frame, ref View result) {
      // Only the reference is copied, and no asset lookup happens here.
      result.Current = Current;
    }

    public sealed override Boolean AddToEntity(FrameBase f, EntityRef entity, in PrototypeMaterializationContext context) {
      View component = new View();
      Materialize(f, ref component);
      var result = f.Set(entity, component);
      return result == SetResult.ComponentAdded;
    }
  }
}
