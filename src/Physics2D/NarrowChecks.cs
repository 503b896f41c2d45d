/*
 * Runs the narrow-phase collision and line-cast tests for pairs of 2D shapes in fixed-point
 * arithmetic. Check tests one manifold's pair; when the shapes are apart and the manifold uses
 * CCD, it samples the step and bisects towards the time of impact. CheckShapes sends each
 * shape-type pair to a nested pair class and negates the normal whenever that class was called
 * with the shapes swapped, so every result's normal runs from A to B. Most math works on raw
 * 64-bit values with 16 fractional bits, adding half a unit before shifting back after each
 * product. LinecastBody separately tests a query segment against one entry's shape.
 */
namespace Quantum.Physics2D {
  using System;
  using System.Runtime.CompilerServices;
  using System.Runtime.InteropServices;
  using Photon.Deterministic;

  /// <summary>
  /// Has only static members. Each nested pair class takes shapes already placed by their
  /// NarrowData2D (position plus rotation sine and cosine) and, when detailed is set, fills a
  /// caller-owned CollisionResultInfo2D with normal, penetration and contact points.
  /// </summary>
  internal unsafe class NarrowChecks {
    /// <summary>
    /// Narrow-phase test of the two entries of a manifold, dispatched on their shape types. With
    /// detailed set, the manifold's normal, penetration and contact points are filled in.
    /// </summary>
    /// <remarks>
    /// The manifold's normal points from entry A towards entry B. When the shapes do not overlap
    /// and the manifold uses CCD, the two entries are moved along their velocities over the step:
    /// the first overlapping one of MaxTimeOfImpactIterations samples is refined by bisection
    /// (MaxRootFindingIterations), and the manifold's TimeOfImpact (a fraction of the step) and
    /// contact are those of that moment.
    /// </remarks>
    internal static Boolean Check(FrameThreadSafe frame, Scene2D* scene, CollisionManifoldInfo2D* manifoldInfo, Boolean detailed) {
      var manifold = manifoldInfo->Manifold;
      var entryA = manifoldInfo->EntryA;
      var entryB = manifoldInfo->EntryB;

      var result = default(CollisionResultInfo2D);
      // TimeOfImpact is reset before any test, so a hit at the current placement or a miss leaves
      // zero; only the CCD path below sets a later fraction.
      manifold->TimeOfImpact = default;
      // The first test uses the entries' current placements; a hit here needs no sweep.
      if (CheckShapes(frame, entryA, &entryA->Narrow, entryB, &entryB->Narrow, detailed, &result)) {
        if (detailed) {
          // Results are copied only on request, because a non-detailed caller only needs the
          // yes/no answer.
          CopyResult(manifold, &result);
        }
        return true;
      }

      // Without CCD, a miss at the current placements is final.
      if (manifold->UsesCcd == false) {
        return false;
      }

      return CheckTimeOfImpact(frame, scene, manifold, entryA, entryB, detailed);
    }

    /// <summary>
    /// Moves a pair test's result into the manifold: the normal as is, the penetration clamped at
    /// zero on the raw value, and each contact point appended through
    /// CollisionManifold2D.AddContactPoint.
    /// </summary>
    private static unsafe void CopyResult(CollisionManifold2D* manifold, CollisionResultInfo2D* result) {
      manifold->Normal = result->Normal;
      // A slightly negative depth, for example from rounding, becomes zero, so the manifold's
      // penetration is never negative.
      manifold->Penetration.RawValue = Math.Max(0, result->Penetration.RawValue);
      var points = CollisionResultInfo2D.ContactPoints(result);
      for (var i = 0; i < result->ContactPointsCount; ++i) {
        CollisionManifold2D.AddContactPoint(manifold, ref points[i]);
      }
    }

    /// <summary>
    /// Sweeps both entries linearly over the step, finds the first sampled overlap, then narrows it
    /// by bisection. Only positions move; rotations keep their current sine and cosine. During
    /// refinement the shapes are apart at fraction before and overlap at fraction after. Returns
    /// false when the relative motion is zero, when no sample overlaps, or when the final detailed
    /// test fails.
    /// </summary>
    private static unsafe Boolean CheckTimeOfImpact(FrameThreadSafe frame, Scene2D* scene, CollisionManifold2D* manifold, Entry2D* entryA, Entry2D* entryB, Boolean detailed) {
      var ccd = &scene->CachedSettings.CCDSettings;
      var dt = scene->DeltaTime;
      // An entry without a dynamic body is swept with zero motion, so only dynamic bodies travel
      // during the sweep.
      var motionA = entryA->HasDynamicBody ? entryA->Body->Velocity * dt : FPVector2.Zero;
      var motionB = entryB->HasDynamicBody ? entryB->Body->Velocity * dt : FPVector2.Zero;
      // Equal motions keep the relative placement fixed for the whole step, so every sample would
      // repeat the miss Check just found.
      if (motionA == motionB) {
        return false;
      }

      // At least one sample is taken even when the setting is zero or negative; with a single
      // sample only the end of the step is tested.
      var samples = Math.Max(1, ccd->MaxTimeOfImpactIterations);
      // Copies of the narrow data are moved for each sample, so the entries' own placements stay
      // untouched.
      var narrowA = entryA->Narrow;
      var narrowB = entryB->Narrow;
      var result = default(CollisionResultInfo2D);

      // the first sample where the shapes overlap
      var before = FP._0;
      // after is the fraction of the current sample; the fraction before it starts at zero, where
      // the first test in Check missed.
      var after = FP._0;
      var found = false;
      for (var sample = 1; sample <= samples; ++sample) {
        // This builds the fraction sample/samples on the raw scale. With 4 samples, sample 1 gives
        // (1 << 16) / 4 = 16384, a quarter of the step, and sample 4 gives exactly one.
        after = FP.FromRaw(((long) sample << 16) / samples);
        narrowA.Position = entryA->Narrow.Position + motionA * after;
        narrowB.Position = entryB->Narrow.Position + motionB * after;
        // The result is cleared before each probe because pair tests append contact points to it;
        // only the yes/no answer matters while sampling.
        result = default;
        if (CheckShapes(frame, entryA, &narrowA, entryB, &narrowB, false, &result)) {
          found = true;
          break;
        }
        // A missed sample raises the lower bracket, so the bisection starts between the last miss
        // and the first overlap.
        before = after;
      }

      // No sample overlapped, so the pair reports no contact for this step.
      if (found == false) {
        return false;
      }

      // bisection down to the distance tolerance of the faster entry
      var motionLength = FPMath.Max((motionA - motionB).Magnitude, FP.EN3);
      // The relative travel over the step is floored at FP.EN3, so the stop test never multiplies
      // by zero. The loop stops once the bracket, turned into a distance, is within
      // CCDDistanceTolerance. Example: travel 2 and a bracket of 0.25 cover 0.5 units; with a
      // tolerance of 0.01, six halvings give 0.25 / 64 × 2 ≈ 0.0078, unless
      // MaxRootFindingIterations is smaller.
      for (var iteration = 0; iteration < ccd->MaxRootFindingIterations; ++iteration) {
        if ((after - before) * motionLength <= ccd->CCDDistanceTolerance) {
          break;
        }

        // Midpoint of the bracket. An overlap there lowers after and a miss raises before, keeping
        // the shapes apart at before and overlapping at after.
        var middle = (before + after) * FP._0_50;
        narrowA.Position = entryA->Narrow.Position + motionA * middle;
        narrowB.Position = entryB->Narrow.Position + motionB * middle;
        result = default;
        if (CheckShapes(frame, entryA, &narrowA, entryB, &narrowB, false, &result)) {
          after = middle;
        } else {
          before = middle;
        }
      }

      // The test is rerun at after with the requested detail, because the bisection probes only
      // asked yes/no and the last probe may have been a miss at middle.
      narrowA.Position = entryA->Narrow.Position + motionA * after;
      narrowB.Position = entryB->Narrow.Position + motionB * after;
      result = default;
      // A detailed pair test can reject a placement that its quick form accepted: BoxEdge rejects
      // a negative depth, and PolygonPolygon rejects a result with no contact points. Such a
      // failure reports no contact.
      if (CheckShapes(frame, entryA, &narrowA, entryB, &narrowB, detailed, &result) == false) {
        return false;
      }

      // The fraction of the step at the earliest overlapping placement found, between zero and
      // one.
      manifold->TimeOfImpact = after;
      if (detailed) {
        CopyResult(manifold, &result);
      }
      return true;
    }

    /// <summary>
    /// Dispatches on the two shape types to the pair test; the result normal points from A to B.
    /// Each pair test reports its normal from its first shape (by name) towards its second, so a
    /// test called with B and A swapped has its normal negated.
    /// </summary>
    internal static unsafe Boolean CheckShapes(FrameThreadSafe frame, Entry2D* a, NarrowData2D* na, Entry2D* b, NarrowData2D* nb, Boolean detailed, CollisionResultInfo2D* r) {
      // The outer switch picks on A's type and the inner one on B's. Pairs whose class takes the
      // shapes in the other order are wrapped in Inverted.
      var sa = a->Shape;
      var sb = b->Shape;

      switch (sa->_type) {
        case Shape2DType.Circle:
          switch (sb->_type) {
            case Shape2DType.Circle:  return CircleCircle.Check(sa->Circle.Radius, na->Position, sb->Circle.Radius, nb->Position, detailed, r);
            // BoxCircle takes the box first, so its normal runs from box to circle; it is negated
            // to run from circle A to box B.
            case Shape2DType.Box:     return Inverted(BoxCircle.Check(sb->Box.Extents, sa->Circle.Radius, nb, na->Position, detailed, r), r);
            case Shape2DType.Capsule: return Inverted(CapsuleCircle.Check(sb->Capsule.Radius, sb->Capsule.Extent, nb, sa->Circle.Radius, na->Position, detailed, r), r);
            case Shape2DType.Edge:    return CircleEdge.Check(sa->Circle.Radius, na->Position, sb->Edge.Extent, nb, detailed, r);
            case Shape2DType.Polygon: {
              var p = CreatePolygon(frame, b, nb);
              // CirclePolygon reads B's vertices in B's local frame, placed by the position and
              // rotation copied from nb.
              return CirclePolygon.Check(sa->Circle.Radius, na->Position, &p, detailed, r);
            }
          }
          break;

        case Shape2DType.Box:
          switch (sb->_type) {
            case Shape2DType.Circle:  return BoxCircle.Check(sa->Box.Extents, sb->Circle.Radius, na, nb->Position, detailed, r);
            case Shape2DType.Box:     return BoxBox.Check(sa->Box.Extents, na, sb->Box.Extents, nb, detailed, r);
            case Shape2DType.Capsule: return Inverted(CapsuleBox.Check(sb->Capsule.Radius, sb->Capsule.Extent, sa->Box.Extents, nb, na, detailed, r), r);
            case Shape2DType.Edge:    return BoxEdge.Check(sa->Box.Extents, sb->Edge.Extent, na, nb, detailed, r);
            case Shape2DType.Polygon: {
              // A box paired with a polygon is tested as a four-vertex polygon. Every box polygon
              // built on one thread points at the same per-thread vertex and normal buffers, so
              // only one box may be converted per test. Box-box pairs therefore go to BoxBox
              // instead.
              var pa = CreatePolygon(frame, a, na);
              var pb = CreatePolygon(frame, b, nb);
              // PolygonPolygon reports its normal from its first polygon to its second; with A
              // first, no inversion is needed.
              return PolygonPolygon.Check(&pa, &pb, detailed, r);
            }
          }
          break;

        case Shape2DType.Capsule:
          switch (sb->_type) {
            case Shape2DType.Circle:  return CapsuleCircle.Check(sa->Capsule.Radius, sa->Capsule.Extent, na, sb->Circle.Radius, nb->Position, detailed, r);
            case Shape2DType.Box:     return CapsuleBox.Check(sa->Capsule.Radius, sa->Capsule.Extent, sb->Box.Extents, na, nb, detailed, r);
            case Shape2DType.Capsule: return CapsuleCapsule.Check(sa->Capsule.Radius, sa->Capsule.Extent, na, sb->Capsule.Radius, sb->Capsule.Extent, nb, detailed, r);
            case Shape2DType.Edge:    return CapsuleEdge.Check(sa->Capsule.Radius, sa->Capsule.Extent, na, sb->Edge.Extent, nb, detailed, r);
            case Shape2DType.Polygon: {
              var p = CreatePolygon(frame, b, nb);
              return CapsulePolygon.Check(sa->Capsule.Radius, sa->Capsule.Extent, na, &p, detailed, r);
            }
          }
          break;

        case Shape2DType.Edge:
          switch (sb->_type) {
            case Shape2DType.Circle:  return Inverted(CircleEdge.Check(sb->Circle.Radius, nb->Position, sa->Edge.Extent, na, detailed, r), r);
            case Shape2DType.Box:     return Inverted(BoxEdge.Check(sb->Box.Extents, sa->Edge.Extent, nb, na, detailed, r), r);
            case Shape2DType.Capsule: return Inverted(CapsuleEdge.Check(sb->Capsule.Radius, sb->Capsule.Extent, nb, sa->Edge.Extent, na, detailed, r), r);
            // EdgeEdge uses A as the reference edge and B as the incident edge.
            case Shape2DType.Edge:    return EdgeEdge.Check(sa->Edge.Extent, sb->Edge.Extent, na, nb, detailed, r);
            case Shape2DType.Polygon: {
              var p = CreatePolygon(frame, b, nb);
              // PolygonEdge's normal runs from the polygon to the edge, as the Polygon-Edge case
              // below uses it unchanged. With the edge as A it is negated here.
              return Inverted(PolygonEdge.Check(sa->Edge.Extent, na, &p, detailed, r), r);
            }
          }
          break;

        case Shape2DType.Polygon:
          switch (sb->_type) {
            case Shape2DType.Circle: {
              var p = CreatePolygon(frame, a, na);
              return Inverted(CirclePolygon.Check(sb->Circle.Radius, nb->Position, &p, detailed, r), r);
            }
            case Shape2DType.Box:
            // A box or a polygon as B both go to PolygonPolygon; CreatePolygon puts a box B into
            // the per-thread box buffer.
            case Shape2DType.Polygon: {
              var pa = CreatePolygon(frame, a, na);
              var pb = CreatePolygon(frame, b, nb);
              return PolygonPolygon.Check(&pa, &pb, detailed, r);
            }
            case Shape2DType.Capsule: {
              var p = CreatePolygon(frame, a, na);
              return Inverted(CapsulePolygon.Check(sb->Capsule.Radius, sb->Capsule.Extent, nb, &p, detailed, r), r);
            }
            case Shape2DType.Edge: {
              var p = CreatePolygon(frame, a, na);
              return PolygonEdge.Check(sb->Edge.Extent, nb, &p, detailed, r);
            }
          }
          break;
      }

      // All 25 pairings of the five shape types have a case above, so this is reached only with a
      // type outside them; the assert reports it before returning no hit.
      Assert.Check(false, "Shape types '{0}' and '{1}' do not have a narrow collision check.", sa->_type, sb->_type);
      return false;
    }

    /// <summary>
    /// Negates the normal in place on a hit by flipping both raw components; a miss leaves the
    /// result unchanged.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static unsafe Boolean Inverted(Boolean hit, CollisionResultInfo2D* result) {
      if (hit) {
        result->Normal.X.RawValue = -result->Normal.X.RawValue;
        result->Normal.Y.RawValue = -result->Normal.Y.RawValue;
      }
      return hit;
    }

    /// <summary>
    /// The polygon (or box as a polygon) of an entry, placed at the given narrow data.
    /// </summary>
    private static unsafe PolygonPolygon.Polygon CreatePolygon(FrameThreadSafe frame, Entry2D* entry, NarrowData2D* narrow) {
      var polygon = default(PolygonPolygon.Polygon);
      // Set fills vertices, normals, counts and radius from the entry. The position and rotation
      // it also takes from the entry's own narrow data are then replaced by the given narrow data,
      // so CCD sample placements are used.
      polygon.Set(frame, entry);
      polygon.Position = narrow->Position;
      polygon.RotSin = narrow->RotSin;
      polygon.RotCos = narrow->RotCos;
      return polygon;
    }

    /// <summary>
    /// Clips the segment from localStart to localEnd against an axis-aligned box with the slab
    /// method, where t is 0 at localStart and 1 at localEnd. A hit outputs the entry point, the
    /// outward normal of the entered face and t. Example: start (-2,0), end (2,0), box
    /// (-1,-1)..(1,1): the left plane gives t = -1 / -4 = 0.25 and the right plane gives far 0.75,
    /// so the contact is (-1,0), the normal (-1,0) and t 0.25.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static bool LineBoxLocalSpace(ref FPVector2 localStart, ref FPVector2 localEnd, ref FPVector2 min, ref FPVector2 max, out FPVector2 contact, out FPVector2 normal, out FP normalizedDist, Boolean detectOverlapsAtCastOrigin) {
      var v = new FPVector2();

      contact = new FPVector2();
      normal = new FPVector2();
      normalizedDist = new FP();

      v.X.RawValue = localEnd.X.RawValue - localStart.X.RawValue;
      v.Y.RawValue = localEnd.Y.RawValue - localStart.Y.RawValue;

      // p holds the four direction terms and p2 the four slab distances from the start, in the
      // order left, right, bottom, top. A point at t is inside slab i when p[i]·t <= p2[i].
      var pSource  = stackalloc Byte[4*sizeof(FP)];
      var pSource2 = stackalloc Byte[4*sizeof(FP)];

      var p  = (FP*) pSource;
      var p2 = (FP*) pSource2;

      p[0].RawValue  = -v.X.RawValue;
      p[1].RawValue  = v.X.RawValue;
      p[2].RawValue  = -v.Y.RawValue;
      p[3].RawValue  = v.Y.RawValue;

      p2[0].RawValue = localStart.X.RawValue - min.X.RawValue;
      p2[1].RawValue = max.X.RawValue - localStart.X.RawValue;
      p2[2].RawValue = (localStart.Y.RawValue - min.Y.RawValue);
      p2[3].RawValue = max.Y.RawValue - localStart.Y.RawValue;

      // near is the latest entering t and far the earliest leaving t. Both start at the extremes,
      // so the first plane of each kind always replaces them.
      var near = FP.MinValue;
      var far = FP.MaxValue;
      var rawV = FP._1.RawValue;
      for (var i = 0; i < 4; ++i) {
        if (p[i].RawValue == 0) {
          // Ray is parallel to slab. No hit if origin not within slab
          if (p2[i].RawValue < 0)
            return false;
        } else {
          // Compute intersection t value of ray with near and far plane of slab
          long p2OverP0 = ((p2[i].RawValue << FP._16) / p[i].RawValue);

          // A negative direction term means the segment enters through this plane. The largest
          // entering t wins and sets the normal of that face: left (-1,0), right (1,0), bottom
          // (0,-1), top (0,1).
          if (p[i].RawValue < 0 && near.RawValue < p2OverP0) {
            near.RawValue = p2OverP0;
            switch (i) {
              case 0:
                normal.X.RawValue = -rawV;
                break;
              case 1:
                normal.X.RawValue = rawV;
                break;
              case 2:
                normal.X.RawValue = 0;
                break;
              case 3:
                normal.X.RawValue = 0;
                break;
            }
            switch (i) {
              case 0:
                normal.Y.RawValue = 0;
                break;
              case 1:
                normal.Y.RawValue = 0;
                break;
              case 2:
                normal.Y.RawValue = -rawV;
                break;
              case 3:
                normal.Y.RawValue = rawV;
                break;
            }
          } else {
            // A positive term means the segment leaves through this plane; the smallest leaving t
            // is kept.
            if (p[i].RawValue > 0 && far.RawValue > p2OverP0)
              far.RawValue = p2OverP0;
          }
        }
      }

      // A hit needs the entry not after the exit and within the segment, 0..1. A start inside the
      // box gives a negative near and fails here.
      if (far.RawValue >= near.RawValue && near.RawValue <= FP._1.RawValue && near.RawValue >= 0) {
        // Entry point = start + near × v, rounded back to the raw scale.
        contact.X.RawValue = localStart.X.RawValue + ((near.RawValue * v.X.RawValue + FP._0_50.RawValue) >> FP._16);
        contact.Y.RawValue = localStart.Y.RawValue + ((near.RawValue * v.Y.RawValue + FP._0_50.RawValue) >> FP._16);
        normalizedDist = near;
        return true;
      }

      // The inside test includes all four faces. normalizedDist then carries near, which is below
      // zero here, and normal keeps whatever the loop set.
      if (detectOverlapsAtCastOrigin && localStart.X <= max.X && localStart.X >= min.X && localStart.Y <= max.Y && localStart.Y >= min.Y) {
        contact.X.RawValue = localStart.X.RawValue;
        contact.Y.RawValue = localStart.Y.RawValue;
        normalizedDist = near;
        return true;
      }

      return false;
    }

    /// <summary>
    /// Tests two boxes by separating axes in each box's local frame. Both boxes' face axes are
    /// projected, the smallest overlap chooses the normal, and corners of each box found inside the
    /// other become the contact points, at most two.
    /// </summary>
    public static class BoxBox {

      public static unsafe Boolean Check(FPVector2 aExtents, NarrowData2D* aNarrow, FPVector2 bExtents, NarrowData2D* bNarrow, Boolean detailed, CollisionResultInfo2D* result) {
        // LocalsContact must be 24 bytes, because the contact buffer below is sized and indexed
        // with that stride.
        Assert.Check(sizeof(LocalsContact) == 24);

        // Four slots are reserved on the stack; FindContactPoint stops adding at two.
        var pSource = stackalloc Byte[4 * sizeof(LocalsContact)];
        var contacts = pSource;

        // The zeroing matters: when no corner lies inside either box, Collision keeps one contact
        // whose point and flip mark come from this zeroed slot.
        for (int i = 0; i < 4 * sizeof(LocalsContact); i++) {
          contacts[i] = 0;
        }

        // penetration starts at FP.MaxValue, so the first projected axis always becomes the
        // current best.
        var locals = new Locals {
          penetration = FP.MaxValue,
          contacts = contacts
        };

        if (Collision(&locals, aExtents, bExtents, aNarrow, bNarrow)) {
          if (detailed) {
            var contact = (LocalsContact*) locals.contacts;
            result->Penetration = locals.penetration;
            result->Normal = locals.contactNormal;
            // Collision leaves at least one contact, so the first point is always present.
            CollisionResultInfo2D.AddContactPoint(result, contact[0].point);
            if (locals.contactSize > 1) {
              CollisionResultInfo2D.AddContactPoint(result, contact[1].point);
            }
            Assert.Check(result->ContactPointsCount > 0);
            Assert.Check(result->Penetration.RawValue >= 0);
          }
          return true;
        }

        return false;
      }

      private static unsafe Boolean Collision(Locals* locals, FPVector2 aExtents, FPVector2 bExtents, NarrowData2D* aNarrow, NarrowData2D* bNarrow) {
        // First pass: B's corners in A's frame, projected on A's two face axes; a gap on either
        // axis ends the test.
        if (CollideOrdered(locals, aExtents, bExtents, aNarrow, bNarrow, false) == false) {
          return false;
        }

        // The second pass swaps roles with flipped set, testing B's axes and collecting A's
        // corners in B's frame. Penetration and normal keep the best over all four axes.
        if (CollideOrdered(locals, bExtents, aExtents, bNarrow, aNarrow, true) == false) {
          return false;
        }

        // No corner of either box lies inside the other, as when two long boxes cross like a plus
        // sign. One contact is used; its zeroed local point becomes A's position below. The normal
        // is rebuilt from the centre difference, with each component zeroed where the best axis
        // had none.
        if (locals->contactSize == 0) {
          var n = new FPVector2();
          ++locals->contactSize;
          n.X.RawValue = -aNarrow->Position.X.RawValue + bNarrow->Position.X.RawValue;
          n.Y.RawValue = -aNarrow->Position.Y.RawValue + bNarrow->Position.Y.RawValue;

          if (locals->contactNormal.X == 0) {
            n.X.RawValue = 0;
          }

          if (locals->contactNormal.Y == 0) {
            n.Y.RawValue = 0;
          }

          locals->contactNormal = n.Normalized;
        }

        // Each contact goes back to world space with the rotation and position of the box in whose
        // frame it was found, as its flipped mark records.
        for (var i = 0; i < locals->contactSize; ++i) {
          var contact = (LocalsContact*) locals->contacts;

          if (contact[i].flipped == 1) {
            var pointRotated = FPVector2.Rotate(contact[i].point, bNarrow->RotSin, bNarrow->RotCos);
            var pointMoved = new FPVector2();
            pointMoved.X.RawValue = pointRotated.X.RawValue + bNarrow->Position.X.RawValue;
            pointMoved.Y.RawValue = pointRotated.Y.RawValue + bNarrow->Position.Y.RawValue;
            contact[i].point = pointMoved;
          } else {
            var pointRotated = FPVector2.Rotate(contact[i].point, aNarrow->RotSin, aNarrow->RotCos);
            var pointMoved = new FPVector2();
            pointMoved.X.RawValue = pointRotated.X.RawValue + aNarrow->Position.X.RawValue;
            pointMoved.Y.RawValue = pointRotated.Y.RawValue + aNarrow->Position.Y.RawValue;
            contact[i].point = pointMoved;
          }
        }

        // Project points the axis from the reference box towards the other box. An axis found in
        // B's frame is rotated by B and negated, so the normal still runs from A to B; an axis
        // from A's frame is rotated by A. Both are normalized here because the axes were full edge
        // vectors.
        if (locals->flipped) {
          locals->contactNormal = -FPVector2.Rotate(locals->contactNormal, bNarrow->RotSin, bNarrow->RotCos).Normalized;
        } else {
          locals->contactNormal = FPVector2.Rotate(locals->contactNormal, aNarrow->RotSin, aNarrow->RotCos).Normalized;
        }

        return true;
      }

      /// <summary>
      /// Tests the two face axes of the first box against the second box expressed in the first
      /// box's local frame, then collects contact corners. flipped records which box is the
      /// reference, for both the normal and the corners.
      /// </summary>
      private static unsafe Boolean CollideOrdered(Locals* locals, FPVector2 aExtents, FPVector2 bExtents, NarrowData2D* A, NarrowData2D* B, Boolean flipped) {
        var a = new OOBB();
        var b = new OOBB();

        a.Set(aExtents);
        ChangeBase(&b, A, bExtents, B);

        // a.UR - a.UL is (2 × extent X, 0), the reference box's X axis at full width; a.UL - a.LL
        // is its Y axis.
        if (Project(locals, a.UR - a.UL, &b, flipped) == false) {
          return false;
        }

        if (Project(locals, a.UL - a.LL, &b, flipped) == false) {
          return false;
        }

        FindContactPoint(locals, &a, &b, flipped ? 1 : 0);
        return true;
      }

      /// <summary>
      /// Builds the target box's corners in the reference box's local frame in three steps. It
      /// rotates them by the target's rotation, shifts them by the target-minus-reference offset,
      /// then rotates them back by the reference's inverse rotation (negated sine).
      /// </summary>
      private static unsafe void ChangeBase(OOBB* bShape, NarrowData2D* reference, FPVector2 targetExtent, NarrowData2D* target) {
        bShape->Set(targetExtent);

        var sin = target->RotSin;
        var cos = target->RotCos;

        bShape->UL = FPVector2.Rotate(bShape->UL, sin, cos);
        bShape->UR = FPVector2.Rotate(bShape->UR, sin, cos);
        bShape->LL = FPVector2.Rotate(bShape->LL, sin, cos);
        bShape->LR = FPVector2.Rotate(bShape->LR, sin, cos);

        var moveVec = new FPVector2();
        moveVec.X.RawValue = target->Position.X.RawValue - reference->Position.X.RawValue;
        moveVec.Y.RawValue = target->Position.Y.RawValue - reference->Position.Y.RawValue;

        var ul = new FPVector2();
        ul.X.RawValue = bShape->UL.X.RawValue + moveVec.X.RawValue;
        ul.Y.RawValue = bShape->UL.Y.RawValue + moveVec.Y.RawValue;

        var ur = new FPVector2();
        ur.X.RawValue = bShape->UR.X.RawValue + moveVec.X.RawValue;
        ur.Y.RawValue = bShape->UR.Y.RawValue + moveVec.Y.RawValue;

        var ll = new FPVector2();
        ll.X.RawValue = bShape->LL.X.RawValue + moveVec.X.RawValue;
        ll.Y.RawValue = bShape->LL.Y.RawValue + moveVec.Y.RawValue;

        var lr = new FPVector2();
        lr.X.RawValue = bShape->LR.X.RawValue + moveVec.X.RawValue;
        lr.Y.RawValue = bShape->LR.Y.RawValue + moveVec.Y.RawValue;

        sin = -reference->RotSin;
        cos = reference->RotCos;

        bShape->UL = FPVector2.Rotate(ul, sin, cos);
        bShape->UR = FPVector2.Rotate(ur, sin, cos);
        bShape->LL = FPVector2.Rotate(ll, sin, cos);
        bShape->LR = FPVector2.Rotate(lr, sin, cos);
      }

      /// <summary>
      /// Projects the reference box and the other box's corners onto one of the reference's local
      /// axes, and records the axis if its overlap is the smallest so far. The axis is axis-aligned
      /// in this frame, so the projection just reads X or Y. Returns false on a gap; intervals
      /// whose ends are equal count as touching.
      /// </summary>
      private static unsafe Boolean Project(Locals* locals, FPVector2 axis, OOBB* other, Boolean flipped) {
        FP min1, max1;

        // Half the axis vector gives the reference interval: for axis (2ex, 0), min1 = min(-ex, 0)
        // = -ex and max1 = ex.
        min1.RawValue = Math.Min(-axis.X.RawValue / 2, -axis.Y.RawValue / 2);
        max1.RawValue = Math.Max(axis.X.RawValue / 2, axis.Y.RawValue / 2);

        FP min2, max2;

        min2 = FP.MaxValue;
        max2 = FP.MinValue;

        if (axis.X == FP._0) {
          min2.RawValue = Math.Min(Math.Min(other->LL.Y.RawValue, other->UL.Y.RawValue), Math.Min(other->UR.Y.RawValue, other->LR.Y.RawValue));
          max2.RawValue = Math.Max(Math.Max(other->LL.Y.RawValue, other->UL.Y.RawValue), Math.Max(other->UR.Y.RawValue, other->LR.Y.RawValue));
        } else {
          min2.RawValue = Math.Min(Math.Min(other->LL.X.RawValue, other->UL.X.RawValue), Math.Min(other->UR.X.RawValue, other->LR.X.RawValue));
          max2.RawValue = Math.Max(Math.Max(other->LL.X.RawValue, other->UL.X.RawValue), Math.Max(other->UR.X.RawValue, other->LR.X.RawValue));
        }

        if (min2.RawValue > max1.RawValue) {
          return false;
        }

        if (max2.RawValue < min1.RawValue) {
          return false;
        }

        // The overlap is the smaller push that separates the intervals. Example: reference -1..1
        // and other 0.5..3 give min(1 - 0.5, 3 + 1) = 0.5.
        var overlap = Math.Min(max1.RawValue - min2.RawValue, max2.RawValue - min1.RawValue);

        if (overlap < locals->penetration.RawValue) {
          locals->flipped = flipped;
          locals->contactNormal = axis;

          // The normal points to the side where more of the other box lies, that is, from the
          // reference box towards the other box.
          if (max2.RawValue < FPMath.Abs(min2).RawValue) {
            locals->contactNormal = -axis;
          }

          locals->penetration.RawValue = overlap;
        }

        return true;
      }

      /// <summary>
      /// Adds corners of b that lie inside a, faces included, in the order LL, UR, UL, LR. It stops
      /// once two contacts exist across both passes, and tags each corner with its pass so it can
      /// be taken back to world later.
      /// </summary>
      private static unsafe void FindContactPoint(Locals* locals, OOBB* a, OOBB* b, Int32 flipped) {
        var contact = (LocalsContact*) locals->contacts;

        if (locals->contactSize > 1) {
          return;
        }

        if (Inside(b->LL, a)) {
          contact[locals->contactSize].point = b->LL;
          contact[locals->contactSize++].flipped = flipped;
        }

        if (locals->contactSize > 1) {
          return;
        }

        if (Inside(b->UR, a)) {
          contact[locals->contactSize].point = b->UR;
          contact[locals->contactSize++].flipped = flipped;
        }

        if (locals->contactSize > 1) {
          return;
        }

        if (Inside(b->UL, a)) {
          contact[locals->contactSize].point = b->UL;
          contact[locals->contactSize++].flipped = flipped;
        }

        if (locals->contactSize > 1) {
          return;
        }

        if (Inside(b->LR, a)) {
          contact[locals->contactSize].point = b->LR;
          contact[locals->contactSize++].flipped = flipped;
        }
      }

      /// <summary>
      /// Inclusive containment test. It is valid because a is axis-aligned in its own frame, so LL
      /// and UR are its minimum and maximum.
      /// </summary>
      private static unsafe Boolean Inside(FPVector2 point, OOBB* shape) {
        return shape->Min.X.RawValue <= point.X.RawValue && point.X.RawValue <= shape->Max.X.RawValue &&
          shape->Min.Y.RawValue <= point.Y.RawValue && point.Y.RawValue <= shape->Max.Y.RawValue;
      }

      /// <summary>
      /// State shared by one BoxBox test across both passes: the best penetration and its axis, the
      /// pass that found it, and the contact buffer with its count.
      /// </summary>
      private struct Locals {
        public FP penetration;
        public FPVector2 contactNormal;
        public Int32 contactSize;
        public Boolean flipped;
        public unsafe Byte* contacts;
      }

      /// <summary>
      /// The explicit layout fixes the 24-byte size that Check asserts: the flag at offset 0, then
      /// four unused bytes, then the point's two 8-byte coordinates from offset 8.
      /// </summary>
      [StructLayout(LayoutKind.Explicit)]
      private struct LocalsContact {

        public const int SIZE = 24;
        [FieldOffset(0 )] public Int32 flipped;
        [FieldOffset(8 )] public FPVector2 point;
      }

      /// <summary>
      /// Four corners of a box. Set builds them axis-aligned around the origin, and Min and Max
      /// read LL and UR, which are true bounds only while the corners stay axis-aligned. ChangeBase
      /// reuses the struct for a rotated box, where Min and Max are not its bounds.
      /// </summary>
      public struct OOBB {
        public FPVector2 Min {
          get {
            return LL;
          }
        }

        public FPVector2 Max {
          get {
            return UR;
          }
        }

        public FPVector2 UL;
        public FPVector2 LL;
        public FPVector2 UR;
        public FPVector2 LR;

        public Boolean InsideLocal(FPVector2 point) {
          return LL.X.RawValue <= point.X.RawValue && point.X.RawValue <= UR.X.RawValue && LL.Y.RawValue <= point.Y.RawValue && point.Y.RawValue <= UR.Y.RawValue;
        }

        /// <summary>
        /// Returns the outward axis normal of the face nearest a local point, checking top, bottom,
        /// left and right in that order. Strict comparisons keep the earlier face on ties, so a
        /// point equally close to the top and the right gets Up.
        /// </summary>
        internal FPVector2 NormalFromClosestFace(FPVector2 point) {
          var normal = FPVector2.Up;

          var d = Math.Abs(point.Y.RawValue - this.UR.Y.RawValue);

          var fdist = Math.Abs(point.Y.RawValue - this.LL.Y.RawValue);
          if (fdist < d) {
            d = fdist;
            normal = FPVector2.Down;
          }

          fdist = Math.Abs(point.X.RawValue - this.LL.X.RawValue);
          if (fdist < d) {
            d = fdist;
            normal = FPVector2.Left;
          }

          fdist = Math.Abs(point.X.RawValue - this.UR.X.RawValue);
          if (fdist < d) {
            d = fdist;
            normal = FPVector2.Right;
          }

          return normal;
        }

        /// <summary>
        /// Example: extents (2,1) give LL (-2,-1), LR (2,-1), UR (2,1) and UL (-2,1).
        /// </summary>
        public void Set(FPVector2 extents) {
          var nex = new FPVector2();
          nex.X.RawValue = -extents.X.RawValue;
          nex.Y.RawValue = -extents.Y.RawValue;

          this.LR = this.LL = nex;
          this.LR.X = extents.X;
          this.UR = this.UL = extents;
          this.UL.X = nex.X;
        }
      }
    }

    /// <summary>
    /// Tests a box against a circle, with the normal running from box to circle. A bounding-circle
    /// reject comes first; the circle centre then goes into box-local space, and a centre inside
    /// the box is handled separately from one outside it.
    /// </summary>
    public static class BoxCircle {

      public static unsafe Boolean Check(FPVector2 boxExtents, FP circleRadius, NarrowData2D* boxNarrow, FPVector2 circlePosition, Boolean detailed, CollisionResultInfo2D* result) {
        // The length of the extents vector is the box's half-diagonal, the radius of a circle
        // around the box.
        var extents = boxExtents.Magnitude.RawValue;

        var dx = circlePosition.X.RawValue - boxNarrow->Position.X.RawValue;
        var dy = circlePosition.Y.RawValue - boxNarrow->Position.Y.RawValue;
        // Squared centre distance on the raw scale, with each product rounded by adding half a
        // unit before the shift.
        var dotRaw = ((dx * dx + FP._0_50.RawValue) >> FP._16) + ((dy * dy + FP._0_50.RawValue) >> FP._16);

        var radiusExtents = circleRadius.RawValue + extents;

        // Reject when the centres are at least radius plus half-diagonal apart; a distance exactly
        // on that bound is a miss.
        if (dotRaw >= ((radiusExtents * radiusExtents + FP._0_50.RawValue) >> FP._16)) {
          return false;
        }

        var localPos = new FPVector2();
        localPos.X.RawValue = circlePosition.X.RawValue - boxNarrow->Position.X.RawValue;
        localPos.Y.RawValue = circlePosition.Y.RawValue - boxNarrow->Position.Y.RawValue;

        var circle = new FPVector2();
        // Inverse rotation into box-local space: x·cos + y·sin and y·cos − x·sin.
        circle.X.RawValue = ((localPos.X.RawValue * boxNarrow->RotCos.RawValue + FP._0_50.RawValue) >> FP._16) + ((localPos.Y.RawValue * boxNarrow->RotSin.RawValue + FP._0_50.RawValue) >> FP._16);
        circle.Y.RawValue = ((localPos.Y.RawValue * boxNarrow->RotCos.RawValue + FP._0_50.RawValue) >> FP._16) - ((localPos.X.RawValue * boxNarrow->RotSin.RawValue + FP._0_50.RawValue) >> FP._16);

        // circle to shape center test
        var box = new NarrowChecks.BoxBox.OOBB();
        // The box as corners around the local origin, used for the inside test and the
        // nearest-face lookup.
        box.Set(boxExtents);

        // For a centre inside the box (faces included), the clamped nearest point would equal the
        // centre and give no direction, so the nearest face decides the normal.
        if (box.InsideLocal(circle)) {
          if (detailed) {
            var norm = box.NormalFromClosestFace(circle); // norm points OUT
            norm.X.RawValue = -norm.X.RawValue;
            norm.Y.RawValue = -norm.Y.RawValue;

            result->Penetration = circleRadius;
            // "circle to shape center" invalidates the shape normal, so it is set as a circle-edge test
            result->Normal = -FPVector2.Rotate(norm, boxNarrow->RotSin, boxNarrow->RotCos);

            // set up point
            var point = new FPVector2();
            // The normal is a unit vector, so shifting its raw components right by 8 divides by
            // 256: the contact lies 1/256 of a unit from the circle centre, back along the normal.
            point.X.RawValue = circlePosition.X.RawValue - (result->Normal.X.RawValue >> FP._8);
            point.Y.RawValue = circlePosition.Y.RawValue - (result->Normal.Y.RawValue >> FP._8);

            CollisionResultInfo2D.AddContactPoint(result, point);
          }

          return true;
        }

        // Find the closest point on the bounding box
        var p = FPVector2.Clamp(circle, -boxExtents, boxExtents);

        // A hit when the nearest box point is within the radius, equality included; the squared
        // radius here is formed without the rounding term.
        if ((FPVector2.DistanceSquared(p, circle).RawValue > ((circleRadius.RawValue * circleRadius.RawValue) >> FP._16)) == false) {
          var d = new FPVector2();
          d.X.RawValue = p.X.RawValue - circle.X.RawValue;
          d.Y.RawValue = p.Y.RawValue - circle.Y.RawValue;

          FP length = new FP();
          // d now points from the circle centre towards the box, and length is the gap between
          // them.
          d = FPVector2.Normalize(d, out length);

          result->Penetration.RawValue = circleRadius.RawValue - length.RawValue;

          // A negative depth is rejected even though the squared-distance test passed.
          if (result->Penetration.RawValue < 0) {
            return false;
          }

          d = FPVector2.Rotate(d, boxNarrow->RotSin, boxNarrow->RotCos);

          if (detailed) {
            // The contact is the nearest box point, rotated and moved into world space.
            var v = FPVector2.Rotate(p, boxNarrow->RotSin, boxNarrow->RotCos);

            var point = new FPVector2();
            point.X.RawValue = boxNarrow->Position.X.RawValue + v.X.RawValue;
            point.Y.RawValue = boxNarrow->Position.Y.RawValue + v.Y.RawValue;

            CollisionResultInfo2D.AddContactPoint(result, point);

            // d pointed from the circle to the box; negated, the normal runs from box to circle.
            result->Normal = -d;
            Assert.Check(result->ContactPointsCount > 0);
          }

          return true;
        }

        return false;
      }
    }

    /// <summary>
    /// Tests a box against an edge in the box's local frame. The edge is clipped against the box's
    /// slabs as a parameter range along the segment. The detailed pass takes the normal from the
    /// line's offset to the box centre and the depth from how far the box reaches past the line.
    /// </summary>
    public static class BoxEdge {

      public static unsafe Boolean Check(FPVector2 boxExtents, FP edgeExtent, NarrowData2D* boxNarrow, NarrowData2D* edgeNarrow, Boolean detailed, CollisionResultInfo2D* result) {
        Assert.Check(edgeExtent.RawValue > 0);

        var edgeTransform = edgeNarrow;

        // The edge's endpoints are centre ∓ extent along the edge's rotated X axis; line is the
        // start and lineB the end.
        var line = FPVector2.Left * edgeExtent;
        line = FPVector2.Rotate(line, edgeTransform->RotSin, edgeTransform->RotCos);
        var lineB = -line;

        line += edgeTransform->Position;
        lineB += edgeTransform->Position;

        line -= boxNarrow->Position;
        lineB -= boxNarrow->Position;

        var lineP = new FPVector2();
        lineP.X.RawValue = ((line.X.RawValue * boxNarrow->RotCos.RawValue + FP._0_50.RawValue) >> FP._16) + ((line.Y.RawValue * boxNarrow->RotSin.RawValue + FP._0_50.RawValue) >> FP._16);
        lineP.Y.RawValue = ((line.Y.RawValue * boxNarrow->RotCos.RawValue + FP._0_50.RawValue) >> FP._16) - ((line.X.RawValue * boxNarrow->RotSin.RawValue + FP._0_50.RawValue) >> FP._16);

        var lineBP = new FPVector2();
        lineBP.X.RawValue = ((lineB.X.RawValue * boxNarrow->RotCos.RawValue + FP._0_50.RawValue) >> FP._16) + ((lineB.Y.RawValue * boxNarrow->RotSin.RawValue + FP._0_50.RawValue) >> FP._16);
        lineBP.Y.RawValue = ((lineB.Y.RawValue * boxNarrow->RotCos.RawValue + FP._0_50.RawValue) >> FP._16) - ((lineB.X.RawValue * boxNarrow->RotSin.RawValue + FP._0_50.RawValue) >> FP._16);

        var segX = lineBP.X.RawValue - lineP.X.RawValue;
        var segY = lineBP.Y.RawValue - lineP.Y.RawValue;

        // Slab distances measured from the segment start: Left and Bottom to the minimum faces,
        // Right and Up to the maximum faces.
        var Left = -boxExtents.X.RawValue - lineP.X.RawValue;
        var Bottom = -boxExtents.Y.RawValue - lineP.Y.RawValue;

        var Right = boxExtents.X.RawValue - lineP.X.RawValue;
        var Up = boxExtents.Y.RawValue - lineP.Y.RawValue;

        // minNorm and maxNorm are the segment parameters, raw with one at the segment end, where
        // the segment enters and leaves the box. They start far outside 0..1, so any slab narrows
        // them.
        long minNorm = Int32.MinValue;
        long maxNorm = Int32.MaxValue;

        // A segment parallel to a slab misses unless its start lies between that slab's two faces.
        if (segX == 0) {
          if (Left > 0 || Right < 0) {
            return false;
          }
        }

        if (segY == 0) {
          if (Bottom > 0 || Up < 0) {
            return false;
          }
        }

        if (segX != 0) {
          // Parameters where the segment meets the two X faces. Which one is the entry and which
          // the exit depends on the sign of the direction, hence the swap.
          long hitNear = (Left << FP._16) / segX;
          long hitFar = (Right << FP._16) / segX;

          if (hitNear > hitFar) {
            minNorm = hitFar;
            maxNorm = hitNear;
          } else {
            minNorm = hitNear;
            maxNorm = hitFar;
          }

          // Reject when the range is empty or when the box lies behind the start by more than the
          // FP.EN3 tolerance.
          if (minNorm > maxNorm || maxNorm < FP.EN3.RawValue) {
            return false;
          }
        }

        if (segY != 0) {
          long tYNear = (Bottom << FP._16) / segY;
          long tYFar = (Up << FP._16) / segY;
          long tmin, tmax;

          if (tYNear > tYFar) {
            tmin = tYFar;
            tmax = tYNear;
          } else {
            tmin = tYNear;
            tmax = tYFar;
          }

          // The Y slab narrows the X range: the later entry and the earlier exit are kept.
          if (tmin > minNorm) {
            minNorm = tmin;
          }

          if (tmax < maxNorm) {
            maxNorm = tmax;
          }

          if (minNorm > maxNorm || maxNorm < FP.EN3.RawValue) {
            return false;
          }
        }

        // Both parameters past one means the box lies beyond the segment's end.
        if (maxNorm > FP._1.RawValue && minNorm > FP._1.RawValue) {
          // No intersect since line doesn't reach box
          return false;
        }

        Assert.Check(minNorm <= FP._1.RawValue);
        Assert.Check(maxNorm >= FP.EN3.RawValue);  // Precision constant

        if (detailed == false) {
          return true;
        } else {
          var startVec = new FPVector2();
          var endVec = new FPVector2();
          var startIn = false;
          var endIn = false;

          // A negative entry parameter means the start is already inside the box, so the contact
          // run begins at the start itself. Likewise, an exit past one ends the run at the segment
          // end.
          if (minNorm >= 0) {
            startVec.X.RawValue = lineP.X.RawValue + ((segX * minNorm + FP._0_50.RawValue) >> FP._16);
            startVec.Y.RawValue = lineP.Y.RawValue + ((segY * minNorm + FP._0_50.RawValue) >> FP._16);
          } else {
            startIn = true;
            startVec.X.RawValue = lineP.X.RawValue;
            startVec.Y.RawValue = lineP.Y.RawValue;
          }

          if (maxNorm <= FP._1.RawValue) {
            endVec.X.RawValue = lineP.X.RawValue + ((segX * maxNorm + FP._0_50.RawValue) >> FP._16);
            endVec.Y.RawValue = lineP.Y.RawValue + ((segY * maxNorm + FP._0_50.RawValue) >> FP._16);
          } else {
            endIn = true;
            endVec.X.RawValue = lineBP.X.RawValue;
            endVec.Y.RawValue = lineBP.Y.RawValue;
          }

          // Segment length for normalizing its direction. It is nonzero because the edge extent is
          // asserted positive.
          var sdist = FPMath.SqrtRaw(((segX * segX + FP._0_50.RawValue) >> FP._16) + ((segY * segY + FP._0_50.RawValue) >> FP._16));

          var wnorm = new FPVector2();
          wnorm.X.RawValue = ((segX << FP._16) / sdist);
          wnorm.Y.RawValue = ((segY << FP._16) / sdist);

          // Projection of the vector from the start to the box centre onto the unit direction. d1
          // is then the point of the infinite line nearest the box centre.
          var wnormSqr = ((-lineP.X.RawValue * wnorm.X.RawValue + FP._0_50.RawValue) >> FP._16) + ((-lineP.Y.RawValue * wnorm.Y.RawValue + FP._0_50.RawValue) >> FP._16);

          var d1 = lineP + wnorm * FP.FromRaw(wnormSqr);

          // norm points from the box centre to the line and becomes the result normal unless
          // replaced below, so it runs from box to edge; normal is its reverse.
          var norm = d1.Normalized;
          var normal = -norm;
          long pen;

          // pen is the distance, along norm, from the line to the box corner lying farthest in
          // norm's direction, that is, how far the box reaches past the line. Each component picks
          // the face on norm's side and scales its slab distance by that component.
          if (normal.X.RawValue > 0) {
            pen = ((-Left * normal.X.RawValue + FP._0_50.RawValue) >> FP._16);
          } else {
            pen = ((-Right * normal.X.RawValue + FP._0_50.RawValue) >> FP._16);
          }

          if (normal.Y.RawValue > 0) {
            pen = pen - ((Bottom * normal.Y.RawValue + FP._0_50.RawValue) >> FP._16);
          } else {
            pen = pen - ((Up * normal.Y.RawValue + FP._0_50.RawValue) >> FP._16);
          }

          // cases where part of the line is in the box and part is not
          if (startIn || endIn) {
            // line with box overlap
            if (segX > 0) {
              // For a segment heading towards +X, an inside start leaves through the right face at
              // distance Right, and an inside end leaves through the left face at segX − Left. Any
              // such axis push shorter than pen replaces it, with that axis as the normal.
              if (startIn) {
                var penetrationX = Right;
                if (penetrationX < pen) {
                  pen = penetrationX;
                  norm = FPVector2.Right;
                }
              }

              if (endIn) {
                var penetrationX = segX - Left;
                if (penetrationX < pen) {
                  pen = penetrationX;
                  norm = FPVector2.Left;
                }
              }
            } else {
              // Mirror case for a segment heading towards −X or vertical: an inside start is −Left
              // from the left face, and an inside end is Right − segX from the right face.
              if (startIn) {
                var penetrationX = -Left;
                if (penetrationX < pen) {
                  pen = penetrationX;
                  norm = FPVector2.Left;
                }
              }

              if (endIn) {
                var penetrationX = Right - segX;
                if (penetrationX < pen) {
                  pen = penetrationX;
                  norm = FPVector2.Right;
                }
              }
            }

            // The same comparison along Y, using Up and Bottom.
            if (segY > 0) {
              if (startIn) {
                var penetrationY = Up;
                if (penetrationY < pen) {
                  pen = penetrationY;
                  norm = FPVector2.Up;
                }
              }

              if (endIn) {
                var penetrationY = segY - Bottom;
                if (penetrationY < pen) {
                  pen = penetrationY;
                  norm = FPVector2.Down;
                }
              }
            } else {
              if (startIn) {
                var penetrationY = -Bottom;
                if (penetrationY < pen) {
                  pen = penetrationY;
                  norm = FPVector2.Down;
                }
              }

              if (endIn) {
                var penetrationY = Up - segY;
                if (penetrationY < pen) {
                  pen = penetrationY;
                  norm = FPVector2.Up;
                }
              }
            }
          }

          // A negative depth means the box does not reach past the line, so no contact is reported
          // even though the slab test passed; the quick form returned true before this point.
          if (pen < 0) {
            return false;
          }

          result->Penetration.RawValue = pen;
          // The normal and the two ends of the clipped run are rotated back to world orientation,
          // and the points are also shifted by the box position.
          result->Normal = FPVector2.Rotate(norm, boxNarrow->RotSin, boxNarrow->RotCos);

          startVec = FPVector2.Rotate(startVec, boxNarrow->RotSin, boxNarrow->RotCos);
          startVec += boxNarrow->Position;

          endVec = FPVector2.Rotate(endVec, boxNarrow->RotSin, boxNarrow->RotCos);
          endVec += boxNarrow->Position;

          CollisionResultInfo2D.AddContactPoint(result, startVec);
          CollisionResultInfo2D.AddContactPoint(result, endVec);

          Assert.Check(result->ContactPointsCount > 0);
          Assert.Check(result->Penetration.RawValue >= 0);

          return true;
        }
      }
    }

    /// <summary>
    /// Tests a capsule against a box in the box's local frame. It projects both shapes onto the
    /// box's Y axis, the box's X axis and the capsule's side normal, then checks the nearest points
    /// between the capsule axis and the chosen box face. The normal runs from capsule to box.
    /// </summary>
    public static class CapsuleBox {

      public static unsafe Boolean Check(FP capsuleRadius, FP capsuleExtent, FPVector2 boxExtents, NarrowData2D* capsuleNarrow, NarrowData2D* boxNarrow, Boolean detailed, CollisionResultInfo2D* result) {
        var boxPos = boxNarrow->Position;

        var capsulePos = capsuleNarrow->Position;

        capsulePos -= boxPos;

        // The box angle is recovered from its sine and cosine; rotating by its negative takes
        // vectors into box-local space.
        var staticRotation = FPMath.Atan2(boxNarrow->RotSin, boxNarrow->RotCos);
        capsulePos = FPVector2.Rotate(capsulePos, -staticRotation);

        var capsuleExtentOffset = FPVector2.Up * capsuleExtent;
        // Half-axis of the capsule: its local Up scaled by the extent, rotated and negated, then
        // taken into the box frame. up and down are the axis endpoints.
        capsuleExtentOffset = -FPVector2.Rotate(capsuleExtentOffset, capsuleNarrow->RotSin, capsuleNarrow->RotCos);
        capsuleExtentOffset = FPVector2.Rotate(capsuleExtentOffset, -staticRotation);

        var up = capsulePos + capsuleExtentOffset;
        var down = capsulePos - capsuleExtentOffset;

        var upToDown = down - up;
        // perpen1 is perpendicular to the capsule axis. Each component is flipped to share the
        // sign of the capsule centre's, so it leans towards the capsule's side of the box.
        var perpen1 = new FPVector2(upToDown.Y, -upToDown.X).Normalized;

        if (perpen1.X * capsulePos.X < 0) perpen1.X = -perpen1.X;
        if (perpen1.Y * capsulePos.Y < 0) perpen1.Y = -perpen1.Y;

        var v = FPVector2.Up;
        var u = FPVector2.Right;
        // Corners as constructed: upperRight is (−X, +Y), upperLeft (X, Y), lowerRight (−X, −Y)
        // and lowerLeft (X, −Y). a and b hold the face picked for the closest-point step.
        var upperRight = new FPVector2(-boxExtents.X, boxExtents.Y);
        var upperLeft = new FPVector2(boxExtents.X, boxExtents.Y);
        var lowerRight = new FPVector2(-boxExtents.X, -boxExtents.Y);
        var lowerLeft = new FPVector2(boxExtents.X, -boxExtents.Y);

        var minAxis = v;
        // minDepth is the overlap on the chosen axis, which becomes the reported depth in the
        // non-corner case; maxDepth ranks the candidate axes by their depth value.
        var minDepth = FP.UseableMax;
        var a = upperRight;
        var b = upperLeft;
        var isClosedAxis = false;
        var isClosedAxisNormal = false;
        var maxDepth = FP.UseableMin;

        var minAmountTop = FP.UseableMax;
        var maxAmountTop = FP.UseableMin;
        // The box interval on its Y axis comes from its four corners; the capsule interval comes
        // from its two endpoints widened by the radius.
        var verticalProjectionTop1 = FPVector2.Dot(v, upperRight);

        if (verticalProjectionTop1 < minAmountTop) minAmountTop = verticalProjectionTop1;
        if (verticalProjectionTop1 > maxAmountTop) maxAmountTop = verticalProjectionTop1;
        var verticalProjectionTop2 = FPVector2.Dot(v, upperLeft);

        if (verticalProjectionTop2 < minAmountTop) minAmountTop = verticalProjectionTop2;
        if (verticalProjectionTop2 > maxAmountTop) maxAmountTop = verticalProjectionTop2;
        var verticalProjectionTop3 = FPVector2.Dot(v, lowerRight);

        if (verticalProjectionTop3 < minAmountTop) minAmountTop = verticalProjectionTop3;
        if (verticalProjectionTop3 > maxAmountTop) maxAmountTop = verticalProjectionTop3;
        var verticalProjectionTop4 = FPVector2.Dot(v, lowerLeft);

        if (verticalProjectionTop4 < minAmountTop) minAmountTop = verticalProjectionTop4;
        if (verticalProjectionTop4 > maxAmountTop) maxAmountTop = verticalProjectionTop4;

        var minAmountBottom = FP.UseableMax;
        var maxAmountBottom = FP.UseableMin;
        var verticalProjectionBottom1 = FPVector2.Dot(v, up);

        if (verticalProjectionBottom1 - capsuleRadius < minAmountBottom) minAmountBottom = verticalProjectionBottom1 - capsuleRadius;
        if (verticalProjectionBottom1 + capsuleRadius > maxAmountBottom) maxAmountBottom = verticalProjectionBottom1 + capsuleRadius;
        var verticalProjectionBottom2 = FPVector2.Dot(v, down);

        if (verticalProjectionBottom2 - capsuleRadius < minAmountBottom) minAmountBottom = verticalProjectionBottom2 - capsuleRadius;
        if (verticalProjectionBottom2 + capsuleRadius > maxAmountBottom) maxAmountBottom = verticalProjectionBottom2 + capsuleRadius;

        // A gap on the Y axis separates the shapes.
        if (maxAmountTop < minAmountBottom || maxAmountBottom < minAmountTop) {
          // no overlap on vertical
          return false;
        }

        var vOverlap = FPMath.Min(maxAmountTop, maxAmountBottom) - FPMath.Max(minAmountBottom, minAmountTop);
        // vDepth = |centre Y| + radius − box half-height. It uses the capsule centre and radius,
        // not the capsule's extent, and the axis with the larger value is taken.
        var vDepth = FPMath.Abs(capsulePos.Y) + capsuleRadius - FPMath.Max(FPMath.Abs(maxAmountTop), FPMath.Abs(minAmountTop));

        if (vDepth > maxDepth) {
          // store min depth along with axis
          maxDepth = vDepth;
          minDepth = vOverlap;
          // The face on the centre's side, the top for positive Y, is kept together with the
          // outward axis.
          if (capsulePos.Y > 0) {
            minAxis = v;
            a = upperRight;
            b = upperLeft;
          } else {
            minAxis = -v;
            a = lowerRight;
            b = lowerLeft;
          }
        }

        // top normal on if not inside
        if (maxAmountBottom > maxAmountTop || minAmountBottom < minAmountTop) {
          // The capsule's Y interval sticks out of the box's on at least one side; this is
          // recorded for the corner decision below.
          isClosedAxisNormal = true;
        }

        var minAmountTopNormal = FP.UseableMax;
        var maxAmountTopNormal = FP.UseableMin;
        var verticalProjectionTopNormal1 = FPVector2.Dot(u, upperRight);

        if (verticalProjectionTopNormal1 < minAmountTopNormal) minAmountTopNormal = verticalProjectionTopNormal1;
        if (verticalProjectionTopNormal1 > maxAmountTopNormal) maxAmountTopNormal = verticalProjectionTopNormal1;
        var verticalProjectionTopNormal2 = FPVector2.Dot(u, upperLeft);

        if (verticalProjectionTopNormal2 < minAmountTopNormal) minAmountTopNormal = verticalProjectionTopNormal2;
        if (verticalProjectionTopNormal2 > maxAmountTopNormal) maxAmountTopNormal = verticalProjectionTopNormal2;
        var verticalProjectionTopNormal3 = FPVector2.Dot(u, lowerRight);

        if (verticalProjectionTopNormal3 < minAmountTopNormal) minAmountTopNormal = verticalProjectionTopNormal3;
        if (verticalProjectionTopNormal3 > maxAmountTopNormal) maxAmountTopNormal = verticalProjectionTopNormal3;
        var verticalProjectionTopNormal4 = FPVector2.Dot(u, lowerLeft);

        if (verticalProjectionTopNormal4 < minAmountTopNormal) minAmountTopNormal = verticalProjectionTopNormal4;
        if (verticalProjectionTopNormal4 > maxAmountTopNormal) maxAmountTopNormal = verticalProjectionTopNormal4;

        var minAmountBottomNormal = FP.UseableMax;
        var maxAmountBottomNormal = FP.UseableMin;
        var verticalProjectionBottomNormal1 = FPVector2.Dot(u, up);

        if (verticalProjectionBottomNormal1 - capsuleRadius < minAmountBottomNormal) minAmountBottomNormal = verticalProjectionBottomNormal1 - capsuleRadius;
        if (verticalProjectionBottomNormal1 + capsuleRadius > maxAmountBottomNormal) maxAmountBottomNormal = verticalProjectionBottomNormal1 + capsuleRadius;
        var verticalProjectionBottomNormal2 = FPVector2.Dot(u, down);

        if (verticalProjectionBottomNormal2 - capsuleRadius < minAmountBottomNormal) minAmountBottomNormal = verticalProjectionBottomNormal2 - capsuleRadius;
        if (verticalProjectionBottomNormal2 + capsuleRadius > maxAmountBottomNormal) maxAmountBottomNormal = verticalProjectionBottomNormal2 + capsuleRadius;

        // A gap on the X axis separates the shapes.
        if (maxAmountTopNormal < minAmountBottomNormal || maxAmountBottomNormal < minAmountTopNormal) {
          // no overlap on horizontal
          return false;
        }

        var vOverlapNormal = FPMath.Min(maxAmountTopNormal, maxAmountBottomNormal) - FPMath.Max(minAmountBottomNormal, minAmountTopNormal);
        var vDepthNormal = FPMath.Abs(capsulePos.X) + capsuleRadius - FPMath.Max(FPMath.Abs(maxAmountTopNormal), FPMath.Abs(minAmountTopNormal));

        // The X axis replaces Y only when its depth value is larger and the centre lies on
        // perpen1's side along X.
        if (vDepthNormal > maxDepth && capsulePos.X * perpen1.X > 0) {
          // store min depth along with axis
          maxDepth = vDepthNormal;
          minDepth = vOverlapNormal;
          if (capsulePos.X > 0) {
            minAxis = u;
            a = upperLeft;
            b = lowerLeft;
          } else {
            minAxis = -u;
            a = upperRight;
            b = lowerRight;
          }
        }

        // vertical normal on if not inside
        if (maxAmountBottomNormal > maxAmountTopNormal || minAmountBottomNormal < minAmountTopNormal) {
          // Set when the capsule's X interval is not inside the box's. With the Y flag also set,
          // the capsule extends past the box on both axes, which is the corner case.
          isClosedAxis = true;
        }

        var minAmountTopPerpen1 = FP.UseableMax;
        var maxAmountTopPerpen1 = FP.UseableMin;
        var verticalProjectionTopPerpen11 = FPVector2.Dot(perpen1, upperRight);

        if (verticalProjectionTopPerpen11 < minAmountTopPerpen1) minAmountTopPerpen1 = verticalProjectionTopPerpen11;
        if (verticalProjectionTopPerpen11 > maxAmountTopPerpen1) maxAmountTopPerpen1 = verticalProjectionTopPerpen11;
        var verticalProjectionTopPerpen12 = FPVector2.Dot(perpen1, upperLeft);

        if (verticalProjectionTopPerpen12 < minAmountTopPerpen1) minAmountTopPerpen1 = verticalProjectionTopPerpen12;
        if (verticalProjectionTopPerpen12 > maxAmountTopPerpen1) maxAmountTopPerpen1 = verticalProjectionTopPerpen12;
        var verticalProjectionTopPerpen13 = FPVector2.Dot(perpen1, lowerRight);

        if (verticalProjectionTopPerpen13 < minAmountTopPerpen1) minAmountTopPerpen1 = verticalProjectionTopPerpen13;
        if (verticalProjectionTopPerpen13 > maxAmountTopPerpen1) maxAmountTopPerpen1 = verticalProjectionTopPerpen13;
        var verticalProjectionTopPerpen14 = FPVector2.Dot(perpen1, lowerLeft);

        if (verticalProjectionTopPerpen14 < minAmountTopPerpen1) minAmountTopPerpen1 = verticalProjectionTopPerpen14;
        if (verticalProjectionTopPerpen14 > maxAmountTopPerpen1) maxAmountTopPerpen1 = verticalProjectionTopPerpen14;

        var minAmountBottomPerpen1 = FP.UseableMax;
        var maxAmountBottomPerpen1 = FP.UseableMin;
        var verticalProjectionBottomPerpen11 = FPVector2.Dot(perpen1, up);

        if (verticalProjectionBottomPerpen11 - capsuleRadius < minAmountBottomPerpen1) minAmountBottomPerpen1 = verticalProjectionBottomPerpen11 - capsuleRadius;
        if (verticalProjectionBottomPerpen11 + capsuleRadius > maxAmountBottomPerpen1) maxAmountBottomPerpen1 = verticalProjectionBottomPerpen11 + capsuleRadius;
        var verticalProjectionBottomPerpen12 = FPVector2.Dot(perpen1, down);

        if (verticalProjectionBottomPerpen12 - capsuleRadius < minAmountBottomPerpen1) minAmountBottomPerpen1 = verticalProjectionBottomPerpen12 - capsuleRadius;
        if (verticalProjectionBottomPerpen12 + capsuleRadius > maxAmountBottomPerpen1) maxAmountBottomPerpen1 = verticalProjectionBottomPerpen12 + capsuleRadius;

        // A gap on the capsule's side normal also separates the shapes.
        if (maxAmountTopPerpen1 < minAmountBottomPerpen1 || maxAmountBottomPerpen1 < minAmountTopPerpen1) {
          // fail
          return false;
        }

        var hOverlapPerpen1 = FPMath.Min(maxAmountTopPerpen1, maxAmountBottomPerpen1) - FPMath.Max(minAmountBottomPerpen1, minAmountTopPerpen1);

        // The side normal replaces the axis only in the corner case, when its overlap beats the
        // current one by more than FP.EN2 and is under the capsule's diameter.
        if (hOverlapPerpen1 + FP.EN2 < minDepth && isClosedAxis && isClosedAxisNormal && hOverlapPerpen1 < capsuleRadius * 2) {
          minAxis = perpen1;
          minDepth = hOverlapPerpen1;
        }

        // The nearest point on the capsule axis to the chosen face, then clamped to the box. Their
        // distance is the gap from the axis to the box, zero when the axis point is inside it.
        var closest = FPCollision.ClosestPointBetweenSegments(up, down, a, b);
        var clampedClosest = new FPVector2();
        FPCollision.ClampPointToAABB(closest, boxExtents, out clampedClosest);

        // A distance exactly equal to the radius still counts as a hit.
        if (FPVector2.Distance(closest, clampedClosest) > capsuleRadius) {
          // no hit at all
          return false;
        }

        if (detailed) {
          // Corner case: the normal runs from the axis point to its clamped box point in world
          // space, the depth is the radius minus their distance, and the contact lies on the
          // capsule surface along the normal.
          if (isClosedAxis && isClosedAxisNormal) {
            var closestToUnrotated = boxPos + FPVector2.Rotate(closest, staticRotation);
            var clampedClosestToUnrotated = boxPos + FPVector2.Rotate(clampedClosest, staticRotation);
            var norm = (clampedClosestToUnrotated - closestToUnrotated).Normalized;
            // With the axis point inside the box the direction is zero, so the reversed chosen
            // axis, rotated to world, is used.
            if (norm == FPVector2.Zero) {
              result->Normal = FPVector2.Rotate(-minAxis, staticRotation);
            } else {
              result->Normal = norm;
            }

            result->Penetration = capsuleRadius - FPVector2.Distance(closestToUnrotated, clampedClosestToUnrotated);

            var point = closestToUnrotated + result->Normal * capsuleRadius;
            CollisionResultInfo2D.AddContactPoint(result, point);
          } else {
            // Face case: the contact is the axis point moved one radius against the face axis,
            // towards the box. The depth is the overlap on that axis, and the normal runs from the
            // axis point to the contact.
            var finalClosest = closest - minAxis * capsuleRadius;

            var tempClosest = boxPos + FPVector2.Rotate(closest, staticRotation);
            var tempFinalClosest = boxPos + FPVector2.Rotate(finalClosest, staticRotation);

            result->Penetration = minDepth;
            result->Normal = (tempFinalClosest - tempClosest).Normalized;
            CollisionResultInfo2D.AddContactPoint(result, tempFinalClosest);
          }
        }

        return true;
      }
    }

    /// <summary>
    /// Tests two capsules through the nearest points of their axis segments. They hit when that
    /// distance is at most the sum of the radii, touching included.
    /// </summary>
    public static class CapsuleCapsule {

      public static unsafe Boolean Check(FP radiusA, FP extentA, NarrowData2D* aNarrow, FP radiusB, FP extentB, NarrowData2D* bNarrow, Boolean detailed, CollisionResultInfo2D* result) {
        // Axis endpoints: the local Up scaled by the extent, rotated and negated, then added to
        // and taken from the centre.
        var scaledUp = FPVector2.Up * extentA;
        scaledUp = -FPVector2.Rotate(scaledUp, aNarrow->RotSin, aNarrow->RotCos);

        var upA = aNarrow->Position + scaledUp;
        var downA = aNarrow->Position - scaledUp;

        scaledUp = FPVector2.Up * extentB;
        scaledUp = -FPVector2.Rotate(scaledUp, bNarrow->RotSin, bNarrow->RotCos);

        var upB = bNarrow->Position + scaledUp;
        var downB = bNarrow->Position - scaledUp;

        // The point from ClosestPointBetweenSegments is used as A's nearest axis point, and
        // closest2 is B's axis point nearest to it.
        var closest1 = FPCollision.ClosestPointBetweenSegments(upA, downA, upB, downB);
        var closest2 = FPCollision.ClosestPointOnSegment(closest1, upB, downB);

        if (FPVector2.Distance(closest1, closest2) <= radiusA + radiusB) {
          if (detailed) {

            // The normal runs from A's axis point to B's; the contact lies on B's surface, one
            // radius back along the normal.
            var normal = (closest2 - closest1).Normalized;

            var point = closest2 - normal * radiusB;

            CollisionResultInfo2D.AddContactPoint(result, point);
            result->Normal = normal;
            // Example: radii 1 and 1 with axis points 1.5 apart give a depth of 0.5.
            result->Penetration = radiusA + radiusB - FPVector2.Distance(closest1, closest2);
            Assert.Check(result->ContactPointsCount > 0);
            Assert.Check(result->Penetration.RawValue >= 0);
          }

          return true;
        }

        return false;
      }
    }

    /// <summary>
    /// Tests a capsule against a circle using the capsule axis point nearest the circle centre.
    /// Touching at exactly the sum of the radii is a miss, unlike in CapsuleCapsule.
    /// </summary>
    public static class CapsuleCircle {

      public static unsafe Boolean Check(FP capsuleRadius, FP capsuleExtent, NarrowData2D* capsuleNarrow, FP circleRadius, FPVector2 circlePosition, Boolean detailed, CollisionResultInfo2D* result) {
        var point = capsuleNarrow->Position;

        var sin = capsuleNarrow->RotSin;
        var cos = capsuleNarrow->RotCos;

        var scaledUp = FPVector2.Up * capsuleExtent;
        scaledUp = -FPVector2.Rotate(scaledUp, sin, cos);

        var up = point + scaledUp;
        var down = point - scaledUp;

        point = FPCollision.ClosestPointOnSegment(circlePosition, up, down);

        var diff = circlePosition - point;
        var sqrDist = diff.SqrMagnitude;

        var radius = capsuleRadius + circleRadius;

        // Compared squared, so a miss needs no square root.
        if (sqrDist >= radius * radius) {
          return false;
        }

        if (detailed) {
          var dist = FPMath.Sqrt(sqrDist);

          // With the centre on the axis no direction exists, so the normal is fixed to +X, the
          // depth is the capsule radius, and the contact is the axis point.
          if (dist <= FP.Epsilon) {
            result->Penetration = capsuleRadius;
            result->Normal.X = FP._1;
            result->Normal.Y = FP._0;

            CollisionResultInfo2D.AddContactPoint(result, point);
          } else {
            result->Penetration = radius - dist;
            // The normal runs from the capsule axis to the circle centre, and the contact lies on
            // the capsule surface along it. Example: radii summing to 1.5 at distance 1 give a
            // depth of 0.5.
            result->Normal = diff / dist;

            var spoint = result->Normal * capsuleRadius + point;

            CollisionResultInfo2D.AddContactPoint(result, spoint);
          }
        }

        return true;
      }
    }

    /// <summary>
    /// Tests a capsule against an edge in the edge's frame, where the edge lies on the X axis from
    /// −extent to extent. The capsule must straddle that line, the edge must reach perpen1's side,
    /// and the nearest points of the capsule axis and the edge must be within the radius.
    /// </summary>
    public static class CapsuleEdge {

      public static unsafe Boolean Check(FP capsuleRadius, FP capsuleExtent, NarrowData2D* capsuleNarrow, FP edgeExtent, NarrowData2D* edgeNarrow, Boolean detailed, CollisionResultInfo2D* result) {
        var edgePos = edgeNarrow->Position;

        var capsulePos = capsuleNarrow->Position;

        capsulePos -= edgePos;

        var staticRotation = FPMath.Atan2(edgeNarrow->RotSin, edgeNarrow->RotCos);
        capsulePos = FPVector2.Rotate(capsulePos, -staticRotation);

        var capsuleExtentOffset = FPVector2.Up * capsuleExtent;
        capsuleExtentOffset = -FPVector2.Rotate(capsuleExtentOffset, capsuleNarrow->RotSin, capsuleNarrow->RotCos);
        capsuleExtentOffset = FPVector2.Rotate(capsuleExtentOffset, -staticRotation);

        var up = capsulePos + capsuleExtentOffset;
        var down = capsulePos - capsuleExtentOffset;

        var upToDown = down - up;
        // perpen1 is perpendicular to the capsule axis, here without the per-component sign
        // adjustment that CapsuleBox applies.
        var perpen1 = new FPVector2(upToDown.Y, -upToDown.X).Normalized;

        var v = FPVector2.Up;
        var a = new FPVector2(-edgeExtent, (FP) 0);
        var b = new FPVector2(edgeExtent, (FP) 0);
        var minDepth = (FP) 0;

        var minAmountTop = FP.UseableMax;
        var maxAmountTop = FP.UseableMin;
        var verticalProjectionTop1 = FPVector2.Dot(v, up);

        if (verticalProjectionTop1 - capsuleRadius < minAmountTop) minAmountTop = verticalProjectionTop1 - capsuleRadius;
        if (verticalProjectionTop1 + capsuleRadius > maxAmountTop) maxAmountTop = verticalProjectionTop1 + capsuleRadius;
        var verticalProjectionTop2 = FPVector2.Dot(v, down);

        if (verticalProjectionTop2 - capsuleRadius < minAmountTop) minAmountTop = verticalProjectionTop2 - capsuleRadius;
        if (verticalProjectionTop2 + capsuleRadius > maxAmountTop) maxAmountTop = verticalProjectionTop2 + capsuleRadius;

        // The capsule's Y interval must contain zero, the edge's line. minDepth is then the
        // smaller distance to move it off the line either way; for example, an interval of
        // −0.2..0.8 gives 0.2.
        if (minAmountTop <= 0 && maxAmountTop >= 0) {
          minDepth = FPMath.Min(FPMath.Abs(minAmountTop), FPMath.Abs(maxAmountTop));
        } else {
          // no overlap on vertical
          return false;
        }

        var minAmountBottomPerpen1 = FP.UseableMax;
        var maxAmountBottomPerpen1 = FP.UseableMin;
        var verticalProjectionBottomPerpen11 = FPVector2.Dot(perpen1, a);

        if (verticalProjectionBottomPerpen11 < minAmountBottomPerpen1) minAmountBottomPerpen1 = verticalProjectionBottomPerpen11;
        if (verticalProjectionBottomPerpen11 > maxAmountBottomPerpen1) maxAmountBottomPerpen1 = verticalProjectionBottomPerpen11;
        var verticalProjectionBottomPerpen12 = FPVector2.Dot(perpen1, b);

        if (verticalProjectionBottomPerpen12 < minAmountBottomPerpen1) minAmountBottomPerpen1 = verticalProjectionBottomPerpen12;
        if (verticalProjectionBottomPerpen12 > maxAmountBottomPerpen1) maxAmountBottomPerpen1 = verticalProjectionBottomPerpen12;

        // With both edge endpoints on the negative side of perpen1 the pair is rejected.
        if (minAmountBottomPerpen1 < 0 && maxAmountBottomPerpen1 < 0) {
          // fail
          return false;
        }

        // closestA lies on the capsule axis and closestB on the edge, each nearest the other
        // segment.
        FPVector2 closestA = FPCollision.ClosestPointBetweenSegments(up, down, a, b);
        FPVector2 closestB = FPCollision.ClosestPointBetweenSegments(a, b, up, down);
        FP distance = FPVector2.Distance(closestA, closestB);

        // No hit
        if (distance > capsuleRadius) {
          return false;
        }

        if (detailed) {

          // normal first runs from the edge to the axis, so cp is the capsule surface point facing
          // the edge. After both points go to world, the normal is recomputed from the axis point
          // to cp, so it runs from capsule to edge.
          FPVector2 normal = (closestA - closestB).Normalized;
          FPVector2 cp = closestA - normal * capsuleRadius;

          // Get into world space
          var closestWorld = edgePos + FPVector2.Rotate(closestA, staticRotation);
          var w = edgePos + FPVector2.Rotate(cp, staticRotation);
          normal = (w - closestWorld).Normalized;

          CollisionResultInfo2D.AddContactPoint(result, w);

          // Exactly on the line, initial response
          if (distance < FP.EN2) {
            // When the axis nearly touches the edge, the normal is Down if the capsule centre is
            // above the edge line in the edge's frame, and Up otherwise. The depth is the straddle
            // distance minDepth.
            result->Normal = capsulePos.Y > 0 ? FPVector2.Down : FPVector2.Up;
            result->Penetration = minDepth;
            return true;
          }

          result->Normal = normal;
          result->Penetration = capsuleRadius - distance;
        }

        return true;
      }
    }

    /// <summary>
    /// Tests a capsule against a polygon in the polygon's frame. Each side's nearest distance to
    /// the capsule axis is measured, and the count of sides facing away from the capsule centre
    /// detects a centre inside the polygon. The normal comes from the nearest side or from the
    /// summed normals of near sides.
    /// </summary>
    public static class CapsulePolygon {

      public static unsafe Boolean Check(FP capsuleRadius, FP capsuleExtent, NarrowData2D* capsuleNarrow, NarrowChecks.PolygonPolygon.Polygon* polygon, Boolean detailed, CollisionResultInfo2D* result) {
        var point = capsuleNarrow->Position;
        var vertices = polygon->Vertices;
        var normals = polygon->Normals;

        // The polygon angle is recovered from its sine and cosine; rotating by its negative takes
        // positions into polygon-local space.
        var staticRotation = FPMath.Atan2(polygon->RotSin, polygon->RotCos);

        point -= polygon->Position;
        point = FPVector2.Rotate(point, -staticRotation);

        var localPoint = point;
        var capsuleExtentOffset = FPVector2.Up * capsuleExtent;
        capsuleExtentOffset = -FPVector2.Rotate(capsuleExtentOffset, capsuleNarrow->RotSin, capsuleNarrow->RotCos);
        capsuleExtentOffset = FPVector2.Rotate(capsuleExtentOffset, -staticRotation);

        var capsulePoint1 = point + capsuleExtentOffset;
        var capsulePoint2 = point - capsuleExtentOffset;

        var edgeMinimum = FPVector2.Zero;
        var edgeMinimumUnclipped = FPVector2.Zero;
        var closestPointMagnitude = FP.MaxValue;

        // Counts the sides that have the capsule centre behind them.
        var vDotOut = 0;

        var closestPointClipped = FPVector2.Zero;
        var closestPointUnclipped = FPVector2.Zero;

        for (var i = 0; i < polygon->VerticesCount; ++i) {
          var nextIndex = i + 1;

          if (nextIndex >= polygon->VerticesCount) {
            nextIndex = 0;
          }

          // Side i runs from vertex i to the next, wrapping to 0. cp1 lies on the side and cp2 is
          // the axis point nearest it.
          var cp1 = FPCollision.ClosestPointBetweenSegments(vertices[i], vertices[nextIndex], capsulePoint1, capsulePoint2);
          var cp2 = FPCollision.ClosestPointOnSegment(cp1, capsulePoint1, capsulePoint2);

          var distance = FPVector2.Distance(cp1, cp2);

          // Ties keep the later side. Each side that becomes the running nearest while within the
          // radius adds its normal to edgeMinimumUnclipped, which blends the normals where the
          // capsule touches several sides.
          if (distance <= closestPointMagnitude) {
            closestPointMagnitude = distance;
            closestPointClipped = cp2;
            closestPointUnclipped = cp1;
            edgeMinimum = normals[i];

            if (closestPointMagnitude <= capsuleRadius) {
              edgeMinimumUnclipped += normals[i];
            }
          }

          // A side whose outward normal has the capsule centre behind it is counted; when every
          // side is counted, the centre is inside the convex polygon.
          var dotVal = FPVector2.Dot(normals[i], localPoint - vertices[i]);

          if (dotVal >= 0) {} else {
            vDotOut += 1;
          }
        }

        // Centre inside: the normal runs from the capsule centre to the polygon centre, the depth
        // is one capsule radius, and the contact lies on the capsule surface along that normal.
        if (vDotOut == polygon->NormalsCount) {
          if (detailed) {
            result->Normal = (polygon->Position - capsuleNarrow->Position).Normalized;
            result->Penetration = capsuleRadius;
            var cPoint = result->Normal * capsuleRadius + capsuleNarrow->Position;
            CollisionResultInfo2D.AddContactPoint(result, cPoint);
          }
          return true;
        }

        // safety
        if (closestPointMagnitude <= capsuleRadius) {
          if (detailed) {
            // The depth is the radius minus the nearest gap, floored at zero below.
            result->Penetration = capsuleRadius - closestPointMagnitude;

            if (result->Penetration < FP._0)
              result->Penetration = FP._0;

            if (vDotOut >= 2 && closestPointMagnitude > FP.EN1) {
              // pointing towards
                var nNormal = -edgeMinimum.Normalized;
              // With the centre behind two or more sides and a gap over FP.EN1, the nearest side's
              // reversed normal is used, and the contact is the nearest point on that polygon
              // side.
              result->Normal = FPVector2.Rotate(nNormal, staticRotation);
              var point1 = FPVector2.Rotate(closestPointUnclipped, staticRotation) + polygon->Position;

              CollisionResultInfo2D.AddContactPoint(result, point1);
            } else {
              // pointing away
                var nNormal = -edgeMinimumUnclipped.Normalized;
              // Otherwise the reversed blended normal is used, and the contact is the capsule axis
              // point moved one radius along it.
              result->Normal = FPVector2.Rotate(nNormal, staticRotation);
              closestPointClipped = FPVector2.Rotate(closestPointClipped, staticRotation);
              var cPoint1 = result->Normal * capsuleRadius + closestPointClipped;
              cPoint1 = cPoint1 + polygon->Position;

              CollisionResultInfo2D.AddContactPoint(result, cPoint1);
            }
          }

          return true;
        }

        return false;
      }
    }

    /// <summary>
    /// Tests two circles on raw squared distances; touching at exactly the sum of the radii is a
    /// miss. Example: radii 1 and 1 with centres (0,0) and (1.5,0): 2.25 &lt; 4 is a hit with
    /// normal (1,0), depth 0.5 and contact (1,0) on A's surface.
    /// </summary>
    public static class CircleCircle {

      public static unsafe Boolean Check(FP radiusA, FPVector2 aPos, FP radiusB, FPVector2 bPos, Boolean detailed, CollisionResultInfo2D* result) {
        var dx = bPos.X.RawValue - aPos.X.RawValue;
        var dy = bPos.Y.RawValue - aPos.Y.RawValue;
        var distSqr = ((dx * dx + FP._0_50.RawValue) >> FP._16) + ((dy * dy + FP._0_50.RawValue) >> FP._16);

        var radiusSum = radiusA.RawValue + radiusB.RawValue;

        if (distSqr >= ((radiusSum * radiusSum + FP._0_50.RawValue) >> FP._16)) {
          return false;
        }

        if (detailed) {
          var dist = FPMath.SqrtRaw(distSqr);

          // Within FP.EN3 there is no direction; the depth is A's radius and the contact A's
          // centre.
          if (dist <= FP.EN3.RawValue) {
            // centers coincide, pick a fixed normal
            result->Penetration = radiusA;
            result->Normal.X.RawValue = FP._1.RawValue;
            result->Normal.Y.RawValue = 0;

            CollisionResultInfo2D.AddContactPoint(result, aPos);
          } else {
            result->Penetration.RawValue = radiusSum - dist;
            // Dividing the raw difference, shifted up 16 bits, by the raw distance gives the unit
            // normal from A to B.
            result->Normal.X.RawValue = (dx << FP._16) / dist;
            result->Normal.Y.RawValue = (dy << FP._16) / dist;

            var point = new FPVector2();
            point.X.RawValue = ((result->Normal.X.RawValue * radiusA.RawValue + FP._0_50.RawValue) >> FP._16) + aPos.X.RawValue;
            point.Y.RawValue = ((result->Normal.Y.RawValue * radiusA.RawValue + FP._0_50.RawValue) >> FP._16) + aPos.Y.RawValue;

            CollisionResultInfo2D.AddContactPoint(result, point);
          }

          Assert.Check(result->ContactPointsCount > 0);
          Assert.Check(result->Penetration.RawValue >= 0);
        }

        return true;
      }
    }

    /// <summary>
    /// Tests a circle against an edge by projecting the centre onto the edge and splitting into
    /// three regions: nearest the start point, nearest the end point, or nearest a point in
    /// between. The normal runs from circle to edge, and touching at the radius is a hit. Example:
    /// edge extent 1 at the origin, unrotated, circle (0.5, 0.3) with radius 0.5: projection 1.5
    /// lies within 0..2, closest point (0.5, 0), distance 0.3, depth 0.2, normal (0, −1).
    /// </summary>
    public static class CircleEdge {

      public static unsafe Boolean Check(FP circleRadius, FPVector2 circlePosition, FP edgeExtent, NarrowData2D* edgeNarrow, Boolean detailed, CollisionResultInfo2D* result) {
        var contact = new FPVector2();

        // The edge runs from centre − extent·(cos, sin) to centre + extent·(cos, sin), so (cos,
        // sin) is the unit direction used below.
        var edgeStart = FPVector2.Left * edgeExtent;
        edgeStart = FPVector2.Rotate(edgeStart, edgeNarrow->RotSin, edgeNarrow->RotCos);
        var edgeEnd = -edgeStart;

        edgeStart += edgeNarrow->Position;
        edgeEnd += edgeNarrow->Position;

        var dx = circlePosition.X.RawValue - edgeStart.X.RawValue;
        var dy = circlePosition.Y.RawValue - edgeStart.Y.RawValue;
        var edgeLength = edgeExtent.RawValue + edgeExtent.RawValue;

        var cos = edgeNarrow->RotCos.RawValue;
        var sin = edgeNarrow->RotSin.RawValue;

        // distance of the circle center along the edge, measured from its start
        var projection = ((cos * dx + FP._0_50.RawValue) >> FP._16) + ((sin * dy + FP._0_50.RawValue) >> FP._16);
        // Nearest point on the infinite line: the start plus the projection along the unit
        // direction.
        var closestX = edgeStart.X.RawValue + ((cos * projection + FP._0_50.RawValue) >> FP._16);
        var closestY = edgeStart.Y.RawValue + ((sin * projection + FP._0_50.RawValue) >> FP._16);

        var normal = new FPVector2();
        normal.X.RawValue = circlePosition.X.RawValue - closestX;
        normal.Y.RawValue = circlePosition.Y.RawValue - closestY;
        // Direction from the nearest line point to the centre. Only the interior region uses it,
        // and it is zero when the centre lies on the line.
        normal = FPVector2.Normalize(normal);

        long dist = 0;

        // Closest to the start point
        if (projection < 0) {
          // Squared distance to the start, truncated without the rounding term, then rooted.
          dist = (((edgeStart.X.RawValue - circlePosition.X.RawValue) * (edgeStart.X.RawValue - circlePosition.X.RawValue)) >> FP._16) +
                 (((edgeStart.Y.RawValue - circlePosition.Y.RawValue) * (edgeStart.Y.RawValue - circlePosition.Y.RawValue)) >> FP._16);
          dist = FPMath.SqrtRaw(dist);

          if (dist > circleRadius.RawValue) {
            return false;
          }

          if (detailed) {
            CollisionResultInfo2D.AddContactPoint(result, edgeStart);

            // The normal runs from the circle centre to the start point.
            result->Normal.X.RawValue = -dx;
            result->Normal.Y.RawValue = -dy;
            result->Normal = FPVector2.Normalize(result->Normal);

            result->Penetration.RawValue = circleRadius.RawValue - dist;
            Assert.Check(result->ContactPointsCount > 0);
            Assert.Check(result->Penetration.RawValue >= 0);
          }

          return true;
        }

        // Closest to the end point
        if (projection > edgeLength) {
          dist = (((edgeEnd.X.RawValue - circlePosition.X.RawValue) * (edgeEnd.X.RawValue - circlePosition.X.RawValue)) >> FP._16) +
                 (((edgeEnd.Y.RawValue - circlePosition.Y.RawValue) * (edgeEnd.Y.RawValue - circlePosition.Y.RawValue)) >> FP._16);
          dist = FPMath.SqrtRaw(dist);

          if (dist > circleRadius.RawValue) {
            return false;
          }

          if (detailed) {
            CollisionResultInfo2D.AddContactPoint(result, edgeEnd);

            // The normal runs from the circle centre to the end point.
            result->Normal = edgeEnd - circlePosition;
            result->Normal = FPVector2.Normalize(result->Normal);

            result->Penetration.RawValue = circleRadius.RawValue - dist;
            Assert.Check(result->ContactPointsCount > 0);
            Assert.Check(result->Penetration.RawValue >= 0);
          }

          return true;
        }

        // Closest to a point inside the edge
        dist = (((closestX - circlePosition.X.RawValue) * (closestX - circlePosition.X.RawValue) + FP._0_50.RawValue) >> FP._16) +
               (((closestY - circlePosition.Y.RawValue) * (closestY - circlePosition.Y.RawValue) + FP._0_50.RawValue) >> FP._16);
        dist = FPMath.SqrtRaw(dist);

        if (dist > circleRadius.RawValue) {
          return false;
        }

        if (detailed) {
          contact.X.RawValue = closestX;
          contact.Y.RawValue = closestY;

          CollisionResultInfo2D.AddContactPoint(result, contact);

          // Reversed, so it runs from circle to edge.
          result->Normal = -normal;
          result->Penetration.RawValue = circleRadius.RawValue - dist;
          Assert.Check(result->ContactPointsCount > 0);
          Assert.Check(result->Penetration.RawValue >= 0);
        }

        return true;
      }
    }

    /// <summary>
    /// Tests a circle against a polygon in polygon-local space. It finds the side with the greatest
    /// signed distance to the centre, treats a centre within FP.EN3 of all sides as inside, and
    /// otherwise picks the Voronoi region of that side's first vertex, its second vertex or its
    /// face.
    /// </summary>
    public static class CirclePolygon {

      public static unsafe Boolean Check(FP circleRadius, FPVector2 circlePosition, NarrowChecks.PolygonPolygon.Polygon* polygon, Boolean detailed, CollisionResultInfo2D* result) {
        var pos = new FPVector2();
        pos.X.RawValue = circlePosition.X.RawValue - polygon->Position.X.RawValue;
        pos.Y.RawValue = circlePosition.Y.RawValue - polygon->Position.Y.RawValue;

        FPVector2 center;
        // Inverse rotation into polygon-local space.
        center.X.RawValue = ((pos.X.RawValue * polygon->RotCos.RawValue + FP._0_50.RawValue) >> FP._16) +
          ((pos.Y.RawValue * polygon->RotSin.RawValue + FP._0_50.RawValue) >> FP._16);
        center.Y.RawValue = ((pos.Y.RawValue * polygon->RotCos.RawValue + FP._0_50.RawValue) >> FP._16) -
          ((pos.X.RawValue * polygon->RotSin.RawValue + FP._0_50.RawValue) >> FP._16);

        // find face with min penetration
        int indexA = 0;
        // separation tracks the largest signed distance; a positive value means the centre is
        // outside that side.
        long separation = FP.MinValue.RawValue;

        FPVector2* vertices = polygon->Vertices;

        FPVector2* normals = polygon->Normals;

        for (int i = 0; i < polygon->VerticesCount; ++i) {
          var n = normals[i];

          var aVal = center.X.RawValue - vertices[i].X.RawValue;
          var bVal = center.Y.RawValue - vertices[i].Y.RawValue;
          var dot = ((n.X.RawValue * aVal + FP._0_50.RawValue) >> FP._16) + ((n.Y.RawValue * bVal + FP._0_50.RawValue) >> FP._16);

          // Any side with the centre farther out than the radius separates the shapes at once.
          if (dot > circleRadius.RawValue) {
            return false;
          }

          if (dot > separation) {
            separation = dot;
            indexA = i;
          }
        }

        // A largest separation below FP.EN3 means the centre is inside or on the boundary. The
        // normal is the chosen side's reversed normal in world space, the depth is the radius, and
        // the contact is the circle centre moved one radius along the normal.
        if (separation < FP.EN3.RawValue) {

          if (detailed) {
            var n = normals[indexA];
            n.X.RawValue = -n.X.RawValue;
            n.Y.RawValue = -n.Y.RawValue;

            n = FPVector2.Rotate(n, polygon->RotSin, polygon->RotCos);

            result->Normal = n;

            n.X.RawValue = (n.X.RawValue * circleRadius.RawValue + FP._0_50.RawValue) >> FP._16;
            n.Y.RawValue = (n.Y.RawValue * circleRadius.RawValue + FP._0_50.RawValue) >> FP._16;

            n.X.RawValue += circlePosition.X.RawValue;
            n.Y.RawValue += circlePosition.Y.RawValue;

            CollisionResultInfo2D.AddContactPoint(result, n);

            result->Penetration = circleRadius;
            Assert.Check(result->ContactPointsCount > 0);
            Assert.Check(result->Penetration.RawValue >= 0);
          }

          return true;
        }

        //Find the closest vertex on one of the edges
        var v1 = vertices[indexA];
        // Side indexA runs from v1 to its successor v2, wrapping to 0.
        var v2 = vertices[(indexA + 1) % polygon->VerticesCount];

        // Compute v1 region
        long dot1;
        {
          var cVal = center.X.RawValue - v1.X.RawValue;
          var dVal = center.Y.RawValue - v1.Y.RawValue;
          var eVal = v2.X.RawValue - v1.X.RawValue;
          var fVal = v2.Y.RawValue - v1.Y.RawValue;

          // dot1 <= 0 puts the centre before v1 along the side, and dot2 <= 0 puts it past v2;
          // otherwise it faces the side itself.
          dot1 = ((cVal * eVal + FP._0_50.RawValue) >> FP._16) + ((dVal * fVal + FP._0_50.RawValue) >> FP._16);
        }

        long dot2;
        long radiusSqr;

        //Compute v2 region
        {
          var cVal = center.X.RawValue - v2.X.RawValue;
          var dVal = center.Y.RawValue - v2.Y.RawValue;
          var eVal = v1.X.RawValue - v2.X.RawValue;
          var fVal = v1.Y.RawValue - v2.Y.RawValue;

          dot2 = ((cVal * eVal + FP._0_50.RawValue) >> FP._16) + ((dVal * fVal + FP._0_50.RawValue) >> FP._16);

          // The radius squared on the raw scale, for the vertex distance tests.
          radiusSqr = (((circleRadius.RawValue * circleRadius.RawValue) + FP._0_50.RawValue) >> FP._16);
        }

        // Closest to v1
        if (dot1 <= 0) {
          if (FPVector2.DistanceSquared(center, v1).RawValue > radiusSqr) {
            return false;
          }

          if (detailed) {

            var dval = new FPVector2();

            dval.X.RawValue = v1.X.RawValue - center.X.RawValue;
            dval.Y.RawValue = v1.Y.RawValue - center.Y.RawValue;

            // The normal runs from the centre to vertex v1, rotated to world.
            result->Normal = (FPVector2.Normalize(FPVector2.Rotate(dval, polygon->RotSin, polygon->RotCos)));

            // Rotate vector back and move into world space
            var point = FPVector2.Rotate(v1, polygon->RotSin, polygon->RotCos);
            point.X.RawValue += polygon->Position.X.RawValue;
            point.Y.RawValue += polygon->Position.Y.RawValue;

            CollisionResultInfo2D.AddContactPoint(result, point);
            result->Penetration.RawValue = circleRadius.RawValue - separation;
            Assert.Check(result->ContactPointsCount > 0);
            Assert.Check(result->Penetration.RawValue >= 0);
          }

          return true;
        } else if (dot2 <= 0) {
          if (FPVector2.DistanceSquared(center, v2).RawValue > radiusSqr) {
            return false;
          }

          if (detailed) {

            // Rotate vector back and move into world space
            var point = FPVector2.Rotate(v2, polygon->RotSin, polygon->RotCos);
            point.X.RawValue += polygon->Position.X.RawValue;
            point.Y.RawValue += polygon->Position.Y.RawValue;

            CollisionResultInfo2D.AddContactPoint(result, point);

            var dval = new FPVector2();

            dval.X.RawValue = v2.X.RawValue - center.X.RawValue;
            dval.Y.RawValue = v2.Y.RawValue - center.Y.RawValue;

            // The normal runs from the centre to vertex v2, rotated to world.
            result->Normal = (FPVector2.Normalize(FPVector2.Rotate(dval, polygon->RotSin, polygon->RotCos)));

            result->Penetration.RawValue = circleRadius.RawValue - separation;
            Assert.Check(result->ContactPointsCount > 0);
            Assert.Check(result->Penetration.RawValue >= 0);
          }

          return true;
        } else {
          // Face region: the distance to the side's line is checked again against the radius. The
          // normal is the side's reversed normal in world space, and the contact is the centre
          // moved by separation along it, which lands on the side.
          var n = normals[indexA];

          // calculate normal
          var aVal = center.X.RawValue - v1.X.RawValue;
          var bVal = center.Y.RawValue - v1.Y.RawValue;
          var dot = ((aVal * n.X.RawValue + FP._0_50.RawValue) >> FP._16) + ((bVal * n.Y.RawValue + FP._0_50.RawValue) >> FP._16);
          if (dot > circleRadius.RawValue) {
            return false;
          }

          if (detailed) {

            result->Normal.X.RawValue = -n.X.RawValue;
            result->Normal.Y.RawValue = -n.Y.RawValue;

            result->Normal = FPVector2.Rotate(result->Normal, polygon->RotSin, polygon->RotCos);

            var localPoint = new FPVector2();
            localPoint.X.RawValue = ((result->Normal.X.RawValue * separation + FP._0_50.RawValue) >> FP._16) + circlePosition.X.RawValue;
            localPoint.Y.RawValue = ((result->Normal.Y.RawValue * separation + FP._0_50.RawValue) >> FP._16) + circlePosition.Y.RawValue;

            CollisionResultInfo2D.AddContactPoint(result, localPoint);
            result->Penetration.RawValue = circleRadius.RawValue - separation;

            Assert.Check(result->ContactPointsCount > 0);
            Assert.Check(result->Penetration.RawValue >= 0);
          }

          return true;
        }
      }
    }

    /// <summary>
    /// Tests two edges in the reference edge's frame, where the reference lies on the X axis from
    /// −refEdgeExtent to refEdgeExtent. The incident edge is transformed in, parallel edges are
    /// handled separately, and otherwise the incident edge must cross the X axis within the
    /// reference span.
    /// </summary>
    public static class EdgeEdge {

      public static unsafe Boolean Check(FP refEdgeExtent, FP incEdgeExtent, NarrowData2D* referenceEdge, NarrowData2D* incidentEdge, Boolean detailed, CollisionResultInfo2D* result) {
        var incDir = new FPVector2();
        // incDir is the incident edge's reversed direction. incEnd is centre + extent·incDir, one
        // endpoint, and incStart, computed later, is the other endpoint 2·extent back along
        // incDir.
        incDir.X.RawValue = -incidentEdge->RotCos.RawValue;
        incDir.Y.RawValue = -incidentEdge->RotSin.RawValue;

        var incEnd = new FPVector2();
        incEnd.X.RawValue = ((incDir.X.RawValue * incEdgeExtent.RawValue + FP._0_50.RawValue) >> FP._16) + incidentEdge->Position.X.RawValue;
        incEnd.Y.RawValue = ((incDir.Y.RawValue * incEdgeExtent.RawValue + FP._0_50.RawValue) >> FP._16) + incidentEdge->Position.Y.RawValue;

        // The end point is taken relative to the reference edge and rotated into its frame, like
        // the direction below.
        incEnd.X.RawValue -= referenceEdge->Position.X.RawValue;
        // Both the end point and the direction go into the reference frame; only the point is
        // translated.
        incEnd.Y.RawValue -= referenceEdge->Position.Y.RawValue;

        {
          var x = ((incEnd.X.RawValue * referenceEdge->RotCos.RawValue + FP._0_50.RawValue) >> FP._16) + ((incEnd.Y.RawValue * referenceEdge->RotSin.RawValue + FP._0_50.RawValue) >> FP._16);
          var y = ((incEnd.Y.RawValue * referenceEdge->RotCos.RawValue + FP._0_50.RawValue) >> FP._16) - ((incEnd.X.RawValue * referenceEdge->RotSin.RawValue + FP._0_50.RawValue) >> FP._16);
          incEnd.X.RawValue = x;
          incEnd.Y.RawValue = y;
        }

        {
          var x = ((incDir.X.RawValue * referenceEdge->RotCos.RawValue + FP._0_50.RawValue) >> FP._16) + ((incDir.Y.RawValue * referenceEdge->RotSin.RawValue + FP._0_50.RawValue) >> FP._16);
          var y = ((incDir.Y.RawValue * referenceEdge->RotCos.RawValue + FP._0_50.RawValue) >> FP._16) - ((incDir.X.RawValue * referenceEdge->RotSin.RawValue + FP._0_50.RawValue) >> FP._16);
          incDir.X.RawValue = x;
          incDir.Y.RawValue = y;
        }

        var incStart = new FPVector2();
        incStart.X.RawValue = incEnd.X.RawValue - (((incDir.X.RawValue * incEdgeExtent.RawValue * 2) + FP._0_50.RawValue) >> FP._16);
        incStart.Y.RawValue = incEnd.Y.RawValue - (((incDir.Y.RawValue * incEdgeExtent.RawValue * 2) + FP._0_50.RawValue) >> FP._16);

        FP ml;
        FP mh;

        // ml and mh are the incident edge's X range in the reference frame.
        if (incEnd.X.RawValue >= incStart.X.RawValue) {
          ml.RawValue = incStart.X.RawValue;
          mh.RawValue = incEnd.X.RawValue;
        } else {
          ml.RawValue = incEnd.X.RawValue;
          mh.RawValue = incStart.X.RawValue;
        }

        // Parallel edges touch only when the incident edge lies on the reference line and their
        // spans overlap; they are then pushed apart along the line.
        if (Math.Abs(incEnd.Y.RawValue - incStart.Y.RawValue) < FP.EN3.RawValue) {
          // A parallel incident edge misses when it is FP.EN3 or more off the reference line, or
          // when its X range does not overlap the reference span.
          if (Math.Abs(incEnd.Y.RawValue) >= FP.EN3.RawValue || !(ml.RawValue <= refEdgeExtent.RawValue && mh.RawValue >= -refEdgeExtent.RawValue)) {
            return false;
          }

          if (detailed) {
            var dotP = incidentEdge->Position;
            dotP.X.RawValue -= referenceEdge->Position.X.RawValue;
            dotP.Y.RawValue -= referenceEdge->Position.Y.RawValue;
            // Only the X coordinate of the incident centre in the reference frame is needed, to
            // pick the side of the overlap.
            dotP.X.RawValue = ((dotP.X.RawValue * referenceEdge->RotCos.RawValue + FP._0_50.RawValue) >> FP._16) + ((dotP.Y.RawValue * referenceEdge->RotSin.RawValue + FP._0_50.RawValue) >> FP._16);

            if (dotP.X > 0) {
              result->Normal = FPVector2.Right;
            } else {
              result->Normal = FPVector2.Left;
            }

            if (dotP.X > 0) {
              // The depth is the gap between the reference end on that side and the incident
              // endpoint there.
              result->Penetration = FPMath.Abs(refEdgeExtent - incEnd.X);
            } else {
              result->Penetration = FPMath.Abs(-refEdgeExtent - incStart.X);
            }

            // The contact is the end of the reference edge on the side of the overlap, and it and
            // the normal are taken back to world space.
            var point = result->Normal * refEdgeExtent;
            point = FPVector2.Rotate(point, referenceEdge->RotSin, referenceEdge->RotCos);
            point.X.RawValue += referenceEdge->Position.X.RawValue;
            point.Y.RawValue += referenceEdge->Position.Y.RawValue;
            result->Normal = FPVector2.Rotate(result->Normal, referenceEdge->RotSin, referenceEdge->RotCos);

            CollisionResultInfo2D.AddContactPoint(result, point);
          }

          return true;
        }

        // A miss when the X ranges do not overlap or when both endpoints lie strictly on the same
        // side of the reference line; an endpoint exactly on the line passes.
        if (!(ml.RawValue <= refEdgeExtent.RawValue && mh.RawValue >= -refEdgeExtent.RawValue) || incEnd.Y.RawValue * incStart.Y.RawValue > 0) {
          return false;
        }

        var lerpJs = new FPVector2();
        lerpJs.X.RawValue = incStart.X.RawValue - incEnd.X.RawValue;
        lerpJs.Y.RawValue = incStart.Y.RawValue - incEnd.Y.RawValue;
        // X offset from incEnd to where the incident edge crosses Y = 0. Example: incEnd (0, 1)
        // and incStart (1, −1) give lerpJs (1, −2) and t = (1 × −1) / −2 = 0.5, so hit.X = 0.5;
        // hit.Y stays zero.
        var t = ((((lerpJs.X.RawValue * -incEnd.Y.RawValue + FP._0_50.RawValue) >> FP._16) << FP._16) / lerpJs.Y.RawValue);

        var hit = new FPVector2();
        hit.X.RawValue = incEnd.X.RawValue + t;

        var xHit = FPMath.Abs(hit.X);

        // The crossing must lie within the reference span.
        if (xHit.RawValue > refEdgeExtent.RawValue) {
          return false;
        }

        if (detailed) {
          // The depth is the shorter of the two endpoints' distances from the reference line. The
          // normal is Down in the reference frame when that endpoint is above the line and Up when
          // it is below.
          if (incEnd.Y.RawValue > 0) {
            if (incEnd.Y.RawValue < -incStart.Y.RawValue) {
              result->Penetration.RawValue = incEnd.Y.RawValue;
              result->Normal = FPVector2.Down;
            } else {
              result->Penetration.RawValue = -incStart.Y.RawValue;
              result->Normal = FPVector2.Up;
            }
          } else {
            if (-incEnd.Y.RawValue < incStart.Y.RawValue) {
              result->Penetration.RawValue = -incEnd.Y.RawValue;
              result->Normal = FPVector2.Up;
            } else {
              result->Penetration.RawValue = incStart.Y.RawValue > 0 ? incStart.Y.RawValue : 0;
              result->Normal = FPVector2.Down;
            }
          }

          // edgePerp is perpendicular to the incident direction. otherDist, the distance from the
          // crossing to the reference end scaled by the perpendicular's X part, replaces the depth
          // when smaller; edgePerp is then signed by the crossing's side and incEnd's.
          var edgePerp = new FPVector2();
          edgePerp.X.RawValue = incDir.Y.RawValue;
          edgePerp.Y.RawValue = -incDir.X.RawValue;

          var otherDist = (refEdgeExtent.RawValue - xHit.RawValue) * (FPMath.Abs(edgePerp.X)).RawValue + FP._0_50.RawValue >> FP._16; // box detection
          if (otherDist < result->Penetration.RawValue) {
            result->Penetration.RawValue = otherDist;
            if (incEnd.Y.RawValue * hit.X.RawValue > 0) {
              result->Normal.X.RawValue = edgePerp.X.RawValue;
              result->Normal.Y.RawValue = edgePerp.Y.RawValue;
            } else {
              result->Normal.X.RawValue = -edgePerp.X.RawValue;
              result->Normal.Y.RawValue = -edgePerp.Y.RawValue;
            }
          }

          // The hit point and normal are rotated forward by the reference edge's rotation and
          // translated to world.
          var x = ((hit.X.RawValue * referenceEdge->RotCos.RawValue + FP._0_50.RawValue) >> FP._16) - ((hit.Y.RawValue * referenceEdge->RotSin.RawValue + FP._0_50.RawValue) >> FP._16);
          // Forward rotation by the reference edge, then translation to world.
          var y = ((hit.X.RawValue * referenceEdge->RotSin.RawValue + FP._0_50.RawValue) >> FP._16) + ((hit.Y.RawValue * referenceEdge->RotCos.RawValue + FP._0_50.RawValue) >> FP._16);

          hit.X.RawValue = x + referenceEdge->Position.X.RawValue;
          hit.Y.RawValue = y + referenceEdge->Position.Y.RawValue;

          CollisionResultInfo2D.AddContactPoint(result, hit);

          // The normal gets the same forward rotation but no translation.
          x = ((result->Normal.X.RawValue * referenceEdge->RotCos.RawValue + FP._0_50.RawValue) >> FP._16) - ((result->Normal.Y.RawValue * referenceEdge->RotSin.RawValue + FP._0_50.RawValue) >> FP._16);
          y = ((result->Normal.X.RawValue * referenceEdge->RotSin.RawValue + FP._0_50.RawValue) >> FP._16) + ((result->Normal.Y.RawValue * referenceEdge->RotCos.RawValue + FP._0_50.RawValue) >> FP._16);

          result->Normal.X.RawValue = x;
          result->Normal.Y.RawValue = y;

          Assert.Check(result->ContactPointsCount > 0);
          Assert.Check(result->Penetration.RawValue >= 0);
        }

        return true;
      }
    }

    /// <summary>
    /// Tests the segment from start to end against one entry's shape and fills hit with the shape's
    /// identity, the normalized cast distance and, when asked, the point and normal. A static
    /// collider is identified by the map asset and its index, and any other entry by its entity
    /// reference. detectOverlapsAtCastOrigin decides whether a start already inside the shape
    /// reports a hit, in the branches that read it.
    /// </summary>
    public static class LinecastBody {

      public static unsafe Boolean Check(FrameThreadSafe frame, AssetGuid mapGuid, Entry2D* b, ref FPVector2 start, ref FPVector2 end, bool computeDetailedInfo, out Hit hit, bool detectOverlapsAtCastOrigin) {
        hit = default(Hit);

        var bShape = b->Shape;

        switch (bShape->_type) {
          case Shape2DType.Circle: {
            var n = new FPVector2();
            var overlap = false;
            n = start;

            // A start inside the circle, surface included, skips the line test; the cast distance
            // then stays at its default of zero.
            overlap = (start - b->Narrow.Position).SqrMagnitude <= bShape->Circle.Radius * bShape->Circle.Radius;
            if (overlap == false)
              overlap = FPCollision.LineIntersectsCircle(start, end, b->Narrow.Position, bShape->Circle.Radius, out n, out hit.CastDistanceNormalized, !detectOverlapsAtCastOrigin);
              if (overlap == true) {
                // A zero cast distance without origin detection is not reported, which also drops
                // a start inside the circle.
                if (hit.CastDistanceNormalized == 0 && detectOverlapsAtCastOrigin == false) {
                  return false;
                }
                hit._staticColliderIndex = b->StaticColliderIndex;
                // A negative index marks an entry that is not a static collider, identified by its
                // entity; otherwise the map guid together with the index identifies it.
                if (hit._staticColliderIndex < 0) {
                  hit._entity = b->Ref;
                } else {
                  hit._mapGuid = mapGuid;
                }
                hit.ShapeUserTag = bShape->UserTag;
                hit.IsTrigger = b->Collider->IsTrigger;
                hit.OffsetInCompound = b->OffsetInCompound;

                if (computeDetailedInfo) {
                  hit.Point = n;

                  // The normal runs from the circle centre to the hit point, normalized.
                  var normX = hit.Point.X.RawValue - b->Narrow.Position.X.RawValue;
                  var normY = hit.Point.Y.RawValue - b->Narrow.Position.Y.RawValue;

                  hit.Normal.X.RawValue = normX;
                  hit.Normal.Y.RawValue = normY;

                  hit.Normal = FPVector2.Normalize(hit.Normal);
                }

                return true;
              }

              break;
            }

          case Shape2DType.Box: {
            // Raw sine and cosine of the box. The segment ends go into box-local space with the
            // inverse rotation, and the hit comes back with the forward rotation.
            var sin = b->Narrow.RotSin.RawValue;
            var cos = b->Narrow.RotCos.RawValue;

            var pos = b->Narrow.Position;

            var max = bShape->Box._extents;

            var min = new FPVector2();
            min.X.RawValue = -max.X.RawValue;
            min.Y.RawValue = -max.Y.RawValue;

            var linePos = new FPVector2();
            linePos.X.RawValue = start.X.RawValue - pos.X.RawValue;
            linePos.Y.RawValue = start.Y.RawValue - pos.Y.RawValue;

            var localStart = new FPVector2();
            localStart.X.RawValue = ((linePos.X.RawValue * cos + FP._0_50.RawValue) >> FP._16) + ((linePos.Y.RawValue * sin + FP._0_50.RawValue) >> FP._16);
            localStart.Y.RawValue = ((linePos.Y.RawValue * cos + FP._0_50.RawValue) >> FP._16) - ((linePos.X.RawValue * sin + FP._0_50.RawValue) >> FP._16);

            linePos = new FPVector2();
            linePos.X.RawValue = end.X.RawValue - pos.X.RawValue;
            linePos.Y.RawValue = end.Y.RawValue - pos.Y.RawValue;

            var localEnd = new FPVector2();
            localEnd.X.RawValue = ((linePos.X.RawValue * cos + FP._0_50.RawValue) >> FP._16) + ((linePos.Y.RawValue * sin + FP._0_50.RawValue) >> FP._16);
            localEnd.Y.RawValue = ((linePos.Y.RawValue * cos + FP._0_50.RawValue) >> FP._16) - ((linePos.X.RawValue * sin + FP._0_50.RawValue) >> FP._16);

            if (NarrowChecks.LineBoxLocalSpace(ref localStart, ref localEnd, ref min, ref max, out var localPoint, out var localNormal, out hit.CastDistanceNormalized, detectOverlapsAtCastOrigin)) {
              hit._staticColliderIndex = b->StaticColliderIndex;
              if (hit._staticColliderIndex < 0) {
                hit._entity = b->Ref;
              } else {
                hit._mapGuid = mapGuid;
              }
              hit.ShapeUserTag = bShape->UserTag;
              hit.IsTrigger = b->Collider->IsTrigger;
              hit.OffsetInCompound = b->OffsetInCompound;
              // The hit point is set even without detailed info.
              hit.Point.X.RawValue = (((localPoint.X.RawValue * cos + FP._0_50.RawValue) >> FP._16) - ((localPoint.Y.RawValue * sin + FP._0_50.RawValue) >> FP._16)) + b->Narrow.Position.X.RawValue;
              hit.Point.Y.RawValue = (((localPoint.X.RawValue * sin + FP._0_50.RawValue) >> FP._16) + ((localPoint.Y.RawValue * cos + FP._0_50.RawValue) >> FP._16)) + b->Narrow.Position.Y.RawValue;

              if (computeDetailedInfo) {
                hit.Normal.X.RawValue = ((localNormal.X.RawValue * cos + FP._0_50.RawValue) >> FP._16) - ((localNormal.Y.RawValue * sin + FP._0_50.RawValue) >> FP._16);
                hit.Normal.Y.RawValue = ((localNormal.X.RawValue * sin + FP._0_50.RawValue) >> FP._16) + ((localNormal.Y.RawValue * cos + FP._0_50.RawValue) >> FP._16);
              }

              return true;
            }

            break;
          }

          case Shape2DType.Polygon: {
            var polygon = new NarrowChecks.PolygonPolygon.Polygon();
            // Set fills the polygon's local-frame vertices and normals from the entry; position
            // and rotation are read from the entry's narrow data below.
            polygon.Set(frame, b);

            var pSin = b->Narrow.RotSin.RawValue;
            var pCos = b->Narrow.RotCos.RawValue;

            var pos = b->Narrow.Position;

            var startRelative = new FPVector2();
            startRelative.X.RawValue = start.X.RawValue - pos.X.RawValue;
            startRelative.Y.RawValue = start.Y.RawValue - pos.Y.RawValue;

            var localStart = new FPVector2();
            localStart.X.RawValue = ((startRelative.X.RawValue * pCos + FP._0_50.RawValue) >> FP._16) + ((startRelative.Y.RawValue * pSin + FP._0_50.RawValue) >> FP._16);
            localStart.Y.RawValue = ((startRelative.Y.RawValue * pCos + FP._0_50.RawValue) >> FP._16) - ((startRelative.X.RawValue * pSin + FP._0_50.RawValue) >> FP._16);

            var endRelative = new FPVector2();
            endRelative.X.RawValue = end.X.RawValue - pos.X.RawValue;
            endRelative.Y.RawValue = end.Y.RawValue - pos.Y.RawValue;

            var localEnd = new FPVector2();
            localEnd.X.RawValue = ((endRelative.X.RawValue * pCos + FP._0_50.RawValue) >> FP._16) + ((endRelative.Y.RawValue * pSin + FP._0_50.RawValue) >> FP._16);
            localEnd.Y.RawValue = ((endRelative.Y.RawValue * pCos + FP._0_50.RawValue) >> FP._16) - ((endRelative.X.RawValue * pSin + FP._0_50.RawValue) >> FP._16);

            // The local segment is clipped against every side's half-plane. t in 0..1 rises where
            // the segment crosses inwards and falls where it crosses outwards.
            var lineDir = new FPVector2();
            lineDir.X.RawValue = localEnd.X.RawValue - localStart.X.RawValue;
            lineDir.Y.RawValue = localEnd.Y.RawValue - localStart.Y.RawValue;

            var enterFraction = 0L;
            var exitFraction = FP._1.RawValue; // 1f
            var closest = 0;
            var closestDistance = FP.UseableMin.RawValue;
            var planeClosest = -1;

            for (var i = 0; i < polygon.VerticesCount; ++i) {
              var vertexRelative = new FPVector2();
              vertexRelative.X.RawValue = polygon.Vertices[i].X.RawValue - localStart.X.RawValue;
              vertexRelative.Y.RawValue = polygon.Vertices[i].Y.RawValue - localStart.Y.RawValue;

              var planeNormal = polygon.Normals[i];
              // vertexDist is the side normal dotted with vertex minus start, positive when the
              // start is inside that side. rayDist is the normal dotted with the segment, negative
              // when heading in.
              var vertexDist = ((planeNormal.X.RawValue * vertexRelative.X.RawValue + FP._0_50.RawValue) >> FP._16) + ((planeNormal.Y.RawValue * vertexRelative.Y.RawValue + FP._0_50.RawValue) >> FP._16);
              var rayDist = ((planeNormal.X.RawValue * lineDir.X.RawValue + FP._0_50.RawValue) >> FP._16) + ((planeNormal.Y.RawValue * lineDir.Y.RawValue + FP._0_50.RawValue) >> FP._16);

              // closest tracks the side with the smallest vertexDist, the one an inside start is
              // nearest to; the first side just seeds it.
              if (i > 0) {
                if (vertexDist < closestDistance) {
                  closestDistance = vertexDist;
                  closest = i;
                }
              } else {
                closestDistance = vertexDist;
              }

              // When the segment is parallel to a side and starts outside it, the segment never
              // enters.
              if (rayDist == 0) {
                if (vertexDist < 0) {
                  return false;
                }
              } else {
                // For rayDist < 0, the test vertexDist < enter·rayDist means this side's t =
                // vertexDist / rayDist is later than the current entry. Example: side x = −1 with
                // normal (−1, 0), start (−2, 0) and segment (4, 0): vertexDist −1, rayDist −4, t
                // 0.25.
                if (rayDist < 0 && vertexDist < ((enterFraction * rayDist + FP._0_50.RawValue) >> FP._16)) {
                  enterFraction = (vertexDist << FP._16) / rayDist;
                  planeClosest = i;
                } else if (rayDist > 0 && vertexDist < ((exitFraction * rayDist + FP._0_50.RawValue) >> FP._16)) {
                  exitFraction = (vertexDist << FP._16) / rayDist;
                }
              }

              // An entry after the exit means the segment misses the polygon.
              if (exitFraction < enterFraction) {
                return false;
              }
            }

            // enterFraction only grows from zero, so this rejects an entry past the segment end.
            if (!(0 <= enterFraction && enterFraction <= FP._1.RawValue)) {
              break;
            }

            hit._staticColliderIndex = b->StaticColliderIndex;
            if (hit._staticColliderIndex < 0) {
              hit._entity = b->Ref;
            } else {
              hit._mapGuid = mapGuid;
            }
            hit.ShapeUserTag = bShape->UserTag;
            hit.IsTrigger = b->Collider->IsTrigger;
            hit.OffsetInCompound = b->OffsetInCompound;
            hit.CastDistanceNormalized.RawValue = enterFraction;

            // point is the point on the line where it enters the convex shape
            if (planeClosest >= 0) {
              // The entry point is interpolated in world space from the world start and end. With
              // no entry side the start was inside, and the hit is the start itself.
              hit.Point.X.RawValue = start.X.RawValue + ((((end.X.RawValue - start.X.RawValue) * enterFraction) + FP._0_50.RawValue) >> FP._16);
              hit.Point.Y.RawValue = start.Y.RawValue + ((((end.Y.RawValue - start.Y.RawValue) * enterFraction) + FP._0_50.RawValue) >> FP._16);
            } else {
              hit.Point.X.RawValue = start.X.RawValue;
              hit.Point.Y.RawValue = start.Y.RawValue;
            }

            if (computeDetailedInfo) {
              // The normal of the entry side, or of the nearest side for an inside start, rotated
              // to world.
              if (planeClosest >= 0) {
                var n = polygon.Normals[planeClosest];
                hit.Normal.X.RawValue = ((n.X.RawValue * pCos + FP._0_50.RawValue) >> FP._16) - ((n.Y.RawValue * pSin + FP._0_50.RawValue) >> FP._16);
                hit.Normal.Y.RawValue = ((n.X.RawValue * pSin + FP._0_50.RawValue) >> FP._16) + ((n.Y.RawValue * pCos + FP._0_50.RawValue) >> FP._16);
              } else {
                var n = polygon.Normals[closest];
                hit.Normal.X.RawValue = ((n.X.RawValue * pCos + FP._0_50.RawValue) >> FP._16) - ((n.Y.RawValue * pSin + FP._0_50.RawValue) >> FP._16);
                hit.Normal.Y.RawValue = ((n.X.RawValue * pSin + FP._0_50.RawValue) >> FP._16) + ((n.Y.RawValue * pCos + FP._0_50.RawValue) >> FP._16);
              }
            }

            return true;
          }

          case Shape2DType.Edge:
            // Edge linecast: the edge's endpoints are centre ± extent·(cos, sin), intersected with
            // the segment. The normal is the edge's perpendicular, turned to face against the cast
            // direction.
            Assert.Check(bShape->Edge.Extent.RawValue > 0);

            var pSine = b->Narrow.RotSin.RawValue;
            var pCosine = b->Narrow.RotCos.RawValue;

            var pCheckDirection = new FPVector2();
            // Multiplying by raw one with rounding leaves cos and sin as they are, so
            // pCheckDirection is the edge's unit direction.
            pCheckDirection.X.RawValue = ((FP._1.RawValue * pCosine + FP._0_50.RawValue) >> FP._16);
            pCheckDirection.Y.RawValue = ((FP._1.RawValue * pSine + FP._0_50.RawValue) >> FP._16);

            var pRestrainVector = new FPVector2();
            pRestrainVector.X.RawValue = ((pCheckDirection.X.RawValue * bShape->Edge.Extent.RawValue + FP._0_50.RawValue) >> FP._16);
            pRestrainVector.Y.RawValue = ((pCheckDirection.Y.RawValue * bShape->Edge.Extent.RawValue + FP._0_50.RawValue) >> FP._16);

            var pStart = new FPVector2();
            pStart.X.RawValue = b->Narrow.Position.X.RawValue - pRestrainVector.X.RawValue;
            pStart.Y.RawValue = b->Narrow.Position.Y.RawValue - pRestrainVector.Y.RawValue;

            var pEnd = new FPVector2();
            pEnd.X.RawValue = b->Narrow.Position.X.RawValue + pRestrainVector.X.RawValue;
            pEnd.Y.RawValue = b->Narrow.Position.Y.RawValue + pRestrainVector.Y.RawValue;

            var detected = FPCollision.LineIntersectsLine(start, end, pStart, pEnd, out hit.Point, out var f, out hit.CastDistanceNormalized);
              if (detected == true) {
                // A crossing at distance zero counts only with origin detection.
                if (hit.CastDistanceNormalized == 0 && detectOverlapsAtCastOrigin == false) {
                  return false;
                }
                hit._staticColliderIndex = b->StaticColliderIndex;
                if (hit._staticColliderIndex < 0) {
                  hit._entity = b->Ref;
                } else {
                  hit._mapGuid = mapGuid;
                }
                hit.ShapeUserTag = bShape->UserTag;
                hit.IsTrigger = b->Collider->IsTrigger;
                hit.OffsetInCompound = b->OffsetInCompound;

                if (computeDetailedInfo) {
                  hit.Normal.X.RawValue = -pCheckDirection.Y.RawValue;
                  hit.Normal.Y.RawValue = pCheckDirection.X.RawValue;

                  var x = ((end.X.RawValue - start.X.RawValue) * hit.Normal.X.RawValue + FP._0_50.RawValue) >> FP._16;
                  var y = ((end.Y.RawValue - start.Y.RawValue) * hit.Normal.Y.RawValue + FP._0_50.RawValue) >> FP._16;

                  var dot = new FP();

                  dot.RawValue = x + y;

                  // A normal with a positive dot against the segment direction points along the
                  // cast, so it is flipped to face the caster.
                  if (dot.RawValue > 0) {
                    hit.Normal.X.RawValue = -hit.Normal.X.RawValue;
                    hit.Normal.Y.RawValue = -hit.Normal.Y.RawValue;
                  }
                }

                return true;
              }

              break;

            case Shape2DType.Capsule: {
              var sin = b->Narrow.RotSin;
                var cos = b->Narrow.RotCos;
                // The capsule is tested as a local rectangle of half-size (radius, extent) around
                // its axis, plus two end circles of that radius centred on the axis endpoints.
                var extents = new FPVector2(bShape->Capsule.Radius, bShape->Capsule.Extent);
                var extentPointOffset = FPVector2.Up* bShape->Capsule.Extent;
                extentPointOffset = -FPVector2.Rotate(extentPointOffset, sin, cos);
                var extentPoint1 = b->Narrow.Position+extentPointOffset;
                var extentPoint2 = b->Narrow.Position-extentPointOffset;
                var rectMin = -extents;
                var startPos = start- b->Narrow.Position;
                // Inverse rotation of the segment ends into the capsule's local frame.
                var localStart = new FPVector2 {
                    X = (startPos.X* cos + startPos.Y* sin),
                    Y = (startPos.Y* cos - startPos.X* sin)
                };
                var endPos = end- b->Narrow.Position;
                var localEnd = new FPVector2 {
                    X = (endPos.X* cos + endPos.Y* sin),
                    Y = (endPos.Y* cos - endPos.X* sin)
                };
                var nearestIntersectPoint2D = new FPVector2();
                var nearestIntersectPoint2D2 = new FPVector2();
                var nearestIntersectDistance = FP._0;
                var hasIntersected = false;
                // Squared length of the whole segment. A circle hit replaces the current point
                // only when it is closer to the start than this value, which becomes a rectangle
                // hit's squared distance once that hit is found.
                var distanceSquared = (end-start).SqrMagnitude;

                // Simple start point checks.
                if (localStart.X< extents.X && localStart.X> -extents.X &&
                    localStart.Y< extents.Y && localStart.Y> -extents.Y)
                {
                    // A start strictly inside the rectangle is an overlap at the origin. Without
                    // origin detection the method returns false; otherwise the point is the start
                    // and the normal is local Left or Right by the sign of the start's X.
                    hasIntersected = true;
                    if (detectOverlapsAtCastOrigin == false) return false;
                    if (computeDetailedInfo)
                    {
                        nearestIntersectPoint2D = start;
                        var nearestIntersectPoint2DDir = (localStart.X<0)?FPVector2.Left:FPVector2.Right;
                        nearestIntersectPoint2D2 = FPVector2.Rotate(nearestIntersectPoint2DDir, sin, cos);
                    }
                }

                var radiusSqr = bShape->Capsule.Radius* bShape->Capsule.Radius;

                if (!hasIntersected)
                {
                    // A start inside an end circle, surface included, is handled the same way,
                    // with the normal running from that circle's centre to the start.
                    if ((start- extentPoint1).SqrMagnitude<= radiusSqr) {
                        hasIntersected = true;
                        if (detectOverlapsAtCastOrigin == false) return false;
                        if (computeDetailedInfo)
                        {
                            nearestIntersectPoint2D = start;
                            nearestIntersectPoint2D2 = (start- extentPoint1).Normalized;
                        }
                    }
                }

                if (!hasIntersected)
                {
                    if ((start- extentPoint2).SqrMagnitude<= radiusSqr) {
                        hasIntersected = true;
                        if (detectOverlapsAtCastOrigin == false) return false;
                        if (computeDetailedInfo)
                        {
                            nearestIntersectPoint2D = start;
                            nearestIntersectPoint2D2 = (start- extentPoint2).Normalized;
                        }
                    }
                }

                if (!hasIntersected)
                {
                    // The segment is tested against the rectangle, then each end circle;
                    // LineIntersectsCircle is told to skip origin overlaps when origin detection
                    // is off.
                    if (NarrowChecks.LineBoxLocalSpace(ref localStart, ref localEnd, ref rectMin, ref extents, out var localPoint, out var localNormal, out var intersectionDistance, detectOverlapsAtCastOrigin))
                    {
                        nearestIntersectDistance = intersectionDistance;
                        hasIntersected = true;
                        if (computeDetailedInfo)
                        {
                            nearestIntersectPoint2D =  FPVector2.Rotate(localPoint, sin, cos) + b->Narrow.Position;
                            distanceSquared = (nearestIntersectPoint2D - start).SqrMagnitude;
                            nearestIntersectPoint2D2 = FPVector2.Rotate(localNormal, sin, cos);
                        }
                    }

                    if (FPCollision.LineIntersectsCircle(start, end, extentPoint1, bShape->Capsule.Radius, out var intersectPoint1, out var intersectionDistance1, !detectOverlapsAtCastOrigin))
                    {
                        hasIntersected = true;
                        nearestIntersectDistance = intersectionDistance1;
                        if (computeDetailedInfo)
                        {
                            Draw.Circle(intersectPoint1, FP._0_10, ColorRGBA.Yellow);
                            if ((intersectPoint1 - start).SqrMagnitude < distanceSquared)
                            {
                                nearestIntersectPoint2D = intersectPoint1;
                                nearestIntersectPoint2D2 = nearestIntersectPoint2D - extentPoint1;
                                nearestIntersectPoint2D2 = FPVector2.Normalize(nearestIntersectPoint2D2);
                            }
                        }
                    }

                    if (FPCollision.LineIntersectsCircle(start, end, extentPoint2, bShape->Capsule.Radius, out var intersectPoint2, out var intersectionDistance2, !detectOverlapsAtCastOrigin))
                    {
                        hasIntersected = true;
                        nearestIntersectDistance = intersectionDistance2;
                        if (computeDetailedInfo)
                        {
                            Draw.Circle(intersectPoint2, FP._0_10, ColorRGBA.Yellow);
                            if ((intersectPoint2 - start).SqrMagnitude < distanceSquared)
                            {
                                nearestIntersectPoint2D = intersectPoint2;
                                nearestIntersectPoint2D2 = nearestIntersectPoint2D - extentPoint2;
                                nearestIntersectPoint2D2 = FPVector2.Normalize(nearestIntersectPoint2D2);
                            }
                        }
                    }
                }

                // On any hit, identity, distance and flags are filled; point and normal are filled
                // only when requested.
                if (hasIntersected) {
                    hit._staticColliderIndex = b->StaticColliderIndex;
                    if (hit._staticColliderIndex < 0) {
                        hit._entity = b->Ref;
                    } else {
                        hit._mapGuid = mapGuid;
                    }
                    hit.CastDistanceNormalized = nearestIntersectDistance;
                    hit.ShapeUserTag = bShape->UserTag;
                    hit.OffsetInCompound = b->OffsetInCompound;
                    hit.IsTrigger = b->Collider->IsTrigger;

                    if (computeDetailedInfo)
                    {
                        hit.Point = nearestIntersectPoint2D;
                        hit.Normal = nearestIntersectPoint2D2;
                    }
                    return true;
                }
                break;
            }
          }

          return false;
        }
      }

    /// <summary>
    /// Tests a polygon against an edge in the polygon's local frame. The edge is extended to find
    /// the polygon sides it crosses. Contacts, a normal from the crossed sides, and a depth from
    /// CalculatePenetrationOnPolygonHalf are derived from one crossing inside the edge span, two
    /// such crossings, or an edge lying wholly inside. The normal is returned in world space.
    /// </summary>
    public static class PolygonEdge {

      public static unsafe Boolean Check(FP edgeExtent, NarrowData2D* edgeNarrow, NarrowChecks.PolygonPolygon.Polygon* polygon, Boolean detailed, CollisionResultInfo2D* result) {
        var pPos = new FPVector2();
        pPos.X.RawValue = edgeNarrow->Position.X.RawValue - polygon->Position.X.RawValue;
        pPos.Y.RawValue = edgeNarrow->Position.Y.RawValue - polygon->Position.Y.RawValue;

        FPVector2 pLocalPos;
        // The edge centre goes into polygon-local space by inverse rotation.
        pLocalPos.X.RawValue = ((pPos.X.RawValue * polygon->RotCos.RawValue + FP._0_50.RawValue) >> FP._16) + ((pPos.Y.RawValue * polygon->RotSin.RawValue + FP._0_50.RawValue) >> FP._16);
        pLocalPos.Y.RawValue = ((pPos.Y.RawValue * polygon->RotCos.RawValue + FP._0_50.RawValue) >> FP._16) - ((pPos.X.RawValue * polygon->RotSin.RawValue + FP._0_50.RawValue) >> FP._16);

        FPVector2 edgeLocalYAxis;
        // edgeLocalYAxis is the direction along the edge in the polygon's frame, from its centre
        // towards its start end: minus the edge's unit direction, rotated by the inverse polygon
        // rotation. edgeLocalXAxis is perpendicular to it.
        edgeLocalYAxis.X.RawValue = ((-edgeNarrow->RotCos.RawValue * polygon->RotCos.RawValue + FP._0_50.RawValue) >> FP._16) - ((edgeNarrow->RotSin.RawValue * polygon->RotSin.RawValue + FP._0_50.RawValue) >> FP._16);
        edgeLocalYAxis.Y.RawValue = ((edgeNarrow->RotCos.RawValue * polygon->RotSin.RawValue + FP._0_50.RawValue) >> FP._16) - ((edgeNarrow->RotSin.RawValue * polygon->RotCos.RawValue + FP._0_50.RawValue) >> FP._16);

        var edgeStart = pLocalPos + edgeLocalYAxis * edgeExtent;
        var edgeEnd = pLocalPos - edgeLocalYAxis * edgeExtent;
        FPVector2 edgeLocalXAxis;
        edgeLocalXAxis = new FPVector2();
        edgeLocalXAxis.X = -edgeLocalYAxis.Y;
        edgeLocalXAxis.Y = edgeLocalYAxis.X;

        // Check if early out possible.
        if (edgeStart.Magnitude > polygon->Radius && edgeEnd.Magnitude > polygon->Radius) {
          // fail
          var cast = FPCollision.LineIntersectsCircle(edgeStart, edgeEnd, FPVector2.Zero, polygon->Radius, true);
          // With both ends outside the polygon's bounding circle and the segment not crossing that
          // circle, there is no contact.
          if (!cast) {
            return false;
          }
        }

        // Extend line
        var edgeStartExtended = edgeStart + edgeLocalYAxis * 2 * polygon->Radius;
        // Extending each end by the polygon's diameter makes the line cross the polygon boundary
        // on both sides whenever the polygon touches the line, so crossings beyond the edge's ends
        // are found too.
        var edgeEndExtended = edgeEnd - edgeLocalYAxis * 2 * polygon->Radius;

        var startOut = false;
        var endOut = false;
        var closestEndNormal = new FPVector2();
        var closestStartNormal = new FPVector2();
        var closestEndIndex = 0;
        var closestStartIndex = 0;
        var closestEndClippedIndex = 0;
        var closestStartClippedIndex = 0;

        // The side runs from vertexPreviousId to vertexNextId; i runs 1..count, so every side is
        // visited once, including the one closing back to vertex 0.
        for (int i = 1, il = polygon->VerticesCount + 1; i < il; ++i) {
          int vertexNextId = i % polygon->VerticesCount;
          int vertexPreviousId = vertexNextId > 0 ? vertexNextId - 1 : polygon->VerticesCount - 1;

          FPVector2 vertexNext = polygon->Vertices[vertexNextId];
          FPVector2 vertexPrevious = polygon->Vertices[vertexPreviousId];

          // Until a contact exists the extended line is used, and afterwards the edge itself, so
          // every later crossing lies on the edge. The walk relies on result starting without
          // contact points, as the callers' cleared results do.
          var edgeStartExtendedCopy = result->ContactPointsCount > 0 ? edgeStart : edgeStartExtended;
          var edgeEndExtendedCopy = result->ContactPointsCount > 0 ? edgeEnd : edgeEndExtended;

          // Skip sides the edge does not cross
          if (!FPCollision.LineIntersectsLine(vertexNext, vertexPrevious, edgeStartExtendedCopy, edgeEndExtendedCopy, out var edgeHit, out var f2)) {
            continue;
          }

          // Check if in range
          if (result->ContactPointsCount > 0 || (edgeHit - pLocalPos).Magnitude <= edgeExtent) {
            // A crossing within the edge's span is a contact, and so is any crossing after the
            // first contact. The quick form stops at the first one.
            if (!detailed) {
              return true;
            }

            var hitLocal = FPVector2.Rotate(edgeHit, polygon->RotSin, polygon->RotCos);
            hitLocal += polygon->Position;

            CollisionResultInfo2D.AddContactPoint(result, hitLocal);

            // The first contact records its side and that side's normal as the candidate normal;
            // the second records the closing side and stops the walk.
            if (result->ContactPointsCount == 1) {
              closestStartNormal = edgeHit;
              closestStartIndex = vertexPreviousId;
              closestStartClippedIndex = vertexNextId;
              result->Normal = polygon->Normals[vertexPreviousId];
            } else {
              closestEndNormal = edgeHit;
              closestEndIndex = vertexPreviousId;
              closestEndClippedIndex = vertexNextId;

              break;
            }

              continue;
          }

          // A crossing beyond the span is stored as the start side while none has been seen, then
          // classified by which end of the edge it lies past.
          if (startOut == false && endOut == false) {
            closestStartNormal = edgeHit;
            closestStartIndex = vertexPreviousId;
            closestStartClippedIndex = vertexNextId;
            result->Normal = polygon->Normals[vertexPreviousId];
          }

          var dotVal = FPVector2.Dot(edgeLocalYAxis, edgeHit - pLocalPos);

          if (dotVal > 0) {
            startOut = true;
          } else {
            endOut = true;
          }

          // Crossings past both ends put the whole edge between two polygon sides, inside the
          // polygon, so the edge's two endpoints become the contacts.
          if (startOut && endOut) {
            closestEndNormal = edgeHit;
            closestEndIndex = vertexPreviousId;
            closestEndClippedIndex = vertexNextId;
            // add start and end normally
            var startPoint = FPVector2.Rotate(edgeStart, polygon->RotSin, polygon->RotCos);
            var endPoint = FPVector2.Rotate(edgeEnd, polygon->RotSin, polygon->RotCos);
            startPoint += polygon->Position;
            endPoint += polygon->Position;
            CollisionResultInfo2D.AddContactPoint(result, startPoint);
            CollisionResultInfo2D.AddContactPoint(result, endPoint);

            break;
          }
        }

        // Without a crossing in the span and without an enclosing pair, the edge misses the
        // polygon.
        if (result->ContactPointsCount == 0) {
          return false;
        }

        // One contact means one edge end lies inside the polygon. pointChoice is the end on the
        // inner side of the crossed side's normal, and the depth starts as its distance behind
        // that side; the neighbouring side and the polygon part next to that end can lower it.
        if (result->ContactPointsCount == 1) {
          var dotVal1 = FPVector2.Dot(edgeLocalYAxis, result->Normal);
          var pointChoice = dotVal1 < 0 ? edgeStart : edgeEnd;

          int prevVertexIndex = closestStartIndex > 0 ? closestStartIndex - 1 : polygon->VerticesCount - 1;

          var closestNormal = pointChoice - closestStartNormal;
          result->Penetration = FPVector2.Dot(-closestNormal, result->Normal);

          var v = new FPVector2();
          v.X = -result->Normal.Y;
          v.Y = result->Normal.X;

          // The sign of the offset along the side decides which neighbouring side and which vertex
          // bound the candidate depths.
          var difDot = FPVector2.Dot(closestNormal, v);

          int clipTargetIndex, clipOtherIndex;
          FPVector2 clipTargetVertex, clipOtherVertex;

          if (difDot > 0) {
            // Go with the start vertex, compute penetration for earlier loaded start index
            clipTargetIndex = closestStartClippedIndex;
            clipOtherIndex = prevVertexIndex;
            clipTargetVertex = closestStartNormal;
            clipOtherVertex = pointChoice;
          } else {
            clipTargetIndex = closestStartIndex;
            clipOtherIndex = closestStartClippedIndex;
            clipTargetVertex = pointChoice;
            clipOtherVertex = closestStartNormal;
          }

          var closeNormal = polygon->Normals[clipOtherIndex];
          var vDot = FPVector2.Dot(polygon->Vertices[clipOtherIndex] - pointChoice, closeNormal);

          // A smaller positive depth behind the other neighbouring side replaces the current one,
          // together with that side's normal.
          if (vDot < result->Penetration && vDot.RawValue > 0) {
            result->Penetration = vDot;
            result->Normal = closeNormal;
          }

          // Passing one index as both bounds makes CalculatePenetrationOnPolygonHalf weigh only
          // the two partial sides meeting at that vertex.
          var minPenetration = CalculatePenetrationOnPolygonHalf(polygon, clipTargetIndex, clipTargetIndex, ref clipTargetVertex, ref clipOtherVertex, ref edgeLocalXAxis, out var foundNormal);

          if (minPenetration < result->Penetration && minPenetration.RawValue > 0) {
            result->Penetration = minPenetration;
            result->Normal = foundNormal;
          }

          if (result->Penetration.RawValue < 0) {
            return false;
          }

          // The inner edge end becomes the second contact, in world space.
          pointChoice = FPVector2.Rotate(pointChoice, polygon->RotSin, polygon->RotCos);
          pointChoice += polygon->Position;

          CollisionResultInfo2D.AddContactPoint(result, pointChoice);

          result->Normal = FPVector2.Rotate(result->Normal, polygon->RotSin, polygon->RotCos);

          Assert.Check(result->ContactPointsCount > 0);

          return true;
        }

        // do a face clip
        if (closestEndClippedIndex == closestStartIndex || closestEndIndex == closestStartClippedIndex) {
          FPVector2 clipVert;
          FPVector2 clipEdgge;
          int targeter;

          // Two contacts on adjacent sides mean the edge cuts off one corner. The depth is that
          // corner vertex's distance from the edge line, and the normal averages the two cut sides
          // weighted by their cut lengths.
          if (closestEndClippedIndex == closestStartIndex) {
            clipVert = closestEndNormal;
            clipEdgge = closestStartNormal;
            targeter = closestEndClippedIndex;
          } else {
            clipVert = closestStartNormal;
            clipEdgge = closestEndNormal;
            targeter = closestStartClippedIndex;
          }

          result->Penetration = CalculatePenetrationOnPolygonHalf(polygon, targeter, targeter, ref clipVert, ref clipEdgge, ref edgeLocalXAxis, out result->Normal);
          result->Normal = FPVector2.Rotate(result->Normal, polygon->RotSin, polygon->RotCos);

          Assert.Check(result->ContactPointsCount > 0);
          Assert.Check(result->Penetration.RawValue >= 0);

          return true;
        }

        // Do a tilted face clip
        {
          // Contacts on non-adjacent sides split the polygon into two halves. Their facing is
          // judged along the blend of the two crossed sides' normals, each facing half is measured
          // with CalculatePenetrationOnPolygonHalf, and the smaller depth wins.
          var commonAxis = (result->Normal + polygon->Normals[closestEndIndex]).Normalized;
          var extendedAxis = polygon->Vertices[closestEndClippedIndex] - polygon->Vertices[closestEndIndex];
          var cast = FPVector2.Dot(extendedAxis, commonAxis);
          int cEnd, cStart;

          result->Penetration = FP.MaxValue;

          // startFacing
          if (cast.RawValue > -FP.EN3.RawValue) {
            cEnd = closestEndClippedIndex;
            cStart = closestStartIndex;

            // Index bounds must not decrease, so the end is raised by the vertex count when it has
            // wrapped; the helper takes indices modulo the count.
            if (cStart < cEnd) {
              cStart += polygon->VerticesCount;
            }
            var pen = CalculatePenetrationOnPolygonHalf(polygon, cEnd, cStart, ref closestEndNormal, ref closestStartNormal, ref edgeLocalXAxis, out var normp);

            if (pen < result->Penetration) {
              result->Penetration = pen;
              result->Normal = normp;
            }
          }

          // endFacing
          if (cast.RawValue < FP.EN3.RawValue) {
            cStart = (closestStartIndex + 1) % polygon->VerticesCount;
            cEnd = closestEndIndex;

            if (cEnd < cStart) {
              cEnd += polygon->VerticesCount;
            }

            var pen = CalculatePenetrationOnPolygonHalf(polygon, cStart, cEnd, ref closestStartNormal, ref closestEndNormal, ref edgeLocalXAxis, out var normp);
            if (pen < result->Penetration) {
              result->Penetration = pen;
              result->Normal = normp;
            }
          }
        }

        result->Normal = FPVector2.Rotate(result->Normal, polygon->RotSin, polygon->RotCos);

        Assert.Check(result->ContactPointsCount > 0);
        Assert.Check(result->Penetration.RawValue >= 0);

        return true;
      }

      /// <summary>
      /// Walks the vertices from initVertex to endVertexUnclamped, taken modulo the count, and
      /// returns the greatest distance of any of them from the edge line through cp1, measured
      /// along edgeNormal. avgNormal sums side normals weighted by side lengths, with the side
      /// before initVertex counted only from cp1 and the last side only to cp2.
      /// </summary>
      private static unsafe FP CalculatePenetrationOnPolygonHalf(NarrowChecks.PolygonPolygon.Polygon* polygon, int initVertex, int endVertexUnclamped, ref FPVector2 cp1, ref FPVector2 cp2, ref FPVector2 edgeNormal, out FPVector2 avgNormal) {
        Assert.Check(endVertexUnclamped >= initVertex);
        FP maximum = FP._0;

        var previousIndex = initVertex > 0 ? initVertex - 1 : polygon->VerticesCount - 1;
        // Partial weight of the side entering initVertex, measured from the crossing cp1.
        avgNormal = polygon->Normals[previousIndex] * (polygon->Vertices[initVertex] - cp1).Magnitude;

        for (var i = initVertex; i <= endVertexUnclamped; ++i) {
          var ind = i % polygon->VerticesCount;
          var cp = polygon->Vertices[ind];
          var cp3 = i == endVertexUnclamped ? cp2 : polygon->Vertices[(ind + 1) % polygon->VerticesCount];

          avgNormal = avgNormal + polygon->Normals[ind] * (cp - cp3).Magnitude;
          var dot = FPMath.Abs(FPVector2.Dot(cp - cp1, edgeNormal));

          if (dot > maximum) {
            maximum = dot;
          }
        }

        avgNormal = avgNormal.Normalized;
        return maximum;
      }
    }

    /// <summary>
    /// Tests two convex polygons by separating axes on each polygon's side normals, then clips a
    /// reference face against an incident face for up to two contacts. The normal is the reference
    /// face's outward normal, negated when the reference is B, so it runs from A to B.
    /// </summary>
    public static class PolygonPolygon {

      private const Int64 RAW_0_95 = 62259; // raw value for 0.95f
      private const Int64 RAW_0_01 = 655; // raw value for 0.01f

      public static unsafe Boolean Check(Polygon* a, Polygon* b, Boolean detailed, CollisionResultInfo2D* result) {
        // circle test
        var intersects = FPCollision.CircleIntersectsCircle(a->Position, a->Radius, b->Position, b->Radius);

        // Bounding circles that are apart rule out any overlap cheaply.
        if (intersects == false) {
          return false;
        }

        // The greatest separation of B from A's sides. Zero or positive means a separating side
        // exists, with touching counted as separated.
        long penAB = FindAxisLeastPenetration(out var faceA, a, b);
        if (penAB >= 0) {
          return false;
        }

        long penBA = FindAxisLeastPenetration(out var faceB, b, a);
        if (penBA >= 0) {
          return false;
        }

        Polygon* referenceShape;
        Polygon* incidentShape;
        Int32 referenceIndex;
        Boolean flip;

        // A's face is the reference unless B's is clearly better: A wins when penAB >= 0.95·penBA
        // + 0.01·penAB. Both are negative; penAB −0.5 and penBA −1 give −0.5 >= −0.955, keeping A,
        // while equal values of −1 give −1 >= −0.96, which is false and picks B.
        if (penAB >= ((penBA * RAW_0_95 + FP._0_50.RawValue) >> FP._16) + ((penAB * RAW_0_01 + FP._0_50.RawValue) >> FP._16)) {
          referenceShape = a;
          incidentShape = b;
          referenceIndex = faceA;
          flip = false;
        } else {
          referenceShape = b;
          incidentShape = a;
          referenceIndex = faceB;
          flip = true;
        }

        // Two world-space points of the incident face, clipped in place below.
        var pSource = stackalloc Byte[2 * sizeof(FPVector2)];
        var incidentFace = (FPVector2*) pSource;

        FindIncidentFace(incidentFace, referenceShape, incidentShape, referenceIndex);

        var v11Ptr = referenceShape->Vertices;

        var v11Base = v11Ptr[referenceIndex];
        // The reference face runs from vertex referenceIndex to the next, wrapping to 0; both ends
        // go to world space.
        referenceIndex = referenceIndex + 1 == referenceShape->VerticesCount ? 0 : referenceIndex + 1;
        var v12Base = v11Ptr[referenceIndex];

        var v11 = v11Base;
        v11.X.RawValue = ((v11Base.X.RawValue * referenceShape->RotCos.RawValue + FP._0_50.RawValue) >> FP._16) - ((v11Base.Y.RawValue * referenceShape->RotSin.RawValue + FP._0_50.RawValue) >> FP._16);
        v11.Y.RawValue = ((v11Base.X.RawValue * referenceShape->RotSin.RawValue + FP._0_50.RawValue) >> FP._16) + ((v11Base.Y.RawValue * referenceShape->RotCos.RawValue + FP._0_50.RawValue) >> FP._16);
        v11.X.RawValue += referenceShape->Position.X.RawValue;
        v11.Y.RawValue += referenceShape->Position.Y.RawValue;

        var v12 = v12Base;
        v12.X.RawValue = ((v12Base.X.RawValue * referenceShape->RotCos.RawValue + FP._0_50.RawValue) >> FP._16) - ((v12Base.Y.RawValue * referenceShape->RotSin.RawValue + FP._0_50.RawValue) >> FP._16);
        v12.Y.RawValue = ((v12Base.X.RawValue * referenceShape->RotSin.RawValue + FP._0_50.RawValue) >> FP._16) + ((v12Base.Y.RawValue * referenceShape->RotCos.RawValue + FP._0_50.RawValue) >> FP._16);
        v12.X.RawValue += referenceShape->Position.X.RawValue;
        v12.Y.RawValue += referenceShape->Position.Y.RawValue;

        var edge1 = new FPVector2();
        edge1.X.RawValue = v12.X.RawValue - v11.X.RawValue;
        edge1.Y.RawValue = v12.Y.RawValue - v11.Y.RawValue;
        edge1 = FPVector2.Normalize(edge1);

        var normal = new FPVector2();
        normal.X.RawValue = edge1.Y.RawValue;
        // The edge direction turned a quarter clockwise; for the box vertex order built by Set,
        // this matches the stored outward normals.
        normal.Y.RawValue = -edge1.X.RawValue;

        // Side planes at the reference face's ends: negEdge with negSide keeps points not before
        // v11 along the edge, and edge1 with posSide keeps points not past v12.
        var negSide = -(((edge1.X.RawValue * v11.X.RawValue + FP._0_50.RawValue) >> FP._16) + ((edge1.Y.RawValue * v11.Y.RawValue + FP._0_50.RawValue) >> FP._16));
        var posSide = ((edge1.X.RawValue * v12.X.RawValue + FP._0_50.RawValue) >> FP._16) + ((edge1.Y.RawValue * v12.Y.RawValue + FP._0_50.RawValue) >> FP._16);

        var negEdge = new FPVector2();
        negEdge.X.RawValue = -edge1.X.RawValue;
        negEdge.Y.RawValue = -edge1.Y.RawValue;

        // Fewer than two points left after clipping means the incident face misses the reference
        // face's span.
        if (Clip(ref negEdge, negSide, incidentFace) < 2) {
          return false;
        }

        if (Clip(ref edge1, posSide, incidentFace) < 2) {
          return false;
        }

        if (detailed) {
          // Offset of the reference face along its normal; a point's sep is how far it lies behind
          // the face.
          var sepNormal = ((normal.X.RawValue * v11.X.RawValue + FP._0_50.RawValue) >> FP._16) + ((normal.Y.RawValue * v11.Y.RawValue + FP._0_50.RawValue) >> FP._16);

          if (flip) {
            result->Normal.X.RawValue = -normal.X.RawValue;
            result->Normal.Y.RawValue = -normal.Y.RawValue;
          } else {
            result->Normal = normal;
          }

          var pAmount = 0;
          var sep = sepNormal - (((normal.X.RawValue * incidentFace->X.RawValue + FP._0_50.RawValue) >> FP._16)
            + ((normal.Y.RawValue * incidentFace->Y.RawValue + FP._0_50.RawValue) >> FP._16));

          // Only points behind the reference face are contacts. The penetration is their average
          // depth, divided only once the second point is kept.
          if (sep >= 0) {
            CollisionResultInfo2D.AddContactPoint(result, *incidentFace);
            result->Penetration.RawValue = sep;
            pAmount++;
          }

          sep = sepNormal - (((normal.X.RawValue * incidentFace[1].X.RawValue + FP._0_50.RawValue) >> FP._16)
            + ((normal.Y.RawValue * incidentFace[1].Y.RawValue + FP._0_50.RawValue) >> FP._16));

          if (sep >= 0) {
            CollisionResultInfo2D.AddContactPoint(result, incidentFace[1]);
            result->Penetration.RawValue += sep;
            pAmount++;
            result->Penetration.RawValue /= pAmount;
          }

          if (result->ContactPointsCount <= 0) {
            // Collisions can happen on clip intersection, but they're not valid
            return false;
          }

          Assert.Check(result->ContactPointsCount > 0);
          Assert.Check(result->Penetration.RawValue >= 0);
        }

        return true;
      }

      /// <summary>
      /// For each side of a, takes its normal to world and then into b's frame, finds b's support
      /// vertex farthest against that normal, and measures its signed distance from the side.
      /// Returns the greatest such distance and its side; a negative result means every side has
      /// part of b behind it.
      /// </summary>
      private static unsafe Int64 FindAxisLeastPenetration(out Int32 faceIndex, Polygon* a, Polygon* b) {
        var bestDistance = FP.MinValue.RawValue;
        var bestIndex = 0;

        FPVector2* aVerticesPtr = a->Vertices;
        FPVector2* aNormalsPtr = a->Normals;

        var aSin = a->RotSin.RawValue;
        var aCos = a->RotCos.RawValue;

        FPVector2* bVerticesPtr = b->Vertices;

        var bSin = b->RotSin.RawValue;
        var bCos = b->RotCos.RawValue;

        for (int i = a->VerticesCount - 1; i >= 0; --i) {
          var normal = aNormalsPtr[i];
          var ax = normal;

          ax.X.RawValue = ((normal.X.RawValue * aCos + FP._0_50.RawValue) >> FP._16) - ((normal.Y.RawValue * aSin + FP._0_50.RawValue) >> FP._16);
          ax.Y.RawValue = ((normal.X.RawValue * aSin + FP._0_50.RawValue) >> FP._16) + ((normal.Y.RawValue * aCos + FP._0_50.RawValue) >> FP._16);

          var wx = ax;

          wx.X.RawValue = ((ax.X.RawValue * bCos + FP._0_50.RawValue) >> FP._16) + ((ax.Y.RawValue * bSin + FP._0_50.RawValue) >> FP._16);
          wx.Y.RawValue = ((ax.Y.RawValue * bCos + FP._0_50.RawValue) >> FP._16) - ((ax.X.RawValue * bSin + FP._0_50.RawValue) >> FP._16);

          var nwx = new FPVector2();
          nwx.X.RawValue = -wx.X.RawValue;
          nwx.Y.RawValue = -wx.Y.RawValue;

          // Support point: b's vertex with the greatest projection on the reversed normal, the
          // deepest one towards a's side.
          var bestVertexDistance = FP.MinValue.RawValue;
          var bestVertex = new FPVector2();

          for (int ibVert = b->VerticesCount - 1; ibVert >= 0; --ibVert) {
            var vertex = bVerticesPtr[ibVert];
            var distance = ((vertex.X.RawValue * nwx.X.RawValue + FP._0_50.RawValue) >> FP._16) + ((vertex.Y.RawValue * nwx.Y.RawValue + FP._0_50.RawValue) >> FP._16);

            if (distance > bestVertexDistance) {
              bestVertex = vertex;
              bestVertexDistance = distance;
            }
          }

          var tVertex = aVerticesPtr[i];
          var localVertex = tVertex;

          // a's vertex i goes to world, is offset by the position difference, then goes into b's
          // frame, so both points share b's frame.
          localVertex.X.RawValue = ((tVertex.X.RawValue * aCos + FP._0_50.RawValue) >> FP._16) - ((tVertex.Y.RawValue * aSin + FP._0_50.RawValue) >> FP._16);
          localVertex.Y.RawValue = ((tVertex.X.RawValue * aSin + FP._0_50.RawValue) >> FP._16) + ((tVertex.Y.RawValue * aCos + FP._0_50.RawValue) >> FP._16);

          localVertex.X.RawValue = localVertex.X.RawValue + a->Position.X.RawValue - b->Position.X.RawValue;
          localVertex.Y.RawValue = localVertex.Y.RawValue + a->Position.Y.RawValue - b->Position.Y.RawValue;

          tVertex = localVertex;

          localVertex.X.RawValue = ((tVertex.X.RawValue * bCos + FP._0_50.RawValue) >> FP._16) + ((tVertex.Y.RawValue * bSin + FP._0_50.RawValue) >> FP._16);
          localVertex.Y.RawValue = ((tVertex.Y.RawValue * bCos + FP._0_50.RawValue) >> FP._16) - ((tVertex.X.RawValue * bSin + FP._0_50.RawValue) >> FP._16);

          var actualvert = new FPVector2();
          actualvert.X.RawValue = bestVertex.X.RawValue - localVertex.X.RawValue;
          actualvert.Y.RawValue = bestVertex.Y.RawValue - localVertex.Y.RawValue;

          var nv = ((wx.X.RawValue * actualvert.X.RawValue + FP._0_50.RawValue) >> FP._16) + ((wx.Y.RawValue * actualvert.Y.RawValue + FP._0_50.RawValue) >> FP._16);

          // Iterating downwards with a strict comparison keeps the highest index among equal
          // separations.
          if (nv > bestDistance) {
            bestDistance = nv;
            bestIndex = i;
          }
        }

        faceIndex = bestIndex;
        return bestDistance;
      }

      /// <summary>
      /// Chooses the incident polygon's side whose normal is most opposed to the reference normal,
      /// and writes its two endpoints in world space to v[0] and v[1].
      /// </summary>
      private static unsafe void FindIncidentFace(FPVector2* v, Polygon* refPoly, Polygon* incPoly, Int32 referenceIndex) {
        Assert.Check(referenceIndex < refPoly->NormalsCount);

        var refNormals = refPoly->Normals;
        var incNormals = incPoly->Normals;

        var verticesPtr = incPoly->Vertices;

        var sin = incPoly->RotSin.RawValue;
        var cos = incPoly->RotCos.RawValue;

        var referenceNormal = refNormals[referenceIndex];
        var ax = referenceNormal;

        ax.X.RawValue = ((referenceNormal.X.RawValue * refPoly->RotCos.RawValue + FP._0_50.RawValue) >> FP._16) - ((referenceNormal.Y.RawValue * refPoly->RotSin.RawValue + FP._0_50.RawValue) >> FP._16);
        ax.Y.RawValue = ((referenceNormal.X.RawValue * refPoly->RotSin.RawValue + FP._0_50.RawValue) >> FP._16) + ((referenceNormal.Y.RawValue * refPoly->RotCos.RawValue + FP._0_50.RawValue) >> FP._16);

        var tAx = ax;

        // The reference normal goes to world, then into the incident polygon's frame, for
        // comparison with its stored normals.
        ax.X.RawValue = ((tAx.X.RawValue * cos + FP._0_50.RawValue) >> FP._16) + ((tAx.Y.RawValue * sin + FP._0_50.RawValue) >> FP._16);
        ax.Y.RawValue = ((tAx.Y.RawValue * cos + FP._0_50.RawValue) >> FP._16) - ((tAx.X.RawValue * sin + FP._0_50.RawValue) >> FP._16);

        var incidentFace = 0;
        var minDot = FP.MaxValue.RawValue;

        for (int i = incPoly->VerticesCount - 1; i >= 0; --i) {
          var normal = incNormals[i];

          var dot = ((ax.X.RawValue * normal.X.RawValue + FP._0_50.RawValue) >> FP._16) + ((ax.Y.RawValue * normal.Y.RawValue + FP._0_50.RawValue) >> FP._16);
          if (dot < minDot) {
            minDot = dot;
            incidentFace = i;
          }
        }

        var aPtr = verticesPtr[incidentFace];

        var a = aPtr;
        a.X.RawValue = ((aPtr.X.RawValue * cos + FP._0_50.RawValue) >> FP._16) - ((aPtr.Y.RawValue * sin + FP._0_50.RawValue) >> FP._16) + incPoly->Position.X.RawValue;
        a.Y.RawValue = ((aPtr.X.RawValue * sin + FP._0_50.RawValue) >> FP._16) + ((aPtr.Y.RawValue * cos + FP._0_50.RawValue) >> FP._16) + incPoly->Position.Y.RawValue;

        *v = a;

        incidentFace = incidentFace + 1 >= incPoly->VerticesCount ? 0 : incidentFace + 1;
        var bPtr = verticesPtr[incidentFace];

        var b = bPtr;
        b.X.RawValue = ((bPtr.X.RawValue * cos + FP._0_50.RawValue) >> FP._16) - ((bPtr.Y.RawValue * sin + FP._0_50.RawValue) >> FP._16) + incPoly->Position.X.RawValue;
        b.Y.RawValue = ((bPtr.X.RawValue * sin + FP._0_50.RawValue) >> FP._16) + ((bPtr.Y.RawValue * cos + FP._0_50.RawValue) >> FP._16) + incPoly->Position.Y.RawValue;

        v[1] = b;
      }

      /// <summary>
      /// Clips the two-point face in place against the half-plane n·p &lt;= c and returns how many
      /// points remain. Example: n (1, 0), c 1 and face (0, 0), (2, 0): d1 −1 and d2 1, so (0, 0)
      /// is kept, the crossing at dV 0.5 gives (1, 0), and 2 is returned.
      /// </summary>
      private static unsafe Int32 Clip(ref FPVector2 n, Int64 c, FPVector2* face) {
        var sp = 0;

        var pSource = stackalloc Byte[2 * sizeof(FPVector2)];
        var outList = (FPVector2*) pSource;

        // outList starts as the face, so slots not overwritten keep their old values; with no
        // point kept the face is unchanged, and a return of 0 makes the caller reject.
        outList[0] = face[0];
        outList[1] = face[1];

        // Retrieve distances from each endpoint to the line
        // d = ax + by - c
        var d1 = ((n.X.RawValue * face[0].X.RawValue + FP._0_50.RawValue) >> FP._16) + ((n.Y.RawValue * face[0].Y.RawValue + FP._0_50.RawValue) >> FP._16) - c;
        var d2 = ((n.X.RawValue * face[1].X.RawValue + FP._0_50.RawValue) >> FP._16) + ((n.Y.RawValue * face[1].Y.RawValue + FP._0_50.RawValue) >> FP._16) - c;

        // If negative (in front of plane, keep them)
        // '' 0 is NOT in front of the plane
        if (d1 <= 0) outList[sp++] = face[0];
        // A point exactly on the plane has d = 0 and is kept.
        if (d2 <= 0) outList[sp++] = face[1];

        // If d1 and d2 are of opposite signs
        if (((d1 * d2 + FP._0_50.RawValue) >> FP._16) < 0) {
          // Clip Edges
          var edgeStart = face[0];
          var edgeEnd = face[1];

          // Find the collision point on the line
          // Referenced from Real-Time Collision Detection
          var dV = (d1 << FP._16) / (d1 - d2);

          // The crossing is edgeStart + dV·(edgeEnd − edgeStart), where dV = d1 / (d1 − d2) lies
          // between 0 and 1 because the signs differ.
          var vec = new FPVector2();

          vec.X.RawValue = ((edgeEnd.X.RawValue - edgeStart.X.RawValue) * dV + FP._0_50.RawValue) >> FP._16;
          vec.Y.RawValue = ((edgeEnd.Y.RawValue - edgeStart.Y.RawValue) * dV + FP._0_50.RawValue) >> FP._16;

          vec.X.RawValue = vec.X.RawValue + edgeStart.X.RawValue;
          vec.Y.RawValue = vec.Y.RawValue + edgeStart.Y.RawValue;

          outList[sp] = vec;
          sp++;
        }

        // Assign our new converted values
        face[0] = outList[0];
        face[1] = outList[1];
        // Keeping both points and also crossing cannot occur together, so three points are not
        // expected.
        Assert.Check(sp != 3);

        return sp;
      }

      /// <summary>
      /// A placed convex polygon. Vertices and Normals are local-frame arrays owned elsewhere, with
      /// Normals[i] the outward normal of the side from vertex i to vertex i+1. Position, RotSin
      /// and RotCos place them, and Radius bounds the shape for the early circle test.
      /// </summary>
      public struct Polygon {
        public FPVector2 Position;
        public FP Radius;

        public unsafe FPVector2* Vertices;
        public unsafe FPVector2* Normals;

        public Int32 VerticesCount;
        public Int32 NormalsCount;

        public FP RotSin;
        public FP RotCos;

        /// <summary>
        /// Position is the transform position plus the asset centroid.
        /// </summary>
        public unsafe void Set(ref PolygonCollider polygonAsset, Transform2D* transform) {
          Normals = polygonAsset.RuntimeData.NormalsBuffer;
          Vertices = polygonAsset.RuntimeData.VerticesBuffer;

          NormalsCount = polygonAsset.Normals.Length;
          VerticesCount = polygonAsset.Vertices.Length;

          Position = transform->Position + polygonAsset.Centroid;
          Radius = polygonAsset.Radius;

          FPMath.SinCos(transform->Rotation, out RotSin, out RotCos);
        }

        public unsafe void Set(FrameThreadSafe frame, Shape2D.BoxShape boxShape, Transform2D* transform) {
          Radius = boxShape.Extents.Magnitude;
          NormalsCount = 4;
          VerticesCount = 4;

          // Box vertices live in the current thread's scene buffer, so each box conversion
          // overwrites the previous one on that thread.
          var tls = frame.Context.Physics2D._scene->GetTLS(frame.Thread);

          Vertices = tls->BoxVertices;
          Normals = tls->BoxNormals;

          var box = new NarrowChecks.BoxBox.OOBB();

          box.Set(boxShape.Extents);

          *Vertices = box.UL;
          // The order UL, LL, LR, UR runs counterclockwise, with normals Left, Down, Right, Up, so
          // Normals[i] faces out of the side from vertex i to i+1.
          Vertices[1] = box.LL;
          Vertices[2] = box.LR;
          Vertices[3] = box.UR;

          *Normals = FPVector2.Left;
          Normals[1] = FPVector2.Down;
          Normals[2] = FPVector2.Right;
          Normals[3] = FPVector2.Up;

          Position = transform->Position;
          FPMath.SinCos(transform->Rotation, out RotSin, out RotCos);
        }

        public unsafe void Set(FrameThreadSafe frame, Entry2D* entry) {
          var shape = entry->Shape;

          switch (shape->_type) {
            case Shape2DType.Polygon:
              Vertices = entry->Polygon.Vertices;
              Normals = entry->Polygon.Normals;
              // Radius is the shape's broad-phase radius, used by PolygonPolygon's circle test.
              Radius = entry->Shape->Polygon._broadRadius;
              VerticesCount = entry->Polygon.VerticesCount;
              NormalsCount = entry->Polygon.NormalsCount;
              break;

            case Shape2DType.Box:
              Radius = shape->BroadRadius;
              NormalsCount = 4;
              VerticesCount = 4;

              var tls = frame.Context.Physics2D._scene->GetTLS(frame.Thread);

              Vertices = tls->BoxVertices;
              Normals = tls->BoxNormals;

              var box = new NarrowChecks.BoxBox.OOBB();

              box.Set(shape->Box.Extents);

              *Vertices = box.UL;
              Vertices[1] = box.LL;
              Vertices[2] = box.LR;
              Vertices[3] = box.UR;

              *Normals = FPVector2.Left;
              Normals[1] = FPVector2.Down;
              Normals[2] = FPVector2.Right;
              Normals[3] = FPVector2.Up;
              break;

            default:
              // Other shape types return at once, leaving the struct as it was, with no position
              // or rotation set.
              return;
          }

          // Placement comes from the entry's narrow data; CreatePolygon overwrites it with the
          // narrow data it is given.
          Position = entry->Narrow.Position;
          RotSin = entry->Narrow.RotSin;
          RotCos = entry->Narrow.RotCos;
        }
      }
    }
  }
}
