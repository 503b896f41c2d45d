/*
 * This is a 4-byte offset used as a pointer, with zero as the null value. Equality and hashing use
 * only the offset, and the arithmetic operators shift it by a raw Int32. FrameSerializer handles
 * the pointer itself, and SerializePtrAndData also streams the block it points to.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Quantum {
  using static Photon.Deterministic.Native;


  [Serializable]
  [StructLayout(LayoutKind.Explicit)]
  public struct Ptr : IEquatable<Ptr> {
    /// <summary>
    /// Size of the struct in bytes.
    /// </summary>
    public const int SIZE = 4;

    /// <summary>
    /// Offset as recognized by the FrameSerializer.
    /// </summary>
    [FieldOffset(0)]
    public Int32 Offset;

    public static Ptr Null {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get => default;
    }

    public Ptr(Int32 offset) {
      Offset = offset;
    }

    public Boolean Equals(Ptr other) {
      return Offset == other.Offset;
    }

    public override Boolean Equals(Object obj) {
      return (obj is Ptr ptr) && Equals(ptr);
    }

    public override Int32 GetHashCode() {
      return Offset;
    }

    public override String ToString() {
      return String.Format("<{0}>", Offset);
    }

    /// <summary>
    /// Automatically converted to true if offset is different form 0.
    /// </summary>
    public static implicit operator Boolean(Ptr a) {
      // Any nonzero offset, including a negative one, converts to true.
      return a.Offset != 0;
    }

    public static Boolean operator ==(Ptr a, Ptr b) {
      return a.Offset == b.Offset;
    }

    public static Boolean operator !=(Ptr a, Ptr b) {
      return a.Offset != b.Offset;
    }

    /// <summary>
    /// Adds v as a raw offset with no scaling by element size, so p + 4 moves the offset by exactly
    /// 4.
    /// </summary>
    public static Ptr operator +(Ptr p, Int32 v) {
      return new Ptr(p.Offset + v);
    }

    public static Ptr operator -(Ptr p, Int32 v) {
      return new Ptr(p.Offset - v);
    }

    public static unsafe void Serialize(void* ptr, FrameSerializer serializer) {
      serializer.PointerSerialize((Ptr*)ptr);
    }

    /// <summary>
    /// The data is written only when PointerSerialize returns true. In that case exactly dataSize
    /// bytes are resolved from the key and passed to SerializeBuffer, so dataSize must match the
    /// size of the pointed-to block.
    /// </summary>
    public static unsafe void SerializePtrAndData(Ptr* ptr, FrameSerializer serializer, Int32 dataSize) {
      if (serializer.PointerSerialize(ptr, out var key)) {
        byte* data = (byte*)serializer.PointerResolve(key, dataSize);
        serializer.Stream.SerializeBuffer(data, dataSize);
      }
    }
  }
}
