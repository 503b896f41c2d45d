namespace Quantum {
  using System;
  using Quantum.Core;

  // Declarations of the static triangle mesh grid operations (allocation, insertion, freeing and
  // cell traversal). Their bodies are written with issue 7; the signatures are the ones the
  // callers in TriangleMesh and PhysicsEngine3D use.
  public partial class TriangleMesh {

    internal partial struct Data {
      /// <summary>
      /// Calls <paramref name="visitor"/> for every cell of the grid that holds triangles.
      /// </summary>
      public void VisitCells(CellVisitor visitor) {
        throw new NotImplementedException("issue 7");
      }
    }

    /// <summary>
    /// (Re)allocates the grid: cell size in world units, bucket/cell capacity, triangle capacity and
    /// the capacity of the per static collider triangle references.
    /// </summary>
    private void Initialize(int cellSize, int cellCapacity, int triangleCapacity, int staticColliderCapacity) {
      throw new NotImplementedException("issue 7");
    }

    /// <summary>
    /// Inserts the triangle with index <paramref name="triIndex"/> of the triangle array into every
    /// cell it overlaps and returns its triangle node.
    /// </summary>
    private unsafe Tri* InsertInternal(int triIndex) {
      throw new NotImplementedException("issue 7");
    }

    /// <summary>
    /// Removes the triangles of the static mesh collider <paramref name="index"/> from the grid.
    /// </summary>
    internal void DisableStaticColliderInternal(FrameBase f, Int32 index) {
      throw new NotImplementedException("issue 7");
    }

    /// <summary>
    /// Frees the native memory of the grid.
    /// </summary>
    internal void Dispose() {
      throw new NotImplementedException("issue 7");
    }
  }
}
