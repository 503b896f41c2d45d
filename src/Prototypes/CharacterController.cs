/*
 * Turns editor settings into 2D and 3D character controller components on an entity. Each
 * prototype's AddToEntity builds a fresh component and lets Materialize initialise it from the
 * referenced config asset. It then sets the component on the entity and reports true only when Set
 * returns ComponentAdded.
 */
using System;
using Quantum.Core;
using Quantum.Physics2D;
using Quantum.Physics3D;

namespace Quantum.Prototypes {

  [Serializable]
  [Prototype(typeof(CharacterController2D))]
  public class CharacterController2DPrototype : ComponentPrototype<CharacterController2D> {
    // A config asset to define standard values for the character.
    public AssetRef<CharacterController2DConfig> Config;

    /// <summary>
    /// Init receives whatever FindAsset returns for Config, and the controller takes its standard
    /// values from that config.
    /// </summary>
    public void Materialize(FrameBase frame, ref CharacterController2D result) {
      result.Init(frame, frame.FindAsset<CharacterController2DConfig>(Config));
    }

    public sealed override Boolean AddToEntity(FrameBase f, EntityRef entity, in PrototypeMaterializationContext context) {
      CharacterController2D component = new CharacterController2D();
      Materialize(f, ref component);
      var result = f.Set(entity, component);
      // Any SetResult other than ComponentAdded yields false, even though Set has already been
      // called.
      return result == SetResult.ComponentAdded;
    }
  }

  [Serializable]
  [Prototype(typeof(CharacterController3D))]
  public class CharacterController3DPrototype : ComponentPrototype<CharacterController3D> {
    // A config asset to define standard values for the character.
    public AssetRef<CharacterController3DConfig> Config;

    /// <summary>
    /// Same flow as the 2D version, using the 3D config asset type.
    /// </summary>
    public void Materialize(FrameBase frame, ref CharacterController3D result) {
      result.Init(frame, frame.FindAsset<CharacterController3DConfig>(Config));
    }

    public sealed override Boolean AddToEntity(FrameBase f, EntityRef entity, in PrototypeMaterializationContext context) {
      CharacterController3D component = new CharacterController3D();
      Materialize(f, ref component);
      var result = f.Set(entity, component);
      return result == SetResult.ComponentAdded;
    }
  }
}
