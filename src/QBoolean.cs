/*
 * Stores a bool as a four-byte integer in an explicit layout, so it has a fixed size in memory and
 * serializes as an int.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Quantum {
  [Serializable]
  [StructLayout(LayoutKind.Explicit)]
  public struct QBoolean : IEquatable<QBoolean> {
    public const int SIZE = 4;

    // 32 bit of type padding
    [FieldOffset(0)]
    public Int32 Value;

    /// <summary>
    /// Any nonzero Value reads as true; converting from bool stores only 1 or 0.
    /// </summary>
    public static implicit operator bool(QBoolean b) {
      return b.Value != 0;
    }

    public static implicit operator QBoolean(bool b) {
      QBoolean qb;
      qb.Value = b ? 1 : 0;
      return qb;
    }


    /// <summary>
    /// ptr must point at a QBoolean; the stream serializes its Value by reference.
    /// </summary>
    public static unsafe void Serialize(void* ptr, FrameSerializer serializer) {
      var p = (QBoolean*)ptr;
      serializer.Stream.Serialize(ref p->Value);
    }


    public static unsafe void Print(QBoolean* ptr, FramePrinter printer) {
      printer.AddLine(string.Format("{0}", (bool)(*ptr)));
    }

    public override string ToString() {
      return string.Format("{0}", Value == 1);
    }

    public bool Equals(QBoolean other) {
      return Value == other.Value;
    }

    public override bool Equals(object obj) {
      return obj is QBoolean other && Equals(other);
    }
    public override int GetHashCode() {
      return Value;
    }
  }
}
