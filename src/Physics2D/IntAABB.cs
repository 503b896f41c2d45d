namespace Quantum.Physics2D {
  using System;
  using System.Runtime.InteropServices;

  /// <summary>
  /// Axis-aligned box of the broad phase in raw fixed-point units truncated to 32 bits (16 bytes).
  /// </summary>
  [StructLayout(LayoutKind.Explicit)]
  internal struct IntAABB {
    public const Int32 SIZE = 16;

    [FieldOffset(0)]  public Int32 MinX;
    [FieldOffset(4)]  public Int32 MaxX;
    [FieldOffset(8)]  public Int32 MinY;
    [FieldOffset(12)] public Int32 MaxY;

    public override String ToString() {
      return $"[{nameof(IntAABB)}: MinX={MinX}, MaxX={MaxX}, MinY={MinY}, MaxY={MaxY}]";
    }
  }
}
