/*
 * Exercises the frame heap of a TestGame frame: allocating, expanding and freeing blocks, reusing
 * a freed slot in a full page, refusing oversized requests and requests that would exhaust the
 * heap, and leak tracking. Each test compares Heap.GetStats counters, or a Heap.CRC value, taken
 * before and after its operations. Error logging is observed by swapping Log.Sink through
 * CaptureErrors, and each test that does so restores the previous sink in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Photon.Deterministic;
using Quantum.Allocator;
using Xunit;

namespace Quantum.Tests {
  using Assert = Xunit.Assert;

  public unsafe class HeapTests {

    /// <summary>
    /// Replaces the global log sink with one that keeps only error messages, and returns the old
    /// sink through previous; the caller must restore it, because the replacement stays in place
    /// for all later logging.
    /// </summary>
    static List<string> CaptureErrors(out Action<LogLevel, string> previous) {
      var errors = new List<string>();
      previous = Log.Sink;
      Log.Sink = (level, message) => { if (level == LogLevel.Error) errors.Add(message); };
      return errors;
    }

    [Fact]
    public void TheFrameHeapAllocatesExpandsAndFreesBlocks() {
      using var game = new TestGame();
      var f = game.CreateFrame();
      var heap = f.Heap;
      var before = Heap.GetStats(heap.HeapUnsafe);
      var crc = Heap.CRC(0, heap.HeapUnsafe);

      var numbers = (int*)heap.AllocateAndClear(sizeof(int) * 4);
      for (var i = 0; i < 4; ++i) {
        numbers[i] = i + 1;
      }
      // ExpandArray hands back a pointer, so numbers is reassigned; the first four values must
      // survive and the four new slots must read as zero.
      numbers = heap.ExpandArray(numbers, 4, 8);
      Assert.Equal(new[] { 1, 2, 3, 4, 0, 0, 0, 0 }, Enumerable.Range(0, 8).Select(i => numbers[i]));
      Assert.NotEqual(crc, Heap.CRC(0, heap.HeapUnsafe));

      // Eight 1 KB blocks fill a page, committed four at a time: 100 of them take 13 new pages
      // (the small blocks above come from pages the frame already uses).
      var blocks = Enumerable.Range(0, 100).Select(_ => (IntPtr)heap.Allocate(1024)).ToList();
      Assert.Equal(100, blocks.Distinct().Count());
      var during = Heap.GetStats(heap.HeapUnsafe);
      // The extra 32 bytes are the expanded array of eight ints (8 × 4), so the assertion requires
      // that the four-int block passed to ExpandArray no longer counts as allocated.
      Assert.Equal(before.BytesAllocated + 100 * 1024 + 32, during.BytesAllocated);
      Assert.Equal(before.PagesUsed + 13, during.PagesUsed);

      foreach (var block in blocks) {
        heap.Free((void*)block);
      }
      heap.Free(numbers);
      var after = Heap.GetStats(heap.HeapUnsafe);
      Assert.Equal(before.BytesAllocated, after.BytesAllocated);
      Assert.Equal(before.PagesFree, after.PagesFree);
    }

    [Fact]
    public void AFreedBlockOfAFullPageIsHandedOutAgain() {
      using var game = new TestGame();
      var f = game.CreateFrame();
      var heap = f.Heap;

      // Two 4 KB blocks fill a page.
      var first = heap.Allocate(4096);
      heap.Allocate(4096);
      heap.Allocate(4096);
      var pages = Heap.GetStats(heap.HeapUnsafe).PagesUsed;

      // Before the free, the first two blocks fill one page and the third starts a second page.
      // The next allocation takes the second page's free slot, and only the allocation after it
      // gets the freed slot back, which must be first's address, with no new page used.
      heap.Free(first);
      heap.Allocate(4096);
      Assert.Equal((IntPtr)first, (IntPtr)heap.Allocate(4096));
      Assert.Equal(pages, Heap.GetStats(heap.HeapUnsafe).PagesUsed);
    }

    [Fact]
    public void OversizedAndImpossibleAllocationsAreRefused() {
      using var game = new TestGame();
      var f = game.CreateFrame();
      var heap = f.Heap;

      Assert.Throws<ArgumentException>(() => heap.Allocate(8193));

      var errors = CaptureErrors(out var previous);
      try {
        var pages = new List<IntPtr>();
        // Whole 8192-byte blocks are taken until Allocate returns null, which uses up every page;
        // the pointers are kept so that one can be freed later.
        for (void* p; (p = heap.Allocate(8192)) != null;) {
          pages.Add((IntPtr)p);
        }
        Assert.Equal(0, Heap.GetStats(heap.HeapUnsafe).PagesFree);
        // With no page free, even a half-page request returns null and logs an out-of-memory error
        // instead of throwing.
        Assert.True(heap.Allocate(4096) == null);
        Assert.Contains(errors, e => e.Contains("out of memory"));

        heap.Free((void*)pages[0]);
        Assert.True(heap.Allocate(4096) != null);
      } finally {
        Log.Sink = previous;
      }
    }

    [Theory]
    [InlineData(HeapTrackingMode.DetectLeaks, typeof(SimpleHeapAllocTracker))]
    [InlineData(HeapTrackingMode.TraceAllocations, typeof(TracedHeapAllocTracker))]
    public void AllocationTrackersFindLeaksAndForeignFrees(HeapTrackingMode mode, Type trackerType) {
      using var game = new TestGame();
      var f = game.CreateFrame();
      // Each tracking mode maps to its own tracker type. The new FrameHeap wraps the frame's
      // existing heap with that tracker, so allocations made through heap are tracked and those
      // made through f.Heap are not.
      var tracker = FrameHeap.GetAllocationTrackerForMode(mode);
      Assert.IsType(trackerType, tracker);
      var heap = new FrameHeap(f.Heap.HeapUnsafe, tracker);

      var kept = heap.AllocatePtr(64);
      var leaked = heap.AllocatePtr(64);
      // CheckAllocations receives every pointer the caller still holds. Listing both live blocks
      // (along with Ptr.Null) passes, while leaving out leaked makes it return false and log a
      // message containing "leaked".
      Assert.True(tracker.CheckAllocations(new[] { Ptr.Null, kept, leaked }));

      var errors = CaptureErrors(out var previous);
      try {
        Assert.False(tracker.CheckAllocations(new[] { Ptr.Null, kept }));
        Assert.Contains(errors, e => e.Contains("leaked"));
      } finally {
        Log.Sink = previous;
      }

      heap.Free(leaked);
      Assert.True(tracker.CheckAllocations(new[] { Ptr.Null, kept }));

      // A block allocated past the tracker is reported when it is freed through it.
      var foreign = f.Heap.AllocatePtr(64);
      Assert.ThrowsAny<Exception>(() => heap.Free(foreign));
    }
  }
}
