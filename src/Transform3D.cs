namespace Quantum {
  using System;
  using System.Runtime.InteropServices;
  using Photon.Deterministic;

  /// <summary>
  /// Position and rotation of an entity in 3D space.
  /// </summary>
  [Serializable]
  [StructLayout(LayoutKind.Explicit)]
  public unsafe struct Transform3D : IComponent {
    /// <summary>
    /// 56 bytes: a 24-byte FPVector3 at offset 0 and a 32-byte FPQuaternion at offset 24. Shape3D
    /// embeds it at offset 8 in front of its shape data at 72, and the 3D Tls keeps a 64-byte slot
    /// for it.
    /// </summary>
    public const Int32 SIZE = 56;

    [FieldOffset(0)]
    public FPVector3 Position;

    [FieldOffset(24)]
    public FPQuaternion Rotation;

    /// <summary>
    /// Rotates a local-space direction into world space. The position is not applied.
    /// </summary>
    public FPVector3 TransformDirection(FPVector3 direction) {
      return Rotation * direction;
    }

    /// <summary>
    /// Rotates a world-space direction into local space, the inverse of
    /// <see cref="TransformDirection"/>. The position is not applied.
    /// </summary>
    public FPVector3 InverseTransformDirection(FPVector3 direction) {
      return FPQuaternion.Inverse(Rotation) * direction;
    }

    public override Int32 GetHashCode() {
      unchecked {
        var hash = 223;
        hash = hash * 31 + Position.GetHashCode();
        hash = hash * 31 + Rotation.GetHashCode();
        return hash;
      }
    }

    /// <summary>
    /// Component serializer registered in ComponentTypeId: writes or reads every field in
    /// declaration order.
    /// </summary>
    public static void Serialize(void* ptr, FrameSerializer serializer) {
      var p = (Transform3D*)ptr;
      serializer.Stream.Serialize(ref p->Position);
      serializer.Stream.Serialize(ref p->Rotation);
    }
  }
}
