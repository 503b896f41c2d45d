namespace Quantum.Physics2D {
  using System;
  using System.Runtime.CompilerServices;
  using Photon.Deterministic;

  internal static unsafe partial class Gjk2D {
    public partial struct SimplexDataPointers2D {
      /// <summary>
      /// Points the pointer set at the given simplex storage and empties it: vertex pointer i
      /// addresses Vertex{i}, and Lambdas addresses Lambda0..Lambda2, so Lambdas[i] is the
      /// barycentric weight of vertex pointer i.
      /// </summary>
      public static void ResetPointers(SimplexDataPointers2D* ptrs, SimplexData2D* simplex) {
        ptrs->_usedCount = 0;
        ptrs->Data = simplex;
        ptrs->Lambdas = &simplex->Lambda0;

        var vertices = (SimplexVertex2D**)ptrs->VertexPointers;
        vertices[0] = &simplex->Vertex0;
        vertices[1] = &simplex->Vertex1;
        vertices[2] = &simplex->Vertex2;
      }

      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public static SimplexVertex2D* GetVertex(SimplexDataPointers2D* ptrs, Int32 index) {
        return ((SimplexVertex2D**)ptrs->VertexPointers)[index];
      }
    }

    /// <summary>
    /// The closest point on shape B: the support points of B of the used simplex vertices,
    /// weighted by their barycentric coordinates (which sum to one).
    /// </summary>
    private static void GetWitnessPointB(SimplexDataPointers2D* ptrs, out FPVector2 pointB) {
      Int32 count = ptrs->UsedCount;
      Assert.Check(count > 0 && count <= 3, count);

      FP* lambdas = ptrs->Lambdas;
      if (count == 1) {
        pointB = SimplexDataPointers2D.GetVertex(ptrs, 0)->SupportB;
        return;
      }

      pointB = default;
      for (Int32 i = 0; i < count; i++) {
        SimplexVertex2D* vertex = SimplexDataPointers2D.GetVertex(ptrs, i);
        Int64 lambda = lambdas[i].RawValue;
        pointB.X.RawValue += (vertex->SupportB.X.RawValue * lambda + 32768L) >> 16;
        pointB.Y.RawValue += (vertex->SupportB.Y.RawValue * lambda + 32768L) >> 16;
      }
    }
  }
}
