using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace Quantum.Allocator
{
    /// <summary>
    /// Calls through these helpers are removed entirely unless DEBUG is defined, including
    /// evaluation of their arguments.
    /// </summary>
    public static class HeapAllocationTrackerExt
    {
        [Conditional("DEBUG")]
        public static void TrackAllocDebug<T>(this T t, Ptr ptr) where T : IHeapAllocationTracker
        {
            t.TrackAlloc(ptr);
        }

        [Conditional("DEBUG")]
        public static void TrackFreeDebug<T>(this T t, Ptr ptr) where T : IHeapAllocationTracker
        {
            t.TrackFree(ptr);
        }

        [Conditional("DEBUG")]
        public static void CheckAllocationsDebug<T>(this T t, ICollection<Ptr> ptrs) where T : IHeapAllocationTracker
        {
            t.CheckAllocations(ptrs);
        }
    }

    [Serializable]
    public enum HeapTrackingMode : byte
    {
        Disabled = 0,
        DetectLeaks = 1,
        TraceAllocations = 2
    }

    /// <summary>
    /// Binds an unmanaged Heap to one tracker and forwards every allocation and free through it, so
    /// the tracker sees all heap traffic.
    /// </summary>
    public unsafe class FrameHeap : IFrameHeap
    {
        internal Heap* _heapUnsafe;
        internal IHeapAllocationTracker _tracker;

        public Heap* HeapUnsafe
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => _heapUnsafe;
        }

        public IHeapAllocationTracker Tracker
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => _tracker;
        }

        /// <summary>
        /// The tracker is reset here, so a tracker reused from an earlier heap starts empty apart
        /// from Ptr.Null.
        /// </summary>
        public FrameHeap(Heap* heapUnsafe, IHeapAllocationTracker tracker)
        {
            _heapUnsafe = heapUnsafe;
            _tracker = tracker;

            _tracker.Reset();
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void* Allocate(int size)
        {
            return _heapUnsafe->Allocate(size, _tracker);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Ptr AllocatePtr(int size)
        {
            return _heapUnsafe->AllocatePtr(size, _tracker);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void* AllocateAndClear(int size)
        {
            return _heapUnsafe->AllocateAndClear(size, _tracker);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Ptr AllocateAndClearPtr(int size)
        {
            return _heapUnsafe->AllocateAndClearPtr(size, _tracker);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public TArray* ExpandArray<TArray>(TArray* buffer, int currentSize, int newSize) where TArray : unmanaged
        {
            return _heapUnsafe->ExpandArray(buffer, currentSize, newSize, _tracker);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void* Expand(void* buffer, int currentSize, int newSize)
        {
            return _heapUnsafe->Expand(buffer, currentSize, newSize, _tracker);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void Free(Ptr ptr)
        {
            _heapUnsafe->Free(ptr, _tracker);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void Free(void* ptr)
        {
            _heapUnsafe->Free(ptr, _tracker);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public Ptr Void(void* ptr)
        {
            return _heapUnsafe->Void(ptr);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void* Void(Ptr p)
        {
            return _heapUnsafe->Void(p);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public TPtr* Void<TPtr>(Ptr p) where TPtr : unmanaged
        {
            return _heapUnsafe->Void<TPtr>(p);
        }

        /// <summary>
        /// Creates a fresh tracker for the mode and resets it, so it is ready for TrackAlloc at
        /// once; an undefined mode value throws.
        /// </summary>
        public static IHeapAllocationTracker GetAllocationTrackerForMode(HeapTrackingMode mode)
        {
            IHeapAllocationTracker tracker;
            
            switch (mode)
            {
                case HeapTrackingMode.Disabled:
                    tracker = new DisabledHeapAllocTracker();
                    break;
                case HeapTrackingMode.DetectLeaks:
                    tracker = new SimpleHeapAllocTracker();
                    break;
                case HeapTrackingMode.TraceAllocations:
                    tracker = new TracedHeapAllocTracker();
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(mode), mode, null);
            }
            tracker.Reset();
            return tracker;
        }
    }

    public unsafe interface IFrameHeap
    {
        /// <summary>
        /// Allocates <paramref name="size"/> bytes from the heap, and returns a pointer to the allocated memory.
        /// </summary>
        /// <param name="size">Size in bytes of the allocation.</param>
        void* Allocate(int size);
        
        /// <summary>
        /// Allocates <paramref name="size"/> bytes from the heap, and returns the allocation as a <see cref="Ptr"/>.
        /// </summary>
        /// <param name="size">Size in bytes of the allocation.</param>
        Ptr AllocatePtr(int size);
        
        /// <summary>
        /// Allocates <paramref name="size"/> bytes from the heap, clears it and returns a pointer to the allocated memory.
        /// </summary>
        /// <param name="size">Size in bytes of the allocation.</param>
        void* AllocateAndClear(int size);
        
        /// <summary>
        /// Allocates <paramref name="size"/> bytes from the heap, clears it and returns the allocation as a <see cref="Ptr"/>.
        /// </summary>
        /// <param name="size">Size in bytes of the allocation.</param>
        Ptr AllocateAndClearPtr(int size);
        /// <summary>
        /// Expands a previously allocated block within the frame heap. The data is copied over if <paramref name="buffer"/> is left at a different location than the allocation state would anticipate.
        /// This function is used internally by the QList, and generally should not be called directly.
        /// </summary>
        /// <param name="buffer">Pointer to the start of the previously allocated block.</param>
        /// <param name="currentSize">Amount of bytes to mark as consumed after the expansion.</param>
        /// <param name="newSize">New total size of the block.</param>
        T* ExpandArray<T>(T* buffer, int currentSize, int newSize) where T : unmanaged;

        /// <summary>
        /// Expands a previously allocated block within the frame heap up to a new size. The data is copied over if <paramref name="buffer"/> is left at a different location than the allocation state would anticipate.
        /// </summary>
        /// <param name="buffer">Pointer to the start of the previously allocated block.</param>
        /// <param name="currentSize">Amount of bytes to mark as consumed after the expansion.</param>
        /// <param name="newSize">New total size of the block.</param>
        void* Expand(void* buffer, int currentSize, int newSize);
        
        /// <summary>
        /// Frees a pointer. No checks are performed.
        /// </summary>
        /// <param name="ptr"></param>
        void Free(void* ptr);

        /// <summary>
        /// Frees a pointer. No checks are performed.
        /// </summary>
        /// <param name="ptr"></param>
        void Free(Ptr ptr);

        /// <summary>
        /// Returns the index of a given pointer inside the frame heap page table. This function will handle null and returns <see cref="Ptr.Null"/> in this case.
        /// </summary>
        /// <param name="ptr"></param>
        Ptr Void(void* ptr);

        /// <summary>
        /// Converts a 32-bit index into the frame heap page table into a memory pointer. This function will handle <see cref="Ptr.Null"/> and returns null in this case.
        /// </summary>
        /// <param name="p"></param>
        void* Void(Ptr p);

        /// <summary>
        /// Converts a 32-bit index into the frame heap page table into a memory pointer. This function will handle <see cref="Ptr.Null"/> and returns null in this case.
        /// </summary>
        /// <param name="p"></param>
        TPtr* Void<TPtr>(Ptr p) where TPtr : unmanaged;
    }

    /// <summary>
    /// A heap whose operations accept a tracker per call, letting a caller report leaks of one
    /// group of allocations separately.
    /// </summary>
    public unsafe interface ITrackableFrameHeap : IFrameHeap
    {
        /// <summary>
        /// Allocates <paramref name="size"/> bytes from the heap, and returns a pointer to the allocated memory.
        /// </summary>
        /// <param name="size">Size in bytes of the allocation.</param>
        /// <param name="allocTracker">Separate tracker for the allocation.</param>
        void* Allocate<T>(int size, T allocTracker) where T : IHeapAllocationTracker;
        
        /// <summary>
        /// Allocates <paramref name="size"/> bytes from the heap, and returns the allocation as a <see cref="Ptr"/>.
        /// </summary>
        /// <param name="size">Size in bytes of the allocation.</param>
        /// <param name="allocTracker">Separate tracker for the allocation.</param>
        Ptr AllocatePtr<T>(int size, T allocTracker) where T : IHeapAllocationTracker;
        
        /// <summary>
        /// Allocates <paramref name="size"/> bytes from the heap, clears it and returns a pointer to the allocated memory.
        /// </summary>
        /// <param name="size">Size in bytes of the allocation.</param>
        /// <param name="allocTracker">Separate tracker for the allocation.</param>
        void* AllocateAndClear<T>(int size, T allocTracker) where T : IHeapAllocationTracker;
        
        /// <summary>
        /// Allocates <paramref name="size"/> bytes from the heap, clears it and returns the allocation as a <see cref="Ptr"/>.
        /// </summary>
        /// <param name="size">Size in bytes of the allocation.</param>
        /// <param name="allocTracker">Separate tracker for the allocation.</param>
        Ptr AllocateAndClearPtr<T>(int size, T allocTracker) where T : IHeapAllocationTracker;
        
        /// <summary>
        /// Expands a previously allocated block within the frame heap. The data is copied over if <paramref name="buffer"/> is left at a different location than the allocation state would anticipate.
        /// This function is used internally by the QList, and generally should not be called directly.
        /// </summary>
        /// <param name="buffer">Pointer to the start of the previously allocated block.</param>
        /// <param name="currentSize">Amount of bytes to mark as consumed after the expansion.</param>
        /// <param name="newSize">New total size of the block.</param>
        /// <param name="allocTracker">Separate tracker for the allocation.</param>
        T* ExpandArray<T, TTracker>(T* buffer, int currentSize, int newSize, TTracker allocTracker) where T : unmanaged where TTracker : IHeapAllocationTracker;

        /// <summary>
        /// Expands a previously allocated block within the frame heap up to a new size. The data is copied over if <paramref name="buffer"/> is left at a different location than the allocation state would anticipate.
        /// </summary>
        /// <param name="buffer">Pointer to the start of the previously allocated block.</param>
        /// <param name="currentSize">Amount of bytes to mark as consumed after the expansion.</param>
        /// <param name="newSize">New total size of the block.</param>
        /// <param name="allocTracker">Separate tracker for the allocation.</param>
        void* Expand<T>(void* buffer, int currentSize, int newSize, T allocTracker) where T : IHeapAllocationTracker;
        
        /// <summary>
        /// Frees a pointer. No checks are performed.
        /// </summary>
        /// <param name="ptr"></param>
        /// <param name="allocTracker">Separate tracker for the allocation.</param>
        void Free<T>(void* ptr, T allocTracker) where T : IHeapAllocationTracker;

        /// <summary>
        /// Frees a pointer. No checks are performed.
        /// </summary>
        /// <param name="ptr"></param>
        /// <param name="allocTracker">Separate tracker for the allocation.</param>
        void Free<T>(Ptr ptr, T allocTracker) where T : IHeapAllocationTracker;
    }

    /// <summary>
    /// Interface for separately tracking allocations for a single <see cref="ITrackableFrameHeap"/>.
    /// If a heap uses a unique HeapAllocationTracker per allocation, it can report a leaked allocation
    /// through that separate tracker only rather than reporting them all.
    /// </summary>
    public unsafe interface IHeapAllocationTracker
    {
        void Reset();

        /// <summary>
        /// Called once for each allocation; tracking the same Ptr twice without a free is an error
        /// in the tracking implementations.
        /// </summary>
        void TrackAlloc(Ptr ptr);
        void TrackFree(Ptr ptr);
        /// <summary>
        /// Returns false when any tracked Ptr is absent from ptrs.
        /// </summary>
        bool CheckAllocations(ICollection<Ptr> ptrs);
    }
}
