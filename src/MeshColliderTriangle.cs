/*
 * Holds mesh collider triangles in deterministic fixed-point form and answers geometric queries on
 * them. MeshTriangleVerticesCcw keeps one shared vertex array plus index triples
 * (TriangleVerticesCcw), and builds standalone TriangleCCW values from them. A TriangleCCW stores
 * its three vertices together with cached metadata: edges, directions, lengths, normal, center and
 * bounding radius. Writing any vertex clears a flag, and ComputeMetadata must run before the
 * metadata getters, the ray test or the support query are used. Serialize moves only the ids and
 * vertices and rebuilds the metadata on read. Most math runs on raw 16.16 integers, rounding each
 * product by adding 32768 before the 16-bit shift.
 */
namespace Quantum
{
    using System;
    using System.Diagnostics;
    using System.Runtime.CompilerServices;
    using Photon.Deterministic;
    using static Photon.Deterministic.Native;
    using Quantum;
    using Quantum.Physics3D;

    /// <summary>
    /// Three indices into a vertex array, naming one triangle's corners. Their order fixes the
    /// winding, and so the direction of the normal that ComputeMetadata derives. The struct cannot
    /// change once built.
    /// </summary>
    [Serializable]
    public readonly struct TriangleVerticesCcw
    {
        public readonly int VertexA, VertexB, VertexC;

        public TriangleVerticesCcw(int vertexA, int vertexB, int vertexC)
        {
            VertexA = vertexA;
            VertexB = vertexB;
            VertexC = vertexC;
        }
    }

    /// <summary>
    /// A mesh collider's triangles stored as shared vertices plus index triples, so a vertex used
    /// by several triangles is stored once. MeshColliderIndex is copied into every TriangleCCW
    /// built here as its StaticDataIndex.
    /// </summary>
    [Serializable]
    public class MeshTriangleVerticesCcw
    {
        public int                  MeshColliderIndex;
        /// <summary>
        /// Both arrays start empty rather than null. Triangles is null-checked in TryGetTriangle,
        /// but Vertices is not checked anywhere.
        /// </summary>
        public FPVector3[]          Vertices             = Array.Empty<FPVector3>();
        public TriangleVerticesCcw[] Triangles            = Array.Empty<TriangleVerticesCcw>();

        /// <summary>
        /// Returns false with a default triangle when Triangles is null or triIndex is outside [0,
        /// Length). Only the triangle index is checked, so a vertex index past the end of Vertices
        /// still throws from GetTriangle.
        /// </summary>
        public bool TryGetTriangle(int triIndex, out TriangleCCW triCcw)
        {
            if (Triangles == null || triIndex < 0 || triIndex >= Triangles.Length)
            {
                triCcw = default;
                return false;
            }

            triCcw = GetTriangle(triIndex);
            return true;
        }

        /// <summary>
        /// Copies the three referenced vertices into a new TriangleCCW. They pass through the A, B
        /// and C setters, so the result has IsMetadataComputed false, and callers must run
        /// ComputeMetadata before reading normals, edges or radius.
        /// </summary>
        public TriangleCCW GetTriangle(int triIndex)
        {
            return new TriangleCCW
            {
                StaticDataIndex    = MeshColliderIndex,
                TriIndexInStaticData = triIndex,
                A = Vertices[Triangles[triIndex].VertexA],
                B = Vertices[Triangles[triIndex].VertexB],
                C = Vertices[Triangles[triIndex].VertexC]
            };
        }
    }

    /// <summary>
    /// One triangle with its vertices and the metadata derived from them, all stored as raw integer
    /// vectors and converted to FP or FPVector3 in the getters. The _isMetadataComputed flag ties
    /// the two together: it is 1 after ComputeMetadata and 0 after any vertex write.
    /// </summary>
    [Serializable]
    public struct TriangleCCW
    {
        public const int SIZE = 208;
        public const int ALIGNMENT = 4;
        public const int SERIALIZED_SIZE = 44;

        // Collision data
        public int StaticDataIndex;
        /// <summary>
        /// These two ids identify the source collider and triangle. They are serialized and appear
        /// in the overflow log message, but take no part in the geometry.
        /// </summary>
        public int TriIndexInStaticData;

        // Metadata
        private int _isMetadataComputed;
        /// <summary>
        /// _isMetadataComputed is an int used as a bool. The fields from here down to RawCenter,
        /// except the vertices, are caches written only by ComputeMetadata. The lengths and radius
        /// hold raw FP values narrowed to int by checked casts.
        /// </summary>
        internal int RawBroadRadius;
        internal int RawLengthEdgeAB;
        internal int RawLengthEdgeBC;
        internal int RawLengthEdgeCA;
        /// <summary>
        /// The vertices themselves. The A, B and C properties wrap them and clear the flag on
        /// write, whereas Serialize writes them by ref without touching the flag and then
        /// recomputes everything.
        /// </summary>
        internal FPVector3RawInt RawA;
        internal FPVector3RawInt RawB;
        internal FPVector3RawInt RawC;
        internal FPVector3RawInt RawCenterToA;
        internal FPVector3RawInt RawCenterToB;
        internal FPVector3RawInt RawCenterToC;
        internal FPVector3RawInt RawEdgeAB;
        internal FPVector3RawInt RawEdgeBC;
        internal FPVector3RawInt RawEdgeCA;
        internal FPVector3RawInt RawDirectionAB;
        internal FPVector3RawInt RawDirectionBC;
        internal FPVector3RawInt RawDirectionCA;
        internal FPVector3RawInt RawNormal;
        internal FPVector3RawInt RawInverseNormal;
        internal FPVector3RawInt RawCenter;

        /// <summary>
        /// The value of the first vertex of the triangle.
        /// When written, triangle metadata will have to be recomputed with ComputeMetadata.
        /// </summary>
        public FPVector3 A
        {
          [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => RawA;
          [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set
            {
                // A vertex change makes every cached value stale, so the flag drops to 0, and
                // debug builds assert on the next metadata read. B and C follow the same rule.
                RawA           = value;
                _isMetadataComputed = 0;
            }
        }

        /// <summary>
        /// The value of the second vertex of the triangle.
        /// When written, triangle metadata will have to be recomputed with ComputeMetadata.
        /// </summary>
        public FPVector3 B
        {
          [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => RawB;
          [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set
            {
                RawB           = value;
                _isMetadataComputed = 0;
            }
        }

        /// <summary>
        /// The value of the third vertex of the triangle.
        /// When written, triangle metadata will have to be recomputed with ComputeMetadata.
        /// </summary>
        public FPVector3 C
        {
          [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get => RawC;
          [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set
            {
                RawC           = value;
                _isMetadataComputed = 0;
            }
        }

        /// <summary>
        /// True only after ComputeMetadata and before any later write through A, B or C.
        /// </summary>
        public bool IsMetadataComputed => _isMetadataComputed == 1;

        /// <summary>
        /// A spherical value that represents the bounding sphere radius of the entire triangle.
        /// </summary>
        public FP BroadRadius
        {
          [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                // The assertion is compiled away outside DEBUG. In such builds a stale triangle
                // silently returns its old cached value, or the default value if metadata was
                // never computed.
                AssertCheckMetadataIsComputed();
                // The largest distance from Center to a vertex, so a sphere of this radius around
                // Center encloses the whole triangle.
                return FP.FromRaw(RawBroadRadius);
            }
        }

        /// <summary>
        /// Offset from triangle center to vertex A, pointing towards vertex A.
        /// </summary>
        public FPVector3 CenterToA
        {
          [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                AssertCheckMetadataIsComputed();
                return RawCenterToA;
            }
        }

        /// <summary>
        /// Offset from triangle center to vertex B, pointing towards vertex B.
        /// </summary>
        public FPVector3 CenterToB
        {
          [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                AssertCheckMetadataIsComputed();
                return RawCenterToB;
            }
        }

        /// <summary>
        /// Offset from triangle center to vertex C, pointing towards vertex C.
        /// </summary>
        public FPVector3 CenterToC
        {
          [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                AssertCheckMetadataIsComputed();
                return RawCenterToC;
            }
        }

        /// <summary>
        /// Offset from vertex A to vertex B.
        /// </summary>
        public FPVector3 EdgeAB
        {
          [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            { 
                AssertCheckMetadataIsComputed();
                return RawEdgeAB;
            }
        }

        /// <summary>
        /// Offset from vertex B to vertex C.
        /// </summary>
        public FPVector3 EdgeBC
        {
          [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                AssertCheckMetadataIsComputed();
                return RawEdgeBC;
            }
        }

        /// <summary>
        /// Offset from vertex C to vertex A.
        /// </summary>
        public FPVector3 EdgeCA
        {
          [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                AssertCheckMetadataIsComputed();
                return RawEdgeCA;
            }
        }

        /// <summary>
        /// Scalar length of edge AB.
        /// </summary>
        public FP LengthEdgeAB
        {
          [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                AssertCheckMetadataIsComputed();
                return FP.FromRaw(RawLengthEdgeAB);
            }
        }

        /// <summary>
        /// Scalar length of edge BC.
        /// </summary>
        public FP LengthEdgeBC
        {
          [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                AssertCheckMetadataIsComputed();
                return FP.FromRaw(RawLengthEdgeBC);
            }
        }

        /// <summary>
        /// Scalar length of edge CA.
        /// </summary>
        public FP LengthEdgeCA
        {
          [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                AssertCheckMetadataIsComputed();
                return FP.FromRaw(RawLengthEdgeCA);
            }
        }

        /// <summary>
        /// Direction from vertex A to vertex B.
        /// </summary>
        public FPVector3 DirectionAB
        {
          [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                AssertCheckMetadataIsComputed();
                return RawDirectionAB;
            }
        }

        /// <summary>
        /// Direction from vertex B to vertex C.
        /// </summary>
        public FPVector3 DirectionBC
        {
          [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                AssertCheckMetadataIsComputed();
                return RawDirectionBC;
            }
        }

        /// <summary>
        /// Direction from vertex C to vertex A.
        /// </summary>
        public FPVector3 DirectionCA
        {
          [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                AssertCheckMetadataIsComputed();
                return RawDirectionCA;
            }
        }

        /// <summary>
        /// Normal vector of the triangle.
        /// </summary>
        public FPVector3 Normal
        {
          [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                AssertCheckMetadataIsComputed();
                return RawNormal;
            }
        }

        /// <summary>
        /// Inversed normal vector of the triangle.
        /// </summary>
        public FPVector3 InverseNormal
        {
          [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                AssertCheckMetadataIsComputed();
                return RawInverseNormal;
            }
        }

        /// <summary>
        /// Triangle center calculated by (A + B + C) / 3.
        /// </summary>
        public FPVector3 Center
        {
          [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                AssertCheckMetadataIsComputed();
                return RawCenter;
            }
        }

        /// <summary>
        /// AABB minimum x value.
        /// </summary>
        public FP MinX => FP.FromRaw(Math.Min(Math.Min(RawA.RawIntX, RawB.RawIntX), RawC.RawIntX));

        /// <summary>
        /// AABB maximum x value.
        /// </summary>
        public FP MaxX => FP.FromRaw(Math.Max(Math.Max(RawA.RawIntX, RawB.RawIntX), RawC.RawIntX));

        /// <summary>
        /// AABB minimum y value.
        /// </summary>
        public FP MinY => FP.FromRaw(Math.Min(Math.Min(RawA.RawIntY, RawB.RawIntY), RawC.RawIntY));

        /// <summary>
        /// AABB maximum y value.
        /// </summary>
        public FP MaxY => FP.FromRaw(Math.Max(Math.Max(RawA.RawIntY, RawB.RawIntY), RawC.RawIntY));

        /// <summary>
        /// AABB minimum z value.
        /// </summary>
        public FP MinZ => FP.FromRaw(Math.Min(Math.Min(RawA.RawIntZ, RawB.RawIntZ), RawC.RawIntZ));

        /// <summary>
        /// AABB maximum z value.
        /// </summary>
        public FP MaxZ => FP.FromRaw(Math.Max(Math.Max(RawA.RawIntZ, RawB.RawIntZ), RawC.RawIntZ));

        /// <summary>
        /// The obsolete members forward to their renamed versions, so they go through the same
        /// metadata assertion.
        /// </summary>
        [Obsolete("Renamed to EdgeAB")]
        public FPVector3 EdgeA => EdgeAB;

        [Obsolete("Renamed to EdgeBC")]
        public FPVector3 EdgeB => EdgeBC;

        [Obsolete("Renamed to EdgeCA")]
        public FPVector3 EdgeC => EdgeCA;

        [Obsolete("Renamed to LengthEdgeAB")]
        public FP LengthEdgeA => LengthEdgeAB;

        [Obsolete("Renamed to LengthEdgeBC")]
        public FP LengthEdgeB => LengthEdgeBC;

        [Obsolete("Renamed to LengthEdgeCA")]
        public FP LengthEdgeC => LengthEdgeCA;

        /// <summary>
        /// Despite the old names, Min and Max return only the X and Z extents.
        /// </summary>
        [Obsolete("Renamed to MinXZ")]
        public FPVector2 Min() => MinXZ();

        [Obsolete("Renamed to MaxXZ")]
        public FPVector2 Max() => MaxXZ();

        /// <summary>
        /// Computes all of the metadata, not only the normal.
        /// </summary>
        [Obsolete("Renamed to ComputeMetadata")]
        public void ComputeNormal() => ComputeMetadata();

        /// <summary>
        /// Conditional("DEBUG") removes every call to this method, including the evaluation of its
        /// arguments, from builds without the DEBUG symbol.
        /// </summary>
        [Conditional("DEBUG")]
        void AssertCheckMetadataIsComputed()
        {
            Assert.Check(
                _isMetadataComputed == 1,
                "Triangle metadata is not computed for the current vertices. Call ComputeMetadata to compute and cache triangle metadata.");
        }

        /// <summary>
        /// Derives every cached value from the current vertices and then marks the cache valid.
        /// Everything is first computed into locals and only afterwards copied into the raw fields.
        /// Callers must run it again after any write to A, B or C. Serialize runs it itself after a
        /// read.
        /// </summary>
        public void ComputeMetadata()
        {
            FPVector3 vertexA = A, vertexB = B, vertexC = C;
            FPVector3 edgeAB = vertexB - vertexA;
            FPVector3 edgeBC = vertexC - vertexB;
            FPVector3 edgeCA = vertexA - vertexC;
            // Normalize also returns each edge's original length through its out parameter, and
            // these become LengthEdgeAB, LengthEdgeBC and LengthEdgeCA.
            FPVector3 dirAB = FPVector3.Normalize(edgeAB, out FP lengthEdgeAB);
            FPVector3 dirBC = FPVector3.Normalize(edgeBC, out FP lengthEdgeBC);
            FPVector3 dirCA = FPVector3.Normalize(edgeCA, out FP lengthEdgeCA);
            // The unit normal is dirAB × dirCA. For A=(0,0,0), B=(1,0,0), C=(0,1,0), dirAB is
            // (1,0,0) and dirCA is (0,-1,0), giving (0,0,-1). The normal therefore points to the
            // side from which A, B, C appear clockwise.
            FPVector3 normal; normal.X = ((dirAB.Y * dirCA.Z) - (dirAB.Z * dirCA.Y)); normal.Y = ((dirAB.Z * dirCA.X) - (dirAB.X * dirCA.Z)); normal.Z = ((dirAB.X * dirCA.Y) - (dirAB.Y * dirCA.X)); normal = normal.Normalized;
            FPVector3 inverseNormal = -normal;
            // Centroid. For the example corners above it is (1/3, 1/3, 0). The bounding radius is
            // then the distance to the farthest corner, here |B - center| = |C - center| =
            // sqrt(5/9) ≈ 0.745.
            FPVector3 center = (vertexA + vertexB + vertexC) / 3;
            FPVector3 centerToA = vertexA - center;
            FPVector3 centerToB = vertexB - center;
            FPVector3 centerToC = vertexC - center;
            FP       maxRadius  = FPMath.Max(centerToA.Magnitude, centerToB.Magnitude, centerToC.Magnitude);

            // The checked casts narrow 64-bit raw values to int and throw OverflowException when a
            // length or radius does not fit. The catch only logs. Fields assigned before the
            // failing step keep their new values, later ones keep their previous values, and the
            // flag below is still set to 1.
            try
            {
                RawEdgeAB           = edgeAB;
                RawEdgeBC           = edgeBC;
                RawEdgeCA           = edgeCA;
                RawDirectionAB      = dirAB;
                RawDirectionBC      = dirBC;
                RawDirectionCA      = dirCA;
                RawNormal           = normal;
                RawInverseNormal    = inverseNormal;
                RawCenter           = center;
                RawCenterToA        = centerToA;
                RawCenterToB        = centerToB;
                RawCenterToC        = centerToC;
                RawLengthEdgeAB     = checked((int)lengthEdgeAB.RawValue);
                RawLengthEdgeBC     = checked((int)lengthEdgeBC.RawValue);
                RawLengthEdgeCA     = checked((int)lengthEdgeCA.RawValue);
                RawBroadRadius      = checked((int)maxRadius.RawValue);
            }
            catch (OverflowException)
            {
                Log.Error(
                    $"An FP overflow occurred while computing metadata of a {nameof(TriangleCCW)} (Static Collider: {StaticDataIndex}, Triangle Index: {TriIndexInStaticData}). " +
                    "One of the triangle values has an FP component that is out of the [UseableMin, UseableMax] range.");
            }

            _isMetadataComputed = 1;
        }

        /// <summary>
        /// One method both writes and reads, depending on write, so the field order must match on
        /// both sides. Only the two ids and the three vertices cross the stream. On read, the
        /// metadata is rebuilt from the vertices, so deserialized triangles are ready to use.
        /// </summary>
        public void Serialize(ByteStream stream, bool write)
        {
            StaticDataIndex      = ByteStreamExtension.Serialize(stream, write, StaticDataIndex, false);
            TriIndexInStaticData = ByteStreamExtension.Serialize(stream, write, TriIndexInStaticData, false);
            ByteStreamExtension.Serialize(stream, write, ref RawA);
            ByteStreamExtension.Serialize(stream, write, ref RawB);
            ByteStreamExtension.Serialize(stream, write, ref RawC);

            if (write == false)
            {
                // Compute new triangle metadata:
                ComputeMetadata();
            }
        }

        /// <summary>
        /// Fixed-point values order the same way as their raw integers, so min and max are taken on
        /// raw values without conversion and need no metadata. The result carries Z in the vector's
        /// second component.
        /// </summary>
        public FPVector2 MinXZ()
        {
            FP minX = FP.FromRaw(   Math.Min(Math.Min(RawA.RawIntX, RawB.RawIntX), RawC.RawIntX));
            FP minZ = FP.FromRaw(   Math.Min(Math.Min(RawA.RawIntZ, RawB.RawIntZ), RawC.RawIntZ));
            return new FPVector2(minX, minZ);
        }

        public FPVector2 MaxXZ()
        {
            FP maxX = FP.FromRaw(   Math.Max(Math.Max(RawA.RawIntX, RawB.RawIntX), RawC.RawIntX));
            FP maxZ = FP.FromRaw(   Math.Max(Math.Max(RawA.RawIntZ, RawB.RawIntZ), RawC.RawIntZ));
            return new FPVector2(maxX, maxZ);
        }

        /// <summary>
        /// Component-wise minimum of the three vertices. B is compared against C first, then the
        /// winner against A. It gives the same values as MinX, MinY and MinZ gathered into one
        /// vector.
        /// </summary>
        public FPVector3 Min3()
        {
            var result = new FPVector3();
            result.X.RawValue = RawB.RawIntX < RawC.RawIntX ? RawB.RawIntX : RawC.RawIntX;
            result.Y.RawValue = RawB.RawIntY < RawC.RawIntY ? RawB.RawIntY : RawC.RawIntY;
            result.Z.RawValue = RawB.RawIntZ < RawC.RawIntZ ? RawB.RawIntZ : RawC.RawIntZ;

            result.X.RawValue = RawA.RawIntX < result.X.RawValue ? RawA.RawIntX : result.X.RawValue;
            result.Y.RawValue = RawA.RawIntY < result.Y.RawValue ? RawA.RawIntY : result.Y.RawValue;
            result.Z.RawValue = RawA.RawIntZ < result.Z.RawValue ? RawA.RawIntZ : result.Z.RawValue;

            return result;
        }

        /// <summary>
        /// Component-wise maximum, built in the same B-then-A order as Min3.
        /// </summary>
        public FPVector3 Max3()
        {
            var result = new FPVector3();
            result.X.RawValue = RawB.RawIntX > RawC.RawIntX ? RawB.RawIntX : RawC.RawIntX;
            result.Y.RawValue = RawB.RawIntY > RawC.RawIntY ? RawB.RawIntY : RawC.RawIntY;
            result.Z.RawValue = RawB.RawIntZ > RawC.RawIntZ ? RawB.RawIntZ : RawC.RawIntZ;

            result.X.RawValue = RawA.RawIntX > result.X.RawValue ? RawA.RawIntX : result.X.RawValue;
            result.Y.RawValue = RawA.RawIntY > result.Y.RawValue ? RawA.RawIntY : result.Y.RawValue;
            result.Z.RawValue = RawA.RawIntZ > result.Z.RawValue ? RawA.RawIntZ : result.Z.RawValue;

            return result;
        }

        /// <summary>
        /// Draws the three edges; a null color is passed through to Draw.Line as is.
        /// </summary>
        public void Debug(ColorRGBA? color = null)
        {
            Draw.Line(A, B, color);
            Draw.Line(A, C, color);
            Draw.Line(C, B, color);
        }

        /// <summary>
        /// Treats dir as a segment whose length is the cast distance. A hit counts only when the
        /// ray travels against the normal, that is, when it comes from the side the normal points
        /// to. Steps: normalize dir, intersect the plane through A, reject hits outside the
        /// segment, then test the point against all three edges. It reads RawNormal and RawEdge*
        /// without the debug assertion, so ComputeMetadata must already have run. origin is only
        /// read and dir is a local copy, so the caller's values stay unchanged.
        /// </summary>
        public bool RayIntersectsTriangle(
            ref FPVector3 origin,
            FPVector3     dir,
            out FPVector3 intersectionPoint,
            out FP        normalizedDist,
            bool          includeHitsAtCastOrigin)
        {
            // |dir|² in raw form, with each component squared using a rounded 16-bit shift.
            // SqrtRaw turns it into the raw length, and a zero-length dir reports no hit.
            long rawSquareLength = ((dir.X.RawValue * dir.X.RawValue + 32768L) >> 16) + ((dir.Y.RawValue * dir.Y.RawValue + 32768L) >> 16) + ((dir.Z.RawValue * dir.Z.RawValue + 32768L) >> 16);
            long rawDirLength = FPMath.SqrtRaw(rawSquareLength);

            if (rawDirLength == 0)
            {
                intersectionPoint = default;
                normalizedDist    = default;
                return false;
            }

            // Since 1.0 is 65536 raw, 2^32 divided by a raw length is the raw value of 1/length,
            // and scaling each component by it yields a unit direction. Example: dir (0,0,2) has
            // raw length 131072, so rawLengthOne is 32768 (0.5) and dir becomes (0,0,1).
            long rawLengthOne = 4294967296L / rawDirLength;

            dir.X.RawValue = (dir.X.RawValue * rawLengthOne + 32768L) >> 16;
            dir.Y.RawValue = (dir.Y.RawValue * rawLengthOne + 32768L) >> 16;
            dir.Z.RawValue = (dir.Z.RawValue * rawLengthOne + 32768L) >> 16;

            // dir · normal. Any value above -7 raw is rejected: zero (parallel rays), every
            // positive value (rays travelling along the normal) and a tiny negative band next to
            // parallel.
            long denom = ((dir.X.RawValue * RawNormal.RawIntX + 32768L) >> 16) + ((dir.Y.RawValue * RawNormal.RawIntY + 32768L) >> 16) + ((dir.Z.RawValue * RawNormal.RawIntZ + 32768L) >> 16);

            // Anti-clockwise
            if (denom > -7L)
            {
                intersectionPoint = default;
                normalizedDist    = default;
                return false;
            }

            FPVector3 p0R0 = default;
            p0R0.X.RawValue = RawA.RawIntX - origin.X.RawValue;
            p0R0.Y.RawValue = RawA.RawIntY - origin.Y.RawValue;
            p0R0.Z.RawValue = RawA.RawIntZ - origin.Z.RawValue;
            // Signed distance t along the unit dir from origin to the plane through A: ((A -
            // origin) · normal) / (dir · normal), shifted left 16 before dividing so the quotient
            // stays raw. Example: A at the origin, normal (0,0,-1), origin (0.2,0.2,-1), unit dir
            // (0,0,1); the numerator is -1 and denom is -1, so t = 1. Next, any t below FP.EN4 is
            // rejected, which covers points behind or almost at the origin.
            long num  = ((((p0R0.X.RawValue * RawNormal.RawIntX + 32768L) >> 16) + ((p0R0.Y.RawValue * RawNormal.RawIntY + 32768L) >> 16) + ((p0R0.Z.RawValue * RawNormal.RawIntZ + 32768L) >> 16)) << 16) / denom;

            // Check if the intersection is too small or if sqrMagnitude is less than t*t
            if (num < FP.EN4.RawValue || rawSquareLength < ((num * num + 32768L) >> 16))
            {
                intersectionPoint = default;
                normalizedDist    = default;
                return false;
            }

            // Hit point on the plane, origin + dir·t; (0.2, 0.2, 0) in the example.
            intersectionPoint.X.RawValue = origin.X.RawValue + ((dir.X.RawValue * num + 32768L) >> 16);
            intersectionPoint.Y.RawValue = origin.Y.RawValue + ((dir.Y.RawValue * num + 32768L) >> 16);
            intersectionPoint.Z.RawValue = origin.Z.RawValue + ((dir.Z.RawValue * num + 32768L) >> 16);

            FPVector3 temp = default;

            // Edge test: (point - edge start) × edge must not point against the normal. A negative
            // dot means the point lies outside that edge, while a dot of exactly 0 (on the edge
            // line) still passes. Example: (0.2,0.2,0) × (1,0,0) = (0,0,-0.2), whose dot with
            // (0,0,-1) is 0.2, so edge AB passes.
            temp.X.RawValue = intersectionPoint.X.RawValue - RawA.RawIntX;
            temp.Y.RawValue = intersectionPoint.Y.RawValue - RawA.RawIntY;
            temp.Z.RawValue = intersectionPoint.Z.RawValue - RawA.RawIntZ;
            FPVector3 a = default;
            a.X.RawValue = ((temp.Y.RawValue * RawEdgeAB.RawIntZ + 32768L) >> 16) - ((temp.Z.RawValue * RawEdgeAB.RawIntY + 32768L) >> 16);
            a.Y.RawValue = ((temp.Z.RawValue * RawEdgeAB.RawIntX + 32768L) >> 16) - ((temp.X.RawValue * RawEdgeAB.RawIntZ + 32768L) >> 16);
            a.Z.RawValue = ((temp.X.RawValue * RawEdgeAB.RawIntY + 32768L) >> 16) - ((temp.Y.RawValue * RawEdgeAB.RawIntX + 32768L) >> 16);
            long aDotN = ((a.X.RawValue * RawNormal.RawIntX + 32768L) >> 16) + ((a.Y.RawValue * RawNormal.RawIntY + 32768L) >> 16) + ((a.Z.RawValue * RawNormal.RawIntZ + 32768L) >> 16);

            if (aDotN < 0)
            {
                intersectionPoint = default;
                normalizedDist    = default;
                return false;
            }

            // Same test against edge BC, measured from B.
            temp.X.RawValue = intersectionPoint.X.RawValue - RawB.RawIntX;
            temp.Y.RawValue = intersectionPoint.Y.RawValue - RawB.RawIntY;
            temp.Z.RawValue = intersectionPoint.Z.RawValue - RawB.RawIntZ;
            a.X.RawValue    = ((temp.Y.RawValue * RawEdgeBC.RawIntZ + 32768L) >> 16) - ((temp.Z.RawValue * RawEdgeBC.RawIntY + 32768L) >> 16);
            a.Y.RawValue    = ((temp.Z.RawValue * RawEdgeBC.RawIntX + 32768L) >> 16) - ((temp.X.RawValue * RawEdgeBC.RawIntZ + 32768L) >> 16);
            a.Z.RawValue    = ((temp.X.RawValue * RawEdgeBC.RawIntY + 32768L) >> 16) - ((temp.Y.RawValue * RawEdgeBC.RawIntX + 32768L) >> 16);
            aDotN           = ((a.X.RawValue * RawNormal.RawIntX + 32768L) >> 16) + ((a.Y.RawValue * RawNormal.RawIntY + 32768L) >> 16) + ((a.Z.RawValue * RawNormal.RawIntZ + 32768L) >> 16);

            if (aDotN < 0)
            {
                intersectionPoint = default;
                normalizedDist    = default;
                return false;
            }

            // Same test against edge CA, measured from C.
            temp.X.RawValue = intersectionPoint.X.RawValue - RawC.RawIntX;
            temp.Y.RawValue = intersectionPoint.Y.RawValue - RawC.RawIntY;
            temp.Z.RawValue = intersectionPoint.Z.RawValue - RawC.RawIntZ;
            a.X.RawValue    = ((temp.Y.RawValue * RawEdgeCA.RawIntZ + 32768L) >> 16) - ((temp.Z.RawValue * RawEdgeCA.RawIntY + 32768L) >> 16);
            a.Y.RawValue    = ((temp.Z.RawValue * RawEdgeCA.RawIntX + 32768L) >> 16) - ((temp.X.RawValue * RawEdgeCA.RawIntZ + 32768L) >> 16);
            a.Z.RawValue    = ((temp.X.RawValue * RawEdgeCA.RawIntY + 32768L) >> 16) - ((temp.Y.RawValue * RawEdgeCA.RawIntX + 32768L) >> 16);
            aDotN           = ((a.X.RawValue * RawNormal.RawIntX + 32768L) >> 16) + ((a.Y.RawValue * RawNormal.RawIntY + 32768L) >> 16) + ((a.Z.RawValue * RawNormal.RawIntZ + 32768L) >> 16);

            if (aDotN < 0)
            {
                intersectionPoint = default;
                normalizedDist    = default;
                return false;
            }

            // Hit distance as a fraction of the original dir length, t / |dir|; in the example 1 /
            // 2 = 0.5. Only a result of exactly zero is filtered by includeHitsAtCastOrigin, and
            // in that case intersectionPoint stays filled in.
            normalizedDist.RawValue = (num << 16) / rawDirLength;
            if (normalizedDist == FP._0 && includeHitsAtCastOrigin == false)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Calculates the vertex point that is furthest away from the triangle center in direction of <paramref name="worldDir"/>.
        /// </summary>
        /// <param name="worldDir">Direction for which the support offset shall be returned.</param>
        /// <param name="supportOffset">The offset from the triangle center to the farthest vertex in <paramref name="worldDir"/>.</param>
        public void GetSupportOffset(FPVector3 worldDir, out FPVector3 supportOffset)
        {
            // Reads the cached center-to-vertex offsets directly, so ComputeMetadata must have
            // run. The comparisons are strict, so on a tie the earlier vertex wins (A before B, B
            // before C). Only the ordering of the dots matters, so worldDir is not normalized
            // here.
            FP maxDot = default;
            maxDot.RawValue = ((worldDir.X.RawValue * RawCenterToA.RawIntX + 32768L) >> 16) + ((worldDir.Y.RawValue * RawCenterToA.RawIntY + 32768L) >> 16) + ((worldDir.Z.RawValue * RawCenterToA.RawIntZ + 32768L) >> 16);
            var   result = RawCenterToA;

            FP dotB = default;
            dotB.RawValue = ((worldDir.X.RawValue * RawCenterToB.RawIntX + 32768L) >> 16) + ((worldDir.Y.RawValue * RawCenterToB.RawIntY + 32768L) >> 16) + ((worldDir.Z.RawValue * RawCenterToB.RawIntZ + 32768L) >> 16);

            if (dotB.RawValue > maxDot.RawValue)
            {
                maxDot = dotB;
                result = RawCenterToB;
            }

            FP dotC = default;
            dotC.RawValue = ((worldDir.X.RawValue * RawCenterToC.RawIntX + 32768L) >> 16) + ((worldDir.Y.RawValue * RawCenterToC.RawIntY + 32768L) >> 16) + ((worldDir.Z.RawValue * RawCenterToC.RawIntZ + 32768L) >> 16);

            if (dotC.RawValue > maxDot.RawValue)
            {
                // maxDot is not updated for C because no comparison follows.
                result = RawCenterToC;
            }

            supportOffset = result;
        }
    }
}
