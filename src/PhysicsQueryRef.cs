/*
 * Packs a query index and version into one 64-bit Raw value, so equality is a single comparison
 * covering both halves. The index is stored plus one, so the all-zero default returned by None
 * reads back as index -1 and prints as [Query:None].
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Quantum.Core;

namespace Quantum {
  [StructLayout(LayoutKind.Explicit)]
  public readonly struct PhysicsQueryRef : IEquatable<PhysicsQueryRef> {
    internal const int VERSION_FLAG_PHYSICS_2D = 1 << 29;
    internal const int VERSION_FLAG_PHYSICS_3D = 1 << 30;

    public const int SIZE = sizeof(ulong);

    [FieldOffset(0)] [FieldOverlap(0)] readonly int _indexPlusOne;
    [FieldOffset(4)] [FieldOverlap(0)] readonly int _version;
    [FieldOffset(0)] [FieldOverlap(0)] internal readonly ulong Raw;

    /// <summary>
    /// Builds a new comparer on every read.
    /// </summary>
    public static IEqualityComparer<PhysicsQueryRef> Comparer => new QueryRefEqualityComparer();

    /// <summary>
    /// Raw is assigned first because every field must be set; the two int writes then overlay it,
    /// e.g. index 0, version 3 stores 1 and 3.
    /// </summary>
    public PhysicsQueryRef(int index, int version) {
      Raw           = 0;
      _indexPlusOne = index + 1;
      _version      = version;
    }

    /// <summary>
    /// The index of the query entry.
    /// </summary>
    public Int32 Index {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get => _indexPlusOne - 1;
    }

    public Int32 Version {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get => _version;
    }

    public static PhysicsQueryRef None {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get => new PhysicsQueryRef();
    }

    public static Boolean operator ==(PhysicsQueryRef a, PhysicsQueryRef b) => a.Raw == b.Raw;

    public static Boolean operator !=(PhysicsQueryRef a, PhysicsQueryRef b) => a.Raw != b.Raw;

    /// <summary>
    /// Yields Index, so None converts to -1.
    /// </summary>
    [Obsolete("Use PhysicsQueryRef and PhysicsQueryRef.Index instead.")]
    public static implicit operator Int32(PhysicsQueryRef value) => value.Index;

    public Boolean Equals(PhysicsQueryRef other) => Raw == other.Raw;

    public override Boolean Equals(Object obj) => obj is PhysicsQueryRef other && Equals(other);

    /// <summary>
    /// Wraps on overflow: index 0, version 3 gives 3 + 1 * 59219 = 59222.
    /// </summary>
    public override Int32 GetHashCode() {
      unchecked {
        var v = (UInt32)_version;
        var i = (UInt32)_indexPlusOne;
        return (Int32)v + ((Int32)i * 59219);
      }
    }

    /// <summary>
    /// Only a positive stored index prints as a query; zero or negative prints None.
    /// </summary>
    public override String ToString() => _indexPlusOne > 0 ? $"[Query:{Index}.{Version}]" : "[Query:None]";

    private sealed class QueryRefEqualityComparer : IEqualityComparer<PhysicsQueryRef> {
      public Boolean Equals(PhysicsQueryRef x, PhysicsQueryRef y) => x.Raw == y.Raw;

      public Int32 GetHashCode(PhysicsQueryRef obj) => obj.GetHashCode();
    }
  }
}
