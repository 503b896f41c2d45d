/*
 * Lets one mesh collider of a DynamicMap be edited in place. The constructor checks the frame and
 * the map, looks up the collider's triangle block and takes the mesh out of the physics scene. Set
 * and add calls then write straight into that block through a pointer, stamping each triangle with
 * the collider index and its local index. Dispose must be called afterwards: it writes the
 * possibly grown block back to the map, reinserts the mesh and stores the new scene reference.
 */
namespace Quantum {
  using System;
  using Quantum.Core;
  using Quantum.Physics3D;

  /// <summary>
  /// Scope in which the triangles of a mesh collider of a <see cref="DynamicMap"/> can be edited.
  /// Disposing the scope inserts the edited mesh back into the physics scene.
  /// </summary>
  public unsafe struct EditMeshScope : IDisposable {
    private readonly TriangleMesh _sceneMesh;
    private readonly DynamicMap _map;
    private readonly int _colliderIndex;
    /// <summary>
    /// Points at the first triangle of this collider's block, so indices into it are local to the
    /// collider.
    /// </summary>
    private readonly TriangleCCW* _head;
    /// <summary>
    /// Points into the scene mesh's own data, so Dispose can overwrite the stored reference there
    /// after reinsertion.
    /// </summary>
    private readonly TriangleReference* _triangleReference;
    /// <summary>
    /// Not readonly because adding a triangle replaces it. Since the scope is a struct, a copy
    /// keeps its own count, and a triangle added through a copy is not seen by the original.
    /// </summary>
    private MeshUnmanagedTrianglesRef _editData;

    public MeshUnmanagedTrianglesRef EditData => _editData;

    public EditMeshScope(Core.FrameBase frame, DynamicMap map, int colliderIndex) {
      if (frame.IsPredicted) {
        throw new InvalidOperationException("Mesh collider editing is not allowed in predicted frames.");
      }

      if (AssetObjectUtils.AreNotSame(map, frame.Physics3D.Map)) {
        throw new InvalidOperationException("Cannot edit a mesh collider from map different than the map currently loaded by the Physics Engine. " + $"Map: {map}, Physics Map: {frame.Physics3D.Map}.");
      }

      _map = map;
      _sceneMesh = frame.Physics3D.SceneMesh;
      _colliderIndex = colliderIndex;
      _triangleReference = _sceneMesh.GetTriangleReferenceForStaticCollider(colliderIndex);
      // Indexing the dictionary requires that colliderIndex already has a triangle block, which
      // holds for indices returned by AddMeshCollider.
      _editData = _map.CollidersRuntimeTriangles[colliderIndex];
      _head = _editData.GetTriangles(out var length);

      // the mesh is taken out of the scene while being edited
      _sceneMesh.RemoveMeshCollider(frame, *_triangleReference);
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    public void SetTriangle(int index, ref TriangleCCW tri) {
      // Example with Capacity 10 and UsedCount 6: index 7 throws InvalidOperationException because
      // room is left to add. With UsedCount 10, index 10 throws IndexOutOfRangeException.
      if (index < 0 || index >= _editData.UsedCount) {
        if (_editData.UsedCount >= _editData.Capacity) {
          throw new IndexOutOfRangeException($"Index out of bounds for this mesh triangles: [0, {_editData.UsedCount}). Capacity: {_editData.Capacity}, Used: {_editData.UsedCount}");
        }
        throw new InvalidOperationException($"Cannot set a triangle that is not being used. Index: {index}, Used range: [0, {_editData.UsedCount}). " + "Use either AddTriangle or change the EditData.UsedCount.");
      }

      SetTriangleUnchecked(index, ref tri);
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    public bool TrySetTriangle(int index, ref TriangleCCW tri) {
      if (index < 0 || index >= _editData.UsedCount) {
        return false;
      }

      SetTriangleUnchecked(index, ref tri);
      return true;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    public void SetTriangleUnchecked(int index, ref TriangleCCW tri) {
      if (!tri.IsMetadataComputed) {
        tri.ComputeMetadata();
      }

      tri.StaticDataIndex = _colliderIndex;
      tri.TriIndexInStaticData = index;
      _head[index] = tri;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    public void AddTriangle(ref TriangleCCW tri) {
      if (_editData.UsedCount >= _editData.Capacity) {
        throw new InvalidOperationException($"Cannot add more triangles to mesh collider index {_colliderIndex}. Capacity: {_editData.Capacity}, Used: {_editData.UsedCount}");
      }

      AddTriangleUnchecked(ref tri);
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    public bool TryAddTriangle(ref TriangleCCW tri) {
      if (_editData.UsedCount >= _editData.Capacity) {
        return false;
      }

      AddTriangleUnchecked(ref tri);
      return true;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    private void AddTriangleUnchecked(ref TriangleCCW tri) {
      // With UsedCount 6, the new triangle goes to slot 6 and the count becomes 7.
      var index = _editData.UsedCount;
      _editData = new MeshUnmanagedTrianglesRef(_editData.Triangles, _editData.First, _editData.Capacity, _editData.UsedCount + 1);
      SetTriangleUnchecked(index, ref tri);
    }

    public TriangleCCW GetTriangle(int index) {
      // Bounds use Capacity, not UsedCount, so reserved slots past the used range can be read as
      // well.
      if (index < 0 || index >= _editData.Capacity) {
        throw new IndexOutOfRangeException($"Index {index} is out of bounds for collider {_colliderIndex}. Mesh capacity: {_editData.Capacity}");
      }

      return _head[index];
    }

    public void Dispose() {
      // The block goes back first, so the map holds the new UsedCount before the mesh is
      // reinserted.
      _map.CollidersRuntimeTriangles[_colliderIndex] = EditData;
      *_triangleReference = _sceneMesh.InsertMeshColliderUnchecked(EditData);
    }
  }
}
