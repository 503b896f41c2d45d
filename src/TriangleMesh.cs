/*
 * Maintains a spatial hash of 3D static collider triangles. World positions map to integer grid
 * cells, and each cell is hashed from its packed coordinates into a bucket array whose entries
 * chain through the Cells array. Each cell holds indices into a pool of Tri nodes, and each node
 * points into a shared TriangleCCW array. Inserting a mesh collider links its Tri nodes into a
 * list whose head becomes a TriangleReference; removal walks that list, swap-removes each triangle
 * from every cell its bounds cover, and pushes the node onto a free list. The checked insert and
 * remove entry points return early on predicted frames, and index 0 ends every bucket chain and
 * triangle chain.
 */
namespace Quantum {
  using System;
  using System.Linq;
  using System.Runtime.CompilerServices;
  using System.Runtime.InteropServices;
  using Photon.Deterministic;
  using Core;
  using Physics3D;
  using static PhysicsCommon;
  using Quantum.Collections;

  public partial class TriangleMesh {
    // THIS IS EXTREMELY PERFORMANCE AND MEMORY CRITICAL!!!

    private const int COORDINATE_OFFSET  = 32768;
    /// <summary>
    /// Number of bits per packed axis in CellHash and in the Cell.X/Y/Z decoders, despite the name.
    /// </summary>
    private const int CELL_TRIANGLE_MAX_BITS = 16;
    private const int CELL_TRIANGLE_MAX      = 1 << CELL_TRIANGLE_MAX_BITS;

    // -- Layout --
    [StructLayout(LayoutKind.Explicit)]
    internal partial struct Data {
      /// <summary>
      /// Total byte size implied by the explicit offsets below: 48 bytes of ints and flags, five
      /// 8-byte slots up to 88, 24 bytes of CellBounds up to 112, then the reference buffer.
      /// </summary>
      public const int SIZE      = 136;
      public const int ALIGNMENT = 8;

      // lower groups
      [FieldOffset(0)] public int  CellSize;
      [FieldOffset(4)] public int  CellCount;
      [FieldOffset(8)] public int  CellCapacity;

      [FieldOffset(12)] public int FreeCellCount;
      [FieldOffset(16)] public int FreeCellHead;
      [FieldOffset(20)] public int TriangleCount;

      [FieldOffset(24)] public int TriangleCapacity;
      [FieldOffset(28)] public int TriangleCcwCapacity;
      [FieldOffset(32)] public int FreeTriangleCount;

      [FieldOffset(36)] public int FreeTriangleHead;
      [FieldOffset(40)] public int ImmutableTriangleCount;

      [FieldOffset(44)] public QBoolean Predicted;

      // aligned access

      private const int ALIGNMENT_8_START = 48;

      /// <summary>
      /// Each pointer shares its offset with an 8-byte long, so the slot is 8 bytes whatever the
      /// pointer width and the later offsets stay fixed.
      /// </summary>
      [FieldOffset(ALIGNMENT_8_START + 0)] private readonly long _bucketsAddrPlaceholder;
      /// <summary>
      /// Heads of the bucket chains, CellCapacity entries, each an index into Cells; 0 means an
      /// empty bucket.
      /// </summary>
      [FieldOffset(ALIGNMENT_8_START + 0)] public unsafe int* Buckets;

      [FieldOffset(ALIGNMENT_8_START + 8)] private readonly long _cellsAddrPlaceholder;
      /// <summary>
      /// Cell storage indexed by bucket-chain node; slot 0 is never reached through a chain because
      /// a node value of 0 ends the walk.
      /// </summary>
      [FieldOffset(ALIGNMENT_8_START + 8)] public unsafe Cell* Cells;

      [FieldOffset(ALIGNMENT_8_START + 16)] private readonly long _trianglesAddrPlaceholder;
      /// <summary>
      /// Pool of Tri nodes; a node's Next links it either into a collider's chain or into the free
      /// list headed by FreeTriangleHead.
      /// </summary>
      [FieldOffset(ALIGNMENT_8_START + 16)] public unsafe Tri* Triangles;

      [FieldOffset(ALIGNMENT_8_START + 24)] private readonly long _trianglesCcwAddrPlaceholder;
      /// <summary>
      /// Shared triangle geometry that Tri.CcwTriIndex indexes into; it is attached by
      /// SetAllTrianglesCcw, and insertions compare against this pointer to reject foreign arrays.
      /// </summary>
      [FieldOffset(ALIGNMENT_8_START + 24)] public unsafe TriangleCCW* TrianglesCcw;

      [FieldOffset(ALIGNMENT_8_START + 32)] public FP CellBroadRadius;

      private const int MISC_START = 88;

      [FieldOffset(MISC_START)] public CellBounds    Bounds;

      [FieldOffset(112)] public UnsafeBuffer<TriangleReference>     StaticColliderReferences;

      /// <summary>
      /// Centre of cell (x, y, z) in world units. With CellSize 4 and x = 2, X = 2*4 + (4&gt;&gt;1)
      /// = 10.
      /// </summary>
      public FPVector3 GetNodeCenter(int x, int y, int z) {
        FPVector3 res;
        res.X = x * CellSize + (CellSize >> 1);
        res.Y = y * CellSize + (CellSize >> 1);
        res.Z = z * CellSize + (CellSize >> 1);
        return res;
      }

      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public unsafe int GetTriangleCcwIndex(int triIndex) {
        // Reads the stored index minus one, so a cleared or freed node yields -1.
        return Triangles[triIndex].CcwTriIndex;
      }
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public unsafe TriangleCCW* GetTriangleCcw(int triIndex) {
        return TrianglesCcw + GetTriangleCcwIndex(triIndex);
      }
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public unsafe TriangleCCW* GetAllTrianglesCcw(out int capacity) {
        // The capacity comes from the attached array, or is 0 after SetAllTrianglesCcw(null).
        capacity = TriangleCcwCapacity;
        return TrianglesCcw;
      }

      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public unsafe void SetAllTrianglesCcw(UnmanagedTriangleArray trianglesCcw) {
        // Passing null detaches the geometry, which ResetCurrentMap uses; otherwise the pointer
        // and capacity are both taken from the array.
        if(trianglesCcw == null) {
          TrianglesCcw = null;
          TriangleCcwCapacity = 0;
        } else {
          TrianglesCcw = trianglesCcw.GetTriangles(out TriangleCcwCapacity);
        }
      }
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public void ToCell(FPVector3 pos, out int x, out int y, out int z) {
        // Divides by the cell size in fixed point and takes the integer part. With CellSize 4, X =
        // 9.5 becomes 2.375, so cell x is 2.
        pos /= CellSize;
        x = pos.X.AsInt;
        y = pos.Y.AsInt;
        z = pos.Z.AsInt;
      }
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      internal ulong CellHash(int x, int y, int z) {
        Assert.Check(x+COORDINATE_OFFSET >= 0 && x+COORDINATE_OFFSET < 65536);
        Assert.Check(y+COORDINATE_OFFSET >= 0 && y+COORDINATE_OFFSET < 65536);
        Assert.Check(z+COORDINATE_OFFSET >= 0 && z+COORDINATE_OFFSET < 65536);
        ulong hash = (((ulong)(x+COORDINATE_OFFSET)));
        hash     |= (((ulong)(y+COORDINATE_OFFSET)) << CELL_TRIANGLE_MAX_BITS);
        hash     |= (((ulong)(z+COORDINATE_OFFSET)) << (CELL_TRIANGLE_MAX_BITS*2));
        hash     |= 0x8000000000000000;
        return hash;
      }
      /// <summary>
      /// Inverts CellHash by masking each 16-bit field and removing the offset; bit 63 falls
      /// outside every mask.
      /// </summary>
      internal QTuple<int, int, int> CellCoordinates(ulong hash) {
        int x = (int)(hash & 65535);
        int y = (int)(hash >> CELL_TRIANGLE_MAX_BITS & 65535);
        int z = (int)(hash >> CELL_TRIANGLE_MAX_BITS*2 & 65535);
        return QTuple.Create(x-COORDINATE_OFFSET, y-COORDINATE_OFFSET, z-COORDINATE_OFFSET);
      }
      /// <summary>
      /// Cell range covered by a cube of half-size broadRadius around position, clamped to the mesh
      /// Bounds so callers never iterate outside the grid.
      /// </summary>
      public CellBounds GetBounds(FPVector3 position, FP broadRadius) {
        var a = position;
        a.X -= broadRadius; a.Y -= broadRadius; a.Z -= broadRadius;
        var b = position;
        b.X += broadRadius; b.Y += broadRadius; b.Z += broadRadius;
        CellBounds bounds;
        ToCell(a, out bounds.MinX, out bounds.MinY, out bounds.MinZ);
        ToCell(b, out bounds.MaxX, out bounds.MaxY, out bounds.MaxZ);
        if(bounds.MinX < Bounds.MinX) bounds.MinX = Bounds.MinX;
        if(bounds.MinY < Bounds.MinY) bounds.MinY = Bounds.MinY;
        if(bounds.MinZ < Bounds.MinZ) bounds.MinZ = Bounds.MinZ;
        if(bounds.MaxX > Bounds.MaxX) bounds.MaxX = Bounds.MaxX;
        if(bounds.MaxY > Bounds.MaxY) bounds.MaxY = Bounds.MaxY;
        if(bounds.MaxZ > Bounds.MaxZ) bounds.MaxZ = Bounds.MaxZ;
        return bounds;
      }
      /// <summary>
      /// AABB components are divided as raw fixed-point values, then the fractional bits are
      /// shifted out. If FRACTIONAL_BITS were 16, raw 9&lt;&lt;16 = 589824 divided by CellSize 4
      /// gives 147456, and shifting by 16 gives cell 2.
      /// </summary>
      internal CellBounds GetBounds(IntAABB aabb) {
        CellBounds bounds;
        bounds.MinX = (int)((long)aabb.MinX / CellSize >> FP.FRACTIONAL_BITS);
        bounds.MinY = (int)((long)aabb.MinY / CellSize >> FP.FRACTIONAL_BITS);
        bounds.MinZ = (int)((long)aabb.MinZ / CellSize >> FP.FRACTIONAL_BITS);
        bounds.MaxX = (int)((long)aabb.MaxX / CellSize >> FP.FRACTIONAL_BITS);
        bounds.MaxY = (int)((long)aabb.MaxY / CellSize >> FP.FRACTIONAL_BITS);
        bounds.MaxZ = (int)((long)aabb.MaxZ / CellSize >> FP.FRACTIONAL_BITS);
        if(bounds.MinX < Bounds.MinX) bounds.MinX = Bounds.MinX;
        if(bounds.MinY < Bounds.MinY) bounds.MinY = Bounds.MinY;
        if(bounds.MinZ < Bounds.MinZ) bounds.MinZ = Bounds.MinZ;
        if(bounds.MaxX > Bounds.MaxX) bounds.MaxX = Bounds.MaxX;
        if(bounds.MaxY > Bounds.MaxY) bounds.MaxY = Bounds.MaxY;
        if(bounds.MaxZ > Bounds.MaxZ) bounds.MaxZ = Bounds.MaxZ;
        return bounds;
      }
      /// <summary>
      /// Walks the bucket chain for the cell's hash. It returns true only when the cell exists and
      /// has a non-null triangle array; count is set from the cell even when the array is null.
      /// </summary>
      public unsafe bool TryGetTriangles(int x, int y, int z, out int* triangles, out int count) {
        var hash = CellHash(x, y, z);
        // The bucket is the hash modulo CellCapacity, the same rule ExpandCellCapacity uses when
        // rehashing.
        var index = hash % (uint)CellCapacity;
        var node = Buckets[index];
        while (node != 0) {
          var cell = &Cells[node];
          if (cell->Hash == hash) {
            triangles = (int*)cell->Triangles;
            count     = cell->TriangleCount;
            return triangles != null;
          }
          // Follows the chain to the next cell in this bucket; 0 ends it.
          node = cell->Next;
        }

        // No cell has been created for these coordinates, so the outputs are empty.
        triangles = null;
        count = 0;
        return false;
      }
    }

    [StructLayout(LayoutKind.Explicit)]
    internal struct Tri {
      public const int SIZE      = sizeof(int) * 3;
      public const int ALIGNMENT = 4;

      /// <summary>
      /// Link to the next node in a collider chain or in the free list; 0 ends either.
      /// </summary>
      [FieldOffset(0)] public int Next;
      /// <summary>
      /// The node's own position in the pool, which is used as its identity in cell triangle lists
      /// and TriangleReference.
      /// </summary>
      [FieldOffset(4)] public int Index;
      /// <summary>
      /// Stored plus one so that zero-cleared memory and freed nodes read as CcwTriIndex -1.
      /// </summary>
      [FieldOffset(8)] private int _ccwTriIndexPlusOne;
      public int CcwTriIndex { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => _ccwTriIndexPlusOne - 1; [MethodImpl(MethodImplOptions.AggressiveInlining)] set => _ccwTriIndexPlusOne = value + 1; }

      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public unsafe TriangleCCW* GetTriangleCcw(UnmanagedTriangleArray triangles) {
        return triangles.GetTriangle(CcwTriIndex);
      }
      /// <summary>
      /// A node is used only while CcwTriIndex &gt;= 0; RemoveUnchecked sets it to -1 when the node
      /// returns to the free pool.
      /// </summary>
      public bool Used { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => _ccwTriIndexPlusOne > 0; }
    }
    [StructLayout(LayoutKind.Sequential)]
    internal struct Cell {
      /// <summary>
      /// Sequential layout: 8 bytes of Hash, 4 of Next, 4 of padding, 8 for the triangle pointer
      /// and four 4-byte ints, 40 bytes in all.
      /// </summary>
      public const int SIZE      = sizeof(long) * 2 + sizeof(int)*4 + (sizeof(int)*2);
      public const int ALIGNMENT = 8;

      /// <summary>
      /// Packed coordinates from CellHash; it is compared in full when walking a bucket chain.
      /// </summary>
      public ulong  Hash;
      public int    Next;
      private readonly int  _padding1;
      /// <summary>
      /// Holds the triangle-index array pointer in 8 bytes regardless of pointer width; the
      /// Triangles property converts it.
      /// </summary>
      private long TrianglesAddr;
      /// <summary>
      /// Live entries in Triangles. The first ImmutableTriangleCount of them were fixed by
      /// LockImmutable and must not be swap-removed.
      /// </summary>
      public int    TriangleCount;
      public int    TriangleCapacity;
      public int    ImmutableTriangleCount;
      private readonly int  _padding2;

      public unsafe Int32* Triangles { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => (int*)TrianglesAddr; [MethodImpl(MethodImplOptions.AggressiveInlining)] set => TrianglesAddr = (long)value; }

      /// <summary>
      /// Decoders matching CellHash's bit layout and CellCoordinates.
      /// </summary>
      public int X { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => (int)(Hash         & 65535)  - COORDINATE_OFFSET; }
      public int Y { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => (int)(Hash >> CELL_TRIANGLE_MAX_BITS      & 65535) - COORDINATE_OFFSET; }
      public int Z { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => (int)(Hash >> CELL_TRIANGLE_MAX_BITS*2    & 65535)  - COORDINATE_OFFSET; }
    }

    public struct CellBounds {
      public const int SIZE      = sizeof(int) * 6;
      public const int ALIGNMENT = 4;
      public int MinX;
      public int MinY;
      public int MinZ;
      public int MaxX;
      public int MaxY;
      public int MaxZ;
    }

    /// <summary>
    /// Receives a cell's coordinates and its triangle-index array with count.
    /// </summary>
    public unsafe delegate void CellVisitor(int x, int y, int z, Int32* triangles, Int32 count);

    // -- Fields --
    
    Quantum.Core.FrameContext _context;
    AssetRef<Map>             _map;
    /// <summary>
    /// Holds every count, pointer and bound of the mesh; the properties below read and write it
    /// directly.
    /// </summary>
    Data                      _data;

    // -- Construction --

    internal TriangleMesh(FrameContext context) {
      _context = context;
      // While Predicted stays true, the overloads that check this property (not a frame) ignore
      // inserts and removals.
      Predicted = true;

      // By the argument order used in InitializeFromMap, this is cell size 4096 with capacities of
      // 1 until a map is loaded.
      Initialize(4096, 1, 1, 1);
    }

    // -- Properties --
    internal Data DataNative {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get => _data;
    }
    private unsafe int* Buckets { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => _data.Buckets; [MethodImpl(MethodImplOptions.AggressiveInlining)] set => _data.Buckets = value; }
    private unsafe Cell* Cells  { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => _data.Cells;   [MethodImpl(MethodImplOptions.AggressiveInlining)] set => _data.Cells   = value; }
    public int CellCount        { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => _data.CellCount; [MethodImpl(MethodImplOptions.AggressiveInlining)] internal set => _data.CellCount = value; }
    public int CellCapacity     { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => _data.CellCapacity; [MethodImpl(MethodImplOptions.AggressiveInlining)] internal set => _data.CellCapacity = value; }
    public int FreeCellCount    { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => _data.FreeCellCount; [MethodImpl(MethodImplOptions.AggressiveInlining)] internal set => _data.FreeCellCount = value; }
    public int FreeCellHead     { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => _data.FreeCellHead; [MethodImpl(MethodImplOptions.AggressiveInlining)] internal set => _data.FreeCellHead = value; }
    public int CellSize         { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => _data.CellSize; [MethodImpl(MethodImplOptions.AggressiveInlining)] internal set => _data.CellSize = value; }
    public int CellExtent       { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => _data.CellSize >> 1; }
    public FP CellBroadRadius   { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => _data.CellBroadRadius; [MethodImpl(MethodImplOptions.AggressiveInlining)] internal set => _data.CellBroadRadius = value; }

    public CellBounds Bounds { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => _data.Bounds; [MethodImpl(MethodImplOptions.AggressiveInlining)] internal set => _data.Bounds = value; }

    private unsafe Tri* Triangles { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => _data.Triangles; [MethodImpl(MethodImplOptions.AggressiveInlining)] set => _data.Triangles = value; }
    public int TriangleCount         { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => _data.TriangleCount; [MethodImpl(MethodImplOptions.AggressiveInlining)] internal set => _data.TriangleCount = value; }
    public int TriangleCapacity      { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => _data.TriangleCapacity; [MethodImpl(MethodImplOptions.AggressiveInlining)] internal set => _data.TriangleCapacity = value; }
    public int FreeTriangleCount     { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => _data.FreeTriangleCount; [MethodImpl(MethodImplOptions.AggressiveInlining)] internal set => _data.FreeTriangleCount = value; }
    public int FreeTriangleHead      { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => _data.FreeTriangleHead; [MethodImpl(MethodImplOptions.AggressiveInlining)] internal set => _data.FreeTriangleHead = value; }
    public int ImmutableTriangleCount{ [MethodImpl(MethodImplOptions.AggressiveInlining)] get => _data.ImmutableTriangleCount; [MethodImpl(MethodImplOptions.AggressiveInlining)] internal set => _data.ImmutableTriangleCount = value; }


    internal ref UnsafeBuffer<TriangleReference>     StaticColliderReferences { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => ref _data.StaticColliderReferences; }

    internal bool         Predicted  { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => _data.Predicted; [MethodImpl(MethodImplOptions.AggressiveInlining)] set => _data.Predicted = value; }

    /// <summary>
    /// Managed copy of the first CellCount cell slots for inspection in a debugger.
    /// </summary>
    unsafe private Cell[] CellsDebug => UnmanagedUtils.ToManagedArray(Cells, CellCount);

    // -- API --

    public unsafe TriangleReference* GetTriangleReferenceForStaticCollider(int colliderIndex) {
      // colliderIndex must be below the buffer capacity; the result points into the buffer, which
      // EnableStaticColliderInternal may reallocate when it grows.
      return StaticColliderReferences.GetBuffer() + colliderIndex;
    }

    public void VisitCells(CellVisitor visitor) {
      _data.VisitCells(visitor);
    }
    public FPVector3 GetNodeCenter(int x, int y, int z) {
      return _data.GetNodeCenter(x, y, z);
    }
    public unsafe TriangleCCW* GetTriangle(int triIndex) {
      return _data.GetTriangleCcw(triIndex);
    }
    public void ToCell(FPVector3 pos, out int x, out int y, out int z) {
      _data.ToCell(pos, out x, out y, out z);
    }
    private ulong CellHash(int x, int y, int z) {
      return _data.CellHash(x, y, z);
    }
    private QTuple<int, int, int> CellCoordinates(ulong hash) {
      return _data.CellCoordinates(hash);
    }

    internal CellBounds GetBounds(FPVector3 position, FP broadRadius) {
      return _data.GetBounds(position, broadRadius);
    }
    internal CellBounds GetBounds(IntAABB aabb) {
      return _data.GetBounds(aabb);
    }

    public unsafe bool TryGetTriangles(int x, int y, int z, out int* triangles, out int count) {
      return _data.TryGetTriangles(x, y, z, out triangles, out count);
    }

    // -- Remove

    [Obsolete("Use overload that receives a FrameBase instance instead.")]
    public void RemoveMany(TriangleReference triangle) {
      if(Predicted)
        return;

      RemoveManyUnchecked(triangle);
    }

    [Obsolete("Renamed to RemoveMeshCollider. Use it instead.")]
    public void RemoveMany(FrameBase frame, TriangleReference meshTriReference) {
      RemoveMeshCollider(frame, meshTriReference);
    }
    public void RemoveMeshCollider(FrameBase frame, TriangleReference meshTriReference) {
      if(frame.IsPredicted)
        return;

      RemoveManyUnchecked(meshTriReference);
    }

    unsafe private void RemoveManyUnchecked(TriangleReference triangle) {
      Assert.Check(triangle.IsValid, "triangle.IsValid : " + triangle.Index);
      Assert.Check(triangle.IsMany);

      int i = triangle.Index;
      while(i != 0) {
        Tri* t = Triangles + i;
        Assert.Check(t->Index == i);
        // Next is read before RemoveUnchecked, because that call overwrites t->Next with the
        // free-list head.
        i = t->Next;

        RemoveUnchecked(t);
      }
    }

    [Obsolete("Use overload that receives a FrameBase instance instead.")]
    public void Remove(TriangleReference triangle) {
      if(Predicted)
        return;
      RemoveUnchecked(triangle);
    }

    [Obsolete("Renamed to RemoveTriangle, use it instead.")]
    public void Remove(FrameBase frame, TriangleReference triangle) {
      RemoveTriangle(frame, triangle);
    }
    public void RemoveTriangle(FrameBase frame, TriangleReference triangle) {
      if(frame.IsPredicted)
        return;
      RemoveUnchecked(triangle);
    }

    unsafe private void RemoveUnchecked(TriangleReference triangle) {
      Assert.Check(triangle.IsValid);
      Assert.Check(!triangle.IsMany);

      Tri* t = Triangles + triangle.Index;
      Assert.Check(t->Index == triangle.Index);

      RemoveUnchecked(t);
    }
    unsafe private void RemoveUnchecked(Tri* t) {
      Assert.Check(t->Used);
      // The triangle's bounds give the same cell range that insertion is expected to have covered.
      var tri = _data.TrianglesCcw + t->CcwTriIndex;

      int minx, miny, minz;
      ToCell(tri->Min3(), out minx, out miny, out minz);

      int maxx, maxy, maxz;
      ToCell(tri->Max3(), out maxx, out maxy, out maxz);

      for (int z = minz; z <= maxz; ++z) {
        for (int y = miny; y <= maxy; ++y) {
          for (int x = minx; x <= maxx; ++x) {
            var hash = CellHash(x, y, z);
            var index = hash % (uint)CellCapacity;
            var node = Buckets[index];
            // Cells absent from this bucket chain are skipped, since they hold none of this
            // triangle's entries.
            while (node != 0) {
              var cell = Cells + node;
              if (cell->Hash == hash) {
                // Swap-remove the triangle from the cell
                bool removed = false;
                // Scans from the back and swap-removes. From [5, 8, 3, 9], removing 8 at k = 1
                // decrements the count to 3 and copies 9 into slot 1, giving [5, 9, 3]; order is
                // not preserved.
                for (int k = cell->TriangleCount - 1; k >= 0; --k) {
                  if (cell->Triangles[k] == t->Index) {
                    // Triangles locked in by LockImmutable occupy the front of the list and must
                    // never be removed.
                    Assert.Check(k >= cell->ImmutableTriangleCount);
                    cell->TriangleCount--;
                    int copyIndex = cell->TriangleCount;
                    if (k < copyIndex) {
                      cell->Triangles[k] = cell->Triangles[copyIndex];
                    }
                    removed = true;
                    break;
                  }
                }
                if (removed)
                  break;
                // The cell exists but lacks the triangle, which means the cell lists and the
                // triangle bounds disagree.
                Assert.Fail($"{t->Index} not found");
              }
              node = cell->Next;
            }
          }
        }
      }

      // Return triangle back to the free pool
      t->Next = FreeTriangleHead;
      // Marks the node unused. TriangleCount is left unchanged, and the slot is reused from the
      // free list.
      t->CcwTriIndex = -1;
      FreeTriangleHead = t->Index;
      ++FreeTriangleCount;
    }
    
    internal unsafe void EnableStaticColliderInternal(FrameBase f, Int32 index) {
      // The immutable check comes before the prediction check, so it throws on predicted frames
      // too.
      if(f.Map.StaticColliders3D[index].StaticData.MutableMode == StaticColliderMutableMode.Immutable) {
        throw new System.InvalidOperationException(string.Format("Can't enable or disable static collider at index {0} as it's marked as immutable", index));
      }

      if(f.IsPredicted)
        return;


      TriangleReference* buffer = StaticColliderReferences.GetBuffer();
      // A collider beyond the references or with a default reference is not currently in the
      // mesh. Enabling an already-enabled collider therefore does nothing.
      if (index >= StaticColliderReferences.Capacity || buffer[index] == default) {

        if  (index >= StaticColliderReferences.Capacity) {
          Assert.Check(StaticColliderReferences.Capacity > 0);
        
          // The buffer grows to the next power of two above the index, so the slot at index
          // exists, and Count tracks Capacity so every slot is addressable.
          buffer = StaticColliderReferences.EnsureCapacity(_context.Allocator, Utils.GetNextPowerOfTwo(index + 1));
          // Keeps Count equal to the new Capacity, so every slot up to it is addressable.
          _data.StaticColliderReferences.Count = StaticColliderReferences.Capacity;
        }

        var unmanagedTriangleArray = f.Map.CollidersRuntimeTriangles[index];
        {
          TriangleCCW* ptr;
          Int32 capacity;
          if(unmanagedTriangleArray.TryGetTriangles(out ptr, out capacity)) {
            // Checks that each runtime triangle of this collider carries the collider's own index.
            for(Int32 i = 0; i < capacity; i++) {
              Assert.Check(ptr[i].StaticDataIndex == index, $"Expected static data index to match collider index {ptr[i].StaticDataIndex} != {index}");
            }
          }
        }
        
        // Stores the chain head, so the slot is no longer default and a second enable does
        // nothing.
        buffer[index] = InsertMeshColliderUnchecked(f.Map.CollidersRuntimeTriangles[index]);
      }
    }

    [Obsolete("Renamed to InsertMeshCollider. Use it instead.")]
    public TriangleReference InsertMany(MeshUnmanagedTrianglesRef tris) {
      if(Predicted)
        return default;
      return InsertManyUnchecked(tris);
    }

    [Obsolete("Renamed to InsertMeshCollider. Use it instead.")]
    public TriangleReference InsertMany(FrameBase f, MeshUnmanagedTrianglesRef tris) {
      return InsertMeshCollider(f, tris);
    }

    public TriangleReference InsertMeshCollider(FrameBase f, MeshUnmanagedTrianglesRef tris) {
      if (f.IsPredicted)
        return default;
      return InsertMeshColliderUnchecked(tris);
    }

    [Obsolete("Renamed to InsertMeshColliderUnchecked. Use it instead.")]
    public TriangleReference InsertManyUnchecked(MeshUnmanagedTrianglesRef tris) {
      return InsertMeshColliderUnchecked(tris);
    }

    public unsafe TriangleReference InsertMeshColliderUnchecked(MeshUnmanagedTrianglesRef tris) {
      int triCount;

      // Only triangles from the array attached by SetAllTrianglesCcw are accepted, compared by
      // pointer; triCount is not used.
      if(tris.Triangles.GetTriangles(out triCount) != _data.TrianglesCcw) {
        throw new System.InvalidOperationException("Triangle array does not match the one used by this Scene Mesh");
      }

      int result = 0;
      // Each inserted node is pushed onto the front of a chain that starts at 0. Inserting indices
      // 10, 11 and 12 gives the chain 12 -> 11 -> 10 -> 0, and node 12 becomes the head.
      for(int triIndex = tris.First; triIndex < tris.First + tris.UsedCount; triIndex++) {
        var tri = InsertInternal(triIndex);
        tri->Next = result;
        result = tri->Index;
      }
      // The many-flag marks the reference as a chain head for RemoveManyUnchecked. With UsedCount
      // 0, the head index is 0.
      return new TriangleReference(result, true);
    }

    [Obsolete("Use 'InsertTriangle' instead.")]
    public unsafe TriangleReference Insert(TriangleCCW* tri) {
      if(Predicted)
        return default;

      int triCount;
      var ccw = _data.GetAllTrianglesCcw(out triCount);

      var ccwAddr       = (long)ccw;
      var triAddr       = (long)tri;
      // Recovers the array index from the byte offset. The check below rejects pointers outside
      // the array or not on an element boundary: with base 1000 and an element size of 100,
      // address 1250 gives index 2, but ccw + 2 is 1200, so it throws.
      var triangleIndex = (int)((triAddr - ccwAddr) / sizeof(TriangleCCW));

      if(triangleIndex < 0 || triangleIndex >= triCount || tri != ccw + triangleIndex) {
        throw new System.InvalidOperationException("Triangle is not part of the triangle array used by this mesh");
      }
      var node = InsertInternal(triangleIndex);
      return new TriangleReference(node->Index, false);
    }

    [Obsolete("Use 'InsertTriangle' instead.")]
    public unsafe TriangleReference Insert(FrameBase f, TriangleCCW* tri) {
      if(f.IsPredicted)
        return default;

      int triCount;
      var ccw = _data.GetAllTrianglesCcw(out triCount);

      var ccwAddr       = (long)ccw;
      var triAddr       = (long)tri;
      var triangleIndex = (int)((triAddr - ccwAddr) / sizeof(TriangleCCW));

      if(triangleIndex < 0 || triangleIndex >= triCount || tri != ccw + triangleIndex) {
        throw new System.InvalidOperationException("Triangle is not part of the triangle array used by this mesh");
      }
      var node = InsertInternal(triangleIndex);
      return new TriangleReference(node->Index, false);
    }

    public unsafe TriangleReference InsertTriangle(FrameBase f, UnmanagedTriangleArray triangles, int triIndex) {
      if(f.IsPredicted)
        return default;


      int triCount;

      // Only the identity of the array is checked; triIndex is passed to InsertInternal unchanged.
      if(triangles.GetTriangles(out triCount) != _data.TrianglesCcw) {
        throw new System.InvalidOperationException("Triangle array does not match the one used by this mesh");
      }

      var node = InsertInternal(triIndex);
      return new TriangleReference(node->Index, false);
    }

    private unsafe void ExpandCellCapacity() {
      // Grows to the next prime above the current capacity, and the bucket count is that same
      // capacity.
      int  newCellCapacity = CellCapacity.GetNextPrime();
      int* newBuckets      = (int*)_context.Allocator.AllocAndClear(sizeof(int) * newCellCapacity);
      Cell* newCells       = (Cell*)_context.Allocator.AllocAndClear(Cell.SIZE * newCellCapacity);

      {
        Assert.Check(FreeCellCount == 0);
        // Free cells are not carried over, so expansion is only expected when the free list is
        // empty.
        Assert.Check(FreeCellHead == 0);

        // copy existing cells
        Photon.Deterministic.Native.Utils.Copy(newCells, Cells, Cell.SIZE * CellCapacity);

        // rehash
        for (int i = 1; i < CellCapacity; ++i) {
          Cell* cell = &newCells[i];
          int bucket = (int)(cell->Hash % (ulong)newCellCapacity);
          cell->Next = newBuckets[bucket];
          newBuckets[bucket] = i;
        }
      }

      // Only the old cell and bucket arrays are freed. The per-cell triangle arrays are now owned
      // through newCells.
      _context.Allocator.Free(Cells);
      _context.Allocator.Free(Buckets);

      CellCapacity = newCellCapacity;
      Cells = newCells;
      Buckets = newBuckets;
    }

    private int CalculateDefaultTriangleCapacityForMap(Map map) {
      // Sums the triangle capacity of colliders present from the start (immutable or
      // toggleable-start-on), with at least 2.
      int total = 0;
      foreach(var kvp in map.CollidersRuntimeTriangles) {
        var staticData = map.StaticColliders3D[kvp.Key].StaticData;
        if(
          staticData.MutableMode == StaticColliderMutableMode.Immutable ||
          staticData.MutableMode == StaticColliderMutableMode.ToggleableStartOn
        ) {
          total += kvp.Value.Capacity;
        }
      }
      return Math.Max(2, total);
    }

    [Obsolete("Use overload that receives a FrameBase instance instead.")]
    private void InjectImmutableCollidersFromMap(Map map) {
      if(Predicted)
        return;
      InjectImmutableCollidersFromMapUnchecked(map);
    }
          
    private void InjectImmutableCollidersFromMap(FrameBase f, Map map) {
      if(f.IsPredicted)
        return;
      InjectImmutableCollidersFromMapUnchecked(map);
    }

    private unsafe void InjectImmutableCollidersFromMapUnchecked(Map map) {
      // Only immutable colliders are inserted here. Their references go into the static collider
      // slot at the collider's index, which must already exist.
      foreach(var kvp in map.CollidersRuntimeTriangles) {
        int index = kvp.Key;
        var tris = kvp.Value;
        ref MapStaticCollider3D staticCollider3D = ref map.StaticColliders3D[index];
        if(staticCollider3D.StaticData.MutableMode == StaticColliderMutableMode.Immutable) {
          var reference = InsertMeshColliderUnchecked(tris);
          StaticColliderReferences.GetBuffer()[index] = reference;
        }
      }
    }

    /// <summary>
    /// Returns the position of the highest set bit plus one: 5 gives 3, 8 gives 4 and 0 gives 0.
    /// </summary>
    private static int BitsRequiredForNumber(uint n) {
      for (int bitPos = 31; bitPos >= 0; --bitPos) {
        uint bitValue = (1U << bitPos);
        if ((n & bitValue) == bitValue) {
          return bitPos + 1; // counting from 1 not bit position
        }
      }

      return 0;
    }

    /// <summary>
    /// Same scan for a signed value; a negative n has bit 31 set and gives 32.
    /// </summary>
    private static int BitsRequiredForNumber(int n) {
      for (int bitPos = 31; bitPos >= 0; --bitPos)
      {
        int bitValue = (1 << bitPos);
        if ((n & bitValue) == bitValue)
        {
          return bitPos + 1; // counting from 1 not bit position
        }
      }

      return 0;
    }

    internal void ResetCurrentMap() {
      // Clearing the map reference makes the next InitializeFromMap do a full rebuild even for the
      // same map.
      _map = default;
      _data.SetAllTrianglesCcw(null);
    }

    public void InitializeFromMap(FrameBase f, Map map) {
      // With the same map, only the triangle array is reattached and the grid and triangle pools
      // are kept.
      if (_map == map) {
        _data.SetAllTrianglesCcw(map.AllRuntimeTriangles);
        return;
      }

      _map = map;
      _data.SetAllTrianglesCcw(map.AllRuntimeTriangles);
      // Sizes the triangle pool from the colliders present at start, and sizes the static collider
      // slots from the collider count (0 when there are no colliders).
      Initialize(map.TriangleMeshCellSize, QCollectionsUtils.GetNextPrime(4096), CalculateDefaultTriangleCapacityForMap(map), map.StaticColliders3D?.Length ?? 0);
      InjectImmutableCollidersFromMap(f, map);
      // Must run after the immutable insertions and before the toggleable ones. Otherwise
      // toggleable triangles would fall inside the locked prefix, and removing them would trip the
      // immutability assert.
      LockImmutable();

      foreach(var kvp in map.CollidersRuntimeTriangles) {
        if(map.StaticColliders3D[kvp.Key].StaticData.MutableMode == StaticColliderMutableMode.ToggleableStartOn) {
          EnableStaticColliderInternal(f, kvp.Key);
        }
      }
    }

    private unsafe void LockImmutable() {
      // No triangle may have been freed yet, so the first TriangleCount pool nodes are exactly the
      // immutable ones.
      Assert.Check(FreeTriangleHead == 0);
      ImmutableTriangleCount = TriangleCount;
      // Visits every slot up to CellCapacity; slots with no cell have a count of 0 and record 0.
      for (int i = 0; i < CellCapacity; ++i) {
        Cells[i].ImmutableTriangleCount = Cells[i].TriangleCount;
      }
    }
  }
}
