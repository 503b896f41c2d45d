/*
 * Describes a 2D collider shape in editable, serializable fields and builds a runtime Shape2D from
 * them. The nested struct holds the data for one simple shape and contains the only switch that
 * maps a shape type to a Shape2D factory call. For a non-compound type, the outer class wraps its
 * own fields in that struct. For a compound type, it builds a persistent compound and adds one
 * child per array entry. Copy moves every field between two configs and reuses the target's array
 * when the lengths match, while the inspector attributes show each field only for the shape types
 * that use it.
 */
using System;
using Photon.Deterministic;
using Quantum.Core;
using UnityEngine;

namespace Quantum
{
	[Serializable]
	public class Shape2DConfig
	{
		/// <summary>
		/// Holds one child of a compound shape; it also serves as a temporary holder for a
		/// non-compound config, so both paths share a single CreateShape.
		/// </summary>
		[Serializable]
		public struct CompoundShapeData2D
		{
			/// <summary>
			/// Capsule size is the full width and height. The radius is half the width, and the
			/// extent is the half-height left after taking off one radius, so size (1, 3) gives
			/// radius 0.5 and extent 1.5 - 0.5 = 1, and a height smaller than the width gives a
			/// negative extent.
			/// </summary>
			public FP CapsuleRadius { get { return CapsuleSize.X / 2; } }
			public FP CapsuleExtent { get { return CapsuleSize.Y / 2 - CapsuleRadius; } }
            
            /// <summary>
            /// Compound is flagged as an error because CreateShape below has no compound case and
            /// would fall through to the default shape.
            /// </summary>
            [WarnIf(nameof(ShapeType), (long)Shape2DType.None, "No shape type selected.", CompareOperator.Equal)]
            [ErrorIf(nameof(ShapeType), (long)Shape2DType.Compound, "Nested compound shapes are not supported.", CompareOperator.Equal)]
            public Shape2DType   ShapeType;
			
            [DrawIf(nameof(ShapeType), (long)Shape2DType.Polygon, CompareOperator.Equal, DrawIfMode.ReadOnly, Hide = true), DisplayName("Asset")]
            public AssetRef<PolygonCollider> PolygonCollider;

			[DrawIf(nameof(ShapeType), (long)Shape2DType.Circle, CompareOperator.Equal, DrawIfMode.ReadOnly, Hide = true), DisplayName("Radius")]
			public FP CircleRadius;
			
			[DrawIf(nameof(ShapeType), (long)Shape2DType.Capsule, CompareOperator.Equal, DrawIfMode.ReadOnly, Hide = true), DisplayName("Size")]
			public FPVector2 CapsuleSize;

			[DrawIf(nameof(ShapeType), (long)Shape2DType.Edge, CompareOperator.Equal, DrawIfMode.ReadOnly, Hide = true), DisplayName("Extents")]
			public FP EdgeExtent;

			[DrawIf(nameof(ShapeType), (long)Shape2DType.Box, CompareOperator.Equal, DrawIfMode.ReadOnly, Hide = true), DisplayName("Extents")]
			public FPVector2 BoxExtents;

			/// <summary>
			/// Hidden for None and Compound, the two types for which CreateShape uses no offset.
			/// </summary>
			[DrawIf(nameof(ShapeType), (long)Shape2DType.None, CompareOperator.NotEqual, DrawIfMode.ReadOnly, Hide = true), 
			 DrawIf(nameof(ShapeType), (long)Shape2DType.Compound, CompareOperator.NotEqual, DrawIfMode.ReadOnly, Hide = true), DisplayName("Center")]
			public FPVector2 PositionOffset;

			/// <summary>
			/// Also hidden for Circle, because the circle factory call takes no rotation.
			/// </summary>
			[DrawIf(nameof(ShapeType), (long)Shape2DType.None, CompareOperator.NotEqual, DrawIfMode.ReadOnly, Hide = true),
             DrawIf(nameof(ShapeType), (long)Shape2DType.Compound, CompareOperator.NotEqual, DrawIfMode.ReadOnly, Hide = true),
             DrawIf(nameof(ShapeType), (long)Shape2DType.Circle, CompareOperator.NotEqual, DrawIfMode.ReadOnly, Hide = true), DisplayName("Rotation"), Unit(Units.Degrees), Rotation2D()]
			public FP RotationOffset;

			[DrawIf(nameof(ShapeType), (long)Shape2DType.None, CompareOperator.NotEqual, DrawIfMode.ReadOnly, Hide = true),
             DrawIf(nameof(ShapeType), (long)Shape2DType.Compound, CompareOperator.NotEqual, DrawIfMode.ReadOnly, Hide = true)]
            public ushort UserTag;
			
			/// <summary>
			/// Hidden from the inspector; the constructor clears it, and nothing else here reads or
			/// writes it.
			/// </summary>
			[HideInInspector]
			public bool IsSetFromSourceCollider;

			/// <summary>
			/// Copies only the single-shape fields from a config; CompoundShapes and IsPersistent
			/// are not carried over.
			/// </summary>
			public CompoundShapeData2D(Shape2DConfig fromConfig)
			{
				IsSetFromSourceCollider = false;
				ShapeType = fromConfig.ShapeType;
				PolygonCollider = fromConfig.PolygonCollider;
				CircleRadius = fromConfig.CircleRadius;
				CapsuleSize = fromConfig.CapsuleSize;
				EdgeExtent = fromConfig.EdgeExtent;
				BoxExtents = fromConfig.BoxExtents;
				PositionOffset = fromConfig.PositionOffset;
				RotationOffset = fromConfig.RotationOffset;
				UserTag = fromConfig.UserTag;
			}

			public Shape2D CreateShape(FrameBase f)
			{
				// Scales the raw fixed-point rotation by 1144/65536. Adding 32768 (half of 2^16)
				// before the shift rounds to the nearest raw step instead of truncating, so raw
				// 65536 becomes (74973184 + 32768) >> 16 = 1144.
				var rotation = FP.FromRaw((RotationOffset.RawValue * 1144L + 32768L) >> 16);

                Shape2D shape;

				switch (ShapeType)
				{
					case Shape2DType.Box:
						shape = Shape2D.CreateBox(BoxExtents, PositionOffset, rotation);
						break;
					case Shape2DType.Circle:
						shape = Shape2D.CreateCircle(CircleRadius, PositionOffset);
						break;
					case Shape2DType.Edge:
						shape = Shape2D.CreateEdge(EdgeExtent, PositionOffset, rotation);
						break;
					case Shape2DType.Capsule:
						shape = Shape2D.CreateCapsule(CapsuleRadius, CapsuleExtent, PositionOffset, rotation);
						break;
					case Shape2DType.Polygon:
						// The frame resolves the referenced asset by its id at the moment the
						// shape is built, not when the config is edited.
						var asset = f.FindAsset<PolygonCollider>(PolygonCollider.Id);
						shape = Shape2D.CreatePolygon(asset, PositionOffset, rotation);
						break;
					// None and Compound end up here, giving a default Shape2D that still receives
					// the user tag below.
					default:
						shape = default;
						break;
				}

                // Set after the switch so that every case, including the default one, carries the
                // tag.
                shape.UserTag = UserTag;
                
				return shape;
			}
		}

        /// <summary>
        /// CreateShape does not read this flag, and a compound is always built as persistent.
        /// </summary>
        [Tooltip("As for now, only persistent compound shapes are supported on the editor.")]
        [DrawIf(nameof(ShapeType), (long)Shape2DType.Compound, CompareOperator.Equal, DrawIfMode.ReadOnly, Hide = true)]
        [ReadOnly]
        public bool IsPersistent = true;
        
        [WarnIf(nameof(ShapeType), (long)Shape2DType.None, "No shape type selected.", CompareOperator.Equal)]
        public Shape2DType   ShapeType;

		//Circle
        [DrawIf(nameof(ShapeType), (long)Shape2DType.Circle, CompareOperator.Equal, DrawIfMode.ReadOnly, Hide = true), DisplayName("Radius")]
		public FP            CircleRadius;

		//Capsule
        [DrawIf(nameof(ShapeType), (long)Shape2DType.Capsule, CompareOperator.Equal, DrawIfMode.ReadOnly, Hide = true), DisplayName("Size")]
        public FPVector2     CapsuleSize;

		//Polygon
        [DrawIf(nameof(ShapeType), (long)Shape2DType.Polygon, CompareOperator.Equal, DrawIfMode.ReadOnly, Hide = true), DisplayName("Asset")]
        public AssetRef<PolygonCollider> PolygonCollider;

		//Edge
        [DrawIf(nameof(ShapeType), (long)Shape2DType.Edge, CompareOperator.Equal, DrawIfMode.ReadOnly, Hide = true), DisplayName("Extents")]
        public FP            EdgeExtent;
        
        //Box
        [DrawIf(nameof(ShapeType), (long)Shape2DType.Box, CompareOperator.Equal, DrawIfMode.ReadOnly, Hide = true), DisplayName("Extents")]
        public FPVector2     BoxExtents;

        //Position
        [DrawIf(nameof(ShapeType), (long)Shape2DType.None, CompareOperator.NotEqual, DrawIfMode.ReadOnly, Hide = true),
         DrawIf(nameof(ShapeType), (long)Shape2DType.Compound, CompareOperator.NotEqual, DrawIfMode.ReadOnly, Hide = true), DisplayName("Center")]
        public FPVector2     PositionOffset;

        //Rotation
        [DrawIf(nameof(ShapeType), (long)Shape2DType.None, CompareOperator.NotEqual, DrawIfMode.ReadOnly, Hide = true),
         DrawIf(nameof(ShapeType), (long)Shape2DType.Compound, CompareOperator.NotEqual, DrawIfMode.ReadOnly, Hide = true),
         DrawIf(nameof(ShapeType), (long)Shape2DType.Circle, CompareOperator.NotEqual, DrawIfMode.ReadOnly, Hide = true), DisplayName("Rotation"), Unit(Units.Degrees), Rotation2D()]
        public FP            RotationOffset;
        
        [DrawIf(nameof(ShapeType), (long)Shape2DType.None, CompareOperator.NotEqual, DrawIfMode.ReadOnly, Hide = true),
         DrawIf(nameof(ShapeType), (long)Shape2DType.Compound, CompareOperator.NotEqual, DrawIfMode.ReadOnly, Hide = true)]
        public ushort UserTag;

        /// <summary>
        /// Used only when ShapeType is Compound, and each entry becomes one child shape of the
        /// built compound.
        /// </summary>
        [DrawIf(nameof(ShapeType), (long)Shape2DType.Compound, CompareOperator.Equal, DrawIfMode.ReadOnly, Hide = true)]
        [DisplayName("Shapes")]
		public CompoundShapeData2D[] CompoundShapes;

		public FP CapsuleRadius { get { return CapsuleSize.X / 2; } }
		public FP CapsuleExtent { get { return CapsuleSize.Y / 2 - CapsuleRadius; } }

        public Shape2D CreateShape(FrameBase f)
        {
            Shape2D shape;

            if (ShapeType == Shape2DType.Compound)
            {
                // The compound itself gets the config's UserTag, which is separate from each
                // child's own tag.
                shape = Shape2D.CreatePersistentCompound();
                shape.UserTag = UserTag;

                // A null array produces an empty compound instead of an error.
                if(CompoundShapes != null)
                {
                    // Capacity for one child per entry is reserved before the loop adds them.
                    shape.Compound.ReserveCapacity(f, CompoundShapes.Length);

                    foreach (var data in CompoundShapes)
                    {
                        var childShape = data.CreateShape(f);
                        shape.Compound.AddShape(f, ref childShape, true);
                    }
                }
            }
            else
            {
                // Non-compound configs reuse the struct's switch by copying their fields into a
                // temporary CompoundShapeData2D.
                var data = new CompoundShapeData2D(this);
                shape = data.CreateShape(f);
            }

            return shape;
        }

        /// <summary>
        /// Returns false and leaves the target untouched when the source is null. The target must
        /// be non-null, because its fields are written directly.
        /// </summary>
        public static bool Copy(Shape2DConfig from, Shape2DConfig to)
        {
            if (from == null)
            {
                return false;
            }

            to.ShapeType        = from.ShapeType;
            to.PolygonCollider  = from.PolygonCollider;
            to.CircleRadius     = from.CircleRadius;
            to.EdgeExtent       = from.EdgeExtent;
            to.BoxExtents       = from.BoxExtents;
            to.CapsuleSize      = from.CapsuleSize;
            to.PositionOffset   = from.PositionOffset;
            to.RotationOffset   = from.RotationOffset;
            to.UserTag          = from.UserTag;
            to.IsPersistent     = from.IsPersistent;

            if (from.CompoundShapes == null)
            {
                to.CompoundShapes = null;
            }
            else
            {
                // Reuses the target's existing array when the lengths match, which avoids an
                // allocation; otherwise a new array of the source's length replaces it.
                if (to.CompoundShapes == null || to.CompoundShapes.Length != from.CompoundShapes.Length)
                {
                    to.CompoundShapes = new CompoundShapeData2D[from.CompoundShapes.Length];
                }

                for (int i = 0; i < from.CompoundShapes.Length; i++)
                {
                    // Elements are structs, so each assignment copies the shape's fields by value
                    // into the target's slot.
                    to.CompoundShapes[i] = from.CompoundShapes[i];
                }
            }

            return true;
        }
	}
}
