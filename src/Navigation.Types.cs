using System;
using Photon.Deterministic;
using Quantum.Collections;
using Quantum.Core;
using Assert = Quantum.Assert;

namespace Quantum
{
    /// <summary>
    /// Disposable, so a bake progress display can be closed with using.
    /// </summary>
    public interface IProgressBar : IDisposable {
        void SetInfo(String v);
        void SetProgress(Single v);
    }

    [System.Diagnostics.CodeAnalysis.SuppressMessage("ReSharper", "InconsistentNaming")]
    public enum NavMeshSerializeType {
        /// <summary>
        /// Full NavMesh native data without the Unity MetaData.
        /// </summary>
        Full,
        /// <summary>
        /// Full NavMesh native data including Unity MetaData.
        /// </summary>
        FullWithMetaData,
        /// <summary>
        /// Partial NavMesh native data used to for server bake data.
        /// </summary>
        BakeDataOnly,
        /// <summary>
        /// The full data asset, generated and hashed automatically; normals and centers are
        /// recomputed on load. Same value as <see cref="Full"/>.
        /// </summary>
        AutomaticHashed = Full,
        /// <summary>
        /// The full data asset including the normals and centers. Same value as
        /// <see cref="FullWithMetaData"/>.
        /// </summary>
        FullData = FullWithMetaData
    }

    /// <summary>
    /// Steering result for an agent: the next waypoint, its flags, and the direction to move in.
    /// </summary>
    public struct NavMeshAgentSteeringData {
        public FPVector2            Waypoint;
        public Navigation.WaypointFlag       Flags;
        public FPVector2            DesiredDirection;
    }

    /// <summary>
    /// Options for finding the closest triangles in the NavMesh baking.
    /// </summary>
    public enum NavMeshBakeDataFindClosestTriangle
    {
        /// <summary>
        /// Options for searching closest triangles: checking all of them, or spiralling out from
        /// the query point.
        /// </summary>
        BruteForce,
        SpiralOut
    }
}
