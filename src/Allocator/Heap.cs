/*
 * Manages fixed-size native heaps that are cut into equal pages, each page serving one size class
 * (bin) and handing out blocks of that size from an intrusive free list. A Group makes one native
 * allocation for all its heaps, aligns their start to a page boundary and runs Initialize on each.
 * Reserve hands out unreserved heaps, and Release wipes and reinitializes one. Within a heap, the
 * first MetaDataPages pages hold the Data header, both bin arrays, the small-size lookup and the
 * Page table, and every link between these records is a Ptr, a 32-bit offset from the heap start.
 * Allocate maps a size to a bin and takes a block from that bin's head page or passes the request
 * to AllocateSlow. Free pushes the block back and returns the page to the free page list once its
 * last block is freed.
 */
namespace Quantum.Allocator {
  using System;
  using System.Collections.Generic;
  using System.Linq;
  using System.Runtime.CompilerServices;
  using System.Runtime.InteropServices;
  using Core;
  using Photon.Deterministic;
  using static Photon.Deterministic.Native;
  using UnityEngine;
  public unsafe partial struct Heap : ITrackableFrameHeap, IFrameHeap {
    /// <summary>
    /// Byte width of each Ptr and Int32 field in the layout structs; Initialize asserts that
    /// sizeof(Ptr) equals it, and the Bin, Page and Block sizes are multiples of it.
    /// </summary>
    internal const int FIELD_SIZE              = 4;
    internal const int DE_BRUIJN_TABLE_COUNT   = 32;
    internal const int DE_BRUIJN_TABLE_BYTE_SIZE = DE_BRUIJN_TABLE_COUNT;
    internal const int LOB_TABLE_DEFAULT_CAPACITY =  16;
    /// <summary>
    /// Every block size is a multiple of these 8 bytes, because CalculateWordSize rounds each
    /// request up to whole words and bins are defined in words.
    /// </summary>
    internal const int WORD_SIZE               = 8;
    /// <summary>
    /// Matches the 49 entries of Bins.Default; indices run from 0 to 48 and are shared by _bins and
    /// _binsFull.
    /// </summary>
    internal const int PAGE_BIN_COUNT          = 49;
    internal const int PAGE_BIN_MIN            = 0;
    /// <summary>
    /// Page.Bin value for pages on the free page list and for metadata pages.
    /// </summary>
    internal const int PAGE_BIN_INVALID        = -1;
    /// <summary>
    /// Byte size of the largest default bin (8192 words). Allocate also caps requests at PAGE_SIZE,
    /// so with the default 8 KB page the effective limit is 8192 bytes.
    /// </summary>
    internal const int PAGE_BIN_MAX_ALLOC      = 65536;
    internal const int ALLOC_BIN_EXPANSION     = 4;

    private Config _config;
    private Offsets _offsets;
    private Byte _reserved;
    private Byte* _memory;
    /// <summary>
    /// _data, _bins, _binsFull, _binsSmall and _pages all point into the metadata pages at the
    /// start of _memory, at the positions given by Offsets; only Initialize sets them.
    /// </summary>
    private Data* _data;
    /// <summary>
    /// _bins lists pages that may still have free or uncommitted blocks, keyed by bin index;
    /// _binsFull holds the pages flagged Full for the same bins.
    /// </summary>
    private Bin* _bins;
    private Bin* _binsFull;
    /// <summary>
    /// Indexed by word count from 1 to SMALL_BIN_COUNT, it gives the bin index for small requests
    /// without running CalculateBin.
    /// </summary>
    private Int32* _binsSmall;
    private Page* _pages;
    /// <summary>
    /// Shared by every heap of the group; BitScanReverse reads it inside CalculateBin.
    /// </summary>
    private Byte* _debruijnTable;
    private DisabledHeapAllocTrackerStruct _disabledTracker;

    private const Int32 PTR_CHECK_MIN = 0;
    private const Int32 PTR_CHECK_MAX = 0;

    private const string ENCODE_WRONG_POINTER = "Trying to convert a native pointer that lies outside of the heap.";
    private const string DECODE_WRONG_POINTER = "Trying to resolve a Ptr that lies outside of the valid range";
    private const string DECODE_WRONG_POINTER_SMALL = "Trying to resolve a Ptr that lies outside of the valid range, offset is smaller than valid.";
    private const string DECODE_WRONG_POINTER_LARGE = "Trying to resolve a Ptr that lies outside of the valid range, offset is larger than valid.";

    /// <summary>
    /// Allocates (without clearing the memory afterwards) from the Heap.
    /// </summary>
    /// <typeparam name="T">Heap Allocation Tracker implementation to allocate the requested amount of bytes with.</typeparam>
    /// <param name="size">The allocation size in bytes.</param>
    /// <param name="allocTracker">The instance of the alloc tracker.</param>
    /// <returns>
    /// The Heap pointer.
    /// If Heap is full <see cref="Ptr.Null"/> will be returned.
    /// </returns>
    public Ptr AllocatePtr<T>(Int32 size, T allocTracker) where T : IHeapAllocationTracker {
      void* ptr = Allocate(size, allocTracker);
      // A null block maps to Ptr.Null, so a full heap never yields an encoded offset.
      return ptr != (void*) null ? VoidUnchecked(ptr) : Ptr.Null;
    }

    /// <summary>
    /// Allocates (wit clearing) from the Heap.
    /// </summary>
    /// <typeparam name="T">Heap Allocation Tracker implementation to allocate the requested amount of bytes with.</typeparam>
    /// <param name="size">The allocation size in bytes.</param>
    /// <param name="allocTracker">The instance of the alloc tracker.</param>
    /// <returns>
    /// The Heap pointer.
    /// If Heap is full <see cref="Ptr.Null"/> will be returned.
    /// </returns>
    public Ptr AllocateAndClearPtr<T>(Int32 size, T allocTracker) where T : IHeapAllocationTracker {
      void* ptr = AllocateAndClear(size, allocTracker);
      return ptr != (void*) null ? VoidUnchecked(ptr) : Ptr.Null;
    }

    /// <summary>
    /// Allocates (with clearing) from the Heap.
    /// </summary>
    /// <typeparam name="T">Heap Allocation Tracker implementation to allocate the requested amount of bytes with.</typeparam>
    /// <param name="size">The allocation size in bytes.</param>
    /// <param name="allocTracker">The instance of the alloc tracker.</param>
    /// <returns>
    /// The Heap pointer.
    /// If Heap is full <see langword="null"/> will be returned.
    /// </returns>
    public void* AllocateAndClear<T>(Int32 size, T allocTracker) where T : IHeapAllocationTracker {
      // Only the requested size is cleared, not the whole block, so the bytes between size and the
      // bin's block size keep whatever they held.
      void* ptr = Allocate(size, allocTracker);
      if (ptr != (void*) null)
        Utils.Clear(ptr, size);
      return ptr;
    }

    /// <summary>
    /// Expands the native array from the Heap. Restricted to blittables to mitiage the risk of false use.
    /// </summary>
    /// <typeparam name="T">A blittable to allocate, usually a native struct.</typeparam>
    /// <typeparam name="TTracker">Heap Allocation Tracker implementation to allocate the requested amount of bytes with.</typeparam>
    /// <param name="buffer">The native array to expand.</param>
    /// <param name="currentSize">The current number of elements in the native array.</param>
    /// <param name="newSize">The expanded number of elements in the native array.</param>
    /// <param name="allocTracker">The instance of the alloc tracker.</param>
    /// <returns>
    /// The copied and expanded Heap array with cleared new space using Generic.
    /// </returns>
    public T* ExpandArray<T, TTracker>(T* buffer, Int32 currentSize, Int32 newSize, TTracker allocTracker) where T : unmanaged where TTracker : IHeapAllocationTracker {
      // Sizes are element counts, multiplied by sizeof(T). The larger array is allocated before
      // the old one is freed, so the heap needs room for both at once; the old buffer must not be
      // used afterwards.
      Assert.Check(newSize > currentSize);

      T* prevBuffer = buffer;
      T* nextBuffer = (T*)AllocateAndClear(sizeof(T) * newSize, allocTracker);
      Utils.Copy(nextBuffer, prevBuffer, sizeof(T) * currentSize);
      Free(prevBuffer, allocTracker);
      return nextBuffer;
    }

    /// <summary>
    /// Expands the byte array from the Heap.
    /// </summary>
    /// <typeparam name="T">Heap Allocation Tracker implementation to allocate the requested amount of bytes with.</typeparam>
    /// <param name="buffer">The byte array to expand.</param>
    /// <param name="currentSize">The current byte size of the array.</param>
    /// <param name="newSize">The expanded byte size of the array.</param>
    /// <param name="allocTracker">The instance of the alloc tracker.</param>
    /// <returns>
    /// The reallocated Heap array.
    /// </returns>
    public void* Expand<T> (void* buffer, Int32 currentSize, Int32 newSize, T allocTracker) where T : IHeapAllocationTracker {
      // Same order as ExpandArray but with sizes in bytes; the new tail beyond currentSize is zero
      // because the new block comes from AllocateAndClear.
      Assert.Check(newSize > currentSize);

      void* prevBuffer = buffer;
      void* nextBuffer = AllocateAndClear(newSize, allocTracker);
      Utils.Copy(nextBuffer, prevBuffer, currentSize);
      Free(prevBuffer, allocTracker);
      return nextBuffer;
    }

    /// <summary>
    /// Allocates (without clearing) from the Heap.
    /// </summary>
    /// <typeparam name="T">Heap Allocation Tracker implementation to allocate the requested amount of bytes with.</typeparam>
    /// <param name="size">The allocation size in bytes.</param>
    /// <param name="allocTracker">The instance of the alloc tracker.</param>
    /// <returns>
    /// The Heap pointer.
    /// If Heap is full <see langword="null"/> will be returned.
    /// </returns>
    public void* Allocate<T>(Int32 size, T allocTracker) where T : IHeapAllocationTracker {
      // Zero or negative sizes return null without touching the heap or the tracker.
      if (size <= 0) {
        return null;
      }

      // Both limits apply: a block larger than a page cannot fit, and no bin is larger than 65536
      // bytes. Example: with 8 KB pages a 9000-byte request throws and reports a max of 8192
      // bytes.
      if (size > PAGE_BIN_MAX_ALLOC || size > _config.PAGE_SIZE) {
        var max = Math.Min(PAGE_BIN_MAX_ALLOC, _config.PAGE_SIZE);
        throw new ArgumentException($"Allocation too large: {size} bytes (max: {max} bytes)", nameof(size));
      }

      // A free page count above zero requires a non-null free list head.
      Assert.Check((*_data).PagesFree.Offset != 0 || (*_data).PagesFreeCount == 0);

      Int32 binIndex;
      // With any config SMALL_BIN_SIZE is 512, so requests up to 512 bytes (64 words) use the
      // precomputed table. Example: 20 bytes rounds up to 3 words, and _binsSmall[3] is bin 3 with
      // 24-byte blocks.
      if (size <= _config.SMALL_BIN_SIZE) {
        Int32 words = CalculateWordSize(size);
        Assert.Check(words > 0);
        Assert.Check(words < _config.SMALL_BIN_ARRAY_SIZE);

        binIndex = _binsSmall[words];
      } else {
        Assert.Check(size <= _config.PAGE_SIZE);

        // Larger requests compute the bin directly; for example, 600 bytes is 75 words and lands
        // in bin 21 with 640-byte blocks.
        binIndex = CalculateBin(size);
      }

      Assert.Check(binIndex >= 0 && binIndex < PAGE_BIN_COUNT);

      // Only the head page of the bin's available list is tried here; the asserts check that the
      // bin's block size covers the request.
      var bin = _bins + binIndex;
      Assert.Check(size <= (*bin).BlockSize);

      Page* allocPage = null;

      // A Head offset of 0 means the bin has no pages. Offset 0 is the Data header, which no Page
      // record or block occupies, so 0 serves as the null link throughout.
      if ((*bin).Head.Offset != 0) {
        allocPage = (Page*)VoidUnchecked((*bin).Head);

        Assert.Check(size <= (*allocPage).BlockSize);

        // Fast path: the head page still has a committed free block, so the only changes are a pop
        // from its free list and an increase of its Allocated count.
        if ((*allocPage).BlockFree.Offset != 0) {
          void* ptr = PageNextBlock(allocPage, size, false);
          allocTracker.TrackAllocDebug(VoidUnchecked(ptr));

          return ptr;
        }
      }

      {
        // AllocateSlow receives the bin, its head page (null when the bin is empty), the size and
        // the bin index.
        void* ptr = AllocateSlow(bin, allocPage, size, binIndex, 0);
        // A full heap gives null, which is not a heap offset and is not tracked.
        if (ptr != null) {
          allocTracker.TrackAllocDebug(VoidUnchecked(ptr));
        }
        return ptr;
      }
    }

    /// <summary>
    /// Allocates (without clearing the memory afterwards) from the Heap.
    /// </summary>
    /// <param name="size">The allocation size in bytes.</param>
    /// <returns>The Heap pointer or <see langword="null"/> if there is no available space.</returns>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void* Allocate (Int32 size) {
      return Allocate(size, _disabledTracker);
    }

    /// <summary>
    /// Allocates (without clearing the memory afterwards) from the Heap.
    /// </summary>
    /// <param name="size">The allocation size in bytes.</param>
    /// <returns>The Heap pointer or <see cref="Ptr.Null"/> if there is no available space.</returns>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public Ptr AllocatePtr(Int32 size) {
      return AllocatePtr(size, _disabledTracker);
    }

    /// <summary>
    /// Allocates (with clearing) from the Heap.
    /// </summary>
    /// <param name="size">The allocation size in bytes.</param>
    /// <returns>The Heap pointer or <see langword="null"/> if there is no available space.</returns>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void* AllocateAndClear(Int32 size) {
      return AllocateAndClear(size, _disabledTracker);
    }

    /// <summary>
    /// Allocates (with clearing) from the Heap.
    /// </summary>
    /// <param name="size">The allocation size in bytes.</param>
    /// <returns>The Heap pointer or <see cref="Ptr.Null"/> if there is no available space.</returns>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public Ptr AllocateAndClearPtr(Int32 size) {
      return AllocateAndClearPtr(size, _disabledTracker);
    }

    /// <summary>
    /// Expands the native array from the Heap. Restricted to blittables to mitiage the risk of false use.
    /// </summary>
    /// <typeparam name="T">A blittable to allocate, usually a native struct.</typeparam>
    /// <param name="buffer">The native array to expand.</param>
    /// <param name="currentSize">The current number of elements in the native array.</param>
    /// <param name="newSize">The expanded number of elements in the native array.</param>
    /// <returns>
    /// The copied and expanded Heap array with cleared new space using Generic.
    /// </returns>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public T* ExpandArray<T>(T* buffer, Int32 currentSize, Int32 newSize) where T : unmanaged {
      return ExpandArray(buffer, currentSize, newSize, _disabledTracker);
    }

    /// <summary>
    /// Expands the byte array from the Heap.
    /// </summary>
    /// <param name="buffer">The byte array to expand.</param>
    /// <param name="currentSize">The current byte size of the array.</param>
    /// <param name="newSize">The expanded byte size of the array.</param>
    /// <returns>
    /// The reallocated Heap array.
    /// </returns>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void* Expand(void* buffer, Int32 currentSize, Int32 newSize) {
      return Expand(buffer, currentSize, newSize, _disabledTracker);
    }

    /// <summary>
    /// Pushes p at the head of b's doubly linked page list, whose links are Ptr offsets; an empty
    /// bin gets p as both head and tail. p must not already be in the bin.
    /// </summary>
    private void BinInsertFirst(Bin* b, Page* p) {
      Assert.Check(!BinContainsPage(b, p));

      var pptr = VoidUnchecked(p);

      // update page
      (*p).Next = (*b).Head;
      (*p).Prev = default;

      if ((*b).Head.Offset != 0) {
        // update current head
        var head = (Page*)VoidUnchecked((*b).Head);
        (*head).Prev = pptr;
        (*b).Head = pptr;
      } else {
        // set head
        (*b).Head = pptr;
        (*b).Tail = pptr;
      }

      (*b).PageCount++;
    }
    /// <summary>
    /// Appends p at the tail, mirroring BinInsertFirst; PageMoveToFullBin uses it, so full pages
    /// queue at the end of the full list.
    /// </summary>
    private void BinInsertLast(Bin* b, Page* p) {
      Assert.Check(!BinContainsPage(b, p));

      var pptr = VoidUnchecked(p);

      // update page
      (*p).Next = default;
      (*p).Prev = (*b).Tail;

      if ((*b).Tail.Offset != 0) {
        // update current tail
        var tail = (Page*)VoidUnchecked((*b).Tail);
        (*tail).Next = pptr;
        (*b).Tail = pptr;
      } else {
        // set head
        (*b).Head = pptr;
        (*b).Tail = pptr;
      }

      (*b).PageCount++;
    }

    /// <summary>
    /// Backed by a byte. Group.Reserve sets it, and Initialize clears it when Group.Release
    /// rebuilds the heap.
    /// </summary>
    public Boolean Reserved {
      get {
        return _reserved == 1;
      }
      set {
        _reserved = value ? (Byte)1 : (Byte)0;
      }
    }
    public Byte* Memory {
      get {
        return _memory;
      }
    }
    /// <summary>
    /// Total byte size, PAGE_SIZE * PAGE_COUNT, with the metadata pages included.
    /// </summary>
    public Int32 Size {
      get {
        return _config.HEAP_SIZE;
      }
    }

    /// <summary>
    /// These debug views copy the native arrays into new managed arrays, so later heap changes do
    /// not show in them.
    /// </summary>
    internal Bin[] BinsDebug {
      get {
        return UnmanagedUtils.ToManagedArray(_bins, PAGE_BIN_COUNT);
      }
    }
    internal Bin[] BinsFullDebug {
      get {
        return UnmanagedUtils.ToManagedArray(_binsFull, PAGE_BIN_COUNT);
      }
    }
    internal Page[] PagesDebug {
      get {
        return UnmanagedUtils.ToManagedArray(_pages, _config.PAGE_COUNT);
      }
    }

    [Obsolete]
    public static Byte[] Blit(Heap* heap) {
      List<Byte[]> blocks = new List<Byte[]>(1);

      Byte[] blob = new Byte[heap->Size];
      fixed (Byte* ptr = blob) {
        Utils.Copy(ptr, heap->Memory, blob.Length);
      }
      blocks.Add(blob);

      return ByteUtils.PackByteBlocks(blocks.ToArray());
    }

    [Obsolete]
    public static void Blit(Heap* heap, Byte[] byteBlocks, Photon.Deterministic.Native.Allocator allocator) {
      Byte[][] data = ByteUtils.ReadByteBlocks(byteBlocks).ToArray();

      Byte[] blob = data[0];
      Assert.Check(blob.Length == heap->Size);
      fixed (Byte* ptr = blob) {
        Utils.Copy(heap->Memory, ptr, heap->Size);
      }

      _ = data.Skip(1).ToArray();
    }

    [Obsolete]
    public static ulong CRC(ulong crc, Heap* heap) {
      for (Int32 i = 0; i < heap->_config.PAGE_COUNT; ++i) {
        if (heap->_pages[i].Allocated <= 0) {
          continue;
        }
        crc = CRC64.Calculate(crc, heap->PageMemoryStart(i), heap->_config.PAGE_SIZE);
      }

      return crc;
    }

    /// <summary>
    /// The byte totals are block counts times block size, so they measure bin-sized blocks rather
    /// than requested bytes. Example: a page in the 24-byte bin with 341 reserved, 170 committed
    /// and 3 allocated blocks adds 8184, 4080 and 72 bytes.
    /// </summary>
    public static Stats GetStats(Heap* heap) {
      var result = new Stats();

      result.TotalMemory = heap->_config.HEAP_SIZE;
      result.TotalPages = heap->_config.PAGE_COUNT;
      result.PagesFree = (*heap->_data).PagesFreeCount;
      result.PagesUsed = heap->_config.PAGE_COUNT - (*heap->_data).PagesFreeCount;

      for (Int32 i = 0; i < heap->_config.PAGE_COUNT; ++i) {
        Page* page = heap->_pages + i;

        // PagesFull includes the metadata pages, which carry the Full flag.
        if (((*page).Flags & PageFlags.Full) == PageFlags.Full) {
          result.PagesFull++;
        }

        // Free pages are skipped, but metadata pages are counted, each as one page-sized block.
        if ((*page).Bin == PAGE_BIN_INVALID && (((*page).Flags & PageFlags.Meta) != PageFlags.Meta)) {
          continue;
        }

        result.BytesAllocated += (*page).BlockSize * (*page).Allocated;
        result.BytesCommited += (*page).BlockSize * (*page).Committed;
        result.BytesReserved += (*page).BlockSize * (*page).Reserved;
      }

      return result;
    }

    /// <summary>
    /// Requires equal configs, and HEAP_COUNT is not part of Config equality. It copies every page
    /// whose Reserved count is above zero. That covers the metadata pages, with their bins, page
    /// table and free list, as well as every page in use, so the target takes on the source's
    /// allocation state. Free pages keep the target's old bytes; PageAllocate clears a page when it
    /// is taken.
    /// </summary>
    public static void Copy(Photon.Deterministic.Native.Allocator allocator, Heap* to, Heap* from) {
      if (from->_config != to->_config) {
        throw new InvalidOperationException();
      }

      for (Int32 i = 0; i < from->_config.PAGE_COUNT; ++i) {
        Assert.Check(from->_pages[i].Index == i);

        if (from->_pages[i].Reserved <= 0) {
          continue;
        }

        Assert.Check(to->_pages[i].Index == i);

        Utils.Copy(to->PageMemoryStart(i), from->PageMemoryStart(i), from->_config.PAGE_SIZE);
      }
    }

    internal static void RegisterInternalTypes(TypeRegistry typeRegistry) {
      typeRegistry.Register(typeof(Bin),     Bin.SIZE);
      typeRegistry.Register(typeof(Data),    Data.SIZE);
      typeRegistry.Register(typeof(Page),    Page.SIZE);
      typeRegistry.Register(typeof(Block),   Block.SIZE);
      typeRegistry.Register(typeof(AllocationTracker), AllocationTracker.SIZE);
      typeRegistry.Register(typeof(FrameMetaData), WORD_SIZE * 20 / 4);
      typeRegistry.Register(typeof(FrameMetaData.QHashCollectionList), Heap.LOB_TABLE_DEFAULT_CAPACITY);
    }

    /// <summary>
    /// Builds a fresh heap state over memory: it clears all HEAP_SIZE bytes, points the metadata
    /// pointers at their offsets, builds the free page list and copies in the default bins. The
    /// memory must be page-aligned, as asserted. The returned Heap has _reserved 0, so
    /// reinitializing a heap also unreserves it.
    /// </summary>
    private static Heap Initialize(Byte* memory, Byte* debruijnTable, Config config, Offsets offsets, Bin[] defaultBins) {
      Assert.Check((Int64)memory % WORD_SIZE == 0);
      Assert.Check((Int64)memory % config.PAGE_SIZE == 0);
      Assert.Check(sizeof(Ptr) == FIELD_SIZE);
      Assert.Check(sizeof(Bin) == Bin.SIZE);
      Assert.Check(sizeof(Data) == Data.SIZE);
      Assert.Check(sizeof(Page) == Page.SIZE);
      Assert.Check(sizeof(Block) == Block.SIZE);

      Utils.Clear(memory, config.HEAP_SIZE);

      Heap heap = default;
      heap._reserved = 0;
      heap._config = config;
      heap._offsets = offsets;
      heap._debruijnTable = debruijnTable;
      heap._memory = memory;
      heap._data = (Data*)(heap._memory + offsets.DataOffset);
      heap._pages = (Page*)(heap._memory + offsets.PagesOffset);
      heap._bins = (Bin*)(heap._memory + offsets.BinsOffset);
      heap._binsFull = (Bin*)(heap._memory + offsets.BinsFullOffset);
      heap._binsSmall = (Int32*)(heap._memory + offsets.BinsSmallOffset);
      (*heap._data).PagesFreeCount = config.PAGE_COUNT - offsets.MetaDataPages;
      heap._disabledTracker = default;

      // the meta data pages at the start hold the heap's own bookkeeping
      for (Int32 i = config.PAGE_COUNT - 1; i >= 0; --i) {
        Page* page = heap._pages + i;
        (*page).Index = i;
        (*page).Next = (*heap._data).PagesFree;
        (*page).Bin = PAGE_BIN_INVALID;

        // Metadata pages look like a full page holding one allocated page-sized block, which
        // GetStats, CRC and Copy then count; PageNextBlock and PageAllocate assert that the Meta
        // flag is absent.
        if (i >= offsets.MetaDataPages) {
          (*heap._data).PagesFree = heap.VoidUnchecked(page);
        } else {
          (*page).Flags = PageFlags.Full | PageFlags.Meta;
          (*page).Reserved = 1;
          (*page).Committed = 1;
          (*page).Allocated = 1;
          (*page).BlockSize = heap._config.PAGE_SIZE;
        }
      }

      // The available and full arrays start from the same default bins, so each index carries its
      // block size in either list.
      for (Int32 i = 0; i < PAGE_BIN_COUNT; ++i) {
        heap._binsFull[i] = defaultBins[i];
        heap._bins[i] = defaultBins[i];
      }

      // Entry i holds the bin for i words (i * 8 bytes), and entries 1 to 8 equal i. Entry 0 is
      // unused, since CalculateWordSize never returns 0 for a positive size. Example: entry 64
      // (512 bytes) gives bin 20, the 512-byte bin.
      for (Int32 i = 0; i <= config.SMALL_BIN_COUNT; ++i) {
        heap._binsSmall[i] = i > 0 ? heap.CalculateBin(i * WORD_SIZE) : 0;
      }

      return heap;
    }

    public void Free<T>(Ptr ptr, T allocTracker) where T : IHeapAllocationTracker {
      Free(VoidUnchecked(ptr), allocTracker);
    }

    public void Free<T>(void* ptr, T allocTracker) where T : IHeapAllocationTracker {
      // The page is found from the byte offset alone, so no size is needed: with 8 KB pages,
      // offset 20000 >> 13 is page 2.
      Int64 offset = (Byte*)ptr - _memory;
      Assert.Check(offset >= 0 && offset < _config.HEAP_SIZE);

      Int64 pageIndex = offset >> _config.PAGE_SHIFT;
      Assert.Check(pageIndex >= 0 && pageIndex < _config.PAGE_COUNT);

      Page* page = _pages + pageIndex;
      Assert.Check((*page).Index == pageIndex);
      Assert.Check((*page).Allocated > 0);

      Block* block = (Block*)ptr;
      Assert.Check(!BlockIsInFreeList(page, block));

      // push the block onto the page's free list
      (*block).Next = (*page).BlockFree;
      (*page).BlockFree = VoidUnchecked(block);
      (*page).Allocated--;
      Assert.Check((*page).Allocated >= 0);

      // A page whose last block is freed goes straight back to the free page list and gives up its
      // committed blocks, so the next PageAllocate for any bin can take it.
      if ((*page).Allocated == 0) {
        PageFree(page);
      }

      // The tracker is told only after the block is already back on the free list.
      allocTracker.TrackFreeDebug(VoidUnchecked(ptr));
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void Free(void* ptr) {
      Free(ptr, _disabledTracker);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void Free(Ptr ptr) {
      Free(ptr, _disabledTracker);
    }

    /// <summary>
    /// Drops the cached default bins so that the next Bins.Default call builds a new array.
    /// </summary>
    public static void Reset() {
      Group.Bins._bins = null;
    }

    /// <summary>
    /// Pops the head of the page's free block list and counts it as allocated. It returns null only
    /// when the list is empty, before any flag checks. Blocks come out in the reverse of the order
    /// they were pushed, so a just-freed block is reused first.
    /// </summary>
    private Block* PageNextBlock(Page* p, Int32 size, Boolean allowFull) {
      if ((*p).BlockFree.Offset == 0) {
        return null;
      }

      Assert.Check(allowFull || ((*p).Flags & PageFlags.Full) == 0);
      Assert.Check(((*p).Flags & PageFlags.Meta) == 0);

      var block = (Block*)VoidUnchecked((*p).BlockFree);
      (*p).BlockFree = (*block).Next;
      (*p).Allocated++;

      Assert.Check(size <= (*p).BlockSize);
      Assert.Check((Int64)block % WORD_SIZE == 0);
      return block;
    }

    /// <summary>
    /// For callers that already know the page has a free block; only the assertion sets it apart
    /// from PageNextBlock.
    /// </summary>
    private Block* PageNextBlockMustSucceed(Page* p, Int32 size, Boolean allowFull) {
      var block = PageNextBlock(p, size, allowFull);
      Assert.Check(block != null);
      return block;
    }

    /// <summary>
    /// Runs only when the free page list is empty, so every non-metadata page with Allocated 0 is
    /// still linked in a bin; PageFree unlinks each of them and puts it on the free list.
    /// </summary>
    private void PageForceFree() {
      for (Int32 i = _offsets.MetaDataPages; i < _config.PAGE_COUNT; ++i) {
        if (_pages[i].Allocated == 0) {
          PageFree(_pages + i);
        }
      }
    }

    /// <summary>
    /// Takes the head of the free page list, binds it to the bin, zeroes its memory, puts it at the
    /// head of the bin's available list and commits a first batch of blocks. It returns null when
    /// no page is free even after PageForceFree. Example: for the 24-byte bin on an 8 KB page,
    /// Reserved is 8192 / 24 = 341 blocks, using 8184 bytes.
    /// </summary>
    private Page* PageAllocate(Int32 bin) {
      if ((*_data).PagesFree.Offset == 0) {
        PageForceFree();

        if ((*_data).PagesFree.Offset == 0) {
          return null;
        }
      }

      var page = (Page*)VoidUnchecked((*_data).PagesFree);
      // A free page must be fully reset, as PageFree leaves it.
      Assert.Check(((*page).Flags & PageFlags.Full) == 0);
      Assert.Check(((*page).Flags & PageFlags.Meta) == 0);
      Assert.Check((*page).Bin == PAGE_BIN_INVALID);
      Assert.Check((*page).Prev.Offset == 0);
      Assert.Check((*page).Reserved == 0);
      Assert.Check((*page).Committed == 0);
      Assert.Check((*page).Allocated == 0);
      Assert.Check((*page).BlockSize == 0);
      Assert.Check((*page).BlockFree.Offset == 0);

      var binPtr = _bins + bin;
      Assert.Check((*binPtr).BlockSize > 0);

      (*page).Bin = bin;
      (*page).BlockSize = (*binPtr).BlockSize;
      (*page).Reserved = _config.PAGE_SIZE / (*page).BlockSize;
      Assert.Check((*page).Reserved > 0);
      Assert.Check((*page).Reserved * (*page).BlockSize <= _config.PAGE_SIZE);

      (*_data).PagesFree = (*page).Next;
      (*_data).PagesFreeCount--;

      // Wipes whatever the page held in its earlier use before PageExpand writes the free links
      // into it.
      Utils.Clear(PageMemoryStart((*page).Index), _config.PAGE_SIZE);

      // At the head of the bin, this page is the one Allocate's fast path tries next.
      BinInsertFirst(binPtr, page);
      PageExpand(page);
      return page;
    }

    /// <summary>
    /// Page index times PAGE_SIZE; a page's memory is separate from its Page record, which lives in
    /// the metadata table.
    /// </summary>
    private Byte* PageMemoryStart(Int32 index) {
      return _memory + index * _config.PAGE_SIZE;
    }

    /// <summary>
    /// Commits up to 4096 bytes' worth of further blocks by linking them into the page's free list,
    /// so a page is threaded in batches. Example: 24-byte blocks give 4096 / 24 = 170 per call, so
    /// a 341-block page is committed in calls of 170, 170 and 1. Blocks over 4096 bytes give
    /// maxBlocks 0, and count is then raised to 1. Committed must be below Reserved, since at least
    /// one block is always added.
    /// </summary>
    private void PageExpand(Page* p) {
      var maxBlocks = 4096 / (*p).BlockSize;
      var count = (*p).Reserved - (*p).Committed;
      if (count > maxBlocks) {
        count = maxBlocks;
      }
      if (count <= 0) {
        count = 1;
      }

      var memory = PageMemoryStart((*p).Index);
      Assert.Check((Int64)memory % _config.PAGE_SIZE == 0);

      // Blocks are pushed in ascending address order, so the highest new block ends up at the
      // head; the first one pushed links to the existing free head.
      for (Int32 i = 0; i < count; ++i) {
        var block = (Block*)(memory + ((*p).Committed + i) * (*p).BlockSize);
        (*block).Next = (*p).BlockFree;
        Assert.Check((Int64)block <= (Int64)memory + _config.PAGE_SIZE);
        (*p).BlockFree = VoidUnchecked(block);
      }

      (*p).Committed += count;
      Assert.Check((*p).Committed <= (*p).Reserved);
    }

    /// <summary>
    /// Marks a fully committed page Full and moves it from the available list to the tail of the
    /// same bin's full list.
    /// </summary>
    private void PageMoveToFullBin(Page* p, Int32 bin) {
      Assert.Check(((*p).Flags & PageFlags.Full) == 0);
      Assert.Check((*p).Committed == (*p).Reserved);

      (*p).Flags |= PageFlags.Full;
      BinRemove(_bins + bin, p);
      BinInsertLast(_binsFull + bin, p);
    }

    /// <summary>
    /// The reverse move: a full page that has a free block again loses its Full flag and goes to
    /// the head of the available list, where Allocate's fast path looks first.
    /// </summary>
    private void PageMoveToAvailableBin(Page* p, Int32 bin) {
      Assert.Check(((*p).Flags & PageFlags.Full) == PageFlags.Full);
      Assert.Check((*p).Committed == (*p).Reserved);
      Assert.Check((*p).BlockFree.Offset != 0);

      (*p).Flags &= ~PageFlags.Full;
      BinRemove(_binsFull + bin, p);
      BinInsertFirst(_bins + bin, p);
    }

    /// <summary>
    /// Unlinks an empty page from whichever list its Full flag says it is on, resets its counters,
    /// block size and links, and pushes it on the free page list. Page memory is not cleared here;
    /// PageAllocate clears it on reuse.
    /// </summary>
    private void PageFree(Page* p) {
      Assert.Check((*p).Allocated == 0);
      Assert.Check((*p).Bin >= 0 && (*p).Bin < PAGE_BIN_COUNT);
      Assert.Check((*p).Index >= _offsets.MetaDataPages);

      if (((*p).Flags & PageFlags.Full) == PageFlags.Full) {
        BinRemove(_binsFull + (*p).Bin, p);
      } else {
        BinRemove(_bins + (*p).Bin, p);
      }

      Assert.Check((*p).Prev.Offset == 0);
      Assert.Check((*p).Next.Offset == 0);

      // return the page to the free page list
      (*p).Next = (*_data).PagesFree;
      (*p).Bin = PAGE_BIN_INVALID;
      (*p).Reserved = 0;
      (*p).Committed = 0;
      (*p).Allocated = 0;
      (*p).BlockSize = 0;
      (*p).BlockFree = default;
      (*p).Prev = default;
      (*p).Flags &= ~PageFlags.Full;

      (*_data).PagesFree = VoidUnchecked(p);
      (*_data).PagesFreeCount++;
    }

    /// <summary>
    /// Encodes a native pointer as an offset from the heap start. Unlike VoidUnchecked it rejects
    /// offsets inside the metadata pages, so it is for user blocks.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public Ptr Void(void* ptr) {
      Ptr result = default;
      result.Offset = (Int32)((Byte*)ptr - _memory);
      Assert.Check(result.Offset >= _offsets.MetaDataPages * _config.PAGE_SIZE, ENCODE_WRONG_POINTER);
      Assert.Check(result.Offset < _config.HEAP_SIZE, ENCODE_WRONG_POINTER);
      return result;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void* Void(Ptr p) {
      Assert.Check(p.Offset >= _offsets.MetaDataPages * _config.PAGE_SIZE, DECODE_WRONG_POINTER_SMALL);
      Assert.Check(p.Offset < _config.HEAP_SIZE, DECODE_WRONG_POINTER_LARGE);
      return _memory + p.Offset;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public T* Void<T>(Ptr p) where T : unmanaged {
      Assert.Check(p.Offset >= _offsets.MetaDataPages * _config.PAGE_SIZE, DECODE_WRONG_POINTER_SMALL);
      Assert.Check(p.Offset < _config.HEAP_SIZE, DECODE_WRONG_POINTER_LARGE);
      return (T*)(_memory + p.Offset);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal void* VoidUnchecked(Ptr p) {
      Assert.Check((UInt32)p.Offset < (UInt32)_config.HEAP_SIZE);
      return _memory + p.Offset;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal Ptr VoidUnchecked(void* ptr) {
      Ptr result = default;
      result.Offset = (Int32)((Byte*)ptr - _memory);
      Assert.Check((UInt32)result.Offset < (UInt32)_config.HEAP_SIZE);
      return result;
    }

    /// <summary>
    /// Sizes up to 8 words map to one bin per word. Above that, words - 1 is split into h, the
    /// value BitScanReverse returns for it, and the two bits below bit h, which gives four bins per
    /// doubling. Example: 100 bytes is 13 words, so words - 1 = 12; with h = 3 the bin is 12 + ((12
    /// &gt;&gt; 1) &amp; 3) - 3 = 11, whose blocks are 14 words (112 bytes).
    /// </summary>
    private Int32 CalculateBin(Int32 size) {
      var words = CalculateWordSize(size);
      Assert.Check(words > 0);

      if (words <= 8) {
        return words;
      }

      words--;
      var highBit = BitScanReverse((UInt32)words, _debruijnTable);
      var bin = (highBit << 2) + ((words >> (highBit - 2)) & 3) - 3;
      Assert.Check(bin >= 0 && bin < PAGE_BIN_COUNT);
      return bin;
    }

    /// <summary>
    /// Rounds up to whole 8-byte words: 1 to 8 bytes is 1 word, and 9 bytes is 2.
    /// </summary>
    private static Int32 CalculateWordSize(Int32 size) {
      Assert.Check(size > 0);
      return (size + WORD_SIZE - 1) / WORD_SIZE;
    }

    /// <summary>
    /// Copies the top set bit of v into every lower bit, then indexes debruijnTable with the top
    /// five bits of the product; InitDeBruijnTable fills the table.
    /// </summary>
    private static Int32 BitScanReverse(UInt32 v, Byte* debruijnTable) {
      v |= v >> 1;
      v |= v >> 2;
      v |= v >> 4;
      v |= v >> 8;
      v |= v >> 16;
      return debruijnTable[(v * 0x07C4ACDDu) >> 27];
    }

    /// <summary>
    /// An 8-byte record that keeps a growable heap array of Ptrs to allocations, so they can all be
    /// freed together. Count and capacity are 16-bit; the buffer starts at 8 entries and doubles
    /// when full.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    internal struct AllocationTracker
    {
      public const Int32 SIZE = 8;

      private const Int32 DefaultCapacity = 8;

      [FieldOffset(0)] private UInt16 _trackAllocCount;
      [FieldOffset(2)] private UInt16 _trackAllocCapacity;
      [FieldOffset(4), FramePrinter.PtrBuffer(typeof(Ptr), nameof(_trackAllocCount))]
      private Ptr _trackAllocPtr;

      /// <summary>
      /// Room is ensured before the write, so the buffer can move during this call.
      /// </summary>
      public void TrackAllocation(FrameBase f, Ptr ptr) {
        Ptr* buffer = EnsureBufferCapacity(f);
        buffer[_trackAllocCount++] = ptr;
      }

      /// <summary>
      /// Frees every tracked allocation and nulls its slot, but keeps the buffer and its capacity
      /// for reuse.
      /// </summary>
      public void FreeAllTracked(FrameBase f) {
        if (_trackAllocCount == 0) {
          return;
        }

        Ptr* buffer = (Ptr*)f.Heap.Void(_trackAllocPtr);
        for (Int32 i = 0; i < _trackAllocCount; i++, buffer++) {
          f.Heap.Free(*buffer);
          *buffer = Ptr.Null;
        }

        _trackAllocCount = 0;
      }

      /// <summary>
      /// A zero offset means there is no buffer yet. When the buffer is full, the first call
      /// allocates 8 cleared entries, and later calls double it through ExpandArray (e.g. 8 to 16),
      /// which copies the old Ptrs and frees the old buffer. The stored Ptr is then re-encoded, and
      /// the buffer is decoded again on return because expansion moves it.
      /// </summary>
      private Ptr* EnsureBufferCapacity(FrameBase f) {
        if (_trackAllocCount == _trackAllocCapacity) {
          if (_trackAllocPtr.Offset == 0) {
            Assert.Check(_trackAllocCount == 0);
            Assert.Check(_trackAllocCapacity == 0);

            _trackAllocCapacity = DefaultCapacity;
            _trackAllocPtr = f.Heap.AllocateAndClearPtr(sizeof(Ptr) * DefaultCapacity);
          }
          else {
            Assert.Check(_trackAllocCount > 0);
            Assert.Check(_trackAllocCapacity > 0);

            Ptr* oldPtrs = (Ptr*)f.Heap.Void(_trackAllocPtr);
            Ptr* newPtrs = f.Heap.ExpandArray(oldPtrs, _trackAllocCapacity, _trackAllocCapacity * 2);
            _trackAllocCapacity *= 2;

            _trackAllocPtr = f.Heap.Void(newPtrs);
          }
        }

        return (Ptr*)f.Heap.Void(_trackAllocPtr);
      }

      /// <summary>
      /// Only the buffer is freed here, not the tracked allocations; call FreeAllTracked first to
      /// release those too.
      /// </summary>
      public void Dispose(FrameBase f) {
        if (_trackAllocPtr != Ptr.Null) {
          f.Heap.Free(_trackAllocPtr);
        }
        _trackAllocCount = 0;
        _trackAllocCapacity = 0;
        _trackAllocPtr = default;
      }
    }

    /// <summary>
    /// Every derived size follows from the page shift and the page count. Default uses 8 KB pages
    /// (shift 13) and 256 pages, giving HEAP_SIZE 2,097,152 bytes, SMALL_BIN_SIZE 512,
    /// SMALL_BIN_COUNT 64 and SMALL_BIN_ARRAY_SIZE 65.
    /// </summary>
    public struct Config {
      internal const Int32 PAGE_SHIFT_SIZE_2KB    = 11;
      internal const Int32 PAGE_SHIFT_SIZE_4KB    = 12;
      internal const Int32 PAGE_SHIFT_SIZE_8KB    = 13;
      internal const Int32 PAGE_SHIFT_SIZE_16KB   = 14;
      internal const Int32 PAGE_SHIFT_SIZE_32KB   = 15;
      internal const Int32 PAGE_SHIFT_SIZE_64KB   = 16;

      public readonly Int32 PAGE_SHIFT;
      public readonly Int32 PAGE_COUNT;
      public readonly Int32 PAGE_SIZE;
      public readonly Int32 HEAP_SIZE; // total heap size in bytes
      public readonly Int32 HEAP_COUNT;
      public readonly Int32 SMALL_BIN_SIZE;
      public readonly Int32 SMALL_BIN_COUNT;
      public readonly Int32 SMALL_BIN_ARRAY_SIZE;

      public Config(Int32 pageShift, Int32 pageCount, Int32 heapCount) {
        PAGE_SHIFT = pageShift;
        PAGE_COUNT = pageCount;
        PAGE_SIZE = 1 << PAGE_SHIFT;
        HEAP_SIZE = PAGE_SIZE * PAGE_COUNT;
        HEAP_COUNT = heapCount;
        // For any shift of 9 or more this is 1 << 9 = 512, so the small-size table always covers
        // 512 bytes.
        SMALL_BIN_SIZE = PAGE_SIZE >> (PAGE_SHIFT - 9);
        SMALL_BIN_COUNT = SMALL_BIN_SIZE / WORD_SIZE;
        SMALL_BIN_ARRAY_SIZE = SMALL_BIN_COUNT + 1;
      }

      public static Config Default(Int32 heapCount) {
        return new Config(PAGE_SHIFT_SIZE_8KB, 256, heapCount);
      }

      /// <summary>
      /// HEAP_COUNT is not compared, so configs that differ only in heap count are equal; Heap.Copy
      /// uses this check.
      /// </summary>
      public bool Equals(Config other) {
        return PAGE_SHIFT == other.PAGE_SHIFT
               && PAGE_COUNT == other.PAGE_COUNT
               && PAGE_SIZE == other.PAGE_SIZE
               && HEAP_SIZE == other.HEAP_SIZE
               && SMALL_BIN_SIZE == other.SMALL_BIN_SIZE
               && SMALL_BIN_COUNT == other.SMALL_BIN_COUNT
               && SMALL_BIN_ARRAY_SIZE == other.SMALL_BIN_ARRAY_SIZE;
      }
      public override bool Equals(object obj) {
        if (obj is Config) {
          Config conf = (Config)obj;
          return this.Equals(conf);
        }
        return false;
      }

      /// <summary>
      /// Hashes the same fields Equals compares, so equal configs hash alike.
      /// </summary>
      public override int GetHashCode() {
        unchecked {
          int hashCode = PAGE_SHIFT;
          hashCode = (hashCode * 397) ^ PAGE_COUNT;
          hashCode = (hashCode * 397) ^ PAGE_SIZE;
          hashCode = (hashCode * 397) ^ HEAP_SIZE;
          hashCode = (hashCode * 397) ^ SMALL_BIN_SIZE;
          hashCode = (hashCode * 397) ^ SMALL_BIN_COUNT;
          hashCode = (hashCode * 397) ^ SMALL_BIN_ARRAY_SIZE;
          return hashCode;
        }
      }

      public static bool operator ==(Config a, Config b) {
        return a.Equals(b);
      }

      public static bool operator !=(Config a, Config b) {
        return !a.Equals(b);
      }

      public override String ToString() {
        return $"[{nameof(PAGE_SHIFT)}: {PAGE_SHIFT}, {nameof(PAGE_COUNT)}: {PAGE_COUNT}, "
               + $"{nameof(PAGE_SIZE)}: {PAGE_SIZE}, {nameof(HEAP_SIZE)}: {HEAP_SIZE}, "
               +$"{nameof(SMALL_BIN_SIZE)}: {SMALL_BIN_SIZE}, {nameof(SMALL_BIN_COUNT)}: {SMALL_BIN_COUNT}, "
               + $"{nameof(SMALL_BIN_ARRAY_SIZE)}: {SMALL_BIN_ARRAY_SIZE}]";
      }
    }
    /// <summary>
    /// Byte offsets of the metadata records from the heap start and the number of whole pages they
    /// span; CalculateMetaOffsets computes them once per group, and all its heaps share them.
    /// </summary>
    private struct Offsets {
      public Int32 DataOffset;
      public Int32 BinsOffset;
      public Int32 BinsFullOffset;
      public Int32 BinsSmallOffset;
      public Int32 PagesOffset;
      public Int32 MetaDataPages;

      public override String ToString() {
        return $"[{nameof(DataOffset)}: {DataOffset}, {nameof(BinsOffset)}: {BinsOffset}, "
               + $"{nameof(BinsFullOffset)}: {BinsFullOffset}, {nameof(BinsSmallOffset)}: {BinsSmallOffset}, "
               + $"{nameof(PagesOffset)}: {PagesOffset}, {nameof(MetaDataPages)}: {MetaDataPages}]";
      }
    }
    /// <summary>
    /// Structure for current Heap stats.
    /// </summary>
    public struct Stats {
      /// <summary>
      /// Total memory available (in bytes).
      /// </summary>
      public Int32 TotalMemory;
      /// <summary>
      /// Total pages available.
      /// </summary>
      public Int32 TotalPages;
      /// <summary>
      /// Number of free pages.
      /// </summary>
      public Int32 PagesFree;
      /// <summary>
      /// Number of full pages.
      /// </summary>
      public Int32 PagesFull;
      /// <summary>
      /// Number of currently used pages.
      /// </summary>
      public Int32 PagesUsed;
      /// <summary>
      /// Number of bytes for currently allocated blocks.
      /// </summary>
      public Int32 BytesAllocated;
      /// <summary>
      /// Number of bytes of for reserved blocks.
      /// </summary>
      public Int32 BytesReserved;
      /// <summary>
      /// Number of bytes for committed blocks.
      /// </summary>
      public Int32 BytesCommited;

      public override String ToString() {
        return $"[{nameof(TotalMemory)}: {TotalMemory}, "
               + $"{nameof(TotalPages)}: {TotalPages}, "
               + $"{nameof(PagesFree)}: {PagesFree}, "
               + $"{nameof(PagesFull)}: {PagesFull}, "
               + $"{nameof(PagesUsed)}: {PagesUsed}, "
               + $"{nameof(BytesAllocated)}: {BytesAllocated}, "
               + $"{nameof(BytesReserved)}: {BytesReserved}, "
               + $"{nameof(BytesCommited)}: {BytesCommited}, ]";
      }
    }
    /// <summary>
    /// Full marks a page that sits on a _binsFull list; Meta marks a page that holds heap metadata.
    /// </summary>
    [Flags]
    internal enum PageFlags {
      Full       = 1 << 0,
      Meta       = 1 << 1
    }

    /// <summary>
    /// The heap header at offset 0: the head of the free page list and its length.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    internal struct Data {
      public const Int32 FIELDS = 2;
      public const Int32 SIZE = 8;
      [FieldOffset(0)] public Ptr PagesFree;
      [FieldOffset(4)] public Int32 PagesFreeCount;

      public override String ToString() {
        return $"[{nameof(PagesFree)}: {PagesFree}, {nameof(PagesFreeCount)}: {PagesFreeCount}]";
      }
    }

    /// <summary>
    /// One size class: a doubly linked list of pages through Head and Tail, the block size its
    /// pages use, and how many pages are linked.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    internal struct Bin {
      public const Int32 FIELDS = 4;
      public const Int32 SIZE = FIELD_SIZE * FIELDS;
      [FieldOffset(0)] public Ptr Head;
      [FieldOffset(4)] public Ptr Tail;
      [FieldOffset(8)] public Int32 BlockSize; // block size in bytes
      [FieldOffset(12)] public Int32 PageCount;

      public Bin(Int32 words) {
        Head = default;
        Tail = default;
        PageCount = 0;
        BlockSize = words * WORD_SIZE;
      }

      public override String ToString() {
        return $"[{nameof(Head)}: {Head}, {nameof(Tail)}: {Tail}, {nameof(BlockSize)}: {BlockSize}, {nameof(PageCount)}: {PageCount}]";
      }
    }

    /// <summary>
    /// The per-page record in the metadata table, kept apart from the page's memory. Its counts
    /// satisfy Allocated ≤ Committed ≤ Reserved. Prev and Next link it within a bin list, and Next
    /// alone links it on the free page list.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    internal struct Page {
      public const Int32 FIELDS = 10;
      public const Int32 SIZE = FIELD_SIZE * FIELDS;
      [FieldOffset(0)] public Int32 Bin;
      [FieldOffset(4)] public Int32 Index;
      [FieldOffset(8)] public PageFlags Flags;
      [FieldOffset(12)] public Int32 Reserved;            // number of block that could be allocated space for
      [FieldOffset(16)] public Int32 Committed;           // number of blocks that were committed by the heap
      [FieldOffset(20)] public Int32 Allocated;           // number of blocks that are currently allocated
      [FieldOffset(24)] public Int32 BlockSize;
      [FieldOffset(28)] public Ptr BlockFree;             // free blocks
      [FieldOffset(32)] public Ptr Prev;
      [FieldOffset(36)] public Ptr Next;

      public override String ToString() {
        return $"[{nameof(Flags)}: ({Flags}), {nameof(Index)}: {Index}, "
               + $"{nameof(Bin)}: {Bin}, {nameof(Reserved)}: {Reserved}, "
               + $"{nameof(Committed)}: {Committed}, {nameof(Allocated)}: {Allocated}, {nameof(BlockSize)}: {BlockSize}, {nameof(BlockFree)}: {BlockFree}, {nameof(Prev)}: {Prev}, {nameof(Next)}: {Next}]";

      }
    }

    /// <summary>
    /// Overlays the first 4 bytes of a free block to link it in its page's free list; once
    /// allocated, those bytes belong to the caller.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    internal struct Block {
      public const Int32 FIELDS = 1;
      public const Int32 SIZE = FIELD_SIZE * FIELDS;
      [FieldOffset(0)] public Ptr Next;
    }
  }

  public unsafe partial struct Heap {
    internal partial struct Group {
      private Heap* _heaps;
      private Int32 _heapsCount;
      private Config _config;
      private Offsets _offsets;
      /// <summary>
      /// _heapsMemory is the raw allocation; _heapsStart is its first page-aligned address after
      /// the start, where heap 0 begins.
      /// </summary>
      private void* _heapsMemory;
      private Byte* _heapsStart;
      private Byte* _debrujinTable;

      public Config GetConfig() {
        return _config;
      }

      /// <summary>
      /// The unsigned compare rejects negative indices and indices at or above the count in one
      /// test.
      /// </summary>
      public Heap* GetHeap(Int32 index) {
        if ((UInt32)index >= (UInt32)_heapsCount) throw new IndexOutOfRangeException();
        return _heaps + index;
      }

      /// <summary>
      /// Rebuilds the heap in place over its own memory, which clears every byte and leaves it
      /// unreserved, so Reserve can hand it out again.
      /// </summary>
      public void Release(Heap* heap) {
        // wipe the heap and reinitialize
        *heap = Initialize(heap->_memory, _debrujinTable, _config, _offsets, Bins.Default());
      }

      /// <summary>
      /// Returns the first heap by index whose reserved flag is 0 and marks it; throws once every
      /// heap is taken.
      /// </summary>
      public Heap* Reserve() {
        for (Int32 i = 0; i < _config.HEAP_COUNT; ++i) {
          Heap* heap = GetHeap(i);

          if (heap->_reserved != 0) {
            continue;
          }

          heap->_reserved = 1;

          return heap;
        }

        throw new InvalidOperationException($"All {_config.HEAP_COUNT} heaps are already reserved");
      }

      /// <summary>
      /// Lays out the Group struct, the heap structs and the table in one cleared allocation, each
      /// part rounded up to 8 bytes. The table is filled before InitHeaps because Initialize runs
      /// CalculateBin, which reads it.
      /// </summary>
      public static Group* Allocate(Config config, Photon.Deterministic.Native.Allocator allocator) {
        Log.Trace("Heap: Creating Group");

        var groupBytes = RoundUpToAlignment(sizeof(Group), WORD_SIZE);
        var heapsBytes = RoundUpToAlignment(sizeof(Heap) * config.HEAP_COUNT, WORD_SIZE);
        var debrujinTableBytes = RoundUpToAlignment(DE_BRUIJN_TABLE_BYTE_SIZE, WORD_SIZE);

        var totalBytes = groupBytes + heapsBytes + debrujinTableBytes;

        var memory = (Byte*)allocator.AllocAndClear(totalBytes);

        var group = (Group*)memory;

        group->_heaps = (Heap*)(memory + groupBytes);
        group->_debrujinTable = (Byte*)(memory + (groupBytes + heapsBytes));
        group->_heapsCount = config.HEAP_COUNT;
        group->_config = config;
        group->_offsets = CalculateMetaOffsets(group->_config);

        InitDeBruijnTable(group->_debrujinTable);
        InitHeaps(group, allocator);

        return group;
      }

      private static void InitHeaps(Group* group, Photon.Deterministic.Native.Allocator allocator) {
        // One extra HEAP_SIZE is allocated as slack for aligning the start to a page boundary.
        // Example: 4 default heaps need 5 * 2,097,152 = 10,485,760 bytes.
        var total = ((Int64)group->_heapsCount * (Int64)group->_config.HEAP_SIZE + group->_config.HEAP_SIZE);
        if (total > Int32.MaxValue) {
          Log.Warn("Total frame heap memory size in bytes is very large: " + total + ". " +
                         "Maximum supported size is int.MaxValue (" + Int32.MaxValue + ").");
          throw new ArgumentOutOfRangeException("totalSize", total,
            $"Total frame heap memory size in bytes must be smaller than or equal to int.MaxValue ({Int32.MaxValue}).");
        }
        // Going above Int32.MaxValue is rejected above, since the (Int32) cast in the
        // AllocAndClear call below would truncate such a total.

        var bins = Bins.Default();

        group->_heapsMemory = allocator.AllocAndClear((Int32)total);

        // align and clear the heaps
        var pointer = (Int64)group->_heapsMemory;
        // The start moves forward by PAGE_SIZE - misAlignment, between 1 byte and one full page (a
        // full page when the block is already aligned). The extra HEAP_SIZE covers this whenever
        // PAGE_COUNT is at least 1.
        var misAlignment = pointer % (Int64)group->_config.PAGE_SIZE;

        group->_heapsStart = ((Byte*)group->_heapsMemory) + (group->_config.PAGE_SIZE - misAlignment);

        Assert.Check((Int64)group->_heapsStart % WORD_SIZE == 0);
        Assert.Check((Int64)group->_heapsStart % group->_config.PAGE_SIZE == 0);

        for (Int32 i = 0; i < group->_heapsCount; ++i) {
          Log.Trace($"Heap: Initializing {i}");

          // Heaps are contiguous, HEAP_SIZE bytes each, and share the bins array, config, offsets
          // and table; Initialize copies the bins into each heap's own metadata.
          Byte* start = group->_heapsStart + (Int64)i * (Int64)group->_config.HEAP_SIZE;
          group->_heaps[i] = Initialize(
            start,
            group->_debrujinTable,
            group->_config,
            group->_offsets,
            bins);
        }
      }

      /// <summary>
      /// Lays the metadata out back to back from offset 0 and rounds the total up to whole pages.
      /// With the default config, Data takes 8 bytes, each bin array 784, the small table 260 and
      /// the page table 10,240, for 12,076 in total, so MetaDataPages is (12,076 + 8,191) / 8,192 =
      /// 2.
      /// </summary>
      private static Offsets CalculateMetaOffsets(Config config) {
        var dataBytes = RoundUpToAlignment(Data.SIZE, FIELD_SIZE);
        var binBytes = RoundUpToAlignment(Bin.SIZE * PAGE_BIN_COUNT, FIELD_SIZE);
        var binFullBytes = RoundUpToAlignment(Bin.SIZE * PAGE_BIN_COUNT, FIELD_SIZE);
        var binSmallBytes = RoundUpToAlignment(FIELD_SIZE * config.SMALL_BIN_ARRAY_SIZE, FIELD_SIZE);
        var pageBytes = RoundUpToAlignment(Page.SIZE * config.PAGE_COUNT, FIELD_SIZE);
        var offsets = new Offsets {
          DataOffset = 0,
          BinsOffset = (0 + dataBytes),
          BinsFullOffset = (0 + dataBytes + binBytes),
          BinsSmallOffset = (0 + dataBytes + binBytes + binFullBytes),
          PagesOffset = (0 + dataBytes + binBytes + binFullBytes + binSmallBytes),
          MetaDataPages = ((0 + dataBytes + binBytes + binFullBytes + binSmallBytes + pageBytes) + (config.PAGE_SIZE - 1)) / config.PAGE_SIZE
        };

        return offsets;
      }

      private static void InitDeBruijnTable(Byte* table) {
        Byte[] lobTable = {
          0, 9, 1, 10, 13, 21, 2, 29, 11, 14, 16, 18, 22, 25, 3, 30,
          8, 12, 20, 28, 15, 17, 24, 7, 19, 27, 23, 6, 26, 5, 4, 31
        };

        // The loop bound works out to DE_BRUIJN_TABLE_COUNT, 32 entries.
        for (Int32 i = 0; i < LOB_TABLE_DEFAULT_CAPACITY + DE_BRUIJN_TABLE_COUNT - LOB_TABLE_DEFAULT_CAPACITY; ++i) {
          table[i] = lobTable[i];
        }
      }

      /// <summary>
      /// Index 0 is an empty size class, and indices 1 to 8 step by one word. From 8 words on, each
      /// doubling is split into four equal steps, up to 8192 words (65536 bytes) at index 48. The
      /// array is built once and cached in a static field shared by every group until Heap.Reset
      /// clears it.
      /// </summary>
      internal static class Bins {
        internal static Bin[] _bins;
        public static Bin[] Default() {
          if (_bins == null) {
            _bins = new Bin[] {
              new Bin(0), new Bin(1), new Bin(2), new Bin(3),
              new Bin(4), new Bin(5), new Bin(6), new Bin(7),
              new Bin(8), new Bin(10), new Bin(12), new Bin(14),
              new Bin(16), new Bin(20), new Bin(24), new Bin(28),
              new Bin(32), new Bin(40), new Bin(48), new Bin(56),
              new Bin(64), new Bin(80), new Bin(96), new Bin(112),

              new Bin(128), new Bin(160), new Bin(192), new Bin(224),
              new Bin(256), new Bin(320), new Bin(384), new Bin(448),
              new Bin(512), new Bin(640), new Bin(768), new Bin(896),

              new Bin(1024), new Bin(1280), new Bin(1536), new Bin(1792),
              new Bin(2048), new Bin(2560), new Bin(3072), new Bin(3584),
              new Bin(4096), new Bin(5120), new Bin(6144), new Bin(7168),

              new Bin(8192) };
          }
          return _bins;
        }
      }
    }
  }
}
