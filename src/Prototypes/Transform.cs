/*
 * Converts editor transform values into 2D, 3D and vertical 2D transform components. Each
 * AddToEntity fills a new component through Materialize, sets it on the entity and returns true
 * only for SetResult.ComponentAdded. Position, rotation and height fields become read-only in the
 * inspector when their AutoSet condition member is not 0, and rotations are entered in degrees.
 */
using System;
using Photon.Deterministic;
using Quantum.Core;

namespace Quantum.Prototypes {
  [Serializable]
  [Prototype(typeof(Transform2D))]
  public class Transform2DPrototype : ComponentPrototype<Transform2D> {
    [DrawIf("^AutoSetPosition", 0, CompareOperator.Equal, DrawIfMode.ReadOnly, ErrorOnConditionMemberNotFound = false)]
    public FPVector2 Position;
    /// <summary>
    /// Entered in degrees and converted to radians in Materialize; for example, 90 becomes about
    /// 1.5708.
    /// </summary>
    [Unit(Units.Degrees), DrawIf("^AutoSetRotation", 0, CompareOperator.Equal, DrawIfMode.ReadOnly, ErrorOnConditionMemberNotFound = false)]
    public FP Rotation;

    public sealed override Boolean AddToEntity(FrameBase f, EntityRef entity, in PrototypeMaterializationContext context) {
      var component = new Transform2D();
      Materialize(f, ref component);
      var result = f.Set(entity, component);
      return result == SetResult.ComponentAdded;
    }

    /// <summary>
    /// Position is copied unchanged; only the rotation is converted.
    /// </summary>
    public void Materialize(FrameBase frame, ref Transform2D result) {
      result.Position = Position;
      result.Rotation = (Rotation * FP.Deg2Rad); // want it stored as rad so we can easily reuse it e.g. in systems reading this transform as there we don't have to do that pre-calc every frame again
    }
  }

  [Serializable]
  [Prototype(typeof(Transform3D))]
  public class Transform3DPrototype : ComponentPrototype<Transform3D> {
    [DrawIf("^AutoSetPosition", 0, CompareOperator.Equal, DrawIfMode.ReadOnly, ErrorOnConditionMemberNotFound = false)]
    public FPVector3 Position;
    [DrawIf("^AutoSetRotation", 0, CompareOperator.Equal, DrawIfMode.ReadOnly, ErrorOnConditionMemberNotFound = false), Unit(Units.Degrees)]
    public FPVector3 Rotation;

    public sealed override Boolean AddToEntity(FrameBase f, EntityRef entity, in PrototypeMaterializationContext context) {
      var component = new Transform3D();
      Materialize(f, ref component);
      var result = f.Set(entity,component);
      return result == SetResult.ComponentAdded;
    }

    public void Materialize(FrameBase frame, ref Transform3D result) {
      result.Position = Position;
      // Rotation holds Euler angles in degrees and Euler turns them into a quaternion; for
      // example, (0, 90, 0) gives a quarter turn about the Y axis.
      result.Rotation = FPQuaternion.Euler(Rotation);
    }
  }
  
  [Serializable]
  [Prototype(typeof(Transform2DVertical))]
  public class Transform2DVerticalPrototype : ComponentPrototype<Transform2DVertical> {
    [DrawIf("^AutoSetPosition", 0, CompareOperator.Equal, DrawIfMode.ReadOnly, ErrorOnConditionMemberNotFound = false)]
    public FP Position;
    [DrawIf("^AutoSetHeight", 0, CompareOperator.Equal, DrawIfMode.ReadOnly, ErrorOnConditionMemberNotFound = false)]
    public FP Height;

    public sealed override Boolean AddToEntity(FrameBase f, EntityRef entity, in PrototypeMaterializationContext context) {
      var component = new Transform2DVertical();
      Materialize(f, ref component);
      var result = f.Set(entity, component);
      return result == SetResult.ComponentAdded;
    }

    /// <summary>
    /// Position and Height are copied as they are, with no unit conversion.
    /// </summary>
    public void Materialize(FrameBase frame, ref Transform2DVertical result) {
      result.Position = Position;
      result.Height = Height;
    }
  }
}
