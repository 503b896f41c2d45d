/*
 * Treats a 12-byte block as a frame heap allocation split into Length elements of Stride bytes
 * each. Static helpers allocate it zero-filled, copy ranges between two buffers, shift a range
 * inside one buffer, and compute an element address as index times stride, so every index and
 * count becomes a byte offset.
 */
namespace Quantum.Collections {
  using System;
  using System.Runtime.CompilerServices;
  using System.Runtime.InteropServices;
  using Quantum.Allocator;
  using Native = Photon.Deterministic.Native;

  [StructLayout(LayoutKind.Explicit)]
  internal unsafe struct QBuffer {
    /// <summary>
    /// Matches the explicit layout of Length at 0, Stride at 4 and Ptr at 8, and is the size the
    /// type registry records for QBuffer.
    /// </summary>
    public const int SIZE = 12;

    [FieldOffset(0)]
    public Int32 Length;

    [FieldOffset(4)]
    public Int32 Stride;

    [FieldOffset(8)]
    public Ptr Ptr;

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    static void SerializeMeta(QBuffer* buffer, int stride, FrameSerializer serializer) {
      Assert.Check(buffer != null);
      Assert.Check(stride > 0);
      serializer.Stream.Serialize(ref buffer->Length);
      if (serializer.Stream.Reading) {
        buffer->Stride = stride;
      }
    }

    public override int GetHashCode() {
      int hashCode = 17;
      unchecked {
        hashCode = hashCode * 31 + Length.GetHashCode();
        hashCode = hashCode * 31 + Stride.GetHashCode();
        hashCode = hashCode * 31 + Ptr.GetHashCode();
      }

      return hashCode;
    }

    unsafe public static void Init<THeap>(THeap heap, QBuffer* buffer, int length, int stride)
      where THeap : IFrameHeap {
      Assert.Check(buffer != null);
      Assert.Check(length > 0);
      Assert.Check(stride > 0);

      // Asks for length times stride bytes, zero-filled; for example, 10 elements of stride 8 take
      // 80 bytes.
      buffer->Ptr    = heap.AllocateAndClearPtr(length * stride);
      buffer->Length = length;
      buffer->Stride = stride;

      Assert.Check(buffer->Ptr != Ptr.Null, "Failed to allocate memory.");
    }

    unsafe public static void Copy<THeap>(THeap heap, QBuffer source, int sourceIndex, QBuffer destination, int destinationIndex, int count)
      where THeap : IFrameHeap {
      Assert.Check(source.Ptr != Ptr.Null, "Source QBuffer.Ptr must not be null.");
      Assert.Check(source.Ptr != destination.Ptr);
      Assert.Check(source.Stride == destination.Stride);
      Assert.Check(source.Stride > 0);

      var src = (byte*)heap.Void(source.Ptr);
      var dst = (byte*)heap.Void(destination.Ptr);

      // Byte offsets are index times stride, so sourceIndex 2 with stride 12 starts 24 bytes into
      // the source block.
      Native.Utils.Copy(dst + destinationIndex * source.Stride, src + sourceIndex * source.Stride, count * source.Stride);
    }

    unsafe public static void Move<THeap>(THeap heap, QBuffer source, int fromIndex, int toIndex, int count)
      where THeap : IFrameHeap {
      Assert.Check(source.Ptr != Ptr.Null, "Source QBuffer.Ptr must not be null.");

      var array = (byte*)heap.Void(source.Ptr);

      // Both ranges lie in the same block and can overlap, unlike Copy, which asserts two
      // different buffers.
      Native.Utils.Move(array + toIndex * source.Stride, array + fromIndex * source.Stride, count * source.Stride);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    unsafe public static void* Element(void* bufferPtr, int index, int stride) {
      return ((byte*)bufferPtr) + index * stride;
    }
  }
}
