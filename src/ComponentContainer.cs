/*
 * Fixed-layout entity and component structs whose SIZE constants equal the bytes spanned by their
 * fields; for example, Transform2DVertical's two FP fields at offsets 0 and 8 give 16. In
 * EntityInfo, ACTIVE_BIT is the sign bit 1 << 31 and VERSION_MASK is its complement, 0x7FFFFFFF.
 */
using System;
using Photon.Deterministic;
using System.Runtime.InteropServices;

namespace Quantum {
  [Flags]
  internal enum EntityFlags {
    None           = 0,
    NotCullable    = 1 << 0,
    DestroyPending = 1 << 1
  }

  [StructLayout(LayoutKind.Explicit)]
  internal struct EntityInfo {
    public const Int32 ACTIVE_BIT   = 1 << 31;
    public const Int32 VERSION_MASK = ~ACTIVE_BIT;

    [FieldOffset(0)]
    public EntityRef Ref;

    [FieldOffset(8)]
    public EntityFlags Flags;
  }

  [StructLayout(LayoutKind.Explicit)]
  public partial struct MapEntityLink : IComponent {
    public const Int32 SIZE = 4;

    [FieldOffset(0)]
    public Int32 Index;
  }

  [Serializable]
  [StructLayout(LayoutKind.Explicit)]
  public partial struct Transform2DVertical : IComponent {
    public const Int32 SIZE = 16;

    [FieldOffset(0)]
    public FP Position;

    [FieldOffset(8)]
    public FP Height;
  }
}
