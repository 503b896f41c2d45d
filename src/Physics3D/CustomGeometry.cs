namespace Quantum.Physics3D {
  using System;
  using System.Runtime.InteropServices;
  using Photon.Deterministic;

  /// <summary>
  /// The three vertices of a triangle, used by the box-triangle narrow checks (usually already
  /// moved into the local space of the box).
  /// </summary>
  [StructLayout(LayoutKind.Explicit)]
  internal struct CustomVertexTriangle {
    /// <summary>
    /// Three 24-byte vectors.
    /// </summary>
    public const Int32 SIZE = 3 * FPVector3.SIZE;

    [FieldOffset(0)]  public FPVector3 v_0;
    [FieldOffset(24)] public FPVector3 v_1;
    [FieldOffset(48)] public FPVector3 v_2;
  }

  /// <summary>
  /// The three edges of a triangle: v0 to v1, v1 to v2 and v2 to v0.
  /// </summary>
  [StructLayout(LayoutKind.Explicit)]
  internal struct CustomEdgesTriangle {
    /// <summary>
    /// Three 48-byte lines.
    /// </summary>
    public const Int32 SIZE = 3 * CustomLine.SIZE;

    [FieldOffset(0)]  public CustomLine e_0;
    [FieldOffset(48)] public CustomLine e_1;
    [FieldOffset(96)] public CustomLine e_2;
  }

  /// <summary>
  /// The twelve edges of a box centred on the origin.
  /// e_00..e_03 run around the bottom face (Y = -extent), e_04..e_07 around the top face
  /// (Y = +extent) and e_08..e_11 are the vertical edges. The starts and ends of e_00, e_02, e_04
  /// and e_06 together are the eight corners.
  /// </summary>
  [StructLayout(LayoutKind.Explicit)]
  internal struct CustomEdgesBox {
    /// <summary>
    /// Twelve 48-byte lines.
    /// </summary>
    public const Int32 SIZE = 12 * CustomLine.SIZE;

    [FieldOffset(0 * CustomLine.SIZE)]  public CustomLine e_00;
    [FieldOffset(1 * CustomLine.SIZE)]  public CustomLine e_01;
    [FieldOffset(2 * CustomLine.SIZE)]  public CustomLine e_02;
    [FieldOffset(3 * CustomLine.SIZE)]  public CustomLine e_03;
    [FieldOffset(4 * CustomLine.SIZE)]  public CustomLine e_04;
    [FieldOffset(5 * CustomLine.SIZE)]  public CustomLine e_05;
    [FieldOffset(6 * CustomLine.SIZE)]  public CustomLine e_06;
    [FieldOffset(7 * CustomLine.SIZE)]  public CustomLine e_07;
    [FieldOffset(8 * CustomLine.SIZE)]  public CustomLine e_08;
    [FieldOffset(9 * CustomLine.SIZE)]  public CustomLine e_09;
    [FieldOffset(10 * CustomLine.SIZE)] public CustomLine e_10;
    [FieldOffset(11 * CustomLine.SIZE)] public CustomLine e_11;
  }

  /// <summary>
  /// The six face planes of a box centred on the origin, in the order +X, -X, +Y, -Y, +Z, -Z. Each
  /// plane has an outward normal, the face centre as its point and the extent as its distance from
  /// the box centre.
  /// </summary>
  [StructLayout(LayoutKind.Explicit)]
  internal struct CustomPlanesBox {
    /// <summary>
    /// Six 56-byte planes.
    /// </summary>
    public const Int32 SIZE = 6 * CustomPlane.SIZE;

    [FieldOffset(0 * CustomPlane.SIZE)] public CustomPlane p_0;
    [FieldOffset(1 * CustomPlane.SIZE)] public CustomPlane p_1;
    [FieldOffset(2 * CustomPlane.SIZE)] public CustomPlane p_2;
    [FieldOffset(3 * CustomPlane.SIZE)] public CustomPlane p_3;
    [FieldOffset(4 * CustomPlane.SIZE)] public CustomPlane p_4;
    [FieldOffset(5 * CustomPlane.SIZE)] public CustomPlane p_5;
  }
}
