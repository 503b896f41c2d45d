namespace Quantum.Physics2D {
  using System;
  using System.Runtime.CompilerServices;
  using Photon.Deterministic;

  internal static unsafe partial class Gjk2D {
    /// <summary>
    /// Upper bound of GJK iterations; a 2D simplex needs far fewer, the bound only guards against
    /// cycling caused by fixed-point rounding.
    /// </summary>
    private const Int32 MaxDistanceIterations = 20;

    /// <summary>
    /// Minkowski coordinates are kept below this raw magnitude after the simplex bit shift, so the
    /// raw products of the simplex solver stay inside 64 bits.
    /// </summary>
    private const Int64 MaxShiftedRaw = 1L << 30;

    /// <summary>
    /// Closest distance between the core shapes of two entries: the centre of a circle, the
    /// segment of a capsule, a box, an edge or a polygon, as given by
    /// <see cref="Entry2D.GetSupportOffset"/>. Radii of circles and capsules are not included
    /// (see <see cref="GetCoreRadius"/>).
    /// </summary>
    /// <param name="ptrs">Simplex storage of the calling thread.</param>
    /// <param name="bitShift">Left shift applied to the Minkowski points for precision (see
    /// <see cref="GetSimplexBitShift"/>).</param>
    /// <param name="pointB">Closest point on the core of B.</param>
    /// <param name="normal">Unit direction from B to A.</param>
    /// <returns>False if the cores overlap; the distance and the normal are then zero.</returns>
    public static Boolean ComputeDistance(Entry2D* entryA, Entry2D* entryB, SimplexDataPointers2D* ptrs, Int32 bitShift,
                                          out FP distance, out FPVector2 pointB, out FPVector2 normal) {
      // The first search direction points from A towards B, so the first support point of A - B
      // lies on the side facing the origin.
      FPVector2 dir;
      dir.X.RawValue = entryB->Narrow.Position.X.RawValue - entryA->Narrow.Position.X.RawValue;
      dir.Y.RawValue = entryB->Narrow.Position.Y.RawValue - entryA->Narrow.Position.Y.RawValue;
      if (dir.X.RawValue == 0 && dir.Y.RawValue == 0) {
        dir = FPVector2.Right;
      }

      ptrs->UsedCount = 1;
      ptrs->Lambdas[0] = FP._1;
      GetSimplexVertex(entryA, entryB, FPVector2.Normalize(dir), SimplexDataPointers2D.GetVertex(ptrs, 0), bitShift);

      var overlapping = false;
      for (var iteration = 0; iteration <= MaxDistanceIterations; ++iteration) {
        SolveSimplex(ptrs);

        // A full triangle encloses the origin: the cores overlap.
        if (ptrs->UsedCount == 3) {
          overlapping = true;
          break;
        }

        var closest = GetClosestPoint(ptrs);
        if (closest.X.RawValue == 0 && closest.Y.RawValue == 0) {
          overlapping = true;
          break;
        }

        // Search towards the origin from the closest point of the simplex.
        FPVector2 search;
        search.X.RawValue = -closest.X.RawValue;
        search.Y.RawValue = -closest.Y.RawValue;

        var vertex = SimplexDataPointers2D.GetVertex(ptrs, ptrs->UsedCount);
        GetSimplexVertex(entryA, entryB, FPVector2.Normalize(search), vertex, bitShift);

        // A support point already in the simplex means no further progress is possible.
        var duplicate = false;
        for (var i = 0; i < ptrs->UsedCount; ++i) {
          if (SimplexDataPointers2D.GetVertex(ptrs, i)->Point == vertex->Point) {
            duplicate = true;
            break;
          }
        }

        if (duplicate) {
          break;
        }

        // The new point must get closer to the origin than the current closest point by more
        // than the affine dependence threshold, otherwise the simplex has converged.
        var progress = DotRaw(vertex->Point, search) - DotRaw(closest, search);
        if (progress <= AffineDependenceThreshold || iteration == MaxDistanceIterations) {
          break;
        }

        ptrs->UsedCount++;
      }

      GetWitnessPointB(ptrs, out pointB);

      if (overlapping) {
        distance = FP._0;
        normal = default;
        return false;
      }

      // The direction comes from the simplex itself rather than from the witness points: near
      // contact their difference is small and dominated by the rounding of the weights, while the
      // perpendicular of the closest edge is exact.
      var w1 = SimplexDataPointers2D.GetVertex(ptrs, 0)->Point;
      FPVector2 direction;
      if (ptrs->UsedCount == 2) {
        var edge = Sub(SimplexDataPointers2D.GetVertex(ptrs, 1)->Point, w1);
        direction.X.RawValue = -edge.Y.RawValue;
        direction.Y.RawValue = edge.X.RawValue;
        if (DotRaw(direction, w1) < 0) {
          direction.X.RawValue = -direction.X.RawValue;
          direction.Y.RawValue = -direction.Y.RawValue;
        }
      } else {
        direction = w1;
      }

      normal = FPVector2.Normalize(direction);
      distance.RawValue = DotRaw(w1, normal) >> bitShift;
      if (distance.RawValue <= 0) {
        distance = FP._0;
        return false;
      }

      return true;
    }

    private static void SolveSimplex(SimplexDataPointers2D* ptrs) {
      if (ptrs->UsedCount == 2) {
        Solve2(ptrs);
      } else if (ptrs->UsedCount == 3) {
        Solve3(ptrs);
      }
    }

    /// <summary>
    /// Sweeps the shape of castEntry by translation from its current pose against the shape of
    /// entry, by conservative advancement on the GJK distance: the cast shape is moved forward by
    /// the separation divided by the approach speed along the closest-point normal until the
    /// separation falls under the hard tolerance. If the iterations run out, a separation under
    /// the soft tolerance still counts as a hit.
    /// </summary>
    /// <param name="fraction">Fraction of translation travelled until the contact (0 to 1).</param>
    /// <param name="point">Contact point on the surface of entry.</param>
    /// <param name="normal">Surface normal of entry at the contact, pointing towards the cast shape.</param>
    /// <param name="overlapsAtOrigin">Set when the shapes already overlap at the start pose; the
    /// other results are then not computed.</param>
    /// <returns>True on a hit or an overlap at the start pose.</returns>
    public static Boolean ShapeCast(Entry2D* castEntry, FPVector2 translation, Entry2D* entry, GJKSettings* settings, SimplexDataPointers2D* ptrs,
                                    out FP fraction, out FPVector2 point, out FPVector2 normal, out Boolean overlapsAtOrigin) {
      var start = castEntry->Narrow.Position;
      var radiusB = GetCoreRadius(entry->Shape).RawValue;
      var totalRadius = GetCoreRadius(castEntry->Shape).RawValue + radiusB;

      FP t = default;
      FP separation = default;
      FPVector2 pointB = default;
      FPVector2 n = default;
      var hit = false;

      fraction = default;
      point = default;
      normal = default;
      overlapsAtOrigin = false;

      var iterations = settings->ShapeCastMaxIterations;
      var iteration = 0;
      for (; iteration < iterations; ++iteration) {
        castEntry->Narrow.Position.X.RawValue = start.X.RawValue + ((translation.X.RawValue * t.RawValue + 32768L) >> 16);
        castEntry->Narrow.Position.Y.RawValue = start.Y.RawValue + ((translation.Y.RawValue * t.RawValue + 32768L) >> 16);

        var bitShift = GetSimplexBitShift(castEntry, entry, settings);
        var separated = ComputeDistance(castEntry, entry, ptrs, bitShift, out var distance, out pointB, out var direction);
        separation.RawValue = distance.RawValue - totalRadius;

        if (iteration == 0 && (separated == false || separation.RawValue <= 0)) {
          overlapsAtOrigin = true;
          break;
        }

        if (separated) {
          n = direction;
        }

        // Approach speed of the cast shape towards entry along the normal, in fractions of the
        // translation.
        FP approach;
        approach.RawValue = -(((translation.X.RawValue * n.X.RawValue + 32768L) >> 16) + ((translation.Y.RawValue * n.Y.RawValue + 32768L) >> 16));

        if (separation.RawValue <= settings->_shapeCastHardTolerance.RawValue) {
          // Touching at the start while moving apart (or sideways) is not a hit.
          hit = iteration > 0 || approach.RawValue > 0;
          break;
        }

        if (approach.RawValue <= 0) {
          break;
        }

        t.RawValue += (separation.RawValue << 16) / approach.RawValue;
        if (t.RawValue > FP._1.RawValue) {
          break;
        }
      }

      if (iteration == iterations) {
        hit = separation.RawValue <= settings->_shapeCastSoftTolerance.RawValue;
      }

      castEntry->Narrow.Position = start;

      if (overlapsAtOrigin) {
        return true;
      }

      if (hit == false) {
        return false;
      }

      fraction = t;
      normal = n;
      point.X.RawValue = pointB.X.RawValue + ((n.X.RawValue * radiusB + 32768L) >> 16);
      point.Y.RawValue = pointB.Y.RawValue + ((n.Y.RawValue * radiusB + 32768L) >> 16);
      return true;
    }

    /// <summary>
    /// The margin around the core shape: the radius of a circle or capsule, zero for the others.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static FP GetCoreRadius(Shape2D* shape) {
      switch (shape->_type) {
        case Shape2DType.Circle:
          return shape->Circle.Radius;
        case Shape2DType.Capsule:
          return shape->Capsule.Radius;
        default:
          return default;
      }
    }

    /// <summary>
    /// The largest shift of the settings' range that keeps the scaled Minkowski points of the two
    /// entries below <see cref="MaxShiftedRaw"/>.
    /// </summary>
    public static Int32 GetSimplexBitShift(Entry2D* entryA, Entry2D* entryB, GJKSettings* settings) {
      var dx = Math.Abs(entryA->Narrow.Position.X.RawValue - entryB->Narrow.Position.X.RawValue);
      var dy = Math.Abs(entryA->Narrow.Position.Y.RawValue - entryB->Narrow.Position.Y.RawValue);
      var bound = Math.Max(dx, dy) + Math.Abs(entryA->Shape->BroadRadius.RawValue) + Math.Abs(entryB->Shape->BroadRadius.RawValue);

      var shift = settings->SimplexMaxBitShift;
      while (shift > settings->SimplexMinBitShift && (bound << shift) >= MaxShiftedRaw) {
        shift--;
      }

      return shift;
    }

    /// <summary>
    /// Closest point of the segment simplex to the origin, keeping only the vertex that is closest
    /// when the origin projects outside the segment.
    /// </summary>
    private static void Solve2(SimplexDataPointers2D* ptrs) {
      var w1 = SimplexDataPointers2D.GetVertex(ptrs, 0)->Point;
      var w2 = SimplexDataPointers2D.GetVertex(ptrs, 1)->Point;
      var lambdas = ptrs->Lambdas;

      var e12 = Sub(w2, w1);

      // Region of w1.
      var d12_2 = -DotRaw(w1, e12);
      if (d12_2 <= 0) {
        lambdas[0] = FP._1;
        ptrs->UsedCount = 1;
        return;
      }

      // Region of w2.
      var d12_1 = DotRaw(w2, e12);
      if (d12_1 <= 0) {
        SwapVertices(ptrs, 0, 1);
        lambdas[0] = FP._1;
        ptrs->UsedCount = 1;
        return;
      }

      lambdas[0].RawValue = Ratio(d12_1, d12_1 + d12_2);
      lambdas[1].RawValue = FP._1.RawValue - lambdas[0].RawValue;
    }

    /// <summary>
    /// Closest point of the triangle simplex to the origin by its Voronoi regions. The used
    /// vertices are moved to the front of the pointer set.
    /// </summary>
    private static void Solve3(SimplexDataPointers2D* ptrs) {
      var w1 = SimplexDataPointers2D.GetVertex(ptrs, 0)->Point;
      var w2 = SimplexDataPointers2D.GetVertex(ptrs, 1)->Point;
      var w3 = SimplexDataPointers2D.GetVertex(ptrs, 2)->Point;
      var lambdas = ptrs->Lambdas;

      var e12 = Sub(w2, w1);
      var d12_1 = DotRaw(w2, e12);
      var d12_2 = -DotRaw(w1, e12);

      var e13 = Sub(w3, w1);
      var d13_1 = DotRaw(w3, e13);
      var d13_2 = -DotRaw(w1, e13);

      var e23 = Sub(w3, w2);
      var d23_1 = DotRaw(w3, e23);
      var d23_2 = -DotRaw(w2, e23);

      // Barycentric weights of the triangle are the signed sub-areas over the full area; only the
      // sign of the area is applied to the sub-areas, which keeps the raw products small.
      var n123 = CrossRaw(e12, e13);
      var sign = n123 < 0 ? -1L : 1L;
      var d123_1 = sign * CrossRaw(w2, w3);
      var d123_2 = sign * CrossRaw(w3, w1);
      var d123_3 = sign * CrossRaw(w1, w2);

      // Vertex region w1.
      if (d12_2 <= 0 && d13_2 <= 0) {
        lambdas[0] = FP._1;
        ptrs->UsedCount = 1;
        return;
      }

      // Edge region e12.
      if (d12_1 > 0 && d12_2 > 0 && d123_3 <= 0) {
        lambdas[0].RawValue = Ratio(d12_1, d12_1 + d12_2);
        lambdas[1].RawValue = FP._1.RawValue - lambdas[0].RawValue;
        ptrs->UsedCount = 2;
        return;
      }

      // Edge region e13.
      if (d13_1 > 0 && d13_2 > 0 && d123_2 <= 0) {
        SwapVertices(ptrs, 1, 2);
        lambdas[0].RawValue = Ratio(d13_1, d13_1 + d13_2);
        lambdas[1].RawValue = FP._1.RawValue - lambdas[0].RawValue;
        ptrs->UsedCount = 2;
        return;
      }

      // Vertex region w2.
      if (d12_1 <= 0 && d23_2 <= 0) {
        SwapVertices(ptrs, 0, 1);
        lambdas[0] = FP._1;
        ptrs->UsedCount = 1;
        return;
      }

      // Vertex region w3.
      if (d13_1 <= 0 && d23_1 <= 0) {
        SwapVertices(ptrs, 0, 2);
        lambdas[0] = FP._1;
        ptrs->UsedCount = 1;
        return;
      }

      // Edge region e23.
      if (d23_1 > 0 && d23_2 > 0 && d123_1 <= 0) {
        SwapVertices(ptrs, 0, 2);
        lambdas[0].RawValue = Ratio(d23_2, d23_1 + d23_2);
        lambdas[1].RawValue = FP._1.RawValue - lambdas[0].RawValue;
        ptrs->UsedCount = 2;
        return;
      }

      // A degenerate (flat) triangle has no interior; its longest usable edge is e12.
      if (n123 == 0) {
        ptrs->UsedCount = 2;
        Solve2(ptrs);
        return;
      }

      // Interior: the origin lies inside the triangle.
      var sum = d123_1 + d123_2 + d123_3;
      lambdas[0].RawValue = Ratio(d123_1, sum);
      lambdas[1].RawValue = Ratio(d123_2, sum);
      lambdas[2].RawValue = FP._1.RawValue - lambdas[0].RawValue - lambdas[1].RawValue;
      ptrs->UsedCount = 3;
    }

    /// <summary>
    /// The closest point of the simplex to the origin (in the shifted Minkowski space), as the
    /// weighted sum of its used vertices.
    /// </summary>
    private static FPVector2 GetClosestPoint(SimplexDataPointers2D* ptrs) {
      var count = ptrs->UsedCount;
      if (count == 1) {
        return SimplexDataPointers2D.GetVertex(ptrs, 0)->Point;
      }

      FPVector2 result = default;
      for (var i = 0; i < count; i++) {
        var point = SimplexDataPointers2D.GetVertex(ptrs, i)->Point;
        var lambda = ptrs->Lambdas[i].RawValue;
        result.X.RawValue += (point.X.RawValue * lambda + 32768L) >> 16;
        result.Y.RawValue += (point.Y.RawValue * lambda + 32768L) >> 16;
      }

      return result;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static void SwapVertices(SimplexDataPointers2D* ptrs, Int32 i, Int32 j) {
      var vertices = (SimplexVertex2D**)ptrs->VertexPointers;
      var temp = vertices[i];
      vertices[i] = vertices[j];
      vertices[j] = temp;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static FPVector2 Sub(FPVector2 a, FPVector2 b) {
      FPVector2 result;
      result.X.RawValue = a.X.RawValue - b.X.RawValue;
      result.Y.RawValue = a.Y.RawValue - b.Y.RawValue;
      return result;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static Int64 DotRaw(FPVector2 a, FPVector2 b) {
      return ((a.X.RawValue * b.X.RawValue + 32768L) >> 16) + ((a.Y.RawValue * b.Y.RawValue + 32768L) >> 16);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static Int64 CrossRaw(FPVector2 a, FPVector2 b) {
      return ((a.X.RawValue * b.Y.RawValue + 32768L) >> 16) - ((a.Y.RawValue * b.X.RawValue + 32768L) >> 16);
    }

    /// <summary>
    /// numerator / denominator as a raw fixed-point value; the denominator is positive.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static Int64 Ratio(Int64 numerator, Int64 denominator) {
      return denominator == 0 ? FP._1.RawValue : (numerator << 16) / denominator;
    }
  }
}
