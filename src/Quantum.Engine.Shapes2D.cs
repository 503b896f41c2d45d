namespace Quantum
{
	using System;
	using System.Runtime.InteropServices;
	using System.Runtime.CompilerServices;
	using Photon.Deterministic;
	using UnityEngine.Scripting;
	using Core;
	using Native = Photon.Deterministic.Native;
	using ShapeType = Shape2DType;
	using Quantum.Physics2D;
	using System.Diagnostics;

	public unsafe partial struct Shape2D
	{
		[StructLayout(LayoutKind.Explicit)]
		public partial struct CompoundShape2D
		{
			public const int SIZE = 64;
			private const int DEFAULT_CAPACITY = 4;
			
			[FieldOffset(0)]  internal FPVector2 _centroid;
			[FieldOffset(32)] internal FP        _area;
			[FieldOffset(40)] internal FP        _broadRadius;
			/// <summary>
			/// This is a frame-heap pointer to _capacity Shape2D slots, of which the first _count
			/// are live.
			/// </summary>
			[FieldOffset(48)] [FramePrinter.Ptr(typeof(Shape2D))] internal Ptr _shapesBuffer;
			[FieldOffset(52)] internal UInt16    _count;
			[FieldOffset(54)] internal UInt16    _capacity;
			/// <summary>
			/// This is an Int32 flag, where 1 means persistent, rather than a Boolean, to keep the
			/// blittable layout fixed.
			/// </summary>
			[FieldOffset(56)] internal Int32     _isPersistent; // Because the .Net interop doesn't know how to proper expand Bool
			[FieldOffset(60)] private  Int32     _padding;      // 8-byte align structure.

			public Boolean IsPersistent {
				[MethodImpl(MethodImplOptions.AggressiveInlining)]
				get => _isPersistent == 1;
			}
			
			public Int32 Count {
				[MethodImpl(MethodImplOptions.AggressiveInlining)]
				get => _count;
			}
			
			#region Add Shape		
			/// <summary>
			/// The shape is copied by value into the buffer. Pointers obtained earlier from
			/// GetShapes may be invalidated because EnsureCapacity may reallocate.
			/// </summary>
			public void AddShape(FrameBase f, ref Shape2D shape, Boolean updateCompoundMeta = true) {
				// This catches a nested compound whose buffer is already referenced in this
				// hierarchy. A shared buffer would be freed twice.
				if (shape._type == Shape2DType.Compound && shape.Compound._count > 0) { AssertExistingReference(f, shape.Compound._shapesBuffer); }
				var    buffer  = EnsureCapacity(f);
				buffer[_count++] = shape;
				if (!updateCompoundMeta) { return; }

				var tmp  = default(FPVector2);
				// This is the previous centroid weighted by area, so the new centroid is the
				// combined area-weighted mean. For example, (0,0)·4 plus (2,0)·4 gives (1,0).
				tmp.X.RawValue = (_centroid.X.RawValue * _area.RawValue + 32768L) >> 16;
				tmp.Y.RawValue = (_centroid.Y.RawValue * _area.RawValue + 32768L) >> 16;
				var area = shape.GetArea(f);
				var cen  = shape.Centroid;
				_area.RawValue += area.RawValue;
				// If the areas total zero, the centroid is set to zero rather than dividing by
				// zero.
				if (_area.RawValue == 0) { 
					_centroid = FPVector2.Zero; 
				} else {
					_centroid.X.RawValue = ((tmp.X.RawValue + ((cen.X.RawValue * area.RawValue + 32768L) >> 16)) << 16) / _area.RawValue;
					_centroid.Y.RawValue = ((tmp.Y.RawValue + ((cen.Y.RawValue * area.RawValue + 32768L) >> 16)) << 16) / _area.RawValue;
				}
				var broad = shape.BroadRadius.RawValue;
				// A child's offset extends the reach of the bounding circle, but a nested
				// compound's offset is not added.
				if (shape._type != Shape2DType.Compound && (shape.LocalTransform.Position.X.RawValue != 0 || shape.LocalTransform.Position.Y.RawValue != 0)) {
					broad += shape.LocalTransform.Position.Magnitude.RawValue;
				}
				// The broad radius only ever grows here. It shrinks only in ResetCompoundMeta or
				// RemoveShapes.
				if (broad > _broadRadius.RawValue) { _broadRadius.RawValue = broad; }
			}
			#endregion

			#region Remove Shapes		
			/// <summary>
			/// Removes all matching shapes with the userTag or all shapes if tag is null
			/// </summary>
			public Boolean RemoveShapes(FrameBase f, Int32? userTag = default, Boolean resetCompoundMeta = true, Boolean removeFromNested = true) {
				// For an empty compound this returns false, and the metadata is left untouched.
				if (_count == 0) { return false; }
				var buffer = (Shape2D*)f.Heap.Void(_shapesBuffer);
				var removed = false;
				//Removal (as for now) has O(n^2) complexity since we remove first and then
				//we reset each remaining item metadata (the compound centers and such) 
				//so that means if we remove n items, it's n-1 resets
				if (userTag.HasValue) {
					var tag = userTag.Value;
					for (int i = 0; i < _count;) {
						var shape = (buffer + i);
						// Check nested compounds if allowed:
						if (shape->_type == Shape2DType.Compound & removeFromNested) {
							removed = shape->Compound.RemoveShapes(f, userTag, resetCompoundMeta) || removed;
						}
						if (shape->UserTag != tag) { i++; continue; }
						if (shape->_type == Shape2DType.Compound) {
							// The removed compound's buffer is freed first, so no heap allocation
							// is left with no owner.
							shape->Compound.FreePersistent(f); //Decided to implicitly do this to get rid of dangling pointers
						}
						_count--;
						removed = true;
						// This is a swap-remove: the last shape fills the hole and i is not
						// advanced, so the moved shape is tested next. The order of shapes is not
						// preserved.
						if (i < _count) {
							*shape = buffer[_count];
						}
					}
					if (removed & resetCompoundMeta) {
						ResetCompoundMeta(f);
					}
				} else {
					// Call freePersistent on other nested compounds as well:
					for (int i = 0; i < _count; i++) {
						var shape = (buffer + i);
						if (shape->_type == Shape2DType.Compound) {
							shape->Compound.FreePersistent(f); 
						}
					}
                    
					// The buffer and its capacity are kept for reuse; only the count is cleared.
					_count   = 0;
					removed = true;
					if (resetCompoundMeta) {
						this._broadRadius = FP._0;
						this._area    = FP._0;
						this._centroid    = FPVector2.Zero;
					}
				}
				return removed;
			}
			#endregion

			#region Set Shapes
			/// <summary>
			/// An empty compound yields a null buffer and false, with count 0.
			/// </summary>
			public Boolean GetShapes(FrameBase f, out Shape2D* shapesBuffer, out Int32   count) {
				count = _count;
				if (_count > 0) {
					shapesBuffer = (Shape2D*)f.Heap.Void(_shapesBuffer);
					return true;
				}
				shapesBuffer = default;
				return false;
			}

			/// <summary>
			/// Appends deep copies of the shapes of another compound shape. An empty compound takes
			/// over the source's centroid, area and broad radius; otherwise they are recomputed.
			/// Nested compounds are copied into new persistent compounds, so this compound never
			/// shares a shapes buffer with the source and FreePersistent can release every copy.
			/// </summary>
			public void CopyFrom(FrameBase f, ref Shape2D shape) {
				Assert.Check(shape._type == Shape2DType.Compound);

				var wasEmpty = _count == 0;
				if (shape.Compound.GetShapes(f, out var sourceShapes, out var sourceCount)) {
					EnsureCapacity(f, _count + sourceCount);
					for (int i = 0; i < sourceCount; i++) {
						var copy = sourceShapes[i];
						if (copy._type == Shape2DType.Compound) {
							copy.Compound = new CompoundShape2D() { _isPersistent = 1 };
							copy.Compound.CopyFrom(f, ref sourceShapes[i]);
						}
						AddShape(f, ref copy, false);
					}
				}

				if (wasEmpty) {
					_centroid    = shape.Compound._centroid;
					_area        = shape.Compound._area;
					_broadRadius = shape.Compound._broadRadius;
				} else {
					ResetCompoundMeta(f);
				}
			}

			public void ResetCompoundMeta(FrameBase f) {
				_centroid = FPVector2.Zero;
				_area    = FP._0;
				_broadRadius = FP._0;
				if (_count > 0) {
					var shapes = (Shape2D*)f.Heap.Void(_shapesBuffer);
					var weightedCenter = FPVector2.Zero;
					for (int i = 0; i < _count; i++) {
						var s = shapes + i;
						var area = s->GetArea(f);
						_area.RawValue += area.RawValue;
						var cen  = s->Centroid;
						weightedCenter.X.RawValue += cen.X.RawValue * area.RawValue + 32768L >> 16;
						weightedCenter.Y.RawValue += cen.Y.RawValue * area.RawValue + 32768L >> 16;
						
						var broad = s->BroadRadius.RawValue;
						if (s->_type != Shape2DType.Compound && (s->LocalTransform.Position.X.RawValue != 0 || s->LocalTransform.Position.Y.RawValue != 0)) {
							broad += s->LocalTransform.Position.Magnitude.RawValue;
						}
						if (broad > _broadRadius.RawValue) { _broadRadius.RawValue = broad; }
					}
					// If the areas total zero, the centroid stays zero rather than dividing by
					// zero.
					if (_area.RawValue != 0) {
						_centroid.X.RawValue = (weightedCenter.X.RawValue << 16) / _area.RawValue;
						_centroid.Y.RawValue = (weightedCenter.Y.RawValue << 16) / _area.RawValue;
					}
				}
			}
			#endregion

			#region Free Shapes
			/// <summary>
			/// Nested compounds are always recursed into. Only a persistent compound releases its
			/// own buffer and clears its metadata.
			/// </summary>
			public void FreePersistent(FrameBase f, Boolean freeNestedPersistent = true) {
				// There's no point in checking if the buffer allocation is persistent or dynamic
				if (_shapesBuffer.Offset != 0) {
					// Free nested shapes persistent compound shapes:
					if (freeNestedPersistent) {
						GetShapes(f, out var shapes, out var count);
						for (int i = 0; i < count; i++) {
							var shape = shapes + i;
							if (shape->_type == Shape2DType.Compound) {
								shape->Compound.FreePersistent(f);
							}
						}
					}
					if (_isPersistent == 1) {
						f.Heap.Free(_shapesBuffer);
						_shapesBuffer = default;
						_count        = 0;
						_capacity     = 0;
						_broadRadius  = FP._0;
						_area         = FP._0;
						_centroid     = FPVector2.Zero;
					}
				}
			}

			public void ReserveCapacity(FrameBase f, Int32 capacity) {
				EnsureCapacity(f, capacity);
			}
			#endregion

			#region Private Funcs
			// Need to do this in a separate function because it might invalidate existing shape pointers
			private Shape2D* EnsureCapacity(FrameBase f, Int32? capacity = default) {
				// With no explicit capacity, room for one more shape is ensured.
				var minCapacity = capacity ?? _count + 1;

				if (_capacity < minCapacity) { // Add new shape
					if (_shapesBuffer.Offset != 0) { //Buffer exists, reallocate
						Assert.Check(_count    > 0);
						Assert.Check(_capacity > 0);
						var oldShapeBuffer = (Shape2D*)f.Heap.Void(_shapesBuffer);
						// Doubling keeps appends amortised O(1). For example, capacity 4 grows to
						// 8, or to the requested size if that is larger.
						var newCapacity    = Math.Max(_capacity * 2, minCapacity);
						f.FrameMetaData->TrackAllocationInternal(f, _shapesBuffer);
						var newShapeBuffer = (Shape2D*)f.Heap.AllocateAndClear(sizeof(Shape2D) * newCapacity);
						// Only the old capacity is copied. AllocateAndClear leaves the remaining
						// slots zeroed.
						Native.Utils.Copy(newShapeBuffer, oldShapeBuffer, sizeof(Shape2D) * _capacity);
						oldShapeBuffer = newShapeBuffer;
						_capacity      = (UInt16)newCapacity;
						_shapesBuffer  = f.Heap.Void(oldShapeBuffer); 
					} else { //New buffer - default capacity
						Assert.Check(_count    == 0);
						Assert.Check(_capacity == 0);
						// The first allocation is at least 4 slots.
						var newCapacity = Math.Max(DEFAULT_CAPACITY, minCapacity);
						_shapesBuffer = f.Heap.AllocateAndClearPtr(Shape2D.SIZE * newCapacity);
						_capacity     = (UInt16)newCapacity;
					}
				}
				Assert.Check(_capacity >= minCapacity);
				return (Shape2D*)f.Heap.Void(_shapesBuffer);
			}
			#endregion
			
			#region Assert
			/// <summary>
			/// This is compiled only in DEBUG builds. It walks the whole nested hierarchy looking
			/// for the given buffer offset.
			/// </summary>
			[Conditional("DEBUG")]
			private void AssertExistingReference(FrameBase f, Ptr ptr) {
				if (_count == 0) { return; }
				if (_shapesBuffer.Offset == ptr.Offset) {
					Log.ErrorPhysics2D("Another reference to the same shapes buffer was found in the compound shape hierarchy.");
					return;
				}
				var buffer = (Shape2D*)f.Heap.Void(_shapesBuffer);
				for (int i = 0; i < _count; i++) {
					var shape = (buffer + i);
					if (shape->_type == Shape2DType.Compound) {
						shape->Compound.AssertExistingReference(f, ptr);
					}
				}
			}
			#endregion
			
			#region GetHashCode
			public override Int32 GetHashCode() {
				unchecked {
					var hashCode = 17;
					hashCode = hashCode * 31 + _isPersistent.GetHashCode();
					hashCode = hashCode * 31 + _centroid.GetHashCode();
					hashCode = hashCode * 31 + _area.GetHashCode();
					hashCode = hashCode * 31 + _broadRadius.GetHashCode();
					hashCode = hashCode * 31 + _count.GetHashCode();
					hashCode = hashCode * 31 + _capacity.GetHashCode();
					hashCode = hashCode * 31 + _shapesBuffer.GetHashCode();
					return hashCode;
				}
			}
			#endregion
		}
	}
}
