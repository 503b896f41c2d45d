namespace Quantum {
  using System;
  using System.Runtime.InteropServices;
  using Photon.Deterministic;

  /// <summary>
  /// Position and rotation of an entity in the 2D (XY) plane. Rotation is in radians.
  /// </summary>
  [Serializable]
  [StructLayout(LayoutKind.Explicit)]
  public unsafe struct Transform2D : IComponent {
    /// <summary>
    /// 24 bytes: a 16-byte FPVector2 at offset 0 and an 8-byte FP at offset 16. Shape2D embeds it
    /// at offset 8 in front of its shape data at 40, so it must not grow past 32 bytes.
    /// </summary>
    public const Int32 SIZE = 24;

    [FieldOffset(0)]
    public FPVector2 Position;

    [FieldOffset(16)]
    public FP Rotation;

    public override Int32 GetHashCode() {
      unchecked {
        var hash = 211;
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
      var p = (Transform2D*)ptr;
      serializer.Stream.Serialize(ref p->Position);
      serializer.Stream.Serialize(ref p->Rotation);
    }
  }
}
