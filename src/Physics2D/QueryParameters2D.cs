namespace Quantum.Physics2D {
  using System;
  using System.Runtime.InteropServices;
  using Photon.Deterministic;
  using Quantum.Core;

  /// <summary>
  /// The per-kind parameters of a <see cref="Query2D"/>. All kinds share offset 0, and the shape
  /// kinds begin with their Shape2D, so <see cref="Shape"/> reads the shape of either shape query.
  /// The Transform2D slot is 32 bytes wide (72 to 104), the same room Tls gives a Transform2D.
  /// </summary>
  [StructLayout(LayoutKind.Explicit, Size = QueryParameters2D.SIZE)]
  internal unsafe struct QueryParameters2D {
    public const Int32 SIZE = 120;

    [FieldOffset(0)][FieldOverlap(0)] public LinecastParameters2D     Linecast;
    [FieldOffset(0)][FieldOverlap(0)] public ShapeCastParameters2D    ShapeCast;
    [FieldOffset(0)][FieldOverlap(0)] public ShapeOverlapParameters2D ShapeOverlap;
    /// <summary>
    /// The shape of a shape cast or overlap query (aliases ShapeCast.Shape and ShapeOverlap.Shape).
    /// </summary>
    [FieldOffset(0)][FieldOverlap(0)] public Shape2D                  Shape;

    private const Int32 OFFSET_TRANSFORM = Shape2D.SIZE;
    private const Int32 OFFSET_TRANSLATION = OFFSET_TRANSFORM + 32;

    /// <summary>
    /// A segment from Start to End.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = LinecastParameters2D.SIZE)]
    public struct LinecastParameters2D {
      public const Int32 SIZE = 32;

      [FieldOffset(0)]  public FPVector2 Start;
      [FieldOffset(16)] public FPVector2 End;
    }

    /// <summary>
    /// A shape swept by Translation from the pose in Transform.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = ShapeCastParameters2D.SIZE)]
    public struct ShapeCastParameters2D {
      public const Int32 SIZE = 120;

      [FieldOffset(0)]                  public Shape2D     Shape;
      [FieldOffset(OFFSET_TRANSFORM)]   public Transform2D Transform;
      [FieldOffset(OFFSET_TRANSLATION)] public FPVector2   Translation;
    }

    /// <summary>
    /// A shape tested at the pose in Transform.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = ShapeOverlapParameters2D.SIZE)]
    public struct ShapeOverlapParameters2D {
      public const Int32 SIZE = 104;

      [FieldOffset(0)]                public Shape2D     Shape;
      [FieldOffset(OFFSET_TRANSFORM)] public Transform2D Transform;
    }
  }
}
