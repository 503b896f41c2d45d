namespace Quantum {
  using System;
  using System.Runtime.CompilerServices;

  /// <summary>
  /// The block of a map's runtime triangle array (<see cref="Map.AllRuntimeTriangles"/>) that
  /// belongs to one mesh collider: <see cref="Capacity"/> slots starting at array index
  /// <see cref="First"/>, of which the first <see cref="UsedCount"/> hold triangles.
  /// </summary>
  public readonly unsafe struct MeshUnmanagedTrianglesRef {
    /// <summary>
    /// The whole runtime triangle array the block lives in.
    /// </summary>
    public readonly UnmanagedTriangleArray Triangles;
    /// <summary>
    /// Index of the block's first slot in <see cref="Triangles"/>.
    /// </summary>
    public readonly Int32 First;
    /// <summary>
    /// Number of slots reserved for the collider.
    /// </summary>
    public readonly Int32 Capacity;
    /// <summary>
    /// Number of slots, from the start of the block, that hold the collider's triangles.
    /// </summary>
    public readonly Int32 UsedCount;

    public MeshUnmanagedTrianglesRef(UnmanagedTriangleArray triangles, Int32 first, Int32 capacity, Int32 usedCount) {
      Assert.Check(first >= 0, first);
      Assert.Check(usedCount >= 0 && usedCount <= capacity, usedCount, capacity);
      Assert.Check(triangles == null || first + capacity <= triangles.Capacity, first, capacity, triangles?.Capacity);

      Triangles = triangles;
      First     = first;
      Capacity  = capacity;
      UsedCount = usedCount;
    }

    /// <summary>
    /// Pointer to the first triangle of the block; <paramref name="count"/> receives
    /// <see cref="UsedCount"/>. The pointer is only valid until the array is grown or freed.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public TriangleCCW* GetTriangles(out Int32 count) {
      count = UsedCount;
      if (Triangles == null) {
        return null;
      }

      return Triangles.GetTriangles(out _) + First;
    }

    /// <summary>
    /// Like <see cref="GetTriangles"/>, but returns false (with a null pointer and zero count)
    /// when the array has no buffer.
    /// </summary>
    public Boolean TryGetTriangles(out TriangleCCW* triangles, out Int32 count) {
      if (Triangles == null || Triangles.TryGetTriangles(out var head, out _) == false) {
        triangles = null;
        count     = 0;
        return false;
      }

      triangles = head + First;
      count     = UsedCount;
      return true;
    }
  }
}
