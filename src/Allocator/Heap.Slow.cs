namespace Quantum.Allocator {
  using System;
  using Core;
  using Photon.Deterministic;
  using static Photon.Deterministic.Native;

  public unsafe partial struct Heap {

    /// <summary>
    /// Called by Allocate when the head page of the bin has no free block. In order it tries:
    /// the other available pages of the bin (committing more blocks of a page where possible),
    /// the full pages of the bin that got blocks back through Free, a fresh page from the free
    /// page list and, when the heap has no free page left, up to ALLOC_BIN_EXPANSION larger bins.
    /// depth counts how many bins above the requested one are being searched; only depth 0 takes
    /// new pages.
    /// </summary>
    /// <returns>The block, or null when the heap is full.</returns>
    private void* AllocateSlow(Bin* bin, Page* allocPage, Int32 size, Int32 binIndex, Int32 depth) {
      Assert.Check(bin == _bins + binIndex);
      Assert.Check(size <= (*bin).BlockSize);
      Assert.Check(allocPage == null || (*allocPage).BlockFree.Offset == 0);
      Assert.Check(depth >= 0 && depth <= ALLOC_BIN_EXPANSION);

      // available pages, head first
      Page* page = (*bin).Head.Offset != 0 ? (Page*)VoidUnchecked((*bin).Head) : null;
      while (page != null) {
        Page* next = (*page).Next.Offset != 0 ? (Page*)VoidUnchecked((*page).Next) : null;

        // Blocks are committed lazily by PageExpand, so an empty free list only means the page is
        // exhausted once every reserved block is committed.
        if ((*page).BlockFree.Offset == 0 && (*page).Committed < (*page).Reserved) {
          PageExpand(page);
        }

        if ((*page).BlockFree.Offset != 0) {
          // The page moves to the head so that the next Allocate finds it on the fast path.
          if ((*bin).Head.Offset != VoidUnchecked(page).Offset) {
            BinRemove(bin, page);
            BinInsertFirst(bin, page);
          }

          return PageNextBlockMustSucceed(page, size, false);
        }

        // Every block is committed and handed out: the page leaves the available list.
        PageMoveToFullBin(page, binIndex);
        page = next;
      }

      // Free does not move pages, so a full page can hold blocks that were freed since it filled
      // up. The first such page hands out a block and returns to the available list if it still
      // has more.
      Bin* binFull = _binsFull + binIndex;
      page = (*binFull).Head.Offset != 0 ? (Page*)VoidUnchecked((*binFull).Head) : null;
      while (page != null) {
        Assert.Check(((*page).Flags & PageFlags.Full) == PageFlags.Full);

        if ((*page).BlockFree.Offset != 0) {
          var block = PageNextBlockMustSucceed(page, size, true);
          if ((*page).BlockFree.Offset != 0) {
            PageMoveToAvailableBin(page, binIndex);
          }

          return block;
        }

        page = (*page).Next.Offset != 0 ? (Page*)VoidUnchecked((*page).Next) : null;
      }

      if (depth == 0) {
        // PageAllocate puts the new page at the head of the bin with its first blocks committed.
        page = PageAllocate(binIndex);
        if (page != null) {
          return PageNextBlockMustSucceed(page, size, false);
        }
      }

      // No free page is left. A block of a larger bin still fits the request; Free finds its page
      // by address, so such a block is released like any other.
      void* larger = null;
      if (depth < ALLOC_BIN_EXPANSION && binIndex + 1 < PAGE_BIN_COUNT) {
        larger = AllocateSlow(_bins + (binIndex + 1), null, size, binIndex + 1, depth + 1);
      }

      if (larger == null && depth == 0) {
        Log.Error($"Heap: out of memory, could not allocate {size} bytes (bin {binIndex}, block size {(*bin).BlockSize}, free pages {(*_data).PagesFreeCount})");
      }

      return larger;
    }

    /// <summary>
    /// Walks the page list of the bin; at most PageCount links are followed.
    /// </summary>
    private Boolean BinContainsPage(Bin* b, Page* p) {
      var target = VoidUnchecked(p);
      var current = (*b).Head;

      for (Int32 i = 0; current.Offset != 0 && i < (*b).PageCount; ++i) {
        if (current.Offset == target.Offset) {
          return true;
        }

        current = ((Page*)VoidUnchecked(current))->Next;
      }

      return false;
    }

    /// <summary>
    /// Unlinks the page from the bin and clears its links, the counterpart of BinInsertFirst and
    /// BinInsertLast.
    /// </summary>
    private void BinRemove(Bin* b, Page* p) {
      Assert.Check(BinContainsPage(b, p));
      Assert.Check((*b).PageCount > 0);

      var pptr = VoidUnchecked(p);

      if ((*p).Prev.Offset != 0) {
        var prev = (Page*)VoidUnchecked((*p).Prev);
        (*prev).Next = (*p).Next;
      } else {
        // no previous page: p is the head
        Assert.Check((*b).Head.Offset == pptr.Offset);
        (*b).Head = (*p).Next;
      }

      if ((*p).Next.Offset != 0) {
        var next = (Page*)VoidUnchecked((*p).Next);
        (*next).Prev = (*p).Prev;
      } else {
        // no next page: p is the tail
        Assert.Check((*b).Tail.Offset == pptr.Offset);
        (*b).Tail = (*p).Prev;
      }

      (*p).Prev = default;
      (*p).Next = default;

      (*b).PageCount--;
      Assert.Check((*b).PageCount > 0 || ((*b).Head.Offset == 0 && (*b).Tail.Offset == 0));
    }

    /// <summary>
    /// Walks the free-block list of the page. Only committed blocks can be on it, so at most
    /// Committed links are followed.
    /// </summary>
    private Boolean BlockIsInFreeList(Page* p, Block* b) {
      var target = VoidUnchecked(b);
      var current = (*p).BlockFree;

      for (Int32 i = 0; current.Offset != 0 && i < (*p).Committed; ++i) {
        if (current.Offset == target.Offset) {
          return true;
        }

        current = ((Block*)VoidUnchecked(current))->Next;
      }

      return false;
    }

    internal partial struct Group {

      /// <summary>
      /// Releases the heap memory and the group allocation itself (header, Heap structs and table
      /// share one block, see Allocate). Every heap of the group is invalid afterwards. A null
      /// group is ignored.
      /// </summary>
      public static void Free(Group* group, Photon.Deterministic.Native.Allocator allocator) {
        if (group == null) {
          return;
        }

        Assert.Check(allocator != null);
        Log.Trace("Heap: Freeing Group");

        allocator.Free(group->_heapsMemory);
        allocator.Free(group);
      }
    }
  }
}
