/*
 * Manages a growable block of TriangleCCW values in unmanaged memory obtained from a
 * Native.Allocator. The class keeps the pointer, its capacity and a separately set UsedCount. It
 * either wraps a buffer handed to its constructor or holds one obtained through ReserveCapacity.
 * ReserveCapacity can replace the pointer and Free clears it, so any pointer taken from
 * GetTriangle, GetTriangles or TryGetTriangles must be fetched again after either call.
 */
namespace Quantum
{
    using System.Runtime.CompilerServices;
    using Photon.Deterministic;
    using static Photon.Deterministic.Native;
    using Quantum;

    public unsafe class UnmanagedTriangleArray
    {
        TriangleCCW* _buffer;
        int _bufferCapacity;

        public int UsedCount { get; set; }

        public int Capacity => _bufferCapacity;

        /// <summary>
        /// The cast selects the allocator constructor, because a bare null would fit both
        /// two-argument constructors. The result has no buffer and zero capacity.
        /// </summary>
        public UnmanagedTriangleArray() : this((Native.Allocator)null, 0)
        {

        }

        /// <summary>
        /// Wraps an existing buffer without copying it. usedCount defaults to the full capacity and
        /// is clamped to the capacity if larger.
        /// </summary>
        public UnmanagedTriangleArray(TriangleCCW* triangles, int bufferCapacity, int? usedCount = null)
        {
            _buffer = triangles;
            _bufferCapacity = bufferCapacity;

            var count = usedCount ?? bufferCapacity;
            Assert.Check(count <= bufferCapacity, $"Used count {count} is greater than buffer capacity {bufferCapacity}.");
            UsedCount = System.Math.Min(count, bufferCapacity);
        }

        public UnmanagedTriangleArray(Native.Allocator allocator, int initialCapacity)
        {
            if (allocator != null && initialCapacity > 0)
            {
                ReserveCapacity(allocator, initialCapacity);
            }
            else
            {
                _buffer = null;
                _bufferCapacity = 0;
            }
            UsedCount = 0;
        }

        /// <summary>
        /// Only grows: a request at or below the current capacity does nothing. Capacity counts
        /// elements, so the allocation size is sizeof(TriangleCCW) times it.
        /// </summary>
        public void ReserveCapacity(Native.Allocator allocator, int capacity)
        {
            if (_bufferCapacity >= capacity)
                return;

            if (_buffer != null)
            {
                _buffer = allocator.ExpandArray(_buffer, _bufferCapacity, capacity);
            }
            else
            {
                _buffer = (TriangleCCW*)allocator.AllocAndClear(sizeof(TriangleCCW) * capacity);
            }

            _bufferCapacity = capacity;
        }

        /// <summary>
        /// Pass the allocator that created or expanded the buffer. Afterwards the object is empty
        /// and can be reserved again.
        /// </summary>
        public void Free(Native.Allocator allocator)
        {
            if (_buffer != null)
            {
                allocator.Free(_buffer);
            }

            _buffer = null;
            _bufferCapacity = 0;
            UsedCount = 0;
        }

        public TriangleCCW* GetTriangles(out int capacity)
        {
            capacity = _bufferCapacity;
            return _buffer;
        }

        /// <summary>
        /// Returns a pointer into the buffer rather than a copy, so writes through it change the
        /// stored triangle.
        /// </summary>
        public TriangleCCW* GetTriangle(int index)
        {
            Assert.Check(index >= 0 && index < Capacity, $"Index {index} is out of capacity bounds [0, {Capacity}).");
            Assert.Check(index >= 0 && index < UsedCount, $"Index {index} is out of used bounds [0, {UsedCount}).");
            return _buffer + index;
        }

        public bool TryGetTriangles(out TriangleCCW* triangles, out int capacity)
        {
            if (_buffer == null)
            {
                triangles = null;
                capacity = 0;
                return false;
            }

            triangles = _buffer;
            capacity = _bufferCapacity;
            return true;
        }
    }
}
