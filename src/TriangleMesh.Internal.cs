namespace Quantum {
  using System;
  using Photon.Deterministic;
  using Quantum.Core;
  using Quantum.Physics3D;
  using static PhysicsCommon;

  // The static triangle mesh grid operations: allocation, insertion, freeing and cell traversal.
  //
  // Layout: Buckets[hash % CellCapacity] heads a chain of cell slots (linked through Cell.Next);
  // cell slot 0 and triangle node 0 are sentinels, so CellCount and TriangleCount start at 1. Cells
  // are never freed once created (an emptied cell keeps its storage), so the cell slots stay dense,
  // as ExpandCellCapacity expects. Triangle nodes freed by RemoveUnchecked are reused first.
  public partial class TriangleMesh {

    private const int CELL_INITIAL_TRIANGLE_CAPACITY = 4;

    internal partial struct Data {
      /// <summary>
      /// Calls <paramref name="visitor"/> for every cell of the grid that holds triangles.
      /// </summary>
      public unsafe void VisitCells(CellVisitor visitor) {
        // Cells are visited in slot order (the order they were created), which is deterministic.
        for (int i = 1; i < CellCount; ++i) {
          var cell = Cells + i;
          if (cell->Triangles == null || cell->TriangleCount == 0) {
            continue;
          }
          visitor(cell->X, cell->Y, cell->Z, cell->Triangles, cell->TriangleCount);
        }
      }
    }

    /// <summary>
    /// (Re)allocates the grid: cell size in world units, bucket/cell capacity, triangle capacity and
    /// the capacity of the per static collider triangle references.
    /// </summary>
    private unsafe void Initialize(int cellSize, int cellCapacity, int triangleCapacity, int staticColliderCapacity) {
      Assert.Check(cellSize > 0, "Triangle mesh cell size must be greater than zero: {0}", cellSize);

      // The triangle array pointer belongs to the map and survives the reallocation.
      var trianglesCcw        = _data.TrianglesCcw;
      var trianglesCcwCapacity = _data.TriangleCcwCapacity;
      var predicted           = _data.Predicted;

      Dispose();

      _data                     = default;
      _data.TrianglesCcw        = trianglesCcw;
      _data.TriangleCcwCapacity = trianglesCcwCapacity;
      _data.Predicted           = predicted;

      var allocator = _context.Allocator;

      CellSize        = Math.Max(1, cellSize);
      // sqrt(3)/2 of the cell size: the radius of the sphere around a cell centre that holds the cell.
      CellBroadRadius = FPMath.Sqrt(3) * CellSize / 2;

      CellCapacity  = Math.Max(1, cellCapacity);
      CellCount     = 1;
      FreeCellCount = 0;
      FreeCellHead  = 0;
      Buckets       = (int*)allocator.AllocAndClear(sizeof(int) * CellCapacity);
      Cells         = (Cell*)allocator.AllocAndClear(Cell.SIZE * CellCapacity);

      TriangleCapacity       = Math.Max(2, triangleCapacity);
      TriangleCount          = 1;
      FreeTriangleCount      = 0;
      FreeTriangleHead       = 0;
      ImmutableTriangleCount = 0;
      Triangles              = (Tri*)allocator.AllocAndClear(Tri.SIZE * TriangleCapacity);

      // Empty bounds: every clamped range is empty until the first cell is created.
      CellBounds bounds;
      bounds.MinX = bounds.MinY = bounds.MinZ = int.MaxValue;
      bounds.MaxX = bounds.MaxY = bounds.MaxZ = int.MinValue;
      Bounds = bounds;

      _data.StaticColliderReferences = new UnsafeBuffer<TriangleReference>(allocator, Math.Max(1, staticColliderCapacity));
      _data.StaticColliderReferences.Count = _data.StaticColliderReferences.Capacity;
    }

    /// <summary>
    /// Inserts the triangle with index <paramref name="triIndex"/> of the triangle array into every
    /// cell it overlaps and returns its triangle node.
    /// </summary>
    private unsafe Tri* InsertInternal(int triIndex) {
      Assert.Check(triIndex >= 0 && triIndex < _data.TriangleCcwCapacity, "Triangle index {0} out of range [0, {1})", triIndex, _data.TriangleCcwCapacity);

      var allocator = _context.Allocator;

      // take a node: freed nodes first, then a fresh one (growing the node array when full)
      int nodeIndex;
      if (FreeTriangleHead != 0) {
        nodeIndex        = FreeTriangleHead;
        FreeTriangleHead = Triangles[nodeIndex].Next;
        --FreeTriangleCount;
      } else {
        if (TriangleCount == TriangleCapacity) {
          Triangles        = allocator.ExpandArray(Triangles, TriangleCapacity, TriangleCapacity * 2);
          TriangleCapacity = TriangleCapacity * 2;
        }
        nodeIndex = TriangleCount++;
      }

      Tri* t = Triangles + nodeIndex;
      t->Index       = nodeIndex;
      t->Next        = 0;
      t->CcwTriIndex = triIndex;

      var tri = _data.TrianglesCcw + triIndex;

      // The same min/max cells as RemoveUnchecked computes, so a removal finds every entry.
      int minx, miny, minz;
      ToCell(tri->Min3(), out minx, out miny, out minz);

      int maxx, maxy, maxz;
      ToCell(tri->Max3(), out maxx, out maxy, out maxz);

      for (int z = minz; z <= maxz; ++z) {
        for (int y = miny; y <= maxy; ++y) {
          for (int x = minx; x <= maxx; ++x) {
            var cell = FindOrCreateCell(x, y, z);
            if (cell->TriangleCount == cell->TriangleCapacity) {
              var newCapacity = cell->TriangleCapacity == 0 ? CELL_INITIAL_TRIANGLE_CAPACITY : cell->TriangleCapacity * 2;
              Assert.Check(newCapacity <= CELL_TRIANGLE_MAX, "Too many triangles in a single cell: {0}", newCapacity);
              cell->Triangles        = allocator.ExpandArray(cell->Triangles, cell->TriangleCapacity, newCapacity);
              cell->TriangleCapacity = newCapacity;
            }
            cell->Triangles[cell->TriangleCount++] = nodeIndex;
          }
        }
      }

      return t;
    }

    private unsafe Cell* FindOrCreateCell(int x, int y, int z) {
      var hash = CellHash(x, y, z);
      var node = Buckets[hash % (uint)CellCapacity];
      while (node != 0) {
        var cell = Cells + node;
        if (cell->Hash == hash) {
          return cell;
        }
        node = cell->Next;
      }

      if (CellCount == CellCapacity) {
        ExpandCellCapacity();
      }

      var cellIndex = CellCount++;
      var bucket    = hash % (uint)CellCapacity;
      var newCell   = Cells + cellIndex;
      *newCell         = default;
      newCell->Hash    = hash;
      newCell->Next    = Buckets[bucket];
      Buckets[bucket]  = cellIndex;

      var bounds = Bounds;
      if (x < bounds.MinX) bounds.MinX = x;
      if (y < bounds.MinY) bounds.MinY = y;
      if (z < bounds.MinZ) bounds.MinZ = z;
      if (x > bounds.MaxX) bounds.MaxX = x;
      if (y > bounds.MaxY) bounds.MaxY = y;
      if (z > bounds.MaxZ) bounds.MaxZ = z;
      Bounds = bounds;

      return newCell;
    }

    /// <summary>
    /// Removes the triangles of the static mesh collider <paramref name="index"/> from the grid.
    /// </summary>
    internal unsafe void DisableStaticColliderInternal(FrameBase f, Int32 index) {
      // As when enabling: immutable colliders throw even on predicted frames.
      if (f.Map.StaticColliders3D[index].StaticData.MutableMode == StaticColliderMutableMode.Immutable) {
        throw new System.InvalidOperationException(string.Format("Can't enable or disable static collider at index {0} as it's marked as immutable", index));
      }

      if (f.IsPredicted)
        return;

      // A collider beyond the references or with a default reference is not in the mesh, so
      // disabling it again does nothing.
      if (index >= StaticColliderReferences.Capacity) {
        return;
      }

      TriangleReference* buffer = StaticColliderReferences.GetBuffer();
      if (buffer[index] != default) {
        RemoveManyUnchecked(buffer[index]);
        buffer[index] = default;
      }
    }

    /// <summary>
    /// Frees the native memory of the grid.
    /// </summary>
    internal unsafe void Dispose() {
      var allocator = _context.Allocator;

      if (Cells != null) {
        for (int i = 1; i < CellCount; ++i) {
          if (Cells[i].Triangles != null) {
            allocator.Free(Cells[i].Triangles);
            Cells[i].Triangles = null;
          }
        }
        allocator.Free(Cells);
        Cells = null;
      }

      if (Buckets != null) {
        allocator.Free(Buckets);
        Buckets = null;
      }

      if (Triangles != null) {
        allocator.Free(Triangles);
        Triangles = null;
      }

      _data.StaticColliderReferences.Dispose(allocator);

      CellCount        = 0;
      CellCapacity     = 0;
      TriangleCount    = 0;
      TriangleCapacity = 0;
    }
  }
}
