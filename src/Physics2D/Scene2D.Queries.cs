namespace Quantum.Physics2D
{
	using System;
	using System.Runtime.CompilerServices;
	using System.Threading;
	using Photon.Deterministic;
	using Quantum.Core;
	using static PhysicsCommon;

	/// <summary>
	/// The queries of the 2D scene: immediate linecasts, shape casts and overlaps, the broad-phase
	/// queries added before a step and resolved by its query tasks, and the detailed overlap check
	/// of a shape against the collider of a hit.
	/// <para>Immediate queries test the static entries of the scene and the dynamic colliders of
	/// the frame as they are at the call (the scene's dynamic entries are built by a step and
	/// cleared when the next frame begins). Broad-phase queries get an entry between the static
	/// and the dynamic entries; the query pre-step puts it into the buckets under the query index
	/// flagged with <see cref="Radix.EndPoint.QUERY_FLAG"/>, the broad phase lists its candidates
	/// per bucket in <c>_queriesPerBucketManifolds[bucket * _queriesCount + query]</c>, and
	/// <see cref="Task_QueryResolve"/> tests them.</para>
	/// </summary>
	internal unsafe partial struct Scene2D
	{
		// Immediate queries --------------------------------------------------------------------------

		internal static void Linecast(FrameThreadSafe frame, Scene2D* scene, HitCollection* hits, FPVector2* start, FPVector2* end,
		                              bool firstHitOnly, int layerMask, QueryOptions options, FP vPos, FP vHeight)
		{
			AssertLineSquaredMagnitudeInUsableRange(*start, *end);

			Query2D query = default;
			InitQuery(&query, QueryType.Linecast, firstHitOnly, layerMask, options, vPos, vHeight);
			query.Parameters.Linecast.Start = *start;
			query.Parameters.Linecast.End = *end;

			Entry2D* qEntry = &scene->GetTLS(frame.Thread)->Entry;
			InitLinecastEntry(&query, qEntry);
			ResolveQuery(frame, scene, hits, &query, qEntry);
		}

		internal static void ShapeCast(FrameThreadSafe frame, Scene2D* scene, HitCollection* hits, FPVector2* start, FP rotation,
		                               Shape2D* shape, FPVector2* translation, bool firstHitOnly, int layerMask, QueryOptions options,
		                               FP vPos, FP vHeight)
		{
			Query2D query = default;
			InitQuery(&query, QueryType.ShapeCast, firstHitOnly, layerMask, options, vPos, vHeight);
			query.Parameters.ShapeCast.Transform = new Transform2D { Position = *start, Rotation = rotation };
			query.Parameters.ShapeCast.Translation = *translation;

			Entry2D* qEntry = &scene->GetTLS(frame.Thread)->Entry;
			if (shape->_type == Shape2DType.Compound)
			{
				// Every leaf is cast on its own through the same query entry.
				CompoundShapeCast(frame, scene, &query, qEntry, hits, shape);
				return;
			}

			query.Parameters.ShapeCast.Shape = *shape;
			InitShapeCastEntry(frame, scene, &query, &query.Parameters.ShapeCast.Shape, qEntry);
			ResolveQuery(frame, scene, hits, &query, qEntry);
		}

		internal static void OverlapShape(FrameThreadSafe frame, Scene2D* scene, HitCollection* hits, FPVector2* position, FP rotation,
		                                  Shape2D* shape, int layerMask, QueryOptions options, FP vPos, FP vHeight)
		{
			Query2D query = default;
			InitQuery(&query, QueryType.ShapeOverlap, false, layerMask, options, vPos, vHeight);
			query.Parameters.ShapeOverlap.Transform = new Transform2D { Position = *position, Rotation = rotation };

			Entry2D* qEntry = &scene->GetTLS(frame.Thread)->Entry;
			if (shape->_type == Shape2DType.Compound)
			{
				OverlapCompoundShape(frame, scene, &query, qEntry, hits, shape);
				return;
			}

			query.Parameters.ShapeOverlap.Shape = *shape;
			InitShapeOverlapEntry(frame, scene, &query, &query.Parameters.ShapeOverlap.Shape, qEntry);
			ResolveQuery(frame, scene, hits, &query, qEntry);
		}

		/// <summary>
		/// Detailed overlap of a shape at a transform with the collider of a hit (a static collider
		/// of the current map or a dynamic collider, or one shape of its compound). On overlap, a copy
		/// of the hit with the contact point, the normal (pointing from the collider to the shape)
		/// and the penetration is added to hits. A compound shape is checked leaf by leaf.
		/// </summary>
		internal static bool CheckOverlap(FrameThreadSafe frame, Scene2D* scene, HitCollection* hits, Shape2D* shape, Transform2D* transform, Hit* hit)
		{
			Entry2D colliderEntry = default;
			if (TryGetHitEntry(frame, scene, hit, &colliderEntry) == false)
			{
				return false;
			}

			Query2D query = default;
			InitQuery(&query, QueryType.ShapeOverlap, false, -1, QueryOptions.HitAll | QueryOptions.ComputeDetailedInfo, default, default);
			query.Parameters.ShapeOverlap.Transform = *transform;

			return CheckOverlapShape(frame, scene, hits, &query, shape, &colliderEntry, hit);
		}

		private static bool CheckOverlapShape(FrameThreadSafe frame, Scene2D* scene, HitCollection* hits, Query2D* query, Shape2D* shape, Entry2D* colliderEntry, Hit* hit)
		{
			if (shape->_type == Shape2DType.Compound)
			{
				bool any = false;
				if (shape->Compound.GetShapes((FrameBase) frame, out Shape2D* shapes, out int count))
				{
					for (int i = 0; i < count; i++)
					{
						any |= CheckOverlapShape(frame, scene, hits, query, shapes + i, colliderEntry, hit);
					}
				}
				return any;
			}

			Entry2D* qEntry = &scene->GetTLS(frame.Thread)->Entry;
			InitShapeOverlapEntry(frame, scene, query, shape, qEntry);

			CollisionResultInfo2D result = default;
			if (NarrowChecks.CheckShapes(frame, colliderEntry, &colliderEntry->Narrow, qEntry, &qEntry->Narrow, true, &result) == false || result.ContactPointsCount == 0)
			{
				return false;
			}

			Hit detailed = *hit;
			CollisionResultInfo2D.UpdateHitWithResult(&result, ref detailed);
			hits->Add(detailed, frame.Context);
			return true;
		}

		// Query entries ------------------------------------------------------------------------------

		private static void InitQuery(Query2D* query, QueryType type, bool firstHitOnly, int layerMask, QueryOptions options, FP vPos, FP vHeight)
		{
			query->Type = type;
			query->Options = options;
			query->Flags = default;
			query->FirstHitOnly = firstHitOnly;
			query->LayerMask = layerMask;
			query->VPositionRaw = vPos.RawValue;
			query->VHeightRaw = vHeight.RawValue;
			query->EntryIndex = -1;
			query->NextInCompound = 0;
		}

		/// <summary>
		/// Resets what a query entry shares with collider entries: it has no entity, collider,
		/// body or static collider, and it is not part of a compound.
		/// </summary>
		private static void ResetQueryEntry(Entry2D* qEntry)
		{
			qEntry->Ignore = false;
			qEntry->HasDynamicBody = false;
			qEntry->Ref = default;
			qEntry->StaticColliderIndex = -1;
			qEntry->CompoundRootIndex = -1;
			qEntry->Collider = null;
			qEntry->Body = null;
			qEntry->Transform2DVertical = null;
			qEntry->Callbacks = null;
			qEntry->Polygon = default;
		}

		/// <summary>
		/// A linecast entry has no shape; its narrow position is the start of the segment and its
		/// bounds enclose the segment.
		/// </summary>
		private static void InitLinecastEntry(Query2D* query, Entry2D* qEntry)
		{
			ResetQueryEntry(qEntry);
			qEntry->Shape = null;
			qEntry->Transform2D = null;

			FPVector2 start = query->Parameters.Linecast.Start;
			FPVector2 end = query->Parameters.Linecast.End;
			qEntry->Narrow.Position = start;
			qEntry->Narrow.RotSin = default;
			qEntry->Narrow.RotCos = FP._1;

			qEntry->AABB.MinX = ClampRaw(Math.Min(start.X.RawValue, end.X.RawValue));
			qEntry->AABB.MaxX = ClampRaw(Math.Max(start.X.RawValue, end.X.RawValue));
			qEntry->AABB.MinY = ClampRaw(Math.Min(start.Y.RawValue, end.Y.RawValue));
			qEntry->AABB.MaxY = ClampRaw(Math.Max(start.Y.RawValue, end.Y.RawValue));
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		private static int ClampRaw(long raw)
		{
			return (int) Math.Clamp(raw, Int32.MinValue, Int32.MaxValue);
		}

		/// <summary>
		/// Sets the entry of a shape cast up at the start pose of the cast; its bounds enclose the
		/// shape at the start and at the end of the translation.
		/// </summary>
		private static void InitShapeCastEntry(FrameThreadSafe frame, Scene2D* scene, Query2D* query, Shape2D* shape, Entry2D* qEntry)
		{
			Assert.Check(shape->_type != Shape2DType.Compound);

			ResetQueryEntry(qEntry);
			qEntry->Shape = shape;
			qEntry->Transform2D = &query->Parameters.ShapeCast.Transform;
			InitShapeData(frame, qEntry);
			ComputeAabb(qEntry, &qEntry->AABB);
			ExtendAabb(&qEntry->AABB, query->Parameters.ShapeCast.Translation);
		}

		/// <summary>
		/// Sets the entry of a shape overlap up at the pose of the query.
		/// </summary>
		private static void InitShapeOverlapEntry(FrameThreadSafe frame, Scene2D* scene, Query2D* query, Shape2D* shape, Entry2D* qEntry)
		{
			Assert.Check(shape->_type != Shape2DType.Compound);

			ResetQueryEntry(qEntry);
			qEntry->Shape = shape;
			qEntry->Transform2D = &query->Parameters.ShapeOverlap.Transform;
			InitShapeData(frame, qEntry);
			ComputeAabb(qEntry, &qEntry->AABB);
		}

		/// <summary>
		/// Narrow data of the entry's shape at its transform and, for a polygon, the vertices and
		/// normals of its asset.
		/// </summary>
		private static void InitShapeData(FrameThreadSafe frame, Entry2D* entry)
		{
			UpdateNarrow(entry);

			Shape2D* shape = entry->Shape;
			if (shape->_type == Shape2DType.Polygon)
			{
				PolygonCollider polygon = frame.FindAsset<PolygonCollider>(shape->Polygon.AssetRef.Id);
				Assert.Check(AssetObjectUtils.IsNotNull(polygon), "Polygon collider asset not found: {0}", shape->Polygon.AssetRef);
				entry->Polygon.Init(polygon);
			}
		}

		/// <summary>
		/// Sets a temporary entry up for a collider of the frame (or one leaf shape of its compound).
		/// </summary>
		private static void InitColliderEntry(FrameThreadSafe frame, Entry2D* entry, EntityRef entity, Transform2D* transform,
		                                      Transform2DVertical* transformVertical, PhysicsCollider2D* collider, PhysicsBody2D* body,
		                                      Shape2D* shape, int offsetInCompound)
		{
			*entry = default;
			entry->Ref = entity;
			entry->StaticColliderIndex = -1;
			entry->Transform2D = transform;
			entry->Transform2DVertical = transformVertical;
			entry->Collider = collider;
			entry->Body = body;
			entry->HasDynamicBody = IsSolverBody(body);
			entry->Shape = shape;

			// A leaf of a compound sits offsetInCompound entries after its root.
			if (offsetInCompound > 0)
			{
				entry->CompoundRootIndex = 0;
				entry->Index = offsetInCompound;
			}
			else
			{
				entry->CompoundRootIndex = -1;
			}

			InitShapeData(frame, entry);
		}

		// Resolution --------------------------------------------------------------------------------

		/// <summary>
		/// Resolves a query against the whole scene: the enabled static colliders of the current map
		/// and the enabled colliders of the frame's entities, each filtered by layer mask, query
		/// options and vertical range.
		/// </summary>
		private static void ResolveQuery(FrameThreadSafe frame, Scene2D* scene, HitCollection* hits, Query2D* query, Entry2D* qEntry)
		{
			int hitsStart = hits->Count;
			QueryOptions options = query->Options;

			if ((options & QueryOptions.HitStatics) != 0)
			{
				for (int staticIdx = 0; staticIdx < scene->_staticComponentsCount; staticIdx++)
				{
					Entry2D* entry = scene->_entries + staticIdx;
					if (AcceptsStatic(frame, scene, query, entry))
					{
						ResolveCandidate(frame, scene, hits, query, qEntry, entry, hitsStart);
					}
				}
			}

			if ((options & (QueryOptions.HitDynamics | QueryOptions.HitKinematics)) == 0)
			{
				return;
			}

			Entry2D colliderEntry;
			ComponentBlockIterator<PhysicsCollider2D> colliders = frame.GetComponentBlockIterator<PhysicsCollider2D>();
			while (colliders.Next(out EntityRef entity, out PhysicsCollider2D* collider))
			{
				if (collider->Enabled == false || frame.TryGetPointer(entity, out Transform2D* transform) == false)
				{
					continue;
				}

				frame.TryGetPointer(entity, out PhysicsBody2D* body);
				frame.TryGetPointer(entity, out Transform2DVertical* transformVertical);
				if (AcceptsCollider(scene, query, collider, IsSolverBody(body), transformVertical) == false)
				{
					continue;
				}

				if (collider->Shape._type == Shape2DType.Compound)
				{
					int leafCount = 0;
					ResolveCompoundCollider(frame, scene, hits, query, qEntry, &colliderEntry, entity, transform, transformVertical,
						collider, body, &collider->Shape, ref leafCount, hitsStart);
				}
				else
				{
					InitColliderEntry(frame, &colliderEntry, entity, transform, transformVertical, collider, body, &collider->Shape, 0);
					ResolveCandidate(frame, scene, hits, query, qEntry, &colliderEntry, hitsStart);
				}
			}
		}

		/// <summary>
		/// Resolves the query against every leaf shape of a compound collider, numbering the leaves
		/// depth first from 1 like the compound entries of a step.
		/// </summary>
		private static void ResolveCompoundCollider(FrameThreadSafe frame, Scene2D* scene, HitCollection* hits, Query2D* query, Entry2D* qEntry,
		                                            Entry2D* colliderEntry, EntityRef entity, Transform2D* transform,
		                                            Transform2DVertical* transformVertical, PhysicsCollider2D* collider, PhysicsBody2D* body,
		                                            Shape2D* compound, ref int leafCount, int hitsStart)
		{
			if (compound->Compound.GetShapes((FrameBase) frame, out Shape2D* shapes, out int count) == false)
			{
				return;
			}

			for (int shapeIdx = 0; shapeIdx < count; shapeIdx++)
			{
				Shape2D* shape = shapes + shapeIdx;
				if (shape->_type == Shape2DType.Compound)
				{
					if (shape->Compound._count > 0)
					{
						ResolveCompoundCollider(frame, scene, hits, query, qEntry, colliderEntry, entity, transform, transformVertical,
							collider, body, shape, ref leafCount, hitsStart);
					}
					continue;
				}

				leafCount++;
				InitColliderEntry(frame, colliderEntry, entity, transform, transformVertical, collider, body, shape, leafCount);
				ResolveCandidate(frame, scene, hits, query, qEntry, colliderEntry, hitsStart);
			}
		}

		/// <summary>
		/// Narrow test of one candidate entry; a hit is added to hits. With first-hit-only, the hits
		/// of one query (from hitsStart on) are kept to the nearest one.
		/// </summary>
		private static void ResolveCandidate(FrameThreadSafe frame, Scene2D* scene, HitCollection* hits, Query2D* query, Entry2D* qEntry,
		                                     Entry2D* entry, int hitsStart)
		{
			IntAABB bounds;
			ComputeAabb(entry, &bounds);
			if (bounds.MaxX < qEntry->AABB.MinX || qEntry->AABB.MaxX < bounds.MinX ||
			    bounds.MaxY < qEntry->AABB.MinY || qEntry->AABB.MaxY < bounds.MinY)
			{
				return;
			}

			Hit hit;
			bool detailed = (query->Options & QueryOptions.ComputeDetailedInfo) != 0;
			bool detectOverlapsAtOrigin = query->DetectOverlapsAtCastOrigin;

			switch (query->Type)
			{
				case QueryType.Linecast:
				{
					FPVector2 start = query->Parameters.Linecast.Start;
					FPVector2 end = query->Parameters.Linecast.End;
					if (NarrowChecks.LinecastBody.Check(frame, scene->CurrentMap.Id, entry, ref start, ref end, detailed, out hit, detectOverlapsAtOrigin) == false)
					{
						return;
					}
					break;
				}

				case QueryType.ShapeCast:
				{
					Tls* tls = scene->GetTLS(frame.Thread);
					Gjk2D.SimplexDataPointers2D.ResetPointers(&tls->SimplexPointers, &tls->SimplexData);
					GJKSettings gjkSettings = scene->CachedSettings.GJKSettings;

					if (Gjk2D.ShapeCast(qEntry, query->Parameters.ShapeCast.Translation, entry, &gjkSettings, &tls->SimplexPointers,
						    out FP fraction, out FPVector2 point, out FPVector2 normal, out bool overlapsAtOrigin) == false)
					{
						return;
					}

					hit = CreateHit(scene, entry);
					if (overlapsAtOrigin)
					{
						if (detectOverlapsAtOrigin == false)
						{
							return;
						}

						// An overlap at the start of the cast is reported at fraction zero with the
						// details of the overlap.
						CollisionResultInfo2D result = default;
						if (detailed && NarrowChecks.CheckShapes(frame, entry, &entry->Narrow, qEntry, &qEntry->Narrow, true, &result) && result.ContactPointsCount > 0)
						{
							hit.Point = CollisionResultInfo2D.GetPoint(&result);
							hit.Normal = result.Normal;
						}
						hit.CastDistanceNormalized = default;
					}
					else
					{
						hit.CastDistanceNormalized = fraction;
						hit.Point = point;
						hit.Normal = normal;
					}
					break;
				}

				case QueryType.ShapeOverlap:
				{
					CollisionResultInfo2D result = default;
					if (NarrowChecks.CheckShapes(frame, entry, &entry->Narrow, qEntry, &qEntry->Narrow, detailed, &result) == false)
					{
						return;
					}

					hit = CreateHit(scene, entry);
					if (detailed && result.ContactPointsCount > 0)
					{
						CollisionResultInfo2D.UpdateHitWithResult(&result, ref hit);
					}
					break;
				}

				default:
					throw new ArgumentOutOfRangeException(nameof(query), query->Type, null);
			}

			if (query->FirstHitOnly && hits->Count > hitsStart)
			{
				Hit* nearest = hits->HitsBuffer + hitsStart;
				if (hit.CastDistanceNormalized.RawValue < nearest->CastDistanceNormalized.RawValue)
				{
					*nearest = hit;
				}
				return;
			}

			hits->Add(hit, frame.Context);
		}

		private static Hit CreateHit(Scene2D* scene, Entry2D* entry)
		{
			Hit hit = default;
			if (entry->StaticColliderIndex >= 0)
			{
				hit.SetHitStaticCollider(entry->StaticColliderIndex, scene->CurrentMap);
			}
			else
			{
				hit.SetHitEntity(entry->Ref);
			}
#pragma warning disable 618
			hit.ShapeUserTag = entry->Shape->UserTag;
#pragma warning restore 618
			hit.IsTrigger = entry->Collider->IsTrigger;
			hit.OffsetInCompound = entry->OffsetInCompound;
			return hit;
		}

		/// <summary>
		/// The entry of the collider a hit refers to: the static entry of the current map, or a
		/// temporary entry for the entity's collider (or the leaf shape of its compound).
		/// </summary>
		private static bool TryGetHitEntry(FrameThreadSafe frame, Scene2D* scene, Hit* hit, Entry2D* entry)
		{
			if (hit->IsStatic)
			{
				if (hit->_mapGuid != scene->CurrentMap.Id || hit->_staticColliderIndex >= scene->_staticComponentsCount)
				{
					return false;
				}

				*entry = scene->_entries[hit->_staticColliderIndex];
				return entry->Ignore == false;
			}

			EntityRef entity = hit->_entity;
			if (frame.TryGetPointer(entity, out PhysicsCollider2D* collider) == false ||
			    frame.TryGetPointer(entity, out Transform2D* transform) == false)
			{
				return false;
			}

			frame.TryGetPointer(entity, out PhysicsBody2D* body);
			frame.TryGetPointer(entity, out Transform2DVertical* transformVertical);

			Shape2D* shape = &collider->Shape;
			int offsetInCompound = 0;
			if (shape->_type == Shape2DType.Compound)
			{
				int leafCount = 0;
				shape = FindCompoundLeaf(frame, shape, Math.Max(1, hit->OffsetInCompound), ref leafCount);
				if (shape == null)
				{
					return false;
				}
				offsetInCompound = leafCount;
			}

			InitColliderEntry(frame, entry, entity, transform, transformVertical, collider, body, shape, offsetInCompound);
			return true;
		}

		private static Shape2D* FindCompoundLeaf(FrameThreadSafe frame, Shape2D* compound, int offsetInCompound, ref int leafCount)
		{
			if (compound->Compound.GetShapes((FrameBase) frame, out Shape2D* shapes, out int count) == false)
			{
				return null;
			}

			for (int shapeIdx = 0; shapeIdx < count; shapeIdx++)
			{
				Shape2D* shape = shapes + shapeIdx;
				if (shape->_type == Shape2DType.Compound)
				{
					Shape2D* leaf = FindCompoundLeaf(frame, shape, offsetInCompound, ref leafCount);
					if (leaf != null)
					{
						return leaf;
					}
					continue;
				}

				if (++leafCount == offsetInCompound)
				{
					return shape;
				}
			}

			return null;
		}

		// Filters -----------------------------------------------------------------------------------

		/// <summary>
		/// A static entry passes when its collider is enabled in the frame's static collider state,
		/// is in the layer mask, is not a trigger unless triggers are asked for, and overlaps the
		/// vertical range of the query.
		/// </summary>
		private static bool AcceptsStatic(FrameThreadSafe frame, Scene2D* scene, Query2D* query, Entry2D* entry)
		{
			if (entry->Ignore || entry->Shape == null || entry->Collider == null ||
			    IsStaticColliderEnabled(frame, scene, entry->StaticColliderIndex) == false)
			{
				return false;
			}

			return AcceptsLayerAndTrigger(query, entry->Collider) && OverlapsVertically(scene, query, entry->Transform2DVertical);
		}

		private static bool AcceptsCollider(Scene2D* scene, Query2D* query, PhysicsCollider2D* collider, bool isDynamic, Transform2DVertical* transformVertical)
		{
			QueryOptions kind = isDynamic ? QueryOptions.HitDynamics : QueryOptions.HitKinematics;
			if ((query->Options & kind) == 0)
			{
				return false;
			}

			return AcceptsLayerAndTrigger(query, collider) && OverlapsVertically(scene, query, transformVertical);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		private static bool AcceptsLayerAndTrigger(Query2D* query, PhysicsCollider2D* collider)
		{
			if ((query->LayerMask & (1 << collider->Layer)) == 0)
			{
				return false;
			}

			return collider->IsTrigger == false || (query->Options & QueryOptions.HitTriggers) != 0;
		}

		/// <summary>
		/// With vertical transforms in use, a query with a height only hits colliders whose vertical
		/// range [Position, Position + Height] overlaps its own; colliders without a height are
		/// always hit.
		/// </summary>
		private static bool OverlapsVertically(Scene2D* scene, Query2D* query, Transform2DVertical* transformVertical)
		{
			if (scene->CachedSettings.UseVerticalTransform == false || query->VHeightRaw <= 0 ||
			    transformVertical == null || transformVertical->Height.RawValue <= 0)
			{
				return true;
			}

			long queryMin = query->VPositionRaw;
			long queryMax = query->VPositionRaw + query->VHeightRaw;
			long min = transformVertical->Position.RawValue;
			long max = min + transformVertical->Height.RawValue;
			return queryMin <= max && min <= queryMax;
		}

		private static bool IsStaticColliderEnabled(FrameThreadSafe frame, Scene2D* scene, int staticColliderIndex)
		{
			StaticCollidersState* state = &frame._physicsStateInternal2D->MapStaticCollidersState;
			if (state->TrackedMap != scene->CurrentMap || (uint)staticColliderIndex >= (uint)state->StaticCollidersCount)
			{
				return true;
			}

			return state->IsStaticColliderEnabled(((FrameBase) frame).Heap, staticColliderIndex);
		}

		// Broad-phase queries ------------------------------------------------------------------------

		internal PhysicsQueryRef AddBroadphaseLinecast(FrameBase frame, FPVector2* start, FPVector2* end, bool firstHitOnly,
		                                               int layerMask, QueryOptions options, FP vPos, FP vHeight)
		{
			AssertLineSquaredMagnitudeInUsableRange(*start, *end);

			Query2D* query = AddBroadphaseQuery(frame, QueryType.Linecast, firstHitOnly, layerMask, options, vPos, vHeight, out PhysicsQueryRef queryRef);
			query->Parameters.Linecast.Start = *start;
			query->Parameters.Linecast.End = *end;
			AddQueryEntry(frame, query);
			return queryRef;
		}

		internal PhysicsQueryRef AddBroadphaseShapeCast(FrameBase frame, FPVector2* start, FP rotation, Shape2D* shape,
		                                                FPVector2* translation, bool firstHitOnly, int layerMask,
		                                                QueryOptions options, FP vPos, FP vHeight)
		{
			Query2D* query = AddBroadphaseQuery(frame, QueryType.ShapeCast, firstHitOnly, layerMask, options, vPos, vHeight, out PhysicsQueryRef queryRef);
			query->Parameters.ShapeCast.Transform = new Transform2D { Position = *start, Rotation = rotation };
			query->Parameters.ShapeCast.Translation = *translation;

			if (shape->_type == Shape2DType.Compound)
			{
				AddBroadphaseCompoundShapeCast(frame, _queriesCount - 1, shape);
				RemoveQueryWithoutLeaves();
			}
			else
			{
				query->Parameters.ShapeCast.Shape = *shape;
				AddQueryEntry(frame, query);
			}

			return queryRef;
		}

		internal PhysicsQueryRef AddBroadphaseShapeOverlap(FrameBase frame, FPVector2* position, FP rotation, Shape2D* shape,
		                                                   int layerMask, QueryOptions options, FP vPos, FP vHeight)
		{
			Query2D* query = AddBroadphaseQuery(frame, QueryType.ShapeOverlap, false, layerMask, options, vPos, vHeight, out PhysicsQueryRef queryRef);
			query->Parameters.ShapeOverlap.Transform = new Transform2D { Position = *position, Rotation = rotation };

			if (shape->_type == Shape2DType.Compound)
			{
				AddBroadphaseCompoundShapeOverlap(frame, _queriesCount - 1, shape);
				RemoveQueryWithoutLeaves();
			}
			else
			{
				query->Parameters.ShapeOverlap.Shape = *shape;
				AddQueryEntry(frame, query);
			}

			return queryRef;
		}

		/// <summary>
		/// A new query with its own hit collection; its entry is added by the caller (one per leaf
		/// for a compound shape).
		/// </summary>
		private Query2D* AddBroadphaseQuery(FrameBase frame, QueryType type, bool firstHitOnly, int layerMask, QueryOptions options,
		                                    FP vPos, FP vHeight, out PhysicsQueryRef queryRef)
		{
			Query2D* query = GetNextQuery(frame.Context.Allocator, out int _);
			*query = default;
			InitQuery(query, type, firstHitOnly, layerMask, options, vPos, vHeight);

			GetNextHitCollection(frame, out queryRef);
			query->HitCollectionRef = queryRef;
			return query;
		}

		/// <summary>
		/// The entry of a query follows the entries of the queries added before it, so the n-th
		/// query owns the n-th entry after the static ones.
		/// </summary>
		private void AddQueryEntry(FrameBase frame, Query2D* query)
		{
			Entry2D* entry = GetNextEntry(frame.Context.Allocator, out int entryIndex);
			*entry = default;
			entry->Index = entryIndex;
			query->EntryIndex = entryIndex;
		}

		/// <summary>
		/// A compound without leaf shapes gives its query no entry; the query (the last one added)
		/// is dropped again so queries and their entries stay paired. Its hit collection stays and
		/// remains empty.
		/// </summary>
		private void RemoveQueryWithoutLeaves()
		{
			Query2D* root = _queries + (_queriesCount - 1);
			if (root->EntryIndex == -1)
			{
				_queriesCount--;
			}
		}

		// Query tasks --------------------------------------------------------------------------------

		/// <summary>
		/// Sets the entries of the broad-phase queries up (shape, pose and bounds) and inserts their
		/// end points into the buckets they span. Threads claim queries through the shared indexer.
		/// </summary>
		private static void Task_BroadPhaseQueryPreStep(FrameThreadSafe frame, int start, int count, void* arg)
		{
			Scene2D* scene = (Scene2D*) arg;
			Bucket* buckets = scene->_buckets.GetBuffer();
			int queriesCount = scene->_queriesCount;

			while (true)
			{
				// Query 0 is reserved, so the first claim is query 1.
				int queryIdx = scene->_taskData.IndexerQueryPreBuckets.IncrementPost() + 1;
				if (queryIdx >= queriesCount) break;

				Query2D* query = scene->_queries + queryIdx;
				if (query->EntryIndex < 0) continue;

				Entry2D* qEntry = scene->GetEntry(query->EntryIndex);
				InitBroadphaseQueryEntry(frame, scene, query, qEntry);

				// Query end points carry the query index, flagged so the broad phase tells them from
				// entries.
				InsertEndPoints(qEntry->AABB, queryIdx | Radix.EndPoint.QUERY_FLAG, ref scene->_mapPhysicsData, buckets, out qEntry->BucketStart, out _);
			}
		}

		private static void InitBroadphaseQueryEntry(FrameThreadSafe frame, Scene2D* scene, Query2D* query, Entry2D* qEntry)
		{
			switch (query->Type)
			{
				case QueryType.Linecast:
					InitLinecastEntry(query, qEntry);
					break;
				case QueryType.ShapeCast:
					InitShapeCastEntry(frame, scene, query, &query->Parameters.ShapeCast.Shape, qEntry);
					break;
				case QueryType.ShapeOverlap:
					InitShapeOverlapEntry(frame, scene, query, &query->Parameters.ShapeOverlap.Shape, qEntry);
					break;
				default:
					throw new ArgumentOutOfRangeException(nameof(query), query->Type, null);
			}
		}

		/// <summary>
		/// Resolves the broad-phase queries against the candidates the broad phase listed for them.
		/// Threads claim root queries through <c>_queriesProcessed</c>; the leaves of a compound
		/// query share its hit collection and are resolved with their root.
		/// </summary>
		private static void Task_QueryResolve(FrameThreadSafe frame, int start, int count, void* arg)
		{
			Scene2D* scene = (Scene2D*) arg;

			while (true)
			{
				int queryIdx = Interlocked.Increment(ref scene->_queriesProcessed) - 1;
				if (queryIdx >= scene->_queriesCount) break;

				Query2D* query = scene->_queries + queryIdx;
				if (query->IsPartOfCompound) continue;

				HitCollection* hits = scene->HitCollections + query->HitCollectionRef.Index;
				int part = queryIdx;
				do
				{
					Query2D* partQuery = scene->_queries + part;
					if (partQuery->EntryIndex >= 0)
					{
						ResolveBroadphaseQuery(frame, scene, hits, part, partQuery);
					}
					part = partQuery->NextInCompound;
				} while (part != 0);
			}
		}

		/// <summary>
		/// Gathers the candidate entries of a query from all buckets, drops duplicates (an entry
		/// spanning several buckets can be listed in each) and tests them in entry order.
		/// </summary>
		private static void ResolveBroadphaseQuery(FrameThreadSafe frame, Scene2D* scene, HitCollection* hits, int queryIdx, Query2D* query)
		{
			Bucket* buckets = scene->_buckets.GetBuffer();
			int bucketCount = scene->_mapPhysicsData.BucketCount;
			int queriesCount = scene->_queriesCount;
			int* heads = scene->_queriesPerBucketManifolds;

			int candidateCount = 0;
			for (int bucketIdx = 0; bucketIdx < bucketCount; bucketIdx++)
			{
				QueryManifold* manifolds = buckets[bucketIdx].QueryManifolds;
				for (int item = heads[bucketIdx * queriesCount + queryIdx]; item != 0; item = manifolds[item].NextInBucket)
				{
					candidateCount++;
				}
			}

			if (candidateCount == 0) return;

			Photon.Deterministic.Native.Allocator allocator = frame.Context.Allocator;
			int* candidates = (int*) allocator.Alloc(sizeof(int) * candidateCount, sizeof(int));
			try
			{
				int n = 0;
				for (int bucketIdx = 0; bucketIdx < bucketCount; bucketIdx++)
				{
					QueryManifold* manifolds = buckets[bucketIdx].QueryManifolds;
					for (int item = heads[bucketIdx * queriesCount + queryIdx]; item != 0; item = manifolds[item].NextInBucket)
					{
						candidates[n++] = manifolds[item].Entry;
					}
				}

				new Span<int>(candidates, candidateCount).Sort();

				Entry2D* qEntry = scene->GetEntry(query->EntryIndex);
				int hitsStart = hits->Count;
				int firstQueryEntry = scene->_staticComponentsCount;
				int firstDynamicEntry = scene->_staticComponentsCount + scene->_queriesCount - 1;

				for (int i = 0; i < candidateCount; i++)
				{
					int entryIdx = candidates[i];
					if (i > 0 && entryIdx == candidates[i - 1]) continue;
					if (entryIdx >= firstQueryEntry && entryIdx < firstDynamicEntry) continue;

					Entry2D* entry = scene->GetEntry(entryIdx);
					if (entryIdx < firstQueryEntry)
					{
						if ((query->Options & QueryOptions.HitStatics) == 0 || AcceptsStatic(frame, scene, query, entry) == false) continue;
					}
					else
					{
						if (entry->Ignore || entry->Shape == null || entry->Shape->_type == Shape2DType.Compound || entry->Collider == null ||
						    entry->Collider->Enabled == false ||
						    AcceptsCollider(scene, query, entry->Collider, IsSolverBody(entry->Body), entry->Transform2DVertical) == false) continue;
					}

					ResolveCandidate(frame, scene, hits, query, qEntry, entry, hitsStart);
				}
			}
			finally
			{
				allocator.Free(candidates);
			}
		}
	}
}
