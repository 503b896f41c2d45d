/*
 * Lays out a physics query record at fixed offsets: kind, options, flags, layer mask, entry links,
 * hit collection reference, and parameters from byte 32. Its properties read or toggle single bits
 * of the flags and options.
 */
namespace Quantum.Physics3D {
  using System;
  using System.Runtime.CompilerServices;
  using System.Runtime.InteropServices;
  using Photon.Deterministic;
  using static PhysicsCommon;

  [StructLayoutAttribute(LayoutKind.Explicit)]
  unsafe struct Query3D {
    public const int SIZE = 224;

    [FieldOffsetAttribute(0)] public QueryType Type;
    [FieldOffsetAttribute(2)] public QueryOptions Options;
    [FieldOffsetAttribute(4)] public QueryFlags Flags;
    /// <summary>
    /// Fields are grouped by width: 2-byte enums first, 4-byte values from offset 8, and 8-byte
    /// values from offset 24.
    /// </summary>
    private const int OFFSET_4_BYTE = 8;
    [FieldOffsetAttribute(8)] public int LayerMask;
    /// <summary>
    /// Fills bytes 12 to 16 so the 4-byte group runs unbroken up to 24.
    /// </summary>
    [FieldOffsetAttribute(12)] int _padding;
    [FieldOffsetAttribute(16)] public int EntryIndex;
    [FieldOffsetAttribute(20)] public int NextInCompound;
    private const int OFFSET_8_BYTE = 24;
    [FieldOffsetAttribute(24)] public PhysicsQueryRef HitCollectionRef;
    internal const int OFFSET_PARAMETERS = 32;
    [FieldOffsetAttribute(32)] public QueryParameters3D Parameters;

    public bool FirstHitOnly {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get => (Flags & QueryFlags.FirstHitOnly) == QueryFlags.FirstHitOnly;
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      set => Flags = value ? Flags | QueryFlags.FirstHitOnly : Flags & ~QueryFlags.FirstHitOnly;
    }

    public bool IsPartOfCompound {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get => (Flags & QueryFlags.PartOfCompound) == QueryFlags.PartOfCompound;
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      set => Flags = value ? Flags | QueryFlags.PartOfCompound : Flags & ~QueryFlags.PartOfCompound;
    }

    public bool DetectOverlapsAtCastOrigin {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get => (Options & QueryOptions.DetectOverlapsAtCastOrigin) == QueryOptions.DetectOverlapsAtCastOrigin;
    }
  }
}
