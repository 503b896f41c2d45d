/*
 * Defines a fixed 72-byte 2D collision shape whose bytes form a tagged union: _type selects which
 * overlapping view (circle, box, polygon, edge, capsule or compound) holds meaningful data.
 * Factory methods set the tag and fill the matching view, and all but the compound factory also
 * set the local transform. GetLocalSupport, CalculateInertiaFactor and GetArea then switch on the
 * tag. A compound keeps its children in a frame heap buffer, so these queries take a FrameBase to
 * reach the buffer and recurse into each child. Polygon vertices are looked up through the frame's
 * assets on every query instead of being stored inline.
 */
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

	[StructLayout(LayoutKind.Explicit)]
	public unsafe partial struct Shape2D {
		/// <summary>
		/// Total byte size implied by the explicit offsets: an 8-byte header, the transform or
		/// compound view at offset 8, and the per-type shape data from SHAPE_DATA up to this size.
		/// </summary>
		public const Int32 SIZE = 72;

		/// <summary>
		/// First byte of the struct; every overlapping field below is read according to this tag,
		/// so writing one view and reading another yields unrelated bytes.
		/// </summary>
		[FieldOffset(0)]                                 internal Shape2DType _type;
		[FieldOffset(1)]                                 private Byte         _padding1;
		[FieldOffset(2)]                                 public UInt16        UserTag;
		[FieldOffset(4)]                                 private Int32        _padding2;
		[FieldOffset(8)] [FieldOverlap(8)]               public Transform2D   LocalTransform;
		/// <summary>
		/// Shares offset 8 with LocalTransform and Compound; for a compound it reads the compound's
		/// own _centroid, which sits at offset 0 of CompoundShape2D.
		/// </summary>
		[FieldOffset(8)] [FieldOverlap(8)]               public FPVector2     Centroid;
		/// <summary>
		/// A compound is 64 bytes starting at offset 8, so it covers the SHAPE_DATA region too and
		/// has no separate transform or shape data.
		/// </summary>
		[FieldOffset(8)] [FieldOverlap(8)][FramePrinter.PrintIf(nameof(_type), (long)Shape2DType.Compound, FramePrinter.PrintIfAttribute.CompareOperator.Equal)] public CompoundShape2D Compound;

		#region Shape Data

		internal const int SHAPE_DATA = 40;

		/// <summary>
		/// Overlaps the first field of each shape view, so for a circle it reads Radius and for an
		/// edge it reads Extent.
		/// </summary>
		[FieldOffset(SHAPE_DATA+0)] [FieldOverlap(8)]                                         public FP         BroadRadius;
		[FieldOffset(SHAPE_DATA+0)] [FieldOverlap(8)][FramePrinter.PrintIf(nameof(_type), 1L, FramePrinter.PrintIfAttribute.CompareOperator.Equal)] public CircleShape Circle;
		[FieldOffset(SHAPE_DATA+0)] [FieldOverlap(8)][FramePrinter.PrintIf(nameof(_type), 4L, FramePrinter.PrintIfAttribute.CompareOperator.Equal)] public BoxShape    Box;
		[FieldOffset(SHAPE_DATA+0)] [FieldOverlap(8)][FramePrinter.PrintIf(nameof(_type), 2L, FramePrinter.PrintIfAttribute.CompareOperator.Equal)] public PolygonShape Polygon;
		[FieldOffset(SHAPE_DATA+0)] [FieldOverlap(8)][FramePrinter.PrintIf(nameof(_type), 8L, FramePrinter.PrintIfAttribute.CompareOperator.Equal)] public EdgeShape    Edge;
		[FieldOffset(SHAPE_DATA+0)] [FieldOverlap(8)][FramePrinter.PrintIf(nameof(_type), 32L, FramePrinter.PrintIfAttribute.CompareOperator.Equal)] public CapsuleShape  Capsule;

		#endregion

		public Shape2DType Type {
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get => _type;
		}

		#region Reset Shapes

		/// <summary>
		/// BroadRadius equals the radius here, because Radius sits at the same offset.
		/// </summary>
		public static Shape2D CreateCircle(FP radius, FPVector2 posOffset = default) {
			return new Shape2D() {
				_type = Shape2DType.Circle,
				Circle = new CircleShape() {
					Radius = radius
				},
				LocalTransform = new Transform2D {
					Position = posOffset,
					Rotation = FP._0,
				}
			};
		}

		public static Shape2D CreatePolygon(PolygonCollider asset, FPVector2 posOffset = default, FP rotOffset = default) {
			return new Shape2D() {
				_type = Shape2DType.Polygon,
				Polygon = new PolygonShape() {
					_assetRef = asset, 
					_broadRadius = asset.Radius,
					_centroid = asset.Centroid
				},
				LocalTransform = new Transform2D {
					Position = posOffset,
					Rotation = rotOffset,
				}
			};
		}

		/// <summary>
		/// Only the radius comes from the map data; the asset reference and centroid stay default.
		/// </summary>
		public static Shape2D CreatePolygon(MapStaticCollider2DPolygonData asset, FPVector2 posOffset = default, FP rotOffset = default) {
			return new Shape2D() {
				_type = Shape2DType.Polygon,
				Polygon = new PolygonShape() {
					_assetRef   = default,
					_broadRadius = asset.Radius,
					_centroid    = default,
				},
				LocalTransform = new Transform2D {
					Position = posOffset,
					Rotation = rotOffset,
				}
			};
		}

		/// <summary>
		/// The broad radius is the distance from the box centre to a corner; for example, extents
		/// (3,4) give 5.
		/// </summary>
		public static Shape2D CreateBox(FPVector2 extents, FPVector2 posOffset = default, FP rotOffset = default) {
			return new Shape2D() {
				_type = Shape2DType.Box,
				Box = new BoxShape() {
					Extents      = extents,
					_broadRadius = extents.Magnitude
				},
				LocalTransform = new Transform2D {
					Position = posOffset,
					Rotation = rotOffset,
				}
			};
		}

		/// <summary>
		/// An extent smaller than FP.EN3 is raised to FP.EN3.
		/// </summary>
		public static Shape2D CreateEdge(FP extent, FPVector2 posOffset = default, FP rotOffset = default) {
			return new Shape2D() {
				_type = Shape2DType.Edge,
				Edge = new EdgeShape {
					Extent = FPMath.Max(extent, FP.EN3) 
				},
				LocalTransform = new Transform2D {
					Position = posOffset,
					Rotation = rotOffset,
				}
			};
		}

		/// <summary>
		/// The broad radius radius + extent is the distance from the centre to a cap tip; it is
		/// computed before radius and extent are clamped at zero.
		/// </summary>
		public static Shape2D CreateCapsule(FP radius, FP extent, FPVector2 posOffset = default, FP rotOffset = default) {
			return new Shape2D() {
				_type = Shape2DType.Capsule,
				Capsule = new CapsuleShape() {
					_broadRadius = radius + extent,
					Radius   = FPMath.Max(0, radius),
					Extent   = FPMath.Max(0, extent),
				},
				LocalTransform = new Transform2D {
					Position = posOffset,
					Rotation = rotOffset,
				}
			}; 
		}

		/// <summary>
		/// Setting _isPersistent to 1 makes FreePersistent release this compound's heap buffer.
		/// </summary>
		public static Shape2D CreatePersistentCompound() {
			return new Shape2D() {
				_type = Shape2DType.Compound,
				Compound = new CompoundShape2D() {
					_isPersistent = 1
				},
			}; 
		}

		#endregion

		#region Local Support
		/// <summary>
		/// Returns the point of the shape farthest along localDir in the parent's local space. The
		/// direction is rotated into the shape's own frame, the type-specific support is found
		/// there, and the point is rotated back and offset by LocalTransform.Position.
		/// </summary>
		public FPVector2 GetLocalSupport(FrameBase f, FPVector2 localDir, bool skipNormalize = false) {
			FPVector2 localSupp = default;
			if (_type == Shape2DType.Compound) {
				FPVector2  farthest   = default;
				// Starting from the minimum value makes sure the first child's support is always
				// taken; an empty compound returns the zero vector.
				Int64 raw_farthest = Int64.MinValue;
				Shape2D* shapes;
				Int32   count;
				if (Compound.GetShapes(f, out shapes, out count)) {
					for (int i = 0; i < count; i++, shapes++) {
						var p     = shapes->GetLocalSupport(f, localDir, skipNormalize);
						// Fixed-point dot product of the child's support with localDir. Each (a*b
						// + 32768) >> 16 is a rounded 16.16 multiply; for example, raw 1.5 times
						// raw 2.0 gives raw 3.0.
						var raw_p = ((p.X.RawValue * localDir.X.RawValue + 32768L) >> 16) + ((p.Y.RawValue * localDir.Y.RawValue + 32768L) >> 16);
						if (raw_p > raw_farthest) {
							raw_farthest = raw_p;
							farthest     = p;
						}
					}
				}
				return farthest;
			}
			else { 
				// We handle rotation here once to reduce code duplication
				Int64 s = 0;
				Int64 c = 0;
				// When the rotation is zero, s and c stay zero but are unused, because the same
				// check guards both rotation blocks.
				if (LocalTransform.Rotation.RawValue != 0) {
					FPMath.SinCosRaw(LocalTransform.Rotation, out s, out c);
					var mul = localDir;
					// Applies the inverse rotation (x*c + y*s, y*c - x*s), taking the direction
					// into the shape's unrotated frame.
					localDir.X.RawValue = (mul.X.RawValue * c + 32768L) >> 16;
					localDir.X.RawValue += (mul.Y.RawValue * s + 32768L) >> 16;
					localDir.Y.RawValue = (mul.Y.RawValue * c + 32768L) >> 16;
					localDir.Y.RawValue -= (mul.X.RawValue * s + 32768L) >> 16;
				}
				switch (_type) {
				case Shape2DType.Circle:
					Int64 rad = Circle.Radius.RawValue;
					// Normalization is needed only for circles and capsules, since the support point is
					// direction times radius. A zero direction is left unscaled and yields the
					// centre.
					if (!skipNormalize) { 
						// Length of the direction from the raw squared components. A direction of
						// (3,4) has length 5, becomes (0.6,0.8), and with radius 2 gives the
						// support (1.2,1.6).
						Int64 mag = FPMath.SqrtRaw(((localDir.X.RawValue * localDir.X.RawValue + 32768L) >> 16) + ((localDir.Y.RawValue * localDir.Y.RawValue + 32768L) >> 16));
						if (mag > 0) {
							localDir.X.RawValue = (localDir.X.RawValue << 16) / mag;
							localDir.Y.RawValue = (localDir.Y.RawValue << 16) / mag;
						}
					}
					localSupp.X.RawValue = (localDir.X.RawValue * rad + 32768L) >> 16;
					localSupp.Y.RawValue = (localDir.Y.RawValue * rad + 32768L) >> 16;
					break; 
				case Shape2DType.Box:
					// Each axis takes the extent's sign from the direction; a zero component picks
					// the positive extent.
					localSupp.X.RawValue = localDir.X.RawValue < 0 ? -Box._extents.X.RawValue : Box._extents.X.RawValue;
					localSupp.Y.RawValue = localDir.Y.RawValue < 0 ? -Box._extents.Y.RawValue : Box._extents.Y.RawValue;
					break;
				case Shape2DType.Edge:
					// The edge lies along its local X axis, so only X varies.
					localSupp.X.RawValue = localDir.X.RawValue < 0 ? -Edge.Extent.RawValue : Edge.Extent.RawValue;
					localSupp.Y.RawValue = 0;
					break;
				case Shape2DType.Capsule:
					var dotUp = FPVector2.Dot(localDir, FPVector2.Up);
					if (dotUp.RawValue == 0) { localSupp = Capsule.Extent * localDir; }
					var capDir = skipNormalize ? localDir : localDir.Normalized;
					// The capsule runs along local Y. A positive Y component picks the upper cap
					// centre, and zero or negative picks the lower one; the scaled direction is
					// then added.
					localSupp = dotUp > 0 ? Capsule.Extent * FPVector2.Up + Capsule.Radius * capDir : Capsule.Extent * FPVector2.Down + Capsule.Radius * capDir;
					break;
				case Shape2DType.Polygon:
					// localDir is passed by ref to the polygon support helper.
					localSupp = FPVector2.CalculatePolygonLocalSupport(f.FindAsset<PolygonCollider>(Polygon._assetRef.Id).Vertices, ref localDir);
					break;
				default:
					Log.DebugWarnPhysics2D($"Shape type not supported: {_type}");
					// Returns before the transform is applied, so an unknown type gives the zero
					// vector.
					return default;
				}
				if (LocalTransform.Rotation.RawValue != 0) {
					var mul = localSupp;
					// Forward rotation (x*c - y*s, x*s + y*c), the inverse of the earlier step,
					// which takes the support point back to the parent frame.
					localSupp.X.RawValue = (mul.X.RawValue * c + 32768L) >> 16; 
					localSupp.X.RawValue -= (mul.Y.RawValue * s + 32768L) >> 16;

					localSupp.Y.RawValue = (mul.X.RawValue * s + 32768L) >> 16;
					localSupp.Y.RawValue += (mul.Y.RawValue * c + 32768L) >> 16;
				}
				localSupp.X.RawValue += LocalTransform.Position.X.RawValue;
				localSupp.Y.RawValue += LocalTransform.Position.Y.RawValue;
				return localSupp;
			}
		}
		#endregion

		#region Inertia Factor
		/// <summary>
		/// Computes the inertia factor of the shape.
		/// </summary>
		/// <param name="comOffset">Optional center of mass offset of the shape. Needed for compound shapes!</param>
		internal FP CalculateInertiaFactor(FrameBase f, FPVector2? comOffset = default) {
			// The squared distance from comOffset to the shape's centroid is the parallel-axis
			// term; each case adds the shape's own per-unit-mass term to it.
			var comO = comOffset ?? FPVector2.Zero;
			var invDistCOMtoOffSqr = (comO - Centroid).SqrMagnitude;
			switch (_type) {
				case Shape2DType.Circle:
					// invI = \sum (m_k * r_k ^ 2 + J_k) / perShapeWeight ^ 2
					// invI = \sum ((u_k^2 + v_k^2) * m_k + J_k) / perShapeWeight ^ 2
					// J_k = (m_k * r_k^2) / 2 - since we don't store m_k, it's cheaper to just say:
					// J_k = (r_k^2) / 2
					invDistCOMtoOffSqr.RawValue += (Circle.Radius.RawValue * Circle.Radius.RawValue) >> (16 + 1); // 1/2 
					return invDistCOMtoOffSqr;

				case Shape2DType.Box:
					// In the paper:
					// invI = \sum (m_k * r_k ^ 2 + J_k) / perShapeWeight ^ 2
					// J_k = (m_k * (height_k^2 + width_k ^ 2))/12
					// ...and such:
					// invI = \sum ((u_k^2 + v_k^2) * m_k + J_k) / perShapeWeight ^ 2
					// Since we don't have J_k, we can simplify it further:
					// invI = \sum ((u_k^2 + v_k^2 + (height_k^2 + width_k ^ 2))/12) / perShapeWeight ^ 2
					// invI = \sum ((u_k^2 + v_k^2 + ((2 * extents_x)^2 + (2 * extents_y) ^ 2))/12) / perShapeWeight ^ 2
					// invI = \sum ((u_k^2 + v_k^2 + 4 * extents_x^2 + 4 * extents_y ^ 2))/12) / perShapeWeight ^ 2
					// invI = \sum ((u_k^2 + v_k^2 + extents_x^2 + extents_y^2))/3) / perShapeWeight ^ 2
					invDistCOMtoOffSqr.RawValue += ((((Box._extents.X.RawValue * Box._extents.X.RawValue + 32768L) >> 16) + ((Box._extents.Y.RawValue * Box._extents.Y.RawValue + 32768L) >> 16)) * 21845L + 32768L) >> 16; //1 / 3 in FP
					return invDistCOMtoOffSqr;

				case Shape2DType.Polygon:
					// For integral of rotation skew add to dist component:
					invDistCOMtoOffSqr.RawValue += FPVector2.CalculatePolygonInertiaFactor(f.FindAsset<PolygonCollider>(Polygon._assetRef.Id).Vertices).RawValue;
					return invDistCOMtoOffSqr;
					
				case Shape2DType.Edge:
					// The raw square divided by raw 3 leaves a correctly scaled extent²/3.
					invDistCOMtoOffSqr.RawValue += (Edge.Extent.RawValue * Edge.Extent.RawValue) / FP._3.RawValue;
					return invDistCOMtoOffSqr;

				case Shape2DType.Capsule:
					// Use Capsule as combination of Box and two half-Circles (only J_k)
					FP circleIk = Capsule.Radius * Capsule.Radius / FP._2; // 1/2 * r_k^2 * m_k
					// FP._0_33 approximates 1/3, giving the same (extents_x² + extents_y²)/3 form
					// as the box, with extents radius and extent.
					FP boxIk    = (Capsule.Radius * Capsule.Radius + Capsule.Extent * Capsule.Extent) * FP._0_33 ; // (width_k^2 + height_k^2) * m_k /12
					invDistCOMtoOffSqr.RawValue += (circleIk * FP._2 + boxIk).RawValue; // Two half circles make one rounded rect (2 caps)
					return invDistCOMtoOffSqr;

				case Shape2DType.Compound:
					// Area-weighted mean of the children's factors, with every child measured
					// against the same comOffset, divided by the cached compound area.
					if (Compound.GetShapes(f, out var shapes, out var shapeCount)) {
						Assert.Check(shapeCount > 0, shapeCount);
						if (shapeCount == 1) {
							//Shortcut to avoid redundant calculations
							return shapes->CalculateInertiaFactor(f, comOffset);
						}
						FP numerator = default;
						for (int i = 0; i < shapeCount; i++) {
							var shape = shapes + i;
							numerator += shape->GetArea(f) * shape->CalculateInertiaFactor(f, comOffset);
						}
						return numerator / Compound._area;
					}
					return default;

			}
			Log.ErrorPhysics2D($"Can't compute the inertia factor of shape type {_type}.");
			return default;
		}
		#endregion
		
		#region Area
		/// <summary>
		/// A compound returns its cached _area, which AddShape and ResetCompoundMeta keep current.
		/// </summary>
		internal FP GetArea(FrameBase frame) {
			switch (_type) {
				case ShapeType.Compound:
					return Compound._area;
				case Shape2DType.Circle:
					// Rounded r² times π; the + binds before >>, so the rounding constant is added
					// before the shift.
					return new FP() { RawValue = ((Circle.Radius.RawValue * Circle.Radius.RawValue + 32768L) >> 16) * FP.Pi.RawValue + 32768L >> 16 };
				case Shape2DType.Box:
					// Width times height is 4·ex·ey, so the 16.16 product is shifted by 14 instead
					// of 16; extents (1,2) give 8.
					return new FP() { RawValue = (Box._extents.X.RawValue * Box._extents.Y.RawValue) >> (14) }; 
				case Shape2DType.Polygon:
					return FPVector2.CalculatePolygonArea(frame.FindAsset<PolygonCollider>(Polygon.AssetRef).Vertices);
				case Shape2DType.Capsule:
					// Two caps make one circle of area πr², and the middle is a 2r by 2e
					// rectangle, giving 4re.
					return Capsule.Radius * Capsule.Radius * FP.Pi + Capsule.Radius * Capsule.Extent * 4;
				case Shape2DType.Edge:
					return new FP() { RawValue = (Edge.Extent.RawValue * 6554L) >> 15 };
			}
			return default;
		}
		#endregion

		#region GetHashCode
		/// <summary>
		/// A compound's hash covers its header and buffer pointer, not the child shapes.
		/// </summary>
		public override Int32 GetHashCode() {
			unchecked {
				var hashCode = 17;
				hashCode = hashCode * 31 + _type.GetHashCode();
				hashCode = hashCode * 31 + UserTag.GetHashCode();
				if (_type == Shape2DType.Compound) {
					hashCode = hashCode * 31 + Compound.GetHashCode();
				} else {
					hashCode = hashCode * 31 + LocalTransform.GetHashCode();
					// Hashes the shape-data bytes through the polygon view, which is declared 32
					// bytes, the same as SIZE minus SHAPE_DATA.
					hashCode = hashCode * 31 + Polygon.GetHashCode(); // Can be circle as well
				}
				return hashCode;
			}
		}
		#endregion

		#region Circle Shape
		[StructLayout(LayoutKind.Explicit)]
		public partial struct CircleShape {
			public const int SIZE = 8;
			[FieldOffset(0)] public FP Radius;

			public override Int32 GetHashCode() {
				unchecked {
					var hashCode = 17;
					hashCode = hashCode * 31 + Radius.GetHashCode();
					return hashCode;
				}
			}

		}
		#endregion

		#region Polygon Shape
		[StructLayout(LayoutKind.Explicit)]
		public partial struct PolygonShape {
			public const int SIZE = 32;
			[FieldOffset(0)]  internal FP              _broadRadius;
			[FieldOffset(8)]  internal FPVector2       _centroid;
			[FieldOffset(24)] internal AssetRef<PolygonCollider> _assetRef;

			public AssetRef<PolygonCollider> AssetRef {
				[MethodImpl(MethodImplOptions.AggressiveInlining)]
				get => _assetRef;
			}

			public FP BroadRadius {
				[MethodImpl(MethodImplOptions.AggressiveInlining)]
				get => _broadRadius;
			}

			public FPVector2 Centroid {
				[MethodImpl(MethodImplOptions.AggressiveInlining)]
				get => _centroid;
			}

			/// <summary>
			/// Keeps the cached broad radius and centroid in step with the referenced collider.
			/// </summary>
			public void SetPolygonCollider(PolygonCollider collider) {
				_broadRadius = collider.Radius;
				_centroid    = collider.Centroid;
				_assetRef    = collider;
			}

			public override Int32 GetHashCode() {
				unchecked {
					var hashCode =  17;
					hashCode     =  hashCode * 31 + _broadRadius.GetHashCode();
					hashCode     =  hashCode * 31 + _centroid.GetHashCode();
					hashCode     =  hashCode * 31 + _assetRef.GetHashCode(); 
					return hashCode;
				}
			}
		}
		#endregion

		#region Box Shape
		[StructLayout(LayoutKind.Explicit)]
		public partial struct BoxShape {
			public const int SIZE = 24;
			[FieldOffset(0)] internal FP        _broadRadius;
			[FieldOffset(8)] internal FPVector2 _extents;

			public FP BroadRadius {
				[MethodImpl(MethodImplOptions.AggressiveInlining)]
				get => _broadRadius;
			}

			public FPVector2 Extents {
				[MethodImpl(MethodImplOptions.AggressiveInlining)]
				get => _extents;
				[MethodImpl(MethodImplOptions.AggressiveInlining)]
				set {
					// The setter keeps the broad radius equal to the extents' magnitude, matching
					// CreateBox.
					_broadRadius = value.Magnitude;
					_extents     = value;
				}
			}

			public override Int32 GetHashCode() {
				unchecked {
					var hashCode = 17;
					hashCode = hashCode * 31 + _broadRadius.GetHashCode();
					hashCode = hashCode * 31 + _extents.GetHashCode();
					return hashCode;
				}
			}
		}
		#endregion

		#region Edge Shape
		[StructLayout(LayoutKind.Explicit)]
		public partial struct EdgeShape {
			public const int SIZE = 8;
			[FieldOffset(0)] public FP Extent;

			public override Int32 GetHashCode() {
				unchecked {
					var hashCode =  17;
					hashCode     =  hashCode * 31 + Extent.GetHashCode();
					return hashCode;
				}
			}
		}
		#endregion

		#region Capsule Shape
		[StructLayout(LayoutKind.Explicit)]
		public partial struct CapsuleShape {
			public const int SIZE = 24;
			// 2 sided extended circle
			[FieldOffset(0)] internal FP _broadRadius;
			[FieldOffset(8)] public   FP Radius;
			[FieldOffset(16)] public FP Extent;

			public FP Diameter => Radius * 2;
			/// <summary>
			/// Full tip-to-tip length: twice the half-length extent plus the radius.
			/// </summary>
			public FP Height   => (Extent + Radius) * 2;

			public override Int32 GetHashCode() {
				unchecked {
					var hashCode =  17;
					hashCode     =  hashCode * 31 + Radius.GetHashCode();
					hashCode     =  hashCode * 31 + _broadRadius.GetHashCode();
					hashCode     =  hashCode * 31 + Extent.GetHashCode();
					return hashCode;
				}
			}
		}
		#endregion
	}
}
