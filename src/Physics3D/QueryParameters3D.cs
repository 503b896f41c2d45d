namespace Quantum.Physics3D {
  using System;
  using System.Runtime.InteropServices;
  using Photon.Deterministic;
  using Quantum.Core;

  /// <summary>
  /// The per-kind parameters of a <see cref="Query3D"/>. All kinds share offset 0, and the shape
  /// kinds begin with their Shape3D, so <see cref="Shape"/> reads the shape of either shape query.
  /// The Transform3D slot is 64 bytes wide (104 to 168), the same room Tls and Shape3D give a
  /// Transform3D.
  /// </summary>
  [StructLayout(LayoutKind.Explicit, Size = QueryParameters3D.SIZE)]
  internal unsafe struct QueryParameters3D {
    public const Int32 SIZE = 192;

    [FieldOffset(0)][FieldOverlap(0)] public LinecastParameters3D     Linecast;
    [FieldOffset(0)][FieldOverlap(0)] public ShapeCastParameters3D    ShapeCast;
    [FieldOffset(0)][FieldOverlap(0)] public ShapeOverlapParameters3D ShapeOverlap;
    /// <summary>
    /// The shape of a shape cast or overlap query (aliases ShapeCast.Shape and ShapeOverlap.Shape).
    /// </summary>
    [FieldOffset(0)][FieldOverlap(0)] public Shape3D                  Shape;

    private const Int32 OFFSET_TRANSFORM   = Shape3D.SIZE;
    private const Int32 OFFSET_TRANSLATION = OFFSET_TRANSFORM + 64;

    /// <summary>
    /// A segment from Start to End.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = LinecastParameters3D.SIZE)]
    public struct LinecastParameters3D {
      public const Int32 SIZE = 48;

      [FieldOffset(0)]  public FPVector3 Start;
      [FieldOffset(24)] public FPVector3 End;
    }

    /// <summary>
    /// A shape swept by Translation from the pose in Transform.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = ShapeCastParameters3D.SIZE)]
    public struct ShapeCastParameters3D {
      public const Int32 SIZE = 192;

      [FieldOffset(0)]                  public Shape3D     Shape;
      [FieldOffset(OFFSET_TRANSFORM)]   public Transform3D Transform;
      [FieldOffset(OFFSET_TRANSLATION)] public FPVector3   Translation;
    }

    /// <summary>
    /// A shape tested at the pose in Transform.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = ShapeOverlapParameters3D.SIZE)]
    public struct ShapeOverlapParameters3D {
      public const Int32 SIZE = 168;

      [FieldOffset(0)]                public Shape3D     Shape;
      [FieldOffset(OFFSET_TRANSFORM)] public Transform3D Transform;
    }
  }
}
