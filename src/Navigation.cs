using System;
using System.Collections.Generic;
using Exception = System.Exception;
using System.Runtime.CompilerServices;
using Photon.Deterministic;
using static Photon.Deterministic.Native;
using Quantum.Core;
using Quantum.Task;
using UnityEngine;

namespace Quantum
{
    /// <summary>
    /// The Navigation System
    /// </summary>
    public unsafe partial class Navigation : IDisposable
    {
        #region Private Constants

        /// <summary>
        /// Raw fixed-point constants let the long arithmetic below skip FP operator calls; with
        /// 65536 as one, FP_0_50 is the rounding term added before every &gt;&gt; 16.
        /// </summary>
        private const long Epsilon = 66L; // FP.EN3;
        private const long FP_0_25 = 16384L; // FP._0_25
        private const long FP_0_50 = 32768L; // FP._0_50;
        private const long FP_0_75 = 49152L; // FP._0_75;

        /// <summary>
        /// Owns every per-frame buffer and the per-thread data. Dispose sets it to null; every
        /// query method dereferences it, so they need an undisposed instance.
        /// </summary>
        private Updater _updater;

        const long AngularSpeedInstantRotationThreshold = 50L * 0x40000;
        #endregion

        #region Public Properties

        /// <summary>
        /// The static navigation config
        /// </summary>
        public Config NavigationConfig
        {
            // The null-conditional makes the property return null instead of throwing once Dispose
            // has cleared the updater.
            get => _updater?._config;
        }
        #endregion

        #region Constructors and Initialization

        /// <summary>
        /// The Updater allocates the entry, pair and end-point buffers from the context allocator,
        /// registers the task delegates and creates one ThreadLocal per task thread.
        /// </summary>
        internal Navigation(Config config, FrameContext context)
        {
            _updater = new Updater(config, context);
        }

        /// <summary>
        /// Clean up internal memory allocations
        /// </summary>
        public void Dispose()
        {
            // Dispose can be repeated: a second call finds the updater null and does nothing.
            _updater?.Dispose();
            _updater = null;
        }
        #endregion

        #region Navigation Update

        /// <summary>
        /// Update the agent's internal data: avoidance, waypoints etc.
        /// </summary>
        /// <param name="frame"></param>
        /// <param name="deltaTime"></param>
        /// <param name="callbacks"></param>
        /// <param name="handle"></param>
        /// <returns>A <see cref="TaskHandle"/> indicating the last task for the Navigation update.</returns>
        /// <seealso cref="Photon.Deterministic.FP"/>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public TaskHandle Update(FrameBase frame, FP deltaTime, INavigationCallbacks callbacks, TaskHandle handle)
        {
            // Only schedules work. The returned handle is the last task of the chain, so callers
            // must wait on it or chain after it before reading agent results.
            return _updater.Update(frame, deltaTime, callbacks, handle);
        }

        #endregion

        #region PathFinders

        /// <summary>
        /// Find the path from one point to another.
        /// </summary>
        /// <param name="frame">A FrameThreadSafe. Use Frame.ThreadSafe</param>
        /// <param name="start">The starting position for the search</param>
        /// <param name="end">The ending position</param>
        /// <param name="navmesh">A navmesh to use</param>
        /// <param name="regionMask">The region mask used to find the path</param>
        /// <returns>A <see cref="FindPathResult"/> containing the path and status.</returns>
        /// <seealso cref="FPVector3"/>
        /// <seealso cref="FindPathResult"/>
        public FindPathResult FindPath(FrameThreadSafe frame, FPVector3 start, FPVector3 end, NavMesh navmesh, NavMeshRegionMask regionMask)
        {
            // ThreadLocals is indexed by the frame's thread index, so queries on different threads
            // each get their own PathFinder and mailbox.
            var tls = _updater.ThreadLocals[frame.Thread];
            // The mailbox must cover the larger of the mesh's border and triangle counts. When
            // navmesh is null the mesh last set on this PathFinder is sized for instead, the same
            // one PathFinder.FindPath falls back to, so at least one of the two must be non-null.
            tls.AllocateMailboxBuffer(navmesh ?? tls.PathFinder.Navmesh);

            // This overload fixes target correction on with a radius of FP._1 and uses Good
            // quality.
            var result = tls.PathFinder.FindPath(frame, start, end, true, FP._1, regionMask, PathQuality.Good, navmesh);
            // Only successful results are bound to the path finder, so Path and PathSize on a
            // failed result read null and 0.
            if (result.Result == FindPathResult.Code.Success)
            {
                // The result holds a reference to the thread's PathFinder, and Path returns its
                // live funnel array; the next query on the same thread overwrites it, so read the
                // path before searching again.
                result.PathFinderData = tls.PathFinder;
            }

            return result;
        }

        /// <summary>
        /// Find the path from one point to another.
        /// </summary>
        /// <param name="frame">A FrameThreadSafe. Use Frame.ThreadSafe</param>
        /// <param name="start">The starting position for the search</param>
        /// <param name="end">The ending position</param>
        /// <param name="navmesh">A navmesh to use</param>
        /// <param name="regionMask">The region mask used to find the path</param>
        /// <param name="automaticTargetCorrection">Should the end position be corrected automatically and snap to a navmesh vertex, if no closer search surface could be found with <paramref name="automaticTargetCorrectionRadius"/>.</param>
        /// <param name="automaticTargetCorrectionRadius">The search radius for a close vertex to snap to if <paramref name="automaticTargetCorrection"/> is set to true.</param>
        /// <param name="quality">The path finding quality controlling the number of neighbours used</param>
        /// <returns>A <see cref="FindPathResult"/> containing the path and status.</returns>
        /// <seealso cref="FPVector3"/>
        /// <seealso cref="FindPathResult"/>
        /// <seealso cref="FindPathResult.CorrectedEndPosition"/>
        public FindPathResult FindPath(FrameThreadSafe frame, FPVector3 start, FPVector3 end, NavMesh navmesh, NavMeshRegionMask regionMask, bool automaticTargetCorrection, FP automaticTargetCorrectionRadius, PathQuality quality = PathQuality.Good)
        {
            // Same flow as the fixed overload, with caller-chosen correction and quality. With
            // correction off, PathFinder.FindPath zeroes the radius used for the end-point
            // triangle search.
            var tls = _updater.ThreadLocals[frame.Thread];
            tls.AllocateMailboxBuffer(navmesh ?? tls.PathFinder.Navmesh);
            var result = tls.PathFinder.FindPath(frame, start, end, automaticTargetCorrection, automaticTargetCorrectionRadius, regionMask, quality, navmesh);
            if (result.Result == FindPathResult.Code.Success)
            {
                // As above, the result only points at this thread's PathFinder buffers, valid
                // until the next query on the same thread.
                result.PathFinderData = tls.PathFinder;
            }

            return result;
        }

        /// <summary>
        /// Find the path from one point to another.
        /// </summary>
        /// <param name="frame">A FrameThreadSafe. Use Frame.ThreadSafe</param>
        /// <param name="start">The starting position for the search</param>
        /// <param name="end">The ending position</param>
        /// <param name="navmesh">A navmesh to use</param>
        /// <param name="regionMask">The region mask used to find the path</param>
        /// <returns>A <see cref="FindPathResult"/> containing the path and status.</returns>
        /// <seealso cref="FPVector2"/>
        /// <seealso cref="FindPathResult"/>
        public FindPathResult FindPath(FrameThreadSafe frame, FPVector2 start, FPVector2 end, NavMesh navmesh, NavMeshRegionMask regionMask)
        {
            // The 2D overloads lift points with XOY, mapping X to X and Y to Z with a height of
            // zero, before the 3D search.
            var tls = _updater.ThreadLocals[frame.Thread];
            tls.AllocateMailboxBuffer(navmesh ?? tls.PathFinder.Navmesh);

            // Fixed correction radius FP._1 and Good quality, the same defaults as the 3D
            // overload.
            var result = tls.PathFinder.FindPath(frame, start.XOY, end.XOY, true, FP._1, regionMask, PathQuality.Good, navmesh);
            if (result.Result == FindPathResult.Code.Success)
            {
                result.PathFinderData = tls.PathFinder;
            }

            return result;
        }

        /// <summary>
        /// Find the path from one point to another.
        /// </summary>
        /// <param name="frame">A FrameThreadSafe. Use Frame.ThreadSafe</param>
        /// <param name="start">The starting position for the search</param>
        /// <param name="end">The ending position</param>
        /// <param name="navmesh">A navmesh to use</param>
        /// <param name="regionMask">The region mask used to find the path</param>
        /// <param name="automaticTargetCorrection">Should the end position be corrected automatically and snap to a navmesh vertex, if no closer search surface could be found with <paramref name="automaticTargetCorrectionRadius"/>.</param>
        /// <param name="automaticTargetCorrectionRadius">The search radius for a close vertex to snap to if <paramref name="automaticTargetCorrection"/> is set to true.</param>
        /// <param name="quality">The path finding quality controlling the number of neighbours used</param>
        /// <returns>A <see cref="FindPathResult"/> containing the path and status.</returns>
        /// <seealso cref="FPVector2"/>
        /// <seealso cref="FindPathResult"/>
        /// <seealso cref="FindPathResult.CorrectedEndPosition"/>
        public FindPathResult FindPath(FrameThreadSafe frame, FPVector2 start, FPVector2 end, NavMesh navmesh, NavMeshRegionMask regionMask, bool automaticTargetCorrection, FP automaticTargetCorrectionRadius, PathQuality quality)
        {
            // The 2D variant with caller-chosen correction and quality; positions are lifted with
            // XOY before the search.
            var tls = _updater.ThreadLocals[frame.Thread];
            tls.AllocateMailboxBuffer(navmesh ?? tls.PathFinder.Navmesh);
            var result = tls.PathFinder.FindPath(frame, start.XOY, end.XOY, automaticTargetCorrection, automaticTargetCorrectionRadius, regionMask, quality, navmesh);
            if (result.Result == FindPathResult.Code.Success)
            {
                result.PathFinderData = tls.PathFinder;
            }

            return result;
        }

        #endregion

        #region LineOfSight

        /// <summary>
        /// Calculate the line-of-sight between to points.
        /// </summary>
        /// <param name="positionStart">The start position</param>
        /// <param name="positionDestination">The end position</param>
        /// <param name="regionMask">The active region mask</param>
        /// <param name="navmesh"></param>
        /// <returns>True if there is a free line-of-sight between start and end, false if an obstacle is blocking.</returns>
        /// <seealso cref="FPVector3"/>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public bool LineOfSight(FPVector3 positionStart, FPVector3 positionDestination, NavMeshRegionMask regionMask, NavMesh navmesh, int triangleStart = -1, int triangleDestination = -1)
        {
            // A pass-through to the mesh that touches no thread-local data, so it needs no frame.
            // Triangle indices of -1 are the same value agent code passes when it does not know
            // the triangles.
            return navmesh.LineOfSight(positionStart, positionDestination, regionMask, triangleStart, triangleDestination, false);
        }

        /// <summary>
        /// Calculate the line-of-sight between to points.
        /// </summary>
        /// <param name="positionStart">The start position</param>
        /// <param name="positionDestination">The end position</param>
        /// <param name="regionMask">The active region mask</param>
        /// <param name="navmesh"></param>
        /// <returns>True if there is a free line-of-sight between start and end, false if an obstacle is blocking.</returns>
        /// <seealso cref="FPVector3"/>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public bool LineOfSight(FPVector2 positionStart, FPVector2 positionDestination, NavMeshRegionMask regionMask, NavMesh navmesh, int triangleStart = -1, int triangleDestination = -1)
        {
            // The 2D overload maps both points to the mesh plane with XOY and makes the same call.
            return navmesh.LineOfSight(positionStart.XOY, positionDestination.XOY, regionMask, triangleStart, triangleDestination, false);
        }

        #endregion

        #region Navmesh Raycasting

        /// <summary>
        /// Perform a raycast along the x,z plane of a NavMesh for a given distance and find the first hit position and its border index.
        /// </summary>
        /// <param name="frame"></param>
        /// <param name="origin">The ray origin.</param>
        /// <param name="direction">The ray direction.</param>
        /// <param name="distance">The ray length.</param>
        /// <param name="regionMask">The active regions.</param>
        /// <param name="navmesh"></param>
        /// <param name="hit">A hit position on the NavMesh closest to the origin.</param>
        /// <param name="borderIndex">The border index. -1 if nothing was hit.</param>
        /// <returns>True if a hit based on the <paramref name="direction"/>, <paramref name="distance"/>, and <paramref name="regionMask"/> occured.</returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public bool Raycast2D(FrameThreadSafe frame, FPVector3 origin, FPVector3 direction, FP distance, NavMeshRegionMask regionMask, NavMesh navmesh, out FPVector2 hit, out int borderIndex)
        {
            // Raycasts use the thread's mailbox, so it is grown for this mesh first. Unlike
            // FindPath there is no fallback mesh here, so navmesh must not be null.
            var tls = _updater.ThreadLocals[frame.Thread];
            tls.AllocateMailboxBuffer(navmesh);
            // Only the X and Z components of the 3D origin and direction reach the raycast;
            // heights are dropped.
            return navmesh.Raycast2D(origin.XZ, direction.XZ, distance, regionMask, tls.Mailbox, out hit, out borderIndex);
        }

        /// <summary>
        /// Perform a raycast along the x,z plane of a NavMesh for a given distance and find the first hit position and its border index.
        /// </summary>
        /// <param name="frame"></param>
        /// <param name="origin">The ray origin.</param>
        /// <param name="direction">The ray direction.</param>
        /// <param name="distance">The ray length.</param>
        /// <param name="regionMask">The active regions.</param>
        /// <param name="navmesh"></param>
        /// <param name="hit">A hit position on the NavMesh closest to the origin.</param>
        /// <param name="borderIndex">The border index. -1 if nothing was hit.</param>
        /// <returns>True if a hit based on the <paramref name="direction"/>, <paramref name="distance"/>, and <paramref name="regionMask"/> occured.</returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public bool Raycast2D(FrameThreadSafe frame, FPVector2 origin, FPVector2 direction, FP distance, NavMeshRegionMask regionMask, NavMesh navmesh, out FPVector2 hit, out int borderIndex)
        {
            // Same as the 3D overload, but the 2D inputs already lie in the mesh's XZ plane, so
            // they are passed unchanged.
            var tls = _updater.ThreadLocals[frame.Thread];
            tls.AllocateMailboxBuffer(navmesh);
            return navmesh.Raycast2D(origin, direction, distance, regionMask, tls.Mailbox, out hit, out borderIndex);
        }

        /// <summary>
        /// Perform a raycast along the x,z plane of a NavMesh for a given distance and find the first hit position on the border.
        /// </summary>
        /// <param name="frame"></param>
        /// <param name="origin">The ray origin.</param>
        /// <param name="direction">The ray direction.</param>
        /// <param name="distance">The ray length.</param>
        /// <param name="regionMask">The active regions.</param>
        /// <param name="navmesh"></param>
        /// <param name="hit">A hit position on the NavMesh closest to the origin.</param>
        /// <returns>True if a hit based on the <paramref name="direction"/>, <paramref name="distance"/>, and <paramref name="regionMask"/> occured.</returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [Obsolete("Use Raycast2D() with the additional borderIndex output parameter")]
        public bool Raycast2D(FrameThreadSafe frame, FPVector3 origin, FPVector3 direction, FP distance, NavMeshRegionMask regionMask, NavMesh navmesh, out FPVector2 hit)
        {
            // Forwards to the overload with borderIndex and discards that index.
            return Raycast2D(frame, origin, direction, distance, regionMask, navmesh, out hit, out var _);
        }

        /// <summary>
        /// Perform a raycast along the x,z plane of a NavMesh for a given distance and find the first hit position on the border.
        /// </summary>
        /// <param name="frame"></param>
        /// <param name="origin">The ray origin.</param>
        /// <param name="direction">The ray direction.</param>
        /// <param name="distance">The ray length.</param>
        /// <param name="regionMask">The active regions.</param>
        /// <param name="navmesh"></param>
        /// <param name="hit">A hit position on the NavMesh closest to the origin.</param>
        /// <returns>True if a hit based on the <paramref name="direction"/>, <paramref name="distance"/>, and <paramref name="regionMask"/> occured.</returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [Obsolete("Use Raycast2D() with the additional borderIndex output parameter")]
        public bool Raycast2D(FrameThreadSafe frame, FPVector2 origin, FPVector2 direction, FP distance, NavMeshRegionMask regionMask, NavMesh navmesh, out FPVector2 hit)
        {
            // Forwards to the 2D overload with borderIndex and discards that index.
            return Raycast2D(frame, origin, direction, distance, regionMask, navmesh, out hit, out var _);
        }
        #endregion

        /// <summary>
        /// <para>
        /// Gets the thread local instance: it holds the path finder of the thread and a mailbox buffer
        /// that is reused by the navigation algorithms.
        /// </para>
        /// </summary>
        /// <param name="f"></param>
        /// <returns>The thread local instance of the frame's thread.</returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal static ThreadLocal GetThreadLocal(FrameThreadSafe f)
        {
            // Reaches the updater through the frame's context, so static code that only has the
            // frame can use it. f.Thread must be below the task thread count that sized
            // ThreadLocals.
            return f.Context.Navigation._updater.ThreadLocals[f.Thread];
        }

        public IPathFinderData GetPathFinderData(FrameThreadSafe f)
        {
            // Returns the thread's PathFinder itself, exposing whatever path it last computed on
            // that thread.
            return f.Context.Navigation._updater.ThreadLocals[f.Thread].PathFinder;
        }

        public QTuple<PathFinder, string> GetDebugInformation(int threadIndex)
        {
            // Debug view for one thread index: the path finder and the Path string of its current
            // mesh, or null when no mesh is set.
            var pathfinder = _updater.ThreadLocals[threadIndex].PathFinder;
            return new QTuple<PathFinder, string>(pathfinder, pathfinder.Navmesh?.Path);
        }

        /// <summary>
        /// Sorts candidates[lo..hi], both ends inclusive, ascending by Correction, using the Lomuto
        /// scheme with the last element as pivot, so the cheapest correction ends up first.
        /// Example: corrections 5, 1, 3 with pivot 3 move 1 to slot 0, then the pivot swaps into
        /// slot 1, giving 1, 3, 5. Equal corrections may change their relative order.
        /// </summary>
        private static void Quicksort(VelocityCandidate[] candidates, int lo, int hi)
        {
            // Ranges of zero or one element end the recursion, including hi below lo when the
            // pivot lands at an edge.
            if (lo >= hi)
            {
                return;
            }

            // Comparing the raw longs gives the same order as comparing the FP values.
            long pivot = candidates[hi].Correction.RawValue;
            int store = lo;
            for (int k = lo; k < hi; k++)
            {
                if (candidates[k].Correction.RawValue < pivot)
                {
                    var swap = candidates[store];
                    candidates[store] = candidates[k];
                    candidates[k] = swap;
                    store++;
                }
            }

            // The pivot moves into its final slot: everything left of store is strictly smaller,
            // everything right of it is not smaller.
            var last = candidates[store];
            candidates[store] = candidates[hi];
            candidates[hi] = last;

            Quicksort(candidates, lo, store - 1);
            Quicksort(candidates, store + 1, hi);
        }

        /// <summary>
        /// Returns the unit direction to steer in and writes the speed to use into desiredSpeed. An
        /// agent with a desired speed of zero gets a speed of zero and keeps its desired direction.
        /// AvoidanceType None, or a failed avoidance calculation, keeps the desired direction at
        /// the desired speed. Internal avoidance normalizes the velocity from
        /// CalculateAgentAvoidance into a direction and caps the speed at the desired speed,
        /// optionally blending back toward the desired velocity near the current waypoint.
        /// </summary>
        private static FPVector2 RunAvoidanceOnAgent(FrameThreadSafe f, Entry* entry, NavMeshAgentConfig config, FP deltaTime, ref FP desiredSpeed)
        {
            // Cleared first so the early return for a stopped agent reports zero speed.
            desiredSpeed.RawValue = 0L;
            if (entry->DesiredSpeed.RawValue == 0L)
            {
                return entry->DesiredDirection;
            }

            desiredSpeed.RawValue = entry->DesiredSpeed.RawValue;
            // The waypoint PreUpdate wrote into the entry; it is read only by the reduction near
            // waypoints below.
            var waypoint = entry->CurrentWaypoint;
            long directionX = entry->DesiredDirection.X.RawValue;
            long directionY = entry->DesiredDirection.Y.RawValue;

            // Types other than None and Internal fall out of the switch and return the desired
            // direction rebuilt from directionX and directionY.
            switch (config.AvoidanceType)
            {
                case AvoidanceType.None:
                    return entry->DesiredDirection;
                case AvoidanceType.Internal:
                    var avoidanceVelocity = default(FPVector2);
                    // Avoidance works from the desired velocity and speed; a false return means no
                    // adjustment, so the desired direction is kept.
                    if (!CalculateAgentAvoidance(f, entry, config, deltaTime, entry->DesiredVelocity, entry->DesiredSpeed, ref avoidanceVelocity))
                    {
                        return entry->DesiredDirection;
                    }

                    // Near the waypoint the avoidance velocity is blended back toward the desired
                    // velocity; a zero or negative ReduceAvoidanceFactor turns this off.
                    if (config.ReduceAvoidanceAtWaypoints && config.ReduceAvoidanceFactor.RawValue > 0L)
                    {
                        // Predicts the position one deltaTime ahead along the desired velocity and
                        // takes its XZ offset to the waypoint; the velocity's 2D Y pairs with
                        // world Z.
                        long dx = entry->Position.X.RawValue + (entry->DesiredVelocity.X.RawValue * deltaTime.RawValue + FP_0_50 >> 16) - waypoint.X.RawValue;
                        long dz = entry->Position.Z.RawValue + (entry->DesiredVelocity.Y.RawValue * deltaTime.RawValue + FP_0_50 >> 16) - waypoint.Z.RawValue;
                        // Squared horizontal distance in raw units: each product is rounded with
                        // FP_0_50 and shifted back to fixed point.
                        long sqrDistance = (dx * dx + FP_0_50 >> 16) + (dz * dz + FP_0_50 >> 16);
                        // Negative radii count as zero, which also makes reduceDistance zero.
                        long radius = Math.Max(0L, config.AvoidanceRadius.RawValue);
                        // reduceDistance is the factor times the avoidance radius, a length,
                        // compared with the squared distance through its own square. Example:
                        // radius 1 (65536) and factor 2 (131072) give reduceDistance 131072, so
                        // the blend applies within a distance of 2.
                        long reduceDistance = config.ReduceAvoidanceFactor.RawValue * radius + FP_0_50 >> 16;
                        if (sqrDistance < reduceDistance * reduceDistance + FP_0_50 >> 16)
                        {
                            // factor = (sqrDistance / reduceDistance) squared, in fixed point; it
                            // grows from 0 at the waypoint. Example: distance 1 gives sqrDistance
                            // 65536, then 65536 × 65536 / 131072 = 32768 (0.5), squared to 16384
                            // (0.25).
                            long factor = (sqrDistance << 16) / reduceDistance;
                            factor = factor * factor + FP_0_50 >> 16;
                            // Clamped to [deltaTime, 1], so at least one step's worth of the
                            // avoidance change survives even on the waypoint and never more than
                            // the full avoidance velocity.
                            if (factor < deltaTime.RawValue)
                            {
                                factor = deltaTime.RawValue;
                            }
                            else if (factor > 65536L)
                            {
                                factor = 65536L;
                            }

                            // Linear interpolation from the desired velocity to the avoidance
                            // velocity by factor: with factor 0.25 only a quarter of the avoidance
                            // change is applied.
                            avoidanceVelocity.X.RawValue = entry->DesiredVelocity.X.RawValue + ((avoidanceVelocity.X.RawValue - entry->DesiredVelocity.X.RawValue) * factor + FP_0_50 >> 16);
                            avoidanceVelocity.Y.RawValue = entry->DesiredVelocity.Y.RawValue + ((avoidanceVelocity.Y.RawValue - entry->DesiredVelocity.Y.RawValue) * factor + FP_0_50 >> 16);
                        }
                    }

                    // Magnitude of the resulting velocity: SqrtRaw of the raw sum of squares.
                    long speed = (avoidanceVelocity.X.RawValue * avoidanceVelocity.X.RawValue + FP_0_50 >> 16) + (avoidanceVelocity.Y.RawValue * avoidanceVelocity.Y.RawValue + FP_0_50 >> 16);
                    speed = FPMath.SqrtRaw(speed);
                    // A zero-length result has no direction, so the desired direction and desired
                    // speed are kept.
                    if (speed <= 0L)
                    {
                        return entry->DesiredDirection;
                    }

                    // Normalizing: dividing (x << 16) by the raw length keeps the quotient in
                    // 16.16.
                    directionX = (avoidanceVelocity.X.RawValue << 16) / speed;
                    directionY = (avoidanceVelocity.Y.RawValue << 16) / speed;
                    // Avoidance may slow the agent but never raises its speed above the desired
                    // speed.
                    desiredSpeed.RawValue = Math.Min(Math.Max(0L, speed), desiredSpeed.RawValue);
                    break;
            }

            // Built from raw components. It is reached by the Internal path and by any type the
            // switch does not handle.
            FPVector2 direction = default;
            direction.X.RawValue = directionX;
            direction.Y.RawValue = directionY;
            return direction;
        }

        /// <summary>
        /// Per-agent step before avoidance: it clears the waypoint, searches a path when the agent
        /// has none, loads the current waypoint and decides whether it was reached. On agents
        /// updated this tick it also advances by line of sight and counts the repath timeout. It
        /// returns false only when a needed search fails, after clearing the waypoints and setting
        /// SearchFailed. maxHeightDelta limits the vertical gap that still allows a waypoint to
        /// count as reached.
        /// </summary>
        private static bool PreUpdate(FrameThreadSafe f, Entry* entry, NavMeshAgentConfig config, NavMesh navmesh, FP deltaTime, long maxHeightDelta)
        {
            var pathfinderAgent = entry->PathfinderAgent;
            // Zeroed first so a failed search leaves a defined waypoint in the entry.
            entry->CurrentWaypoint.X.RawValue = 0L;
            entry->CurrentWaypoint.Y.RawValue = 0L;
            entry->CurrentWaypoint.Z.RawValue = 0L;

            var tls = GetThreadLocal(f);
            // The mailbox is sized before any search or line-of-sight query on this mesh.
            tls.AllocateMailboxBuffer(navmesh);

            // An empty waypoint list triggers a fresh search from the agent's position to its
            // internal target.
            if (pathfinderAgent->_waypointCount == 0)
            {
                if (!SearchPath(f, tls.PathFinder, pathfinderAgent, entry, config, navmesh))
                {
                    pathfinderAgent->ResetWaypoints((FrameBase)f);
                    entry->Flags |= Entry.AgentFlags.SearchFailed;
                    return false;
                }
            }

            // Right after SearchPath the index is 1, past waypoint 0, which is the start position.
            entry->CurrentWaypoint = pathfinderAgent->GetWaypoint((FrameBase)f, pathfinderAgent->_waypointIndex);
            var waypointFlags = pathfinderAgent->GetWaypointFlags((FrameBase)f, pathfinderAgent->_waypointIndex);

            long dx;
            long dy;
            long dz;
            long sqrDistance;

            // On the target waypoint the distance is measured to _internalTarget, the corrected
            // end, and the WaypointReached flag is not touched here, so it keeps its previous
            // value.
            if ((waypointFlags & WaypointFlag.Target) == WaypointFlag.Target)
            {
                dx = pathfinderAgent->_internalTarget.X.RawValue - entry->Position.X.RawValue;
                dy = pathfinderAgent->_internalTarget.Y.RawValue - entry->Position.Y.RawValue;
                dz = pathfinderAgent->_internalTarget.Z.RawValue - entry->Position.Z.RawValue;
                // Horizontal distance only, unless the waypoint ends a link, where height counts
                // too.
                sqrDistance = (dx * dx + FP_0_50 >> 16) + (dz * dz + FP_0_50 >> 16);
                if ((waypointFlags & WaypointFlag.LinkEnd) == WaypointFlag.LinkEnd)
                {
                    sqrDistance += dy * dy + FP_0_50 >> 16;
                }
            }
            else
            {
                dx = entry->CurrentWaypoint.X.RawValue - entry->Position.X.RawValue;
                dy = entry->CurrentWaypoint.Y.RawValue - entry->Position.Y.RawValue;
                dz = entry->CurrentWaypoint.Z.RawValue - entry->Position.Z.RawValue;
                // Same distance rule for an ordinary waypoint: XZ only, plus height on a link end.
                sqrDistance = (dx * dx + FP_0_50 >> 16) + (dz * dz + FP_0_50 >> 16);
                if ((waypointFlags & WaypointFlag.LinkEnd) == WaypointFlag.LinkEnd)
                {
                    sqrDistance += dy * dy + FP_0_50 >> 16;
                }

                // The agent's own squared detection distance; zero means unset and falls back to
                // the config default squared here. Example: a default of 0.5 (32768) gives 16384,
                // that is 0.25.
                long detectionDistanceSqr = pathfinderAgent->_waypointDetectionDistanceSqr.RawValue;
                if (detectionDistanceSqr == 0L)
                {
                    detectionDistanceSqr = config.DefaultWaypointDetectionDistance.RawValue * config.DefaultWaypointDetectionDistance.RawValue + FP_0_50 >> 16;
                }

                bool reached = false;
                // Only an index inside the stored waypoints can count as reached.
                if (pathfinderAgent->WaypointIndex < pathfinderAgent->_waypointCount)
                {
                    // Reached when inside the detection radius horizontally and with a height gap
                    // strictly below maxHeightDelta, so a waypoint at a clearly different height
                    // does not count.
                    reached = Math.Abs(dy) < maxHeightDelta && sqrDistance <= detectionDistanceSqr;
                    // Fallback detection axis, only within WaypointDetectionAxisExtend of the
                    // waypoint: the agent counts as past it once it has crossed a line through a
                    // point offset from the waypoint toward the previous one.
                    if (!reached && config.EnableWaypointDetectionAxis && sqrDistance <= (config.WaypointDetectionAxisExtend.RawValue * config.WaypointDetectionAxisExtend.RawValue + FP_0_50 >> 16))
                    {
                        // Reads the waypoint before the current one; SearchPath and
                        // LineOfSightLogic both leave the index at 1 or more, so it exists.
                        var previousWaypoint = pathfinderAgent->GetWaypoint((FrameBase)f, pathfinderAgent->_waypointIndex - 1);
                        long axisX = previousWaypoint.X.RawValue - entry->CurrentWaypoint.X.RawValue;
                        long axisZ = previousWaypoint.Z.RawValue - entry->CurrentWaypoint.Z.RawValue;
                        // Squared axis length; two equal consecutive waypoints give zero and skip
                        // the test.
                        long axisLength = (axisX * axisX + FP_0_50 >> 16) + (axisZ * axisZ + FP_0_50 >> 16);
                        if (axisLength > 0L)
                        {
                            axisLength = FPMath.SqrtRaw(axisLength);
                            // Unit axis from the current waypoint toward the previous one.
                            axisX = (axisX << 16) / axisLength;
                            axisZ = (axisZ << 16) / axisLength;
                            // axisOrigin = waypoint + axis × offset; a positive offset moves it
                            // back toward the previous waypoint.
                            long axisOriginX = entry->CurrentWaypoint.X.RawValue + (axisX * config.WaypointDetectionAxisOffset.RawValue + FP_0_50 >> 16);
                            long axisOriginZ = entry->CurrentWaypoint.Z.RawValue + (axisZ * config.WaypointDetectionAxisOffset.RawValue + FP_0_50 >> 16);
                            // Dot product of (agent − origin) with (previous − origin); a negative
                            // sum puts the agent and the previous waypoint on opposite sides of
                            // the origin, so the agent has passed it. Example: origin at 0,
                            // previous at −4 and agent at +1 give 1 × −4 < 0, so the waypoint
                            // counts as reached.
                            long dotX = (entry->Position.X.RawValue - axisOriginX) * (previousWaypoint.X.RawValue - axisOriginX) + FP_0_50 >> 16;
                            long dotZ = (entry->Position.Z.RawValue - axisOriginZ) * (previousWaypoint.Z.RawValue - axisOriginZ) + FP_0_50 >> 16;
                            reached = dotX + dotZ < 0L;
                        }
                    }
                }

                // The flag is set or cleared on every non-target waypoint, so it always reflects
                // this tick's test.
                if (reached)
                {
                    entry->Flags |= Entry.AgentFlags.WaypointReached;
                }
                else
                {
                    entry->Flags &= ~Entry.AgentFlags.WaypointReached;
                }
            }

            // Line-of-sight skipping and the repath timer run only while the waypoint is not
            // reached, and only on agents flagged for update this tick.
            if ((entry->Flags & Entry.AgentFlags.WaypointReached) == 0)
            {
                if ((entry->Flags & Entry.AgentFlags.UpdateThisTick) == Entry.AgentFlags.UpdateThisTick)
                {
                    // Passing sqrDistance lets LineOfSightLogic skip its queries when the waypoint
                    // is still far away.
                    LineOfSightLogic((FrameBase)f, pathfinderAgent, entry, sqrDistance, config, navmesh, tls);

                    // A zero or negative timeout turns repathing off.
                    if (config.MaxRepathTimeout.RawValue > 0L)
                    {
                        // _ttl accumulates time since the last waypoint change; LineOfSightLogic
                        // and SearchPath reset it.
                        pathfinderAgent->_ttl.RawValue += deltaTime.RawValue;
                        // Reaching the timeout clears the waypoints, except while the current
                        // waypoint is a link end, so a link in progress keeps its path.
                        if (pathfinderAgent->_ttl.RawValue >= config.MaxRepathTimeout.RawValue && !pathfinderAgent->CurrentWaypointHasFlag((FrameBase)f, WaypointFlag.LinkEnd))
                        {
                            pathfinderAgent->ResetWaypoints((FrameBase)f);
                        }
                    }
                }
            }

            // True even when the waypoint was not reached: it only means the agent has a usable
            // waypoint.
            return true;
        }

        /// <summary>
        /// Shortens the path: if the agent can see the next waypoint it advances to it, and on the
        /// final target waypoint of a longer path it collapses the list to its position and the
        /// target. With DynamicLineOfSight off it only runs while the current waypoint is within
        /// DynamicLineOfSightWaypointRange; with it on, every call tests. Every successful skip
        /// resets _ttl.
        /// </summary>
        internal static void LineOfSightLogic(FrameBase f, NavMeshPathfinder* pathfinderAgent, Entry* entry, long sqrDistanceRaw, NavMeshAgentConfig config, NavMesh navmesh, ThreadLocal threadLocal)
        {
            if (!config.DynamicLineOfSight && sqrDistanceRaw >= (config.DynamicLineOfSightWaypointRange.RawValue * config.DynamicLineOfSightWaypointRange.RawValue + FP_0_50 >> 16))
            {
                return;
            }

            // Not on the last waypoint: probe the one after the current.
            if (pathfinderAgent->_waypointIndex < pathfinderAgent->_waypointCount - 1)
            {
                var nextWaypoint = pathfinderAgent->GetWaypoint(f, pathfinderAgent->_waypointIndex + 1);
                // At most one step per call, so the path shrinks by at most one waypoint on each
                // call.
                if (navmesh.LineOfSight(entry->Position, nextWaypoint, entry->RegionMask, -1, -1, false))
                {
                    pathfinderAgent->_waypointIndex++;
                    entry->CurrentWaypoint = nextWaypoint;
                    pathfinderAgent->_ttl.RawValue = 0L;
                }
            }
            else if (pathfinderAgent->_waypointCount > 2 && pathfinderAgent->CurrentWaypointHasFlag(f, WaypointFlag.Target))
            {
                // On the last waypoint, which is the target, with more than two stored: a clear
                // view of the target replaces the path with two waypoints, the current position
                // and the target, with index 1 pointing at the target.
                if (navmesh.LineOfSight(entry->Position, pathfinderAgent->_internalTarget, entry->RegionMask, -1, -1, false))
                {
                    entry->CurrentWaypoint = pathfinderAgent->_internalTarget;
                    pathfinderAgent->ResetWaypoints(f);
                    // Waypoint 0 becomes the current position, giving waypoint 1 a previous
                    // waypoint for the detection-axis test in PreUpdate.
                    pathfinderAgent->AddWaypoint(f, entry->Position, 0, -1);
                    pathfinderAgent->AddWaypoint(f, pathfinderAgent->_internalTarget, WaypointFlag.Target, -1);
                    pathfinderAgent->_waypointIndex = 1;
                    pathfinderAgent->_ttl.RawValue = 0L;
                }
            }
        }

        /// <summary>
        /// Aims the agent at the current waypoint at the steering agent's MaxSpeed in the XZ plane,
        /// where the 2D Y holds world Z. An agent standing exactly on the waypoint has no
        /// direction, so the steering agent's current velocity, its normalized direction and its
        /// current speed are reused.
        /// </summary>
        private static void UpdateDesiredVelocity(FrameBase f, Entry* entry)
        {
            var waypoint = entry->CurrentWaypoint.XZ;
            long dx = waypoint.X.RawValue - entry->Position.X.RawValue;
            long dz = waypoint.Y.RawValue - entry->Position.Z.RawValue;
            // Horizontal distance, rounded like the other raw products.
            long distance = FPMath.SqrtRaw((dx * dx + FP_0_50 >> 16) + (dz * dz + FP_0_50 >> 16));

            if (distance == 0L)
            {
                entry->DesiredVelocity.X.RawValue = entry->SteeringAgent->Velocity.X.RawValue;
                entry->DesiredVelocity.Y.RawValue = entry->SteeringAgent->Velocity.Y.RawValue;
                entry->DesiredDirection = entry->SteeringAgent->Velocity.Normalized;
                entry->DesiredSpeed = entry->SteeringAgent->CurrentSpeed;
            }
            else
            {
                // Unit direction: dividing (dx << 16) by the raw distance stays in 16.16. Example:
                // dx 3 and dz 4 give distance 5 and a direction of about (0.6, 0.8).
                entry->DesiredDirection.X.RawValue = (dx << 16) / distance;
                entry->DesiredDirection.Y.RawValue = (dz << 16) / distance;
                // Desired velocity is the direction times MaxSpeed, so its length equals the
                // desired speed set below.
                entry->DesiredVelocity.X.RawValue = entry->DesiredDirection.X.RawValue * entry->SteeringAgent->MaxSpeed.RawValue + FP_0_50 >> 16;
                entry->DesiredVelocity.Y.RawValue = entry->DesiredDirection.Y.RawValue * entry->SteeringAgent->MaxSpeed.RawValue + FP_0_50 >> 16;
                entry->DesiredSpeed.RawValue = entry->SteeringAgent->MaxSpeed.RawValue;
            }
        }

        /// <summary>
        /// Searches from the agent's position to its internal target and copies the funnelled path
        /// into the agent's waypoint list, up to the list's capacity. The target is replaced by the
        /// corrected end position, so later target checks compare against the point actually
        /// reached on the mesh. Returns false, with the waypoints cleared, when the search fails.
        /// </summary>
        private static bool SearchPath(FrameThreadSafe f, PathFinder pf, NavMeshPathfinder* pathfinderAgent, Entry* entry, NavMeshAgentConfig config, NavMesh navmesh)
        {
            // Cleared first so a failed search leaves no stale waypoints.
            pathfinderAgent->ResetWaypoints((FrameBase)f);

            var result = pf.FindPath(f, entry->Position, pathfinderAgent->_internalTarget, config.AutomaticTargetCorrection, config.AutomaticTargetCorrectionRadius, entry->RegionMask, config.PathQuality, navmesh);
            if (result.Result != FindPathResult.Code.Success)
            {
                return false;
            }

            // The exact raw equality below with this corrected value is what marks the target
            // waypoint.
            pathfinderAgent->_internalTarget = result.CorrectedEndPosition;

            int pathIndex = 0;
            bool onLink = false;
            // Stops at the waypoint capacity as well as at the path end, so a path longer than the
            // capacity is cut off.
            while (pathfinderAgent->_waypointCount < pathfinderAgent->_waypointCapacity && pathIndex < pf.PathSize)
            {
                // With line-of-sight funnelling, from the second point on, later points are
                // skipped while the previously kept point can see them, and the farthest visible
                // one is kept. Example: with points 0 to 4, if 0 sees 2 and 3 but not 4, the point
                // at index 3 is added and 1 and 2 are skipped.
                if (config.LineOfSightFunneling && pathIndex > 0)
                {
                    int next = pathIndex + 1;
                    while (next < pf.PathSize)
                    {
                        // The check uses the triangle index stored with each path point.
                        if (!navmesh.LineOfSight(pf.Path[pathIndex - 1].Point, pf.Path[next].Point, entry->RegionMask, pf.Path[pathIndex - 1].Index, pf.Path[next].Index, false))
                        {
                            break;
                        }

                        next++;
                    }

                    // next stops one past the last visible point, or at PathSize, so next − 1 is
                    // the farthest point the previous kept one can see.
                    pathIndex = next - 1;
                }

                var point = pf.Path[pathIndex].Point;
                WaypointFlag flags = 0;
                // Bitwise-equal coordinates with the corrected target mark the destination
                // waypoint.
                if (point.X.RawValue == pathfinderAgent->_internalTarget.X.RawValue && point.Y.RawValue == pathfinderAgent->_internalTarget.Y.RawValue && point.Z.RawValue == pathfinderAgent->_internalTarget.Z.RawValue)
                {
                    flags = WaypointFlag.Target;
                }

                // Link points come in start and end pairs: the first point with a link index is
                // marked LinkStart, the next LinkEnd, and any plain point resets the toggle.
                // Example: link, link, plain, link give Start, End, none, Start.
                if (pf.Path[pathIndex].Link >= 0)
                {
                    flags |= onLink ? WaypointFlag.LinkEnd : WaypointFlag.LinkStart;
                    onLink = !onLink;
                }
                else
                {
                    onLink = false;
                }

                pathfinderAgent->AddWaypoint((FrameBase)f, point, flags, pf.Path[pathIndex].Link);
                pathIndex++;
            }

            // Index 1 skips waypoint 0, the start position; a successful search has at least two
            // path points.
            pathfinderAgent->_waypointIndex = 1;
            pathfinderAgent->_ttl = FP._0;

            // If the mesh pulled the start in, the agent is not on the path's first point;
            // Teleport reports that horizontal mismatch, and height differences are ignored.
            if (result.CorrectedStartPosition.X.RawValue != entry->Position.X.RawValue || result.CorrectedStartPosition.Z.RawValue != entry->Position.Z.RawValue)
            {
                entry->Flags |= Entry.AgentFlags.Teleport;
            }
            else
            {
                entry->Flags &= ~Entry.AgentFlags.Teleport;
            }

            return true;
        }

        /// <summary>
        /// Finds the ground height for a position by the chosen method and writes it raw to result;
        /// returns false when nothing is found or the type is None. navmesh and threadLocal are
        /// passed by ref, so a mesh or thread data resolved here is handed back to the caller for
        /// reuse.
        /// </summary>
        private static bool TryGetVerticalPositionRaw(FrameThreadSafe f, Entry* entry, VerticalPositioningType verticalPositioningType, FPVector3 position, long heightRaw, ref NavMesh navmesh, ref ThreadLocal threadLocal, out long result)
        {
            result = 0L;
            switch (verticalPositioningType)
            {
                case VerticalPositioningType.None:
                    break;
                case VerticalPositioningType.Navmesh:
                    if (navmesh.IsNull())
                    {
                        // Loaded from the agent's pathfinder navmesh id when the caller had none,
                        // so the entry needs a PathfinderAgent for this method.
                        navmesh = f.FindAsset<NavMesh>(entry->PathfinderAgent->_navMeshID);
                    }

                    // Thread data is fetched once and its mailbox sized for the mesh just
                    // resolved.
                    if (threadLocal == null)
                    {
                        threadLocal = GetThreadLocal(f);
                        threadLocal.AllocateMailboxBuffer(navmesh);
                    }

                    // Searches within half of heightRaw for the closest triangle point and takes
                    // its Y.
                    if (navmesh.FindClosestTriangle(position, FP.FromRaw(heightRaw >> 1), entry->RegionMask, out int _, out FPVector3 closestPosition, threadLocal.Mailbox))
                    {
                        result = closestPosition.Y.RawValue;
                        return true;
                    }
                    break;
                case VerticalPositioningType.Physics:
                    // Starts heightRaw above the position and casts straight down up to 100 units
                    // against all layers (-1), taking the hit point's Y.
                    position.Y.RawValue += heightRaw;
                    var hit = f.Physics3D.Raycast(position, FPVector3.Down, FP._100, -1, QueryOptions.HitAll);
                    if (hit.HasValue)
                    {
                        result = hit.Value.Point.Y.RawValue;
                        return true;
                    }
                    break;
            }

            return false;
        }

        /// <summary>
        /// Joins a 2D transform's X and Y with the separate vertical value into an XYZ position; 2D
        /// Y becomes Z.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static FPVector3 ToVector3(FPVector2 position, Transform2DVertical* transform2DVertical)
        {
            FPVector3 result = default;
            result.X.RawValue = position.X.RawValue;
            result.Y.RawValue = transform2DVertical->Position.RawValue;
            result.Z.RawValue = position.Y.RawValue;
            return result;
        }

        /// <summary>
        /// The inverse of ToVector3: X stays X, Y goes to the vertical component and Z becomes the
        /// 2D Y.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static void ApplyToTransform(FPVector3 position, Transform2D* transform, Transform2DVertical* transform2DVertical)
        {
            transform->Position.X.RawValue = position.X.RawValue;
            transform2DVertical->Position.RawValue = position.Y.RawValue;
            transform->Position.Y.RawValue = position.Z.RawValue;
        }

        /// <summary>
        /// A collection of constants.
        /// </summary>
        public static class Constants
        {
            /// <summary>
            /// The maximum number of regions. Used for the array sizes in the path finding.
            /// Set to the number of bits in RegionMask (128).
            /// </summary>
            /// <remarks>Don't change this value.</remarks>
            public const int MaxRegions = 128;

            /// <summary>
            /// Initial open-node size for each thread's PathFinder; the heap is sized from the next
            /// power of two of this plus one.
            /// </summary>
            public static int PathFinderSize = 1024;

            /// <summary>
            /// Block size of the PathFinder's ActiveVertex pool and initial length of the funnel
            /// side buffers; the funnel buffers double when full, while the block size stays fixed.
            /// </summary>
            public static int ActiveVertexDefaultSize = MaxRegions;
            public static int FunnelBufferSize = MaxRegions;

            /// <summary>
            /// Length of each PathFinder's funnelled path array; FillFunneledPath stops adding
            /// corners once it is full.
            /// </summary>
            public static int MaxFunnelPathSize = 256;
            public static byte MaxWaypoints = 32;
            public static FP MinStoppingDistance = FP.EN3;
            /// <summary>
            /// Read by FindPath when it calls Funnel; true fills corner normals through
            /// NavMeshVertex.CalculateNormal.
            /// </summary>
            public static bool GenerateFunnelPathNormals = false;
            /// <summary>
            /// Restores every static field to the value it is declared with.
            /// </summary>
            public static void Reset()
            {
                PathFinderSize = 1024;

                ActiveVertexDefaultSize = MaxRegions;
                FunnelBufferSize = MaxRegions;

                MaxFunnelPathSize = 256;
                MaxWaypoints = 32;
                MinStoppingDistance = FP.EN3;
                GenerateFunnelPathNormals = false;
            }
        }

        /// <summary>
        /// Runs the navigation update tasks and owns the per frame agent and pair buffers.
        /// </summary>
        private partial class Updater : IDisposable
        {
            /// <summary>
            /// Initial capacities; the end-point buffer doubles on demand in GetNextRadixEndPoint.
            /// </summary>
            public const int DEFAULT_ENTRY_CAPACITY = 128;
            public const int DEFAULT_ENDPOINT_CAPACITY = 256;
            public const int DEFAULT_PAIR_CAPACITY = 1024;

            /// <summary>
            /// Interval end points for the broadphase sweep. The temp buffer is the radix sort's
            /// scratch space and is kept at the same capacity, which is why both are replaced
            /// together when growing.
            /// </summary>
            private Radix.EndPoint* _radixEndPoint;
            private Radix.EndPoint* _radixEndPointTemp;
            private int _radixEndPointCount;
            private int _radixEndPointCapacity;
            /// <summary>
            /// Intervals currently open during the sweep in AvoidanceBroadphase.
            /// </summary>
            private Radix.ActiveEndPointList _radixActiveEndPointList;
            /// <summary>
            /// Scratch arrays handed to Radix.SortEndPoints.
            /// </summary>
            private int* _radixPref;
            private int* _radixCount;

            internal FrameContext _context;
            /// <summary>
            /// One per task thread, indexed by FrameThreadSafe.Thread.
            /// </summary>
            internal readonly ThreadLocal[] ThreadLocals;
            internal Config _config;

            /// <summary>
            /// Captured by Update for the tasks to read; the callbacks stay null when
            /// EnableNavigationCallbacks is off, which also drops the callback task.
            /// </summary>
            private FP _deltaTime;
            private INavigationCallbacks _navigationCallbacks;

            /// <summary>
            /// One Entry per agent collected in Task_CreateEntries; pairs hold raw pointers into
            /// this buffer, so it must stay in place from the broadphase until the pairs are
            /// consumed.
            /// </summary>
            private Entry* _entries;
            private int _entriesCount;
            private int _entriesCapacity;

            /// <summary>
            /// Agents close enough to need avoidance, filled by the broadphase through GetNextPair
            /// and reset to zero count at each Update.
            /// </summary>
            private EntryPair* _pairs;
            private int _pairsCount;
            private int _pairsCapacity;

            /// <summary>
            /// Delegate handles registered once in the constructor and queued on every Update.
            /// </summary>
            private TaskDelegateHandle _taskCreateEntries;
            private TaskDelegateHandle _taskPreUpdateAgent;
            private TaskDelegateHandle _taskBroadphase;
            private TaskDelegateHandle _taskCreateAvoidanceData;
            private TaskDelegateHandle _taskIntegrateAvoidanceData;
            private TaskDelegateHandle _taskUpdateAgent;
            private TaskDelegateHandle _taskMoveAgentCallbacks;

            /// <summary>
            /// Shared counters; _createAvoidanceDataIndex hands out pair indices to
            /// Task_CreateAvoidanceData workers. Update zeroes all three at the start of each
            /// frame.
            /// </summary>
            private AtomicInt _createAvoidanceDataIndex;
            private AtomicInt _preUpdateBuckets;
            private AtomicInt _updateBuckets;

            internal Updater(Config config, FrameContext context)
            {
                _context = context;
                _config = config;

                // AllocAndClear zero-fills, so unused entries and pairs start as all-zero structs.
                _entries = (Entry*)context.Allocator.AllocAndClear(sizeof(Entry) * DEFAULT_ENTRY_CAPACITY);
                _entriesCapacity = DEFAULT_ENTRY_CAPACITY;

                _pairs = (EntryPair*)context.Allocator.AllocAndClear(sizeof(EntryPair) * DEFAULT_PAIR_CAPACITY);
                _pairsCapacity = DEFAULT_PAIR_CAPACITY;

                _radixEndPoint = (Radix.EndPoint*)context.Allocator.AllocAndClear(sizeof(Radix.EndPoint) * DEFAULT_ENDPOINT_CAPACITY);
                _radixEndPointTemp = (Radix.EndPoint*)context.Allocator.AllocAndClear(sizeof(Radix.EndPoint) * DEFAULT_ENDPOINT_CAPACITY);
                _radixEndPointCapacity = DEFAULT_ENDPOINT_CAPACITY;
                // Sized for the default entry count; Task_CreateEntries resizes it to the real
                // count each frame.
                _radixActiveEndPointList.ResetAndEnsureCapacity(context.Allocator, DEFAULT_ENTRY_CAPACITY);
                _radixPref = (int*)context.Allocator.AllocAndClear(DEFAULT_PAIR_CAPACITY);
                _radixCount = (int*)context.Allocator.AllocAndClear(DEFAULT_PAIR_CAPACITY);

                // The names label the tasks; they run in the order Update chains them, not in
                // registration order.
                context.TaskContext.RegisterDelegate(Task_CreateEntries, "Navigation.CreateEntries", ref _taskCreateEntries);
                context.TaskContext.RegisterDelegate(Task_PreUpdateAgents, "Navigation.PreUpdate", ref _taskPreUpdateAgent);
                context.TaskContext.RegisterDelegate(Task_Broadphase, "Navigation.BroadPhase", ref _taskBroadphase);
                context.TaskContext.RegisterDelegate(Task_CreateAvoidanceData, "Navigation.CreateAvoidanceData", ref _taskCreateAvoidanceData);
                context.TaskContext.RegisterDelegate(Task_IntegrateAvoidanceData, "Navigation.IntegrateAvoidanceData", ref _taskIntegrateAvoidanceData);
                context.TaskContext.RegisterDelegate(Task_UpdateAgents, "Navigation.AgentUpdate", ref _taskUpdateAgent);
                context.TaskContext.RegisterDelegate(Task_MoveAgentCallbacks, "Navigation.MoveAgentCallbacks", ref _taskMoveAgentCallbacks);

                // The thread count is fixed here; a frame thread index at or above it would fall
                // outside ThreadLocals.
                ThreadLocals = new ThreadLocal[_context.TaskContext.ThreadCount];
                for (int i = 0; i < _context.TaskContext.ThreadCount; i++)
                {
                    ThreadLocals[i] = new ThreadLocal(_context.Allocator, _config.RawPathSize, _config.RawPathAllocationStrategy);
                }
            }

            /// <summary>
            /// Frees each native buffer; pointer buffers are null-checked and nulled, so repeated
            /// calls skip them, and every ThreadLocal is disposed and removed.
            /// </summary>
            public void Dispose()
            {
                if (_radixCount != null)
                {
                    _context.Allocator.Free(_radixCount);
                    _radixCount = null;
                }

                if (_radixPref != null)
                {
                    _context.Allocator.Free(_radixPref);
                    _radixPref = null;
                }

                if (_radixEndPoint != null)
                {
                    _context.Allocator.Free(_radixEndPoint);
                    _radixEndPoint = null;
                }

                if (_radixEndPointTemp != null)
                {
                    _context.Allocator.Free(_radixEndPointTemp);
                    _radixEndPointTemp = null;
                }

                _radixActiveEndPointList.Free(_context.Allocator);
                _radixActiveEndPointList = default;

                for (int i = 0; i < ThreadLocals.Length; i++)
                {
                    ThreadLocals[i]?.Dispose();
                    ThreadLocals[i] = null;
                }

                if (_entries != null)
                {
                    _context.Allocator.Free(_entries);
                    _entries = null;
                }

                if (_pairs != null)
                {
                    _context.Allocator.Free(_pairs);
                    _pairs = null;
                }
            }

            /// <summary>
            /// Resets the per-frame counts without freeing memory, then queues the task chain. Each
            /// task waits on the previous handle, so the stages never overlap: entries, pre-update,
            /// broadphase, optional avoidance creation and integration, agent update, optional
            /// callbacks.
            /// </summary>
            public TaskHandle Update(FrameBase frame, FP deltaTime, INavigationCallbacks callbacks, TaskHandle taskHandle)
            {
                _pairsCount = 0;
                _entriesCount = 0;
                _radixEndPointCount = 0;
                _deltaTime = deltaTime;
                // Callbacks are only kept when enabled in the config; a null value also decides
                // below whether the callback task is queued.
                _navigationCallbacks = _config.EnableNavigationCallbacks ? callbacks : null;

                // The atomic exchanges reset the shared counters before any worker of this frame
                // reads them.
                _createAvoidanceDataIndex.Exchange(0);
                _preUpdateBuckets.Exchange(0);
                _updateBuckets.Exchange(0);

                var taskContext = frame.Context.TaskContext;
                // Main-thread tasks run stages that fill the shared lists, such as entry creation
                // and the broadphase; threaded tasks run per-agent or per-pair work in parallel.
                var handle = taskContext.AddMainThreadTask(_taskCreateEntries, null, taskHandle);
                handle = taskContext.AddThreadedTask(_taskPreUpdateAgent, null, handle);
                handle = taskContext.AddMainThreadTask(_taskBroadphase, null, handle);

                // Without avoidance both avoidance stages are left out, and the broadphase also
                // skips pairing.
                if (_config.EnableAvoidance)
                {
                    handle = taskContext.AddThreadedTask(_taskCreateAvoidanceData, null, handle);
                    handle = taskContext.AddMainThreadTask(_taskIntegrateAvoidanceData, null, handle);
                }

                handle = taskContext.AddThreadedTask(_taskUpdateAgent, null, handle);

                if (_navigationCallbacks != null)
                {
                    handle = taskContext.AddMainThreadTask(_taskMoveAgentCallbacks, null, handle);
                }

                // The last queued handle covers every stage, since each one depends on the one
                // before.
                return handle;
            }

            /// <summary>
            /// Hands out the next end-point slot, doubling the capacity when full. Example: at 256
            /// of 256 the buffer grows to 512 and slot 256 is returned. The temp buffer is freed
            /// and reallocated at the new capacity so it stays as large as the end-point buffer.
            /// Pointers from earlier calls must not be kept across a call that grows.
            /// </summary>
            private Radix.EndPoint* GetNextRadixEndPoint(FrameBase frame)
            {
                if (_radixEndPointCount == _radixEndPointCapacity)
                {
                    int newCapacity = _radixEndPointCapacity * 2;
                    _radixEndPoint = frame.Context.Allocator.ExpandArray<Radix.EndPoint>(_radixEndPoint, _radixEndPointCapacity, newCapacity);
                    _radixEndPointCapacity = newCapacity;

                    frame.Context.Allocator.Free(_radixEndPointTemp);
                    _radixEndPointTemp = (Radix.EndPoint*)frame.Context.Allocator.AllocAndClear(sizeof(Radix.EndPoint) * _radixEndPointCapacity);
                }

                return _radixEndPoint + _radixEndPointCount++;
            }

            /// <summary>
            /// Compiled in only with DEBUG_NAVIGATION; the Conditional attribute removes the calls
            /// otherwise. Draws a cyan line between the two agents of each pair.
            /// </summary>
            [System.Diagnostics.Conditional("DEBUG_NAVIGATION")]
            private static void DrawAgentPairs(Updater updater)
            {
                for (int i = 0; i < updater._pairsCount; i++)
                {
                    Draw.Line(updater._pairs[i].A->Position, updater._pairs[i].B->Position, ColorRGBA.Cyan);
                }
            }

            /// <summary>
            /// Debug-only O(n²) check that no two pairs join the same two agents, in either order.
            /// </summary>
            [System.Diagnostics.Conditional("DEBUG_NAVIGATION")]
            private static void VerifyNoDuplicatePairs(Updater updater)
            {
                for (int i = 0; i < updater._pairsCount; i++)
                {
                    var pair = updater._pairs + i;
                    for (int j = 0; j < updater._pairsCount; j++)
                    {
                        if (j == i)
                        {
                            continue;
                        }

                        var other = updater._pairs + j;
                        if (other->A == pair->A)
                        {
                            Assert.Check(other->B != pair->B);
                        }

                        if (other->A == pair->B)
                        {
                            Assert.Check(other->B != pair->A);
                        }
                    }
                }
            }

            /// <summary>
            /// Fills _entries from the frame, then sizes the sweep's active list to this frame's
            /// entry count.
            /// </summary>
            private void Task_CreateEntries(FrameThreadSafe f, int start, int count, void* arg)
            {
                CreateEntries((FrameBase)f, f.Context.Navigation._updater._config);
                _radixActiveEndPointList.ResetAndEnsureCapacity(f.Context.Allocator, _entriesCount);
            }

            /// <summary>
            /// Runs on the main thread after pre-update: first WaypointReachedDetection, then, with
            /// avoidance on, the pairing sweep.
            /// </summary>
            private static void Task_Broadphase(FrameThreadSafe f, int start, int count, void* arg)
            {
                var updater = f.Context.Navigation._updater;
                WaypointReachedDetection(f, updater);

                if (updater._config.EnableAvoidance)
                {
                    AvoidanceBroadphase((FrameBase)f, updater, updater._config);
                }
            }

            /// <summary>
            /// Sweep and prune along world Z: the end points are radix sorted, then scanned in
            /// order. An end point with the top bit clear closes an interval and leaves the active
            /// list; one with the top bit set opens an interval, is tested against every open
            /// interval and is then added. A pair is therefore formed once per overlapping couple,
            /// by the agent whose interval opens later.
            /// </summary>
            private static void AvoidanceBroadphase(FrameBase f, Updater updater, Config navigationConfig)
            {
                Radix.SortEndPoints(updater._radixEndPoint, updater._radixEndPointTemp, updater._radixEndPointCount, updater._radixPref, updater._radixCount);

                var endPoints = updater._radixEndPoint;
                var endPointCount = updater._radixEndPointCount;
                var entries = updater._entries;
                var activeList = updater._radixActiveEndPointList;

                for (int i = 0; i < endPointCount; i++)
                {
                    var endPoint = endPoints + i;
                    // A set top bit marks an opening end point; the remaining bits are the entry
                    // index.
                    if ((endPoint->Index & int.MinValue) == 0)
                    {
                        activeList.Remove(endPoint->Index);
                        continue;
                    }

                    int entryIndex = endPoint->Index & int.MaxValue;
                    var entry = entries + entryIndex;

                    // The interval is rebuilt from the agent's current Z, clamped to the usable FP
                    // range before the offset below.
                    long center = entry->Position.Z.RawValue;
                    if (center > FP.UseableMax.RawValue)
                    {
                        center = FP.UseableMax.RawValue;
                    }
                    else if (center < FP.UseableMin.RawValue)
                    {
                        center = FP.UseableMin.RawValue;
                    }

                    // Shifts the center by a fixed positive offset; the clamps below then keep min
                    // within [0, 2147483646] and max within [1, 2147483647], the range of the int
                    // fields of ActiveEndPoint.
                    center += 1073741823L;

                    // The half-width is twice the agent's own radius plus AvoidanceRange. Two
                    // intervals then overlap whenever |dz| < 2(rA + rB) + 2 × AvoidanceRange,
                    // which includes every pair the exact test below can accept, since that test
                    // allows a distance of at most rA + rB + AvoidanceRange.
                    long extent = entry->AvoidanceRadius + entry->AvoidanceRadius + navigationConfig.AvoidanceRange.RawValue;
                    long min = center - extent;
                    long max = center + extent;

                    if (min > 2147483646L)
                    {
                        min = 2147483646L;
                    }
                    else if (min < 0L)
                    {
                        min = 0L;
                    }

                    if (max > 2147483647L)
                    {
                        max = 2147483647L;
                    }
                    else if (max < 1L)
                    {
                        max = 1L;
                    }

                    // Keeps min strictly below max for the half-open overlap test.
                    if (min == max)
                    {
                        max = min + 1L;
                    }

                    // An open interval overlaps the new one when min < active.Max and max >
                    // active.Min.
                    for (int j = 0; j < activeList.Count; j++)
                    {
                        var active = activeList.Items[j];
                        if (min >= active.Max || max <= active.Min)
                        {
                            continue;
                        }

                        var other = entries + active.Index;
                        // Pairs where neither entry reports IsActive are skipped.
                        if (!entry->IsActive && !other->IsActive)
                        {
                            continue;
                        }

                        var flags = entry->Flags;
                        var otherFlags = other->Flags;
                        // At least one agent of the pair must be updated this tick.
                        if ((flags & Entry.AgentFlags.UpdateThisTick) == 0 && (otherFlags & Entry.AgentFlags.UpdateThisTick) == 0)
                        {
                            continue;
                        }

                        // Agents on a navlink are left out of avoidance pairs.
                        if ((flags & Entry.AgentFlags.IsOnLink) == Entry.AgentFlags.IsOnLink || (otherFlags & Entry.AgentFlags.IsOnLink) == Entry.AgentFlags.IsOnLink)
                        {
                            continue;
                        }

                        // Paired if either agent's mask includes the other's layer, so avoidance
                        // can be one-sided. Example: A on layer 0 with mask 0 and B on layer 1
                        // with mask 1: B's mask holds A's layer bit, so the two are paired.
                        if (((1 << other->AvoidanceLayer) & entry->AvoidanceMask) == 0 && ((1 << entry->AvoidanceLayer) & other->AvoidanceMask) == 0)
                        {
                            continue;
                        }

                        // Exact test in the XZ plane: squared distance against (rA + rB +
                        // AvoidanceRange) squared.
                        long radius = entry->AvoidanceRadius + other->AvoidanceRadius;
                        long range = radius + updater._config.AvoidanceRange.RawValue;
                        long dx = entry->Position.X.RawValue - other->Position.X.RawValue;
                        long dz = entry->Position.Z.RawValue - other->Position.Z.RawValue;
                        long sqrDistance = (dx * dx + FP_0_50 >> 16) + (dz * dz + FP_0_50 >> 16);
                        if (sqrDistance > (range * range + FP_0_50 >> 16))
                        {
                            continue;
                        }

                        // Reserves the next pair slot and writes both agent pointers into it
                        // straight away.
                        var pair = updater.GetNextPair(f);
                        pair->A = entry;
                        pair->B = other;
                    }

                    // The interval opened here stays in the active list until its closing end
                    // point comes up in the sweep.
                    Radix.ActiveEndPoint activeEndPoint = default;
                    activeEndPoint.Min = (int)min;
                    activeEndPoint.Max = (int)max;
                    activeEndPoint.Index = entryIndex;
                    activeList.Add(activeEndPoint);
                }
            }

            /// <summary>
            /// Threaded: each worker claims pair indices from the shared atomic counter until it
            /// passes the pair count, so every pair is handled by exactly one worker and start and
            /// count are not needed. An exception is logged rather than rethrown, which ends that
            /// worker's loop while the task still completes.
            /// </summary>
            private static void Task_CreateAvoidanceData(FrameThreadSafe f, int start, int count, void* arg)
            {
                try
                {
                    var updater = f.Context.Navigation._updater;
                    long heightThreshold = updater._config.HeightThresholdForAvoidance.RawValue;
                    long truncationFactor = updater._config.VelocityObstacleTruncationFactor.RawValue;

                    while (true)
                    {
                        // The − 1 turns the counter value after incrementing into a zero-based
                        // index, so the first claim is pair 0.
                        int pairIndex = updater._createAvoidanceDataIndex.IncrementPre() - 1;
                        if (pairIndex >= updater._pairsCount)
                        {
                            break;
                        }

                        var pair = updater._pairs + pairIndex;
                        // Velocity obstacles are built only when at least one agent of the pair
                        // uses internal avoidance; ComputeHRVO writes both through ref into VoA
                        // and VoB.
                        if ((pair->A->Flags & Entry.AgentFlags.IsAvoidanceInternal) == Entry.AgentFlags.IsAvoidanceInternal ||
                            (pair->B->Flags & Entry.AgentFlags.IsAvoidanceInternal) == Entry.AgentFlags.IsAvoidanceInternal)
                        {
                            // Combined radius, the distance at which the two agents' discs touch.
                            long radius = pair->A->AvoidanceRadius + pair->B->AvoidanceRadius;
                            ComputeHRVO((FrameBase)f, pair->A, pair->B, radius, ref pair->VoA, ref pair->VoB, pair->A->DesiredVelocity, pair->B->DesiredVelocity, heightThreshold, truncationFactor);
                        }
                    }
                }
                catch (Exception e)
                {
                    Log.Exception(e);
                }
            }
        }

        /// <summary>
        /// Used by the default priority queue heap for path finding.
        /// </summary>
        private unsafe class ActiveHeap
        {
            /// <summary>
            /// A binary min-heap of vertex pointers with 1-based slots: slot 0 is unused, the
            /// children of slot s are 2s and 2s + 1, its parent is s / 2, and _size is one past the
            /// last used slot, so Size is the element count.
            /// </summary>
            private int _size;
            private int _heapLength;
            private ActiveVertex** _heap;

            private Native.Allocator _allocator;
            public int Size => _size - 1;

            /// <summary>
            /// The capacity includes slot 0, so a capacity of c holds c − 1 vertices before
            /// ExpandHeap doubles it.
            /// </summary>
            public ActiveHeap(Native.Allocator allocator, int capacity = 1024)
            {
                _allocator = allocator;
                _heapLength = capacity;
                _heap = (ActiveVertex**)_allocator.AllocAndClear(sizeof(ActiveVertex*) * _heapLength);
                _size = 1;
            }

            /// <summary>
            /// Resets the count and zeroes all pointer slots; the Slot values stored in vertices
            /// are left as they were.
            /// </summary>
            public void Clear()
            {
                _size = 1;
                Utils.Clear(_heap, sizeof(ActiveVertex*) * _heapLength);
            }

            /// <summary>
            /// Doubles the array and copies the pointers to the same positions, so slots recorded
            /// in vertices stay valid.
            /// </summary>
            private void ExpandHeap()
            {
                var newArray = (ActiveVertex**)_allocator.AllocAndClear(sizeof(ActiveVertex*) * (_heapLength * 2));
                Utils.Copy(newArray, _heap, sizeof(ActiveVertex*) * _heapLength);
                _allocator.Free(_heap);
                _heap = newArray;
                _heapLength = _heapLength * 2;
            }

            /// <summary>
            /// Can be called again safely once _heap is null; the heap cannot hold vertices
            /// afterwards.
            /// </summary>
            public void Free()
            {
                if (_heap != null)
                {
                    _allocator.Free(_heap);
                    _heap = null;
                }
            }

            /// <summary>
            /// Adds a vertex; its Slot records where it sits so that Update can find it. A Slot of
            /// 0 means the vertex is not in the heap.
            /// </summary>
            public void Push(ActiveVertex* vertex)
            {
                // Expands before writing when the last slot is already in use.
                if (_size == _heapLength)
                {
                    ExpandHeap();
                }

                // The vertex is placed at the end and sifted up, which sets its final Slot.
                vertex->Slot = _size;
                _heap[_size] = vertex;
                _size++;
                SiftUp(vertex->Slot);
            }

            /// <summary>
            /// Removes and returns the vertex with the lowest F (ties: lowest H), or null when
            /// empty.
            /// </summary>
            public ActiveVertex* Pop()
            {
                if (_size <= 1)
                {
                    return null;
                }

                // The root holds the minimum; the last element moves to the root and sifts down.
                // Example: F values 2, 5, 3 pop 2 and move 3 to the root; its only child is 5, so
                // 3 stays.
                var top = _heap[1];
                _size--;
                if (_size > 1)
                {
                    _heap[1] = _heap[_size];
                    _heap[1]->Slot = 1;
                    SiftDown(1);
                }

                // Clears the vacated slot and marks the popped vertex as outside the heap with
                // Slot 0.
                _heap[_size] = null;
                top->Slot = 0;
                return top;
            }

            /// <summary>
            /// Restores the order after the F of a vertex in the heap changed.
            /// </summary>
            public void Update(ActiveVertex* vertex)
            {
                // Calling both sifts handles an F that rose or fell, and only one of them moves
                // the vertex. The vertex must be in the heap, with a Slot above 0.
                SiftUp(vertex->Slot);
                SiftDown(vertex->Slot);
            }

            private static bool Less(ActiveVertex* a, ActiveVertex* b)
            {
                // Orders by F; ties on F go to the smaller H.
                return a->F < b->F || (a->F == b->F && a->H < b->H);
            }

            /// <summary>
            /// Hole technique: parents that compare greater move down one level and get their Slot
            /// updated, and the vertex is written once at the final hole.
            /// </summary>
            private void SiftUp(int slot)
            {
                var vertex = _heap[slot];
                while (slot > 1 && Less(vertex, _heap[slot >> 1]))
                {
                    _heap[slot] = _heap[slot >> 1];
                    _heap[slot]->Slot = slot;
                    slot >>= 1;
                }

                _heap[slot] = vertex;
                vertex->Slot = slot;
            }

            /// <summary>
            /// Moves the hole toward the smaller child while that child is strictly less than the
            /// vertex; an equal child stops the descent.
            /// </summary>
            private void SiftDown(int slot)
            {
                var vertex = _heap[slot];
                while (true)
                {
                    int child = slot << 1;
                    if (child >= _size)
                    {
                        break;
                    }

                    if (child + 1 < _size && Less(_heap[child + 1], _heap[child]))
                    {
                        child++;
                    }

                    if (!Less(_heap[child], vertex))
                    {
                        break;
                    }

                    _heap[slot] = _heap[child];
                    _heap[slot]->Slot = slot;
                    slot = child;
                }

                _heap[slot] = vertex;
                vertex->Slot = slot;
            }
        }

        /// <summary>
        /// The quality of the avoidance calculation.
        /// </summary>
        [global::System.Serializable]
        public enum AvoidanceQuality : byte
        {
            /// <summary>
            /// Lower quality avoidance for a faster performance.
            /// </summary>
            Fast = 1,
            /// <summary>
            /// The default quality avoidance performance.
            /// </summary>
            Good = 3,
            /// <summary>
            /// Best quality avoidance for smooth movement. Slowest performance.
            /// </summary>
            Best = 4
        }

        /// <summary>
        /// Navigation configuration class
        /// </summary>
        [global::System.Serializable]
        public class Config
        {
            /// <summary>
            /// The default agent configuration asset. Can be null and a <see cref="NavMeshAgentConfig">NavMeshAgent</see> will be added automatically during runtime agent registration.
            /// </summary>
            /// <seealso cref="NavMeshAgentConfig"/>
            [InlineHelp]
            public AssetRef<NavMeshAgentConfig> DefaultNavMeshAgent;

            /// <summary>
            /// If set to true, the navigation update will collect the positions of simulated agents and generate a <see cref="INavigationCallbacks.OnMoveAgents"/> callback.
            /// This callback can be used for visual debugging (along with the agent's current velocity) or to update for example latent Unity components.
            /// </summary>
            [InlineHelp]
            public bool EnableNavigationCallbacks = false;

            /// <summary>
            /// The height threshold of two waypoints to be considered NOT the same. Waypoints are ignored on lower levels.
            /// </summary>
            [InlineHelp]
            public FP HeightThresholdForWaypoints = FP._1;

            /// <summary>
            /// The height threshold of two waypoints to be considered NOT the same. Agents on different levels ignore avoidance calculations. Can be set to zero to not use this
            /// optimizations. Only Unity Navmesh Renderer generates this data.
            /// </summary>
            [InlineHelp]
            public FP HeightThresholdForAvoidance = FP._1;

            /// <summary>
            /// D* and A* raw path size.
            /// </summary>
            [InlineHelp]
            public Int32 RawPathSize = 256;

            /// <summary>
            /// Raw path allocation strategy.
            /// </summary>
            [InlineHelp]
            public RawPathAllocationStrategy RawPathAllocationStrategy = RawPathAllocationStrategy.Fixed;

            /// <summary>
            /// Global avoidance switch.
            /// </summary>
            [InlineHelp]
            [UnityEngine.Header("Avoidance")]
            public Boolean EnableAvoidance = true;

            /// <summary>
            /// The range added to the radii of two agents in which they are considered for avoidance.
            /// </summary>
            [InlineHelp]
            public FP AvoidanceRange = (FP)2;

            /// <summary>
            /// Maximum amount of avoidance candidates per agent.
            /// </summary>
            [InlineHelp]
            public Int32 MaxAvoidanceCandidates = 64;

            /// <summary>
            /// Velocity Obstacle truncation factor can be used to rediuce the "ping pong" effect a bit.
            /// The value is scaled with the current velocity and added as radius to the agent.
            /// A value of 2 means the agents think they are twice as big as they should be and <b>should</b> (but don't have to) start earlier to avoid another agent.
            /// </summary>
            [InlineHelp]
            public FP VelocityObstacleTruncationFactor = FP._1 + FP._0_10;
        }

        /// <summary>
        /// Describes what happens when the agent reaches the target destination.
        /// </summary>
        [Flags, global::System.Serializable]
        public enum WaypointFlag : byte
        {
            /// <summary>
            /// The destination target.
            /// </summary>
            Target = 1,
            /// <summary>
            /// The entry position of a navlink.
            /// </summary>
            LinkStart = 2,
            /// <summary>
            /// The exit position of a navlink.
            /// </summary>
            LinkEnd = 4,
            /// <summary>
            /// Repath when the waypoint has been reached.
            /// </summary>
            RepathWhenReached = 8,
            /// <summary>
            /// The target changed while the agent was waiting on a link end; the path is searched
            /// again once the link has been traversed.
            /// </summary>
            LinkRecalculate = 16,
        }

        internal partial struct Entry
        {
            /// <summary>
            /// Bit flags stored in one byte; each value is a distinct power of two, so all eight
            /// fit exactly.
            /// </summary>
            public enum AgentFlags : byte
            {
                PreUpdateSuccessful = 1,
                /// <summary>
                /// Set or cleared by PreUpdate's distance tests; left unchanged while the current
                /// waypoint is the target.
                /// </summary>
                WaypointReached = 2,
                /// <summary>
                /// Set by PreUpdate when a needed path search fails.
                /// </summary>
                SearchFailed = 4,
                /// <summary>
                /// Agents without it skip line-of-sight skipping and repath timing in PreUpdate,
                /// and a pair needs at least one agent with it.
                /// </summary>
                UpdateThisTick = 8,
                /// <summary>
                /// Pairs get velocity obstacles only when one of the two agents has this flag.
                /// </summary>
                IsAvoidanceInternal = 16,
                ShowDebugAvoidance = 32,
                /// <summary>
                /// Agents with this flag are excluded from avoidance pairs by the broadphase.
                /// </summary>
                IsOnLink = 64,
                /// <summary>
                /// Set by SearchPath when the mesh moved the path start away from the agent's XZ
                /// position, cleared otherwise.
                /// </summary>
                Teleport = 128,
            }
            public EntityRef Entity;
            public FPVector3 Position;
            public FP Rotation;
            public int EntryIndex;

            /// <summary>
            /// Raw pointers into component storage, dereferenced directly, for example
            /// PathfinderAgent in PreUpdate and SteeringAgent in UpdateDesiredVelocity.
            /// </summary>
            public NavMeshPathfinder* PathfinderAgent;
            public NavMeshAvoidanceAgent* AvoidanceAgent;
            public NavMeshAvoidanceObstacle* AvoidanceObstacle;
            public NavMeshSteeringAgent* SteeringAgent;
            public Transform2D* Transform2D;
            public Transform3D* Transform3D;
            public PhysicsBody2D* PhysicsBody2D;
            public PhysicsBody3D* PhysicsBody3D;
            public CharacterController3D* KCC3D;

            /// <summary>
            /// Holds AgentFlags as a byte; the property casts in both directions.
            /// </summary>
            private byte _flags;

            public AgentFlags Flags
            {
                get
                {
                    return (AgentFlags)this._flags;
                }

                set
                {
                    this._flags = (byte)value;
                }
            }

            /// <summary>
            /// Region mask used for this agent's path searches, line-of-sight checks and height
            /// lookups.
            /// </summary>
            public NavMeshRegionMask RegionMask;

            // region: Pre Update
            public FPVector3 CurrentWaypoint;

            //region: VelocityObstacles
            public int AvoidanceRadius;

            /// <summary>
            /// Head of a linked list of velocity obstacles chained through VelocityObstacle.Next.
            /// </summary>
            public VelocityObstacle* VoStart;

            // region: SteeringAgent Update
            public FPVector2 DesiredVelocity;
            /// <summary>
            /// Filled by UpdateDesiredVelocity; a DesiredSpeed of zero makes RunAvoidanceOnAgent
            /// skip avoidance.
            /// </summary>
            public FPVector2 DesiredDirection;
            public FP DesiredSpeed;
        }

        /// <summary>
        /// A method of automatic positioning.
        /// </summary>
        [global::System.Serializable]
        public enum VerticalPositioningType : byte
        {
            /// <summary>
            /// No vertical positioning. Change the agent y position manually or move it using an external script.
            /// </summary>
            None = 0x0,
            /// <summary>
            /// Use the <see cref="NavMesh"/> of the agent (agent needs to have a <see cref="NavMeshPathfinder"/>).
            /// </summary>
            Navmesh = 0x1,
            /// <summary>
            /// Use the frame's physics system.
            /// </summary>
            Physics = 0x2
        }

        /// <summary>
        /// Per thread data of the navigation system: the path finder and the mailbox buffer.
        /// </summary>
        public class ThreadLocal
        {
            /// <summary>
            /// Reused by every path query on this thread, so results from the same thread share its
            /// buffers.
            /// </summary>
            public PathFinder PathFinder;
            /// <summary>
            /// Thread-owned buffer of the candidate type that Quicksort orders.
            /// </summary>
            internal VelocityCandidate[] VelocityCandidates;
            /// <summary>
            /// Created or grown by AllocateMailboxBuffer before the raycasts and triangle searches
            /// that use it.
            /// </summary>
            internal MailboxSet8 Mailbox;
            internal FPVector2 LineOfSightHit;

            internal Native.Allocator Allocator { get; private set; }

            /// <summary>
            /// The mailbox is not created here but on the first AllocateMailboxBuffer call.
            /// </summary>
            public ThreadLocal(Native.Allocator allocator, int rawPathSize, RawPathAllocationStrategy rawPathAllocationStrategy)
            {
                Allocator = allocator;
                PathFinder = new PathFinder(allocator, Constants.PathFinderSize, rawPathSize, rawPathAllocationStrategy);
            }

            /// <summary>
            /// Grows only: the needed capacity is the larger of the mesh's border and triangle
            /// counts, and the set is created or enlarged when smaller, never shrunk. Example: 300
            /// borders and 500 triangles ask for 500; a later mesh asking for 400 keeps 500.
            /// </summary>
            public void AllocateMailboxBuffer(NavMesh navmesh)
            {
                int capacity = Math.Max(navmesh.BorderCount, navmesh.Triangles.Length);
                if (Mailbox == null)
                {
                    Mailbox = new MailboxSet8(capacity, Allocator);
                }
                else if (Mailbox.Capacity < capacity)
                {
                    Mailbox.SetCapacity(capacity, Allocator);
                }
            }

            /// <summary>
            /// Frees the path finder and the mailbox and drops the allocator; repeated calls find
            /// the members null and free nothing more.
            /// </summary>
            public void Dispose()
            {
                if (PathFinder != null)
                {
                    PathFinder.Dispose();
                    PathFinder = null;
                }

                if (Mailbox != null)
                {
                    Mailbox.Dispose(Allocator);
                    Mailbox = null;
                }

                Allocator = null;
            }
        }

        /// <summary>
        /// A velocity obstacle as a cone in velocity space: an apex, two edge directions Left and
        /// Right, and an optional truncation length, with 2D Y standing for world Z. GetCandidates0
        /// to 3 add candidate velocities on the cone boundaries, each with a Correction equal to
        /// its squared distance from the preferred velocity (scaled in GetCandidates0), so sorting
        /// puts the smallest change first.
        /// </summary>
        internal struct VelocityObstacle
        {
            public Boolean IsValid;

            // 2D Triangle in x and z axis
            public FPVector2 Apex;
            public FPVector2 Left;
            public FPVector2 Right;
            public FP TruncationLength;

            internal VelocityObstacle* Next;

            /// <summary>
            /// A raw factor below 65536: it shrinks the cost of GetCandidates0 results, ranking
            /// them ahead of other candidates at the same distance.
            /// </summary>
            private const long CorrectionBiasCandidates0 = 39321L;

            /// <summary>
            /// Never assigned, so it stays the zero vector and serves as the origin of the
            /// intersection segments.
            /// </summary>
            private static FPVector2 ZeroVector;

            /// <summary>
            /// The sign of the 2D cross product of the preferred velocity with the apex picks which
            /// edge is tested. That edge's cross product with the preferred velocity must then have
            /// the opposite sign, and only then is the segment from the origin to the preferred
            /// velocity intersected with the edge from the apex, cut at 5 × preferredSpeed. A zero
            /// cross product with the apex adds no candidate.
            /// </summary>
            internal static void GetCandidates0(FPVector2 preferredVelocity, FP preferredSpeed, FP preferredDistanceSqr, int voIndex, VelocityObstacle* vo, ref int candidateIndex, VelocityCandidate[] candidates, int maxCandidates)
            {
                // Left side 
                if (candidateIndex >= maxCandidates)
                {
                    return;
                }

                // val − val2 is the z of cross(preferredVelocity, Apex), rounded per product.
                long val = preferredVelocity.X.RawValue * vo->Apex.Y.RawValue + FP._0_50.RawValue >> 16;
                long val2 = preferredVelocity.Y.RawValue * vo->Apex.X.RawValue + FP._0_50.RawValue >> 16;
                long num = val - val2;
                if (num < 0L)
                {
                    val = preferredVelocity.X.RawValue * vo->Left.Y.RawValue + FP._0_50.RawValue >> 16;
                    val2 = preferredVelocity.Y.RawValue * vo->Left.X.RawValue + FP._0_50.RawValue >> 16;
                    num = val - val2;
                    if (num > 0L)
                    {
                        // End of the edge segment: Apex + Left × preferredSpeed × 5; the edge is
                        // treated as a segment of that length from the apex.
                        var tmp = new FPVector2
                        {
                            X = vo->Apex.X + vo->Left.X * preferredSpeed * (FP)5,
                            Y = vo->Apex.Y + vo->Left.Y * preferredSpeed * (FP)5
                        };

                        // Find Lines intersection point 1
                        FPVector2 result1 = default;
                        // No intersection means no candidate for this side.
                        if (FPCollision.LineIntersectsLine(ZeroVector, preferredVelocity, vo->Apex, tmp,
                                ref result1))
                        {
                            if (candidateIndex < maxCandidates)
                            {
                                // Both indices name the same obstacle for a single-edge candidate.
                                candidates[candidateIndex].Index1 = voIndex;
                                candidates[candidateIndex].Index2 = voIndex;
                                candidates[candidateIndex].Velocity.X.RawValue = result1.X.RawValue;
                                candidates[candidateIndex].Velocity.Y.RawValue = result1.Y.RawValue;
                                val = preferredVelocity.X.RawValue - result1.X.RawValue;
                                val2 = preferredVelocity.Y.RawValue - result1.Y.RawValue;
                                // Correction is the squared distance between the preferred
                                // velocity and the intersection, times the bias. Example: a
                                // squared distance of 1 gives 65536 × 39321 >> 16 = 39321.
                                candidates[candidateIndex].Correction.RawValue = ((val * val + FP._0_50.RawValue >> 16) + (val2 * val2 + FP._0_50.RawValue >> 16)) * CorrectionBiasCandidates0 + FP._0_50.RawValue >> 16;
                                candidateIndex = candidateIndex + 1;
                                if (candidateIndex >= maxCandidates)
                                {
                                    return;
                                }
                            }
                        }
                    }
                }
                else if (num > 0L)
                {
                    // Mirror of the left case using the Right edge and the opposite sign.
                    val = preferredVelocity.X.RawValue * vo->Right.Y.RawValue + FP._0_50.RawValue >> 16;
                    val2 = preferredVelocity.Y.RawValue * vo->Right.X.RawValue + FP._0_50.RawValue >> 16;
                    long num2 = val - val2;
                    if (num2 < 0L)
                    {
                        var tmp = new FPVector2
                        {
                            X = vo->Apex.X + vo->Right.X * preferredSpeed * (FP)5,
                            Y = vo->Apex.Y + vo->Right.Y * preferredSpeed * (FP)5
                        };

                        // Find Lines intersection point 2
                        FPVector2 result2 = default;
                        if (FPCollision.LineIntersectsLine(ZeroVector, preferredVelocity, vo->Apex, tmp,
                                ref result2))
                        {
                            if (candidateIndex < maxCandidates)
                            {
                                candidates[candidateIndex].Index1 = voIndex;
                                candidates[candidateIndex].Index2 = voIndex;
                                candidates[candidateIndex].Velocity.X.RawValue = result2.X.RawValue;
                                candidates[candidateIndex].Velocity.Y.RawValue = result2.Y.RawValue;
                                val = preferredVelocity.X.RawValue - result2.X.RawValue;
                                val2 = preferredVelocity.Y.RawValue - result2.Y.RawValue;
                                candidates[candidateIndex].Correction.RawValue = ((val * val + FP._0_50.RawValue >> 16) + (val2 * val2 + FP._0_50.RawValue >> 16)) * CorrectionBiasCandidates0 + FP._0_50.RawValue >> 16;
                                candidateIndex = candidateIndex + 1;
                                if (candidateIndex >= maxCandidates)
                                {
                                    return;
                                }
                            }
                        }
                    }
                }
            }

            /// <summary>
            /// For each edge, num3 is the dot product of (preferred − apex) with the edge direction
            /// and num4 a cross product giving the side. A candidate is Apex + num3 × edge when
            /// num3 is positive, the side matches and the point lies inside the
            /// preferredDistanceSqr circle; its correction is the unscaled squared distance to the
            /// preferred velocity. Example: apex (0, 0), Right (1, 0) and preferred (2, 1) give
            /// num3 2 and num4 1, so (2, 0) is added with correction 1 when 4 is below
            /// preferredDistanceSqr.
            /// </summary>
            internal static void GetCandidates1(FPVector2 preferredVelocity, FP preferredDistanceSqr, int voIndex, VelocityObstacle* vo, ref int candidateIndex, VelocityCandidate[] candidates, int maxCandidates)
            {
                // Close to apex
                if (candidateIndex >= maxCandidates)
                {
                    return;
                }

                long num = preferredVelocity.X.RawValue - vo->Apex.X.RawValue;
                long num2 = preferredVelocity.Y.RawValue - vo->Apex.Y.RawValue;
                long val = vo->Right.X.RawValue * num + FP._0_50.RawValue >> 16;
                long val2 = vo->Right.Y.RawValue * num2 + FP._0_50.RawValue >> 16;
                long num3 = val + val2;
                val = vo->Right.X.RawValue * num2 + FP._0_50.RawValue >> 16;
                val2 = vo->Right.Y.RawValue * num + FP._0_50.RawValue >> 16;
                long num4 = val - val2;
                // Right edge: both the projection and the side test must be positive.
                if (num3 > 0L && num4 > 0L)
                {
                    val = vo->Apex.X.RawValue + (num3 * vo->Right.X.RawValue + FP._0_50.RawValue >> 16);
                    val2 = vo->Apex.Y.RawValue + (num3 * vo->Right.Y.RawValue + FP._0_50.RawValue >> 16);
                    long num5 = (val * val + FP._0_50.RawValue >> 16) + (val2 * val2 + FP._0_50.RawValue >> 16);
                    // The candidate must stay within the speed circle: squared length below
                    // preferredDistanceSqr.
                    if (num5 < preferredDistanceSqr.RawValue)
                    {
                        candidates[candidateIndex].Index1 = voIndex;
                        candidates[candidateIndex].Index2 = voIndex;
                        candidates[candidateIndex].Velocity.X.RawValue = val;
                        candidates[candidateIndex].Velocity.Y.RawValue = val2;
                        val = preferredVelocity.X.RawValue - val;
                        val2 = preferredVelocity.Y.RawValue - val2;
                        candidates[candidateIndex].Correction.RawValue = (val * val + FP._0_50.RawValue >> 16) + (val2 * val2 + FP._0_50.RawValue >> 16);
                        candidateIndex = candidateIndex + 1;
                        if (candidateIndex >= maxCandidates)
                        {
                            return;
                        }
                    }
                }
                // The left edge uses the opposite side sign, num4 < 0.
                val = vo->Left.X.RawValue * num + FP._0_50.RawValue >> 16;
                val2 = vo->Left.Y.RawValue * num2 + FP._0_50.RawValue >> 16;
                num3 = val + val2;
                val = vo->Left.X.RawValue * num2 + FP._0_50.RawValue >> 16;
                val2 = vo->Left.Y.RawValue * num + FP._0_50.RawValue >> 16;
                num4 = val - val2;
                if (num3 > 0L && num4 < 0L)
                {
                    val = vo->Apex.X.RawValue + (num3 * vo->Left.X.RawValue + FP._0_50.RawValue >> 16);
                    val2 = vo->Apex.Y.RawValue + (num3 * vo->Left.Y.RawValue + FP._0_50.RawValue >> 16);
                    long num6 = (val * val + FP._0_50.RawValue >> 16) + (val2 * val2 + FP._0_50.RawValue >> 16);
                    if (num6 < preferredDistanceSqr.RawValue)
                    {
                        candidates[candidateIndex].Index1 = voIndex;
                        candidates[candidateIndex].Index2 = voIndex;
                        candidates[candidateIndex].Velocity.X.RawValue = val;
                        candidates[candidateIndex].Velocity.Y.RawValue = val2;
                        val = preferredVelocity.X.RawValue - val;
                        val2 = preferredVelocity.Y.RawValue - val2;
                        candidates[candidateIndex].Correction.RawValue = (val * val + FP._0_50.RawValue >> 16) + (val2 * val2 + FP._0_50.RawValue >> 16);
                        candidateIndex = candidateIndex + 1;
                    }
                }
            }

            /// <summary>
            /// Intersects each edge ray with the circle of squared radius preferredDistanceSqr
            /// around the origin, giving the fastest allowed velocities on the edge. Along Apex + t
            /// × edge with a unit edge, t = −(Apex·edge) ± sqrt(r² − cross(Apex, edge)²), and only
            /// roots t ≥ 0 become candidates, marked with Index1 −1. Example: apex (0, −1), Right
            /// (1, 0) and r² 4 give cross 1, sqrt(3) ≈ 1.732 and roots ±1.732, so only (1.732, −1)
            /// is added.
            /// </summary>
            internal static void GetCandidates2(FPVector2 preferredVelocity, FP preferredDistanceSqr, int voIndex, VelocityObstacle* vo, ref int candidateIndex, VelocityCandidate[] candidates, int maxCandidates)
            {
                //// Line
                if (candidateIndex >= maxCandidates)
                {
                    return;
                }

                var tmpMul = vo->Apex.X.RawValue * vo->Right.Y.RawValue + FP._0_50.RawValue >> 16;
                var tmpMul2 = vo->Apex.Y.RawValue * vo->Right.X.RawValue + FP._0_50.RawValue >> 16;
                var tmp = tmpMul - tmpMul2;
                var tmp2 = preferredDistanceSqr.RawValue - (tmp * tmp + FP._0_50.RawValue >> 16);
                // Zero or negative means the edge line misses or only touches the circle, and
                // nothing is added.
                if (tmp2 > 0)
                {
                    var tmpSqrt = FPMath.SqrtRaw(tmp2);

                    tmpMul = vo->Apex.X.RawValue * vo->Right.X.RawValue + FP._0_50.RawValue >> 16;
                    tmpMul2 = vo->Apex.Y.RawValue * vo->Right.Y.RawValue + FP._0_50.RawValue >> 16;

                    var tmpP1 = -(tmpMul + tmpMul2) + tmpSqrt;
                    var tmpP2 = -(tmpMul + tmpMul2) - tmpSqrt;

                    // Only roots ahead of the apex lie on the ray.
                    if (tmpP1 >= 0)
                    {
                        FPVector2 result = default;
                        result.X.RawValue = vo->Apex.X.RawValue + (tmpP1 * vo->Right.X.RawValue + FP._0_50.RawValue >> 16);
                        result.Y.RawValue = vo->Apex.Y.RawValue + (tmpP1 * vo->Right.Y.RawValue + FP._0_50.RawValue >> 16);

                        candidates[candidateIndex].Index1 = -1;
                        candidates[candidateIndex].Index2 = voIndex;
                        candidates[candidateIndex].Velocity.X.RawValue = result.X.RawValue;
                        candidates[candidateIndex].Velocity.Y.RawValue = result.Y.RawValue;

                        tmpMul = preferredVelocity.X.RawValue - result.X.RawValue;
                        tmpMul2 = preferredVelocity.Y.RawValue - result.Y.RawValue;

                        tmp = tmpMul * tmpMul + FP._0_50.RawValue >> 16;
                        tmp2 = tmpMul2 * tmpMul2 + FP._0_50.RawValue >> 16;

                        candidates[candidateIndex].Correction.RawValue = tmp + tmp2;

                        candidateIndex = candidateIndex + 1;
                        if (candidateIndex >= maxCandidates)
                        {
                            return;
                        }
                    }

                    // The second root gets the same test, with a capacity check since the first
                    // root may have filled the array.
                    if (tmpP2 >= 0 && candidateIndex < maxCandidates)
                    {
                        FPVector2 result = default;
                        result.X.RawValue = vo->Apex.X.RawValue + (tmpP2 * vo->Right.X.RawValue + FP._0_50.RawValue >> 16);
                        result.Y.RawValue = vo->Apex.Y.RawValue + (tmpP2 * vo->Right.Y.RawValue + FP._0_50.RawValue >> 16);

                        candidates[candidateIndex].Index1 = -1;
                        candidates[candidateIndex].Index2 = voIndex;
                        candidates[candidateIndex].Velocity.X.RawValue = result.X.RawValue;
                        candidates[candidateIndex].Velocity.Y.RawValue = result.Y.RawValue;

                        tmpMul = preferredVelocity.X.RawValue - result.X.RawValue;
                        tmpMul2 = preferredVelocity.Y.RawValue - result.Y.RawValue;

                        tmp = tmpMul * tmpMul + FP._0_50.RawValue >> 16;
                        tmp2 = tmpMul2 * tmpMul2 + FP._0_50.RawValue >> 16;

                        candidates[candidateIndex].Correction.RawValue = tmp + tmp2;

                        candidateIndex = candidateIndex + 1;
                        if (candidateIndex >= maxCandidates)
                        {
                            return;
                        }
                    }
                }

                // Same circle intersection for the Left edge.
                tmpMul = vo->Apex.X.RawValue * vo->Left.Y.RawValue + FP._0_50.RawValue >> 16;
                tmpMul2 = vo->Apex.Y.RawValue * vo->Left.X.RawValue + FP._0_50.RawValue >> 16;
                tmp = tmpMul - tmpMul2;

                tmp2 = preferredDistanceSqr.RawValue - (tmp * tmp + FP._0_50.RawValue >> 16);
                if (tmp2 > 0)
                {
                    var tmpSqrt = FPMath.SqrtRaw(tmp2);

                    tmpMul = vo->Apex.X.RawValue * vo->Left.X.RawValue + FP._0_50.RawValue >> 16;
                    tmpMul2 = vo->Apex.Y.RawValue * vo->Left.Y.RawValue + FP._0_50.RawValue >> 16;

                    var tmpP1 = -(tmpMul + tmpMul2) + tmpSqrt;
                    var tmpP2 = -(tmpMul + tmpMul2) - tmpSqrt;

                    if (tmpP1 >= 0)
                    {
                        FPVector2 result = default;
                        result.X.RawValue = vo->Apex.X.RawValue + (tmpP1 * vo->Left.X.RawValue + FP._0_50.RawValue >> 16);
                        result.Y.RawValue = vo->Apex.Y.RawValue + (tmpP1 * vo->Left.Y.RawValue + FP._0_50.RawValue >> 16);

                        candidates[candidateIndex].Index1 = -1;
                        candidates[candidateIndex].Index2 = voIndex;
                        candidates[candidateIndex].Velocity.X.RawValue = result.X.RawValue;
                        candidates[candidateIndex].Velocity.Y.RawValue = result.Y.RawValue;

                        tmpMul = preferredVelocity.X.RawValue - result.X.RawValue;
                        tmpMul2 = preferredVelocity.Y.RawValue - result.Y.RawValue;

                        tmp = tmpMul * tmpMul + FP._0_50.RawValue >> 16;
                        tmp2 = tmpMul2 * tmpMul2 + FP._0_50.RawValue >> 16;

                        candidates[candidateIndex].Correction.RawValue = tmp + tmp2;

                        candidateIndex = candidateIndex + 1;
                        if (candidateIndex >= maxCandidates)
                        {
                            return;
                        }
                    }

                    if (tmpP2 >= 0 && candidateIndex < maxCandidates)
                    {
                        FPVector2 result = default;
                        result.X.RawValue = vo->Apex.X.RawValue + (tmpP2 * vo->Left.X.RawValue + FP._0_50.RawValue >> 16);
                        result.Y.RawValue = vo->Apex.Y.RawValue + (tmpP2 * vo->Left.Y.RawValue + FP._0_50.RawValue >> 16);

                        candidates[candidateIndex].Index1 = -1;
                        candidates[candidateIndex].Index2 = voIndex;
                        candidates[candidateIndex].Velocity.X.RawValue = result.X.RawValue;
                        candidates[candidateIndex].Velocity.Y.RawValue = result.Y.RawValue;

                        tmpMul = preferredVelocity.X.RawValue - result.X.RawValue;
                        tmpMul2 = preferredVelocity.Y.RawValue - result.Y.RawValue;
                        tmp = tmpMul * tmpMul + FP._0_50.RawValue >> 16;
                        tmp2 = tmpMul2 * tmpMul2 + FP._0_50.RawValue >> 16;
                        candidates[candidateIndex].Correction.RawValue = tmp + tmp2;
                        candidateIndex = candidateIndex + 1;
                    }
                }
            }

            /// <summary>
            /// Intersects the edge rays of two obstacles in all four Right/Left combinations,
            /// giving velocities on the boundary of both at once. A candidate needs both ray
            /// parameters non-negative and a squared length below preferredDistanceSqr; nearly
            /// parallel edges, with a determinant within ±FP.EN3, are skipped.
            /// </summary>
            internal static void GetCandidates3(FPVector2 preferredVelocity, FP preferredDistanceSqr, int vo1Index, VelocityObstacle* vo1, int vo2Index, VelocityObstacle* vo2, ref int candidateIndex, VelocityCandidate[] candidates, int maxCandidates)
            {
                // lines to lines
                if (candidateIndex >= maxCandidates)
                {
                    return;
                }

                // Cramer's rule: solving Apex1 + i·d1 = Apex2 + j·d2 gives i = cross(Apex2 −
                // Apex1, d2) / cross(d1, d2) and j = cross(Apex2 − Apex1, d1) / cross(d1, d2).
                // Example: apex (0, 0) with Right (1, 0) and apex (2, −1) with Right (0, 1) give i
                // 2 and j 1, meeting at (2, 0).
                FP lineDeter = FPVector2.Determinant(vo1->Right, vo2->Right);
                if (lineDeter < -FP.EN3 || lineDeter > FP.EN3)
                {
                    FP i = FPVector2.Determinant(vo2->Apex - vo1->Apex, vo2->Right) / lineDeter;
                    FP j = FPVector2.Determinant(vo2->Apex - vo1->Apex, vo1->Right) / lineDeter;
                    if (i >= FP._0 && j >= FP._0)
                    {
                        var result = vo1->Apex + i * vo1->Right;
                        if (result.SqrMagnitude < preferredDistanceSqr)
                        {
                            // Index1 and Index2 name the two obstacles whose edges meet here.
                            candidates[candidateIndex].Index1 = vo1Index;
                            candidates[candidateIndex].Index2 = vo2Index;
                            candidates[candidateIndex].Correction = (preferredVelocity - result).SqrMagnitude;
                            candidates[candidateIndex].Velocity = result;
                            candidateIndex = candidateIndex + 1;
                        }
                    }
                }

                if (candidateIndex >= maxCandidates)
                {
                    return;
                }

                // Left edge of the first obstacle against the Right edge of the second; the point
                // is computed along vo1's Left.
                lineDeter = FPVector2.Determinant(vo1->Left, vo2->Right);
                if (lineDeter < -FP.EN3 || lineDeter > FP.EN3)
                {
                    FP i = FPVector2.Determinant(vo2->Apex - vo1->Apex, vo2->Right) / lineDeter;
                    FP j = FPVector2.Determinant(vo2->Apex - vo1->Apex, vo1->Left) / lineDeter;
                    if (i >= FP._0 && j >= FP._0)
                    {
                        var result = vo1->Apex + i * vo1->Left;
                        if (result.SqrMagnitude < preferredDistanceSqr)
                        {
                            candidates[candidateIndex].Index1 = vo1Index;
                            candidates[candidateIndex].Index2 = vo2Index;
                            candidates[candidateIndex].Correction = (preferredVelocity - result).SqrMagnitude;
                            candidates[candidateIndex].Velocity = result;
                            candidateIndex = candidateIndex + 1;
                        }
                    }
                }

                if (candidateIndex >= maxCandidates)
                {
                    return;
                }

                // Right edge of the first obstacle against the Left edge of the second.
                lineDeter = FPVector2.Determinant(vo1->Right, vo2->Left);
                if (lineDeter < -FP.EN3 || lineDeter > FP.EN3)
                {
                    FP i = FPVector2.Determinant(vo2->Apex - vo1->Apex, vo2->Left) / lineDeter;
                    FP j = FPVector2.Determinant(vo2->Apex - vo1->Apex, vo1->Right) / lineDeter;
                    if (i >= FP._0 && j >= FP._0)
                    {
                        var result = vo1->Apex + i * vo1->Right;
                        if (result.SqrMagnitude < preferredDistanceSqr)
                        {
                            candidates[candidateIndex].Index1 = vo1Index;
                            candidates[candidateIndex].Index2 = vo2Index;
                            candidates[candidateIndex].Correction = (preferredVelocity - result).SqrMagnitude;
                            candidates[candidateIndex].Velocity = result;
                            candidateIndex = candidateIndex + 1;
                        }
                    }
                }

                if (candidateIndex >= maxCandidates)
                {
                    return;
                }

                // Both Left edges.
                lineDeter = FPVector2.Determinant(vo1->Left, vo2->Left);
                if (lineDeter < -FP.EN3 || lineDeter > FP.EN3)
                {
                    FP i = FPVector2.Determinant(vo2->Apex - vo1->Apex, vo2->Left) / lineDeter;
                    FP j = FPVector2.Determinant(vo2->Apex - vo1->Apex, vo1->Left) / lineDeter;
                    if (i >= FP._0 && j >= FP._0)
                    {
                        var result = vo1->Apex + i * vo1->Left;
                        if (result.SqrMagnitude < preferredDistanceSqr)
                        {
                            candidates[candidateIndex].Index1 = vo1Index;
                            candidates[candidateIndex].Index2 = vo2Index;
                            candidates[candidateIndex].Correction = (preferredVelocity - result).SqrMagnitude;
                            candidates[candidateIndex].Velocity = result;
                            candidateIndex = candidateIndex + 1;
                        }
                    }
                }
            }

            /// <summary>
            /// Debug-only drawing at origin, lifting the 2D cone with XOY. An untruncated cone is
            /// drawn as a triangle with legs of length 10; a truncated one as a quad between
            /// TruncationLength and TruncationLength + max(1, 10 − TruncationLength) along each
            /// edge.
            /// </summary>
            [System.Diagnostics.Conditional("DEBUG")]
            public void DrawDebug(ColorRGBA color, FPVector3 origin)
            {
                var size = (FP)10;
                var apex = origin + Apex.XOY;
                var left = Left.XOY;
                var right = Right.XOY;
                if (TruncationLength <= 0)
                {
                    Draw.Line(apex, apex + left * size, color);
                    Draw.Line(apex, apex + right * size, color);
                    Draw.Line(apex + left * size, apex + right * size, color);
                }
                else
                {
                    var truncHelper = FPMath.Max((FP)1, size - TruncationLength);
                    Draw.Line(apex + left * TruncationLength, apex + left * (TruncationLength + truncHelper), color);
                    Draw.Line(apex + right * TruncationLength, apex + right * (TruncationLength + truncHelper), color);
                    Draw.Line(apex + left * TruncationLength, apex + right * TruncationLength, color);
                    Draw.Line(apex + left * (TruncationLength + truncHelper), apex + right * (TruncationLength + truncHelper), color);
                }
            }
        }

        /// <summary>
        /// Two agents within avoidance range and the obstacle each gets from ComputeHRVO, written
        /// by Task_CreateAvoidanceData.
        /// </summary>
        internal struct EntryPair
        {
            public Entry* A;
            public Entry* B;
            public VelocityObstacle VoA;
            public VelocityObstacle VoB;
            public int Index;
        }

        /// <summary>
        /// One side of a funnel portal: the point, an optional normal and the raw path index it
        /// came from, which is used to look up link data.
        /// </summary>
        private struct FunnelNode
        {
            public FPVector3 Point;
            public FPVector3 Normal;
            public int RawPathIndex;
        }

        /// <summary>
        /// <see cref="PathFinder"/> interface to get common path data.
        /// </summary>
        public interface IPathFinderData
        {
            /// <summary>
            /// The total number of <see cref="PathVertex">vertices</see> in <see cref="Path"/>.
            /// </summary>
            Int32 PathSize { get; }
            /// <summary>
            /// The <see cref="PathVertex">vertices</see> of the funnel algorithm result.
            /// </summary>
            PathVertex[] Path { get; }
            /// <summary>
            /// The total number of <see cref="PathVertex">vertices</see> in <see cref="RawPath"/>.
            /// </summary>
            Int32 RawPathSize { get; }
            /// <summary>
            /// The <see cref="PathVertex">vertices</see> of the A* algorithm result.
            /// </summary>
            PathVertex[] RawPath { get; }
        }

        /// <summary>
        /// Describes how the agent moves and corrects its height.
        /// </summary>
        [global::System.Serializable]
        public enum MovementType : byte
        {
            /// <summary>
            /// Do not move the agent. Use another method to move (maybe transforms without an agent etc.).
            /// </summary>
            None = 0,
            /// <summary>
            /// Navigate the agent's transform.
            /// </summary>
            Transform = 1,
            /// <summary>
            /// The movement is based on Dynamic Bodies.
            /// </summary>
            [Obsolete("MovementType.DynamicBody is not supported anymore. Select MovementType.Callback instead and perform movement during the ISignalOnNavMeshMoveAgent callback.")]
            DynamicBody = 2,
            /// <summary>
            /// The movement is based on Character Controllers 3D.
            /// </summary>
            [Obsolete("MovementType.CharacterController3D is not supported anymore. Select MovementType.Callback instead and perform movement during the ISignalOnNavMeshMoveAgent callback.")]
            CharacterController3D = 3,

            /// <summary>
            /// Movement is left to the ISignalOnNavMeshMoveAgent callback, as the obsolete entries
            /// direct.
            /// </summary>
            Callback = 4
        }

        /// <summary>
        /// The quality of characteristics of a path
        /// </summary>
        [Serializable]
        public enum PathQuality : byte
        {
            /// <summary>
            /// High speed, low quality for the path finding search.
            /// </summary>
            Fast = 0,
            /// <summary>
            /// An optimum tradeoff between search speed and quality.
            /// </summary>
            Good = 1,
            /// <summary>
            /// The slowest mode with the higher quality path finding search.
            /// </summary>
            Best = 2
        }

        /// <summary>
        /// Determines how the Navigation system uses memory for the raw path finding.
        /// </summary>
        [global::System.Serializable]
        public enum RawPathAllocationStrategy : byte
        {
            /// <summary>
            /// Fixed size path finding memory allocation. No reallocation/expansion happens.
            /// </summary>
            Fixed = 0,

            /// <summary>
            /// PathAdd doubles the raw path array with Array.Resize when it is full, instead of
            /// refusing the point as Fixed does.
            /// </summary>
            Allocating = 1
        }


        /// <summary>
        /// Index1 and Index2 name the source obstacles (equal for single-edge candidates, Index1 −1
        /// for circle candidates); Correction is the sort key.
        /// </summary>
        internal struct VelocityCandidate
        {
            public int Index1;
            public int Index2;
            public FP Correction;
            public FPVector2 Velocity;
        }

        /// <summary>
        /// Index is a triangle index, or −1 and −2 for the start and end vertices; Link is −1 when
        /// the point is not on a navlink.
        /// </summary>
        public struct PathVertex
        {
            public int Index;
            public FPVector3 Point;
            public FPVector3 Normal;
            public int Link;
        }

        /// <summary>
        /// Result from a FindPath
        /// </summary>
        public struct FindPathResult
        {
            /// <summary>
            /// The error codes of the find path function.
            /// </summary>
            public enum Code
            {
                /// <summary>
                /// Pathfinding is succesful.
                /// </summary>
                Success = 0,
                /// <summary>
                /// The start position is invalid - e.g. due to pathfinding area settings.
                /// </summary>
                InvalidStartPosition = 1,
                /// <summary>
                /// The end position is invalid - e.g. due to pathfinding area settings.
                /// </summary>
                InvalidEndPosition = 2,
                /// <summary>
                /// No path has been found to the end point.
                /// </summary>
                NoPathFound = 3,
                /// <summary>
                /// The path size is longer than the defined path size.
                /// <seealso cref="PathSize"/>
                /// </summary>
                PathTooLong = 4
            }

            /// <summary>
            /// The <see cref="FindPathResult.Code"/> status of the PathFinder operation.
            /// </summary>
            public Code Result;

            /// <summary>
            /// Corrected start position in terms of the navigation mesh. If start position is outside of the navigation mesh,
            /// the start position is pulled in. Otherwise this is the same position as start.
            /// </summary>
            public FPVector3 CorrectedStartPosition;
            /// <summary>
            /// Corrected end position in terms of the navigation mesh. If the end position is outside of the navigation mesh,
            /// the end position is pulled in. Otherwise this is the same position as end.
            /// </summary>
            public FPVector3 CorrectedEndPosition;

            /// <summary>
            /// PathFinderData is left null; callers attach the path finder afterwards, as
            /// Navigation.FindPath does on success.
            /// </summary>
            public static FindPathResult CreateSuccess(FPVector3 correctedStartPosition, FPVector3 correctedEndPosition)
            {
                return new FindPathResult
                {
                    Result = Code.Success,
                    CorrectedStartPosition = correctedStartPosition,
                    CorrectedEndPosition = correctedEndPosition,
                };
            }

            /// <summary>
            /// Error results carry zero corrected positions, so CorrectedEndPosition only has
            /// meaning when Result is Success.
            /// </summary>
            public static FindPathResult CreateError(Code errorCode)
            {
                return new FindPathResult
                {
                    Result = errorCode,
                    CorrectedStartPosition = FPVector3.Zero,
                    CorrectedEndPosition = FPVector3.Zero,
                };
            }

            /// <summary>
            /// A set-only link; the path getters read through it and return null or 0 while it is
            /// unset.
            /// </summary>
            private IPathFinderData _pathFinderData;
            /// <summary>
            /// Get a reference to the pathfinder which computed this <see cref="FindPathResult"/>.
            /// </summary>
            public IPathFinderData PathFinderData { set { _pathFinderData = value; } }

            /// <summary>
            /// <inheritdoc cref="PathFinder.PathSize"/>
            /// </summary>
            public Int32 PathSize => _pathFinderData != null ? _pathFinderData.PathSize : 0;

            /// <summary>
            /// <inheritdoc cref="PathFinder.Path"/>
            /// </summary>
            public PathVertex[] Path => _pathFinderData != null ? _pathFinderData.Path : null;

            /// <summary>
            /// <inheritdoc cref="PathFinder.RawPathSize"/>
            /// </summary>
            public Int32 RawPathSize => _pathFinderData != null ? _pathFinderData.RawPathSize : 0;

            /// <summary>
            /// <inheritdoc cref="PathFinder.RawPath"/>
            /// </summary>
            public PathVertex[] RawPath => _pathFinderData != null ? _pathFinderData.RawPath : null;
        }

        /// <summary>
        /// Used by the A* algorithm
        /// </summary>
        private unsafe struct ActiveVertex
        {
            /// <summary>
            /// Slot is the heap position and 0 when outside the open heap; Index is a triangle
            /// index, or −1 and −2 for the start and end vertices.
            /// </summary>
            public int Slot;
            public int Index;
            public ActiveVertex* Parent;
            public FPVector3 Pivot;

            /// <summary>
            /// Raw fixed-point costs; the open heap orders by F, then H.
            /// </summary>
            public long F;
            public long G;
            public long H;

            /// <summary>
            /// −1 when no portal is set.
            /// </summary>
            public int PortalLeft;
            public int PortalRight;
            public int Link;

            public override string ToString()
            {
                return Index.ToString();
            }

            /// <summary>
            /// Equality and hashing use Index only, so two vertices for one triangle compare equal.
            /// </summary>
            public override int GetHashCode()
            {
                return Index;
            }

            public override bool Equals(object obj)
            {
                return ((ActiveVertex)obj).Index == this.Index;
            }

            /// <summary>
            /// Creates a vertex
            /// </summary>
            /// <param name="index"></param>
            /// <param name="pivot"></param>
            public void Create(int index, FPVector3 pivot)
            {
                // Resets position data only; F, G and H keep whatever they held.
                Slot = 0;
                Index = index;
                Link = -1;
                PortalLeft = -1;
                PortalRight = -1;
                Pivot = pivot;
                Parent = null;
            }

            /// <summary>
            /// Creates a node using the given information
            /// </summary>
            /// <param name="index"></param>
            /// <param name="pivot"></param>
            /// <param name="portalLeft"></param>
            /// <param name="portalRight"></param>
            /// <param name="parent"></param>
            /// <param name="quality"></param>
            public void Create(int index, FPVector3 pivot, int portalLeft,
                int portalRight, ActiveVertex* parent, PathQuality quality,
                int slot = 0)
            {
                // Slot defaults to 0, outside the heap; F, G and H are not set here either.
                Slot = slot;
                Index = index;
                Link = -1;
                PortalLeft = portalLeft;
                PortalRight = portalRight;
                Pivot = pivot;
                Parent = parent;
            }

            /// <summary>
            /// Best quality uses the true Euclidean length; Fast and Good use the Manhattan sum |x|
            /// + |y| + |z|, which needs no square root and is at least as large. Example: an offset
            /// of (3, 4, 0) gives 5 with Best and 7 otherwise.
            /// </summary>
            internal static long Distance(FPVector3 a, FPVector3 b, PathQuality quality)
            {
                long x = a.X.RawValue - b.X.RawValue;
                long y = a.Y.RawValue - b.Y.RawValue;
                long z = a.Z.RawValue - b.Z.RawValue;

                if (quality >= PathQuality.Best)
                {
                    return FPMath.SqrtRaw((x * x + FP._0_50.RawValue >> 16) + (y * y + FP._0_50.RawValue >> 16) +
                                          (z * z + FP._0_50.RawValue >> 16));
                }
                else
                {
                    if (x < 0L)
                    {
                        x *= -1L;
                    }

                    if (y < 0L)
                    {
                        y *= -1L;
                    }

                    if (z < 0L)
                    {
                        z *= -1L;
                    }

                    return x + y + z;
                }
            }

            /// <summary>
            /// Projects pt onto the segment v0–v1 in the XZ plane: t = dot(pt − v0, v1 − v0) / |v1
            /// − v0|², clamped to [0, 1]. A degenerate segment returns v0 and t = 1 returns v1,
            /// both keeping their Y; other results, t = 0 included, get Y 0. Example: v0 (0, 0), v1
            /// (4, 0) and pt (1, 3) give t 0.25 and (1, 0, 0).
            /// </summary>
            internal static FPVector3 ClosestPointOnSegment(FPVector3 pt, FPVector3 v0, FPVector3 v1)
            {
                // v0 and v1 need to lay on the x z plane
                long num = v0.X.RawValue - v1.X.RawValue;
                long val = v0.Z.RawValue - v1.Z.RawValue;
                long num2 = (num * num + FP._0_50.RawValue >> 16) + (val * val + FP._0_50.RawValue >> 16);
                if (num2 == 0L)
                {
                    return v0;
                }

                num = (pt.X.RawValue - v0.X.RawValue) * (v1.X.RawValue - v0.X.RawValue) + FP._0_50.RawValue >> 16;
                val = (pt.Z.RawValue - v0.Z.RawValue) * (v1.Z.RawValue - v0.Z.RawValue) + FP._0_50.RawValue >> 16;
                var t = Math.Max(0L, Math.Min(65536L, (num + val << 16) / num2));
                if (t == 65536L)
                {
                    return v1;
                }

                FPVector3 result;
                result.X.RawValue = v0.X.RawValue + (t * (v1.X.RawValue - v0.X.RawValue) + FP._0_50.RawValue >> 16);
                result.Y.RawValue = 0L;
                result.Z.RawValue = v0.Z.RawValue + (t * (v1.Z.RawValue - v0.Z.RawValue) + FP._0_50.RawValue >> 16);
                return result;
            }

            /// <summary>
            /// Segment–segment intersection in the XZ plane: with r = p2 − p1, s = q2 − q1 and w =
            /// q1 − p1, val3 is cross(r, s), and parallel or collinear segments (val3 0) return
            /// false. Otherwise t = cross(w, s) / val3 and u = cross(w, r) / val3 must both lie in
            /// [0, 1], and p1 + t·r is returned with Y 0. Example: (0, 0)–(2, 2) and (0, 2)–(2, 0)
            /// give t = u = 0.5, meeting at (1, 1).
            /// </summary>
            public static Boolean LineIntersectsLine(FPVector3 p1, FPVector3 p2, FPVector3 q1, FPVector3 q2, out FPVector3 point)
            {
                // point is zeroed first, so every false return leaves it at the origin.
                point.X.RawValue = 0L;
                point.Y.RawValue = 0L;
                point.Z.RawValue = 0L;

                long num = p2.X.RawValue - p1.X.RawValue;
                long val = p2.Z.RawValue - p1.Z.RawValue;
                long num2 = q2.X.RawValue - q1.X.RawValue;
                long num3 = q2.Z.RawValue - q1.Z.RawValue;
                long val2 = q1.X.RawValue - p1.X.RawValue;
                long num4 = q1.Z.RawValue - p1.Z.RawValue;
                long val3 = (num * num3 + FP._0_50.RawValue >> 16) - (val * num2 + FP._0_50.RawValue >> 16);
                long val4 = (val2 * val + FP._0_50.RawValue >> 16) - (num4 * num + FP._0_50.RawValue >> 16);
                if (val3 == 0L && val4 == 0L)
                {
                    return false;
                }

                if (val3 == 0L && val4 != 0L)
                {
                    return false;
                }

                long val5 = ((val2 * num3 + FP._0_50.RawValue >> 16) - (num4 * num2 + FP._0_50.RawValue >> 16) << 16) / val3;
                long num5 = (val4 << 16) / val3;
                if (val3 != 0L && 0L <= val5 && val5 <= 65536L && (0L <= num5 && num5 <= 65536L))
                {
                    point.X.RawValue = (num * val5 + FP._0_50.RawValue >> 16) + p1.X.RawValue;
                    point.Y.RawValue = 0L;
                    point.Z.RawValue = (val * val5 + FP._0_50.RawValue >> 16) + p1.Z.RawValue;
                    return true;
                }

                return false;
            }
        }

        public unsafe partial class PathFinder : IDisposable, IPathFinderData
        {
            /// <summary>
            /// The open set, ordered by F and then H.
            /// </summary>
            private ActiveHeap _open;
            /// <summary>
            /// Pointer table that Resize keeps at least as large as the triangle count.
            /// </summary>
            private ActiveVertex** _active;
            private int _activeSize;

            /// <summary>
            /// Vertex pool in blocks of ActiveVertexDefaultSize; GetActiveVertexFromIndex maps a
            /// pool index to a block and an offset.
            /// </summary>
            private ActiveVertex** _verticesBlocks;
            private int _verticesBlocksCount;
            private int _verticesCount;

            /// <summary>
            /// Bit set with one bit per triangle: Resize allocates (size + 7) &gt;&gt; 3 bytes.
            /// Example: 1000 triangles need 125 bytes.
            /// </summary>
            private byte* _closedSet;
            private int _closedSetSize;

            private int _rawPathSize;
            private PathVertex[] _rawPath;
            private readonly RawPathAllocationStrategy _rawPathAllocationStrategy;

            private FPVector3 pos_start;
            private FPVector3 pos_end;

            private int tri_start;
            private int tri_end;

            private ActiveVertex* vertex_start;
            private ActiveVertex* vertex_end;

            bool pop_end;
            bool find_done;

            /// <summary>
            /// The mesh last set; FindPath keeps using it when called with a null navmesh.
            /// </summary>
            private NavMesh _navmesh;
            internal NavMesh Navmesh => _navmesh;

            /// <summary>
            /// The raw path size.
            /// </summary>
            public Int32 RawPathSize => _rawPathSize;
            /// <summary>
            /// Returns the raw path vertices.
            /// </summary>
            public PathVertex[] RawPath => _rawPath;

            private Native.Allocator _allocator;


            /// <summary>
            /// Create a new PathFinder.
            /// </summary>
            /// <param name="openNodesSize">The initial vertex array size.</param>
            /// <param name="rawPathSize">The initial raw path size.</param>
            /// <param name="rawPathAllocationStrategy">The raw path allocation strategy.</param>
            public PathFinder(Native.Allocator allocator,
                int openNodesSize,
                int rawPathSize = 256,
                RawPathAllocationStrategy rawPathAllocationStrategy = RawPathAllocationStrategy.Fixed)
            {
                // The heap is sized from the next power of two of openNodesSize + 1; the vertex
                // pool starts with one block and the raw path with rawPathSize entries.
                _allocator = allocator;
                _open = new ActiveHeap(allocator, FPMath.NextPowerOfTwo(openNodesSize + 1));

                _verticesBlocksCount = 1;
                _verticesBlocks = (ActiveVertex**)_allocator.AllocAndClear(sizeof(ActiveVertex*) * _verticesBlocksCount);
                _verticesBlocks[0] = (ActiveVertex*)_allocator.AllocAndClear(sizeof(ActiveVertex) * Constants.ActiveVertexDefaultSize);
                _verticesCount = 0;

                _rawPath = new PathVertex[rawPathSize];
                _rawPathAllocationStrategy = rawPathAllocationStrategy;

                Resize(openNodesSize);
            }

            /// <summary>
            /// Create a new PathFinder.
            /// </summary>
            /// <param name="navMesh">Used to determine the initial arrays sizes</param>
            /// <param name="rawPathSize">The initial raw path size.</param>
            /// <param name="rawPathAllocationStrategy">The raw path allocation strategy.</param>
            public PathFinder(Native.Allocator allocator, NavMesh navmesh,
              int rawPathSize = 256,
              RawPathAllocationStrategy rawPathAllocationStrategy = RawPathAllocationStrategy.Fixed)
                : this(allocator, navmesh.Triangles.Length, rawPathSize, rawPathAllocationStrategy)
            {
                // Sizes the buffers for this mesh's triangle count and stores it as the default
                // mesh.
                SetNavMesh(navmesh);
            }

            /// <summary>
            /// Grows only: the pointer table and closed set are reallocated zeroed when the new
            /// size needs more and kept otherwise; old contents are not carried over.
            /// </summary>
            private void Resize(int size)
            {
                var activeSize = size;
                if (_activeSize < activeSize)
                {
                    if (_active != null)
                    {
                        _allocator.Free(_active);
                    }

                    _activeSize = activeSize;
                    _active = (ActiveVertex**)_allocator.AllocAndClear(sizeof(ActiveVertex*) * _activeSize);
                }

                var closedSetSize = (size + 7) >> 3;

                if (_closedSetSize < closedSetSize)
                {
                    if (_closedSet != null)
                    {
                        _allocator.Free(_closedSet);
                    }

                    _closedSet = (byte*)_allocator.AllocAndClear(closedSetSize);
                    _closedSetSize = closedSetSize;
                }
            }

            /// <summary>
            /// Sets the <see cref="NavMesh"/> to calculate a path.
            /// </summary>
            /// <param name="navmesh"></param>
            public void SetNavMesh(NavMesh navmesh)
            {
                // A null mesh is stored as it is; only a non-null one resizes the buffers to its
                // triangle count.
                _navmesh = navmesh;
                if (_navmesh.IsNotNull())
                {
                    Resize(_navmesh.Triangles.Length);
                }
            }

            /// <summary>
            /// Use Dispose to cleanup memory allocations.
            /// </summary>

            public void Dispose()
            {
                // Frees every vertex block and then the block table, followed by the closed set,
                // pointer table and heap.
                if (_verticesBlocks != null)
                {
                    for (int i = 0; i < _verticesBlocksCount; i++)
                    {
                        _allocator.Free(_verticesBlocks[i]);
                    }

                    _allocator.Free(_verticesBlocks);
                }

                if (_closedSet != null)
                {
                    _allocator.Free(_closedSet);
                    _closedSet = null;
                    _closedSetSize = 0;
                }

                if (_active != null)
                {
                    _allocator.Free(_active);
                    _active = null;
                    _activeSize = 0;
                }

                if (_open != null)
                {
                    _open.Free();
                }

                _allocator = null;
                _open = null;
            }

            /// <summary>
            /// Find a path between the give start and end position using the mesh API with optimized settings for path query precision.
            /// </summary>
            /// <param name="frame">The frame</param>
            /// <param name="start">Path start position in navigation mesh space</param>
            /// <param name="end">Path end position in navigation mesh space</param>
            /// <param name="automaticTargetCorrection">Should the end position be corrected if the agent can not reach it (e.g. a unreachable bridge)?</param>
            /// <param name="automaticTargetCorrectionRadius">The search radius for the end position correction.</param>
            /// <param name="regionMask">The path finding region mask</param>
            /// <param name="quality">The path finding quality mode</param>
            /// <param name="navmesh">The navigation mesh to use. If null the latest assigned is used.</param>
            /// <returns>The resultant path.</returns>
            public FindPathResult FindPath(FrameThreadSafe frame, FPVector2 start, FPVector2 end, bool automaticTargetCorrection, FP automaticTargetCorrectionRadius, NavMeshRegionMask regionMask, PathQuality quality = PathQuality.Good, NavMesh navmesh = null)
            {
                // The 2D overload lifts points with XOY.
                return FindPath(frame, start.XOY, end.XOY, automaticTargetCorrection, automaticTargetCorrectionRadius, regionMask, quality, navmesh);
            }

            /// <summary>
            /// Find a path between the give start and end position using the mesh API with optimized settings for path query precision.
            /// </summary>
            /// <param name="start">Path start position in navigation mesh space</param>
            /// <param name="end">Path end position in navigation mesh space</param>
            /// <param name="navmesh">The navigation mesh</param>
            /// <param name="automaticTargetCorrection">Should the end position be corrected if the agent can not reach it (e.g. a unreachable bridge)?</param>
            /// <param name="automaticTargetCorrectionRadius">The search radius for the end position correction.</param>
            /// <param name="regionMask">The path finding region mask</param>
            /// <param name="quality">The path finding quality mode</param>
            /// <returns>The resultant path.</returns>
            public FindPathResult FindPath(FrameThreadSafe frame, FPVector3 start, FPVector3 end, bool automaticTargetCorrection, FP automaticTargetCorrectionRadius, NavMeshRegionMask regionMask, PathQuality quality = PathQuality.Good, NavMesh navmesh = null)
            {
                // A passed mesh replaces the stored one and stays in place for later calls that
                // pass null.
                if (navmesh.IsNotNull())
                {
                    SetNavMesh(navmesh);
                }

                if (_navmesh.IsNull())
                {
                    // Without any mesh the query throws instead of returning an error code.
                    throw new Exception("NavMesh is null: Either set a navmesh object on the PathFinder or pass it as a parameter into FindPath().");
                }

                if (!automaticTargetCorrection)
                {
                    // With correction off, the end-point search below runs with a radius of zero.
                    automaticTargetCorrectionRadius.RawValue = 0;
                }

                // The thread's mailbox serves the triangle searches; the caller must have sized it
                // for this mesh, as Navigation.FindPath and PreUpdate do.
                var tls = Navigation.GetThreadLocal(frame);

                // Resetting the count reuses the vertex pool from its start for this query.
                _verticesCount = 0;
                _regionMask = regionMask;

                // Clamps start and end X and Z to the grid bounds: half the grid size times the
                // node size, minus one unit. Example: 100 nodes of size 1 give an X range of ±49.
                int minX = -(_navmesh.GridSizeX * _navmesh.GridNodeSize / 2 - 1 << 16);
                int maxX = _navmesh.GridSizeX * _navmesh.GridNodeSize / 2 - 1 << 16;
                int minZ = -(_navmesh.GridSizeY * _navmesh.GridNodeSize / 2 - 1 << 16);
                int maxZ = _navmesh.GridSizeY * _navmesh.GridNodeSize / 2 - 1 << 16;
                start.X.RawValue = FPMath.Clamp(start.X.RawValue, minX, maxX);
                start.Z.RawValue = FPMath.Clamp(start.Z.RawValue, minZ, maxZ);
                end.X.RawValue = FPMath.Clamp(end.X.RawValue, minX, maxX);
                end.Z.RawValue = FPMath.Clamp(end.Z.RawValue, minZ, maxZ);

                pop_end = false;
                find_done = false;

                _rawPathSize = 0;
                // The previous query's paths are dropped here, so a failed query leaves PathSize
                // at 0.
                _funneledPathSize = 0;
                _open.Clear();

                // The start search radius is at least 0.25 even with correction off, so a start
                // slightly off the mesh can still snap; the end uses the correction radius alone.
                FP proximity;
                proximity.RawValue = Math.Max(FP._0_25.RawValue, automaticTargetCorrectionRadius.RawValue);

                if (!_navmesh.FindClosestTriangle(start, proximity,
                    regionMask, out tri_start, out pos_start, tls.Mailbox))
                {
                    // A failed search at either end returns an error with zero positions.
                    return FindPathResult.CreateError(FindPathResult.Code.InvalidStartPosition);
                }
                if (!_navmesh.FindClosestTriangle(end,
                    automaticTargetCorrectionRadius,
                    regionMask, out tri_end, out pos_end, tls.Mailbox))
                {
                    return FindPathResult.CreateError(FindPathResult.Code.InvalidEndPosition);
                }

                // Indices −2 and −1 mark the end and start vertices in the raw path.
                vertex_end = GetNextActiveVertex((FrameBase)frame);
                vertex_end->Create(-2, pos_end);

                vertex_start = GetNextActiveVertex((FrameBase)frame);
                vertex_start->Create(-1, pos_start);

                // The same triangle, or a clear line between start and end, needs no search: the
                // raw path is just the two points.
                if (tri_start == tri_end)
                {
                    PathAdd(pos_start, vertex_start->Index);
                    PathAdd(pos_end, vertex_end->Index);
                }
                else if (_navmesh.LineOfSight(pos_start, pos_end, regionMask, tri_start, tri_end, true))
                {
                    PathAdd(pos_start, vertex_start->Index);
                    PathAdd(pos_end, vertex_end->Index);
                }
                else
                {
                    // Otherwise the search state is cleared and seeded with the start triangle;
                    // PathFindComplete then finishes the query, and a false result there is
                    // reported as PathTooLong.
                    ClearSearch();
                    CreateOrUpdateVertex(tri_start, vertex_start, quality, (FrameBase)frame, _navmesh);

                    find_done = false;
                }

                if (PathFindComplete(quality, regionMask, (FrameBase)frame) == false)
                {
                    return FindPathResult.CreateError(FindPathResult.Code.PathTooLong);
                }

                // Funnel turns the raw path into corner points in Path; normals follow
                // Constants.GenerateFunnelPathNormals.
                Funnel(pos_start, pos_end, regionMask, Constants.GenerateFunnelPathNormals);

                // Success needs at least two funnelled points; a PathSize of 0 or 1 reports
                // NoPathFound.
                if (PathSize > 1)
                {
                    return FindPathResult.CreateSuccess(pos_start, pos_end);
                }
                else
                {
                    return FindPathResult.CreateError(FindPathResult.Code.NoPathFound);
                }
            }

            /// <summary>
            /// Appends a raw path point with no link and a zero normal. When the array is full,
            /// Allocating doubles it and Fixed refuses with false, leaving the path as it was.
            /// Example: with 256 entries the 257th point either grows the array to 512 or is
            /// rejected.
            /// </summary>
            private Boolean PathAdd(FPVector3 point, int index)
            {
                if (_rawPathSize >= _rawPath.Length)
                {
                    switch (_rawPathAllocationStrategy)
                    {
                        case RawPathAllocationStrategy.Allocating:
                            Array.Resize(ref _rawPath, _rawPath.Length * 2);
                            break;
                        case RawPathAllocationStrategy.Fixed:
                            return false;
                    }
                }

                _rawPath[_rawPathSize++] = new PathVertex
                {
                    Point = point,
                    Index = index,
                    Normal = default,
                    Link = -1
                };

                return true;
            }

            /// <summary>
            /// Maps a pool index to block index / size and offset index % size. Example: with a
            /// block size of 128, index 300 is block 2, offset 44. The asserts require 0 ≤ index
            /// &lt; _verticesCount.
            /// </summary>
            private ActiveVertex* GetActiveVertexFromIndex(int index)
            {
                Assert.Check(index < _verticesBlocksCount * Constants.ActiveVertexDefaultSize);
                Assert.Check(index < _verticesCount);
                Assert.Check(index >= 0);

                var block = index / Constants.ActiveVertexDefaultSize;
                var idx = index % Constants.ActiveVertexDefaultSize;

                return _verticesBlocks[block] + idx;
            }

            #region Funneling

            /// <summary>
            /// The funeled path size.
            /// </summary>
            public Int32 PathSize => _funneledPathSize;
            /// <summary>
            /// Returns the funeled path vertices.
            /// </summary>
            public PathVertex[] Path => _funnel;

            /// <summary>
            /// Left and right portal points, parallel arrays of equal length that double together.
            /// </summary>
            private FunnelNode[] _funnelLeft = new FunnelNode[Navigation.Constants.FunnelBufferSize];
            private FunnelNode[] _funnelRight = new FunnelNode[Navigation.Constants.FunnelBufferSize];
            /// <summary>
            /// Number of portal entries filled in the current Funnel call.
            /// </summary>
            private int _funnelIndex = 0;
            /// <summary>
            /// Output array returned by Path, with a fixed length of MaxFunnelPathSize.
            /// </summary>
            private PathVertex[] _funnel = new PathVertex[Navigation.Constants.MaxFunnelPathSize];
            private int _funneledPathSize;

            /// <summary>
            /// String-pulling over the raw path. It builds portals from the start point, then one
            /// per shared edge between consecutive triangles (left and right vertex), a zero-width
            /// portal at each link point, and finally the end point. FillFunneledPath walks them to
            /// emit corners and CleanupFunnel removes repeated points. Fewer than two raw points
            /// leave the path empty as FindPath set it; exactly two are copied as they are.
            /// </summary>
            private void Funnel(FPVector3 start, FPVector3 end, NavMeshRegionMask regionMask, Boolean calculateNormals)
            {
                if (_rawPathSize < 2)
                {
                    return;
                }

                if (_rawPathSize == 2)
                {
                    _funnel[0] = _rawPath[0];
                    _funnel[1] = _rawPath[1];
                    _funneledPathSize = _rawPathSize;
                    return;
                }

                // Portal 0 is the start point on both sides.
                _funnelIndex = 0;

                _funnelLeft[_funnelIndex].Point.X.RawValue = start.X.RawValue;
                _funnelLeft[_funnelIndex].Point.Y.RawValue = start.Y.RawValue;
                _funnelLeft[_funnelIndex].Point.Z.RawValue = start.Z.RawValue;
                _funnelLeft[_funnelIndex].Normal.X.RawValue = 0L;
                _funnelLeft[_funnelIndex].Normal.Y.RawValue = 0L;
                _funnelLeft[_funnelIndex].Normal.Z.RawValue = 0L;

                _funnelRight[_funnelIndex].Point.X.RawValue = start.X.RawValue;
                _funnelRight[_funnelIndex].Point.Y.RawValue = start.Y.RawValue;
                _funnelRight[_funnelIndex].Point.Z.RawValue = start.Z.RawValue;
                _funnelRight[_funnelIndex].Normal.X.RawValue = 0L;
                _funnelRight[_funnelIndex].Normal.Y.RawValue = 0L;
                _funnelRight[_funnelIndex].Normal.Z.RawValue = 0L;
                _funnelRight[_funnelIndex].RawPathIndex = 0;
                ++_funnelIndex;

                for (int i = 1; i < _rawPathSize - 1; ++i)
                {
                    var nextRawIndex = i + 1;
                    // The neighbour whose triangle is the next raw path entry supplies the portal
                    // edge.
                    var neighbours = _navmesh.Triangles[_rawPath[i].Index].Neighbors;
                    for (int nc = 0; nc < neighbours.Length; nc++)
                    {
                        // A link point gets a zero-width portal at the point itself, which
                        // FillFunneledPath later emits as a corner.
                        if (_rawPath[i].Link >= 0)
                        {
                            // Grows both buffers when the next slot would be the last, so one slot
                            // always stays free for the end portal written after the loop.
                            if (_funnelIndex + 1 >= _funnelLeft.Length)
                            {
                                Array.Resize(ref _funnelLeft, _funnelLeft.Length * 2);
                                Array.Resize(ref _funnelRight, _funnelRight.Length * 2);
                            }

                            _funnelLeft[_funnelIndex].Point.X.RawValue = _rawPath[i].Point.X.RawValue;
                            _funnelLeft[_funnelIndex].Point.Y.RawValue = _rawPath[i].Point.Y.RawValue;
                            _funnelLeft[_funnelIndex].Point.Z.RawValue = _rawPath[i].Point.Z.RawValue;
                            _funnelLeft[_funnelIndex].Normal.X.RawValue = 0L;
                            _funnelLeft[_funnelIndex].Normal.Y.RawValue = 0L;
                            _funnelLeft[_funnelIndex].Normal.Z.RawValue = 0L;
                            _funnelLeft[_funnelIndex].RawPathIndex = i;

                            _funnelRight[_funnelIndex].Point.X.RawValue = _rawPath[i].Point.X.RawValue;
                            _funnelRight[_funnelIndex].Point.Y.RawValue = _rawPath[i].Point.Y.RawValue;
                            _funnelRight[_funnelIndex].Point.Z.RawValue = _rawPath[i].Point.Z.RawValue;
                            _funnelRight[_funnelIndex].Normal.X.RawValue = 0L;
                            _funnelRight[_funnelIndex].Normal.Y.RawValue = 0L;
                            _funnelRight[_funnelIndex].Normal.Z.RawValue = 0L;
                            _funnelRight[_funnelIndex].RawPathIndex = i;

                            ++_funnelIndex;

                            // end the neighbour loop
                            break;
                        }

                        // Only the neighbour leading to the next raw triangle adds a portal; the
                        // loop then stops.
                        if (neighbours[nc].Neighbor == _rawPath[nextRawIndex].Index)
                        {
                            var left = neighbours[nc].LeftVertex;
                            var right = neighbours[nc].RightVertex;

                            if (_funnelIndex + 1 >= _funnelLeft.Length)
                            {
                                Array.Resize(ref _funnelLeft, _funnelLeft.Length * 2);
                                Array.Resize(ref _funnelRight, _funnelRight.Length * 2);
                            }

                            _funnelLeft[_funnelIndex].Point.X.RawValue = _navmesh.Vertices[left].Point.X.RawValue;
                            _funnelLeft[_funnelIndex].Point.Y.RawValue = _navmesh.Vertices[left].Point.Y.RawValue;
                            _funnelLeft[_funnelIndex].Point.Z.RawValue = _navmesh.Vertices[left].Point.Z.RawValue;
                            _funnelLeft[_funnelIndex].RawPathIndex = i;

                            _funnelRight[_funnelIndex].Point.X.RawValue = _navmesh.Vertices[right].Point.X.RawValue;
                            _funnelRight[_funnelIndex].Point.Y.RawValue = _navmesh.Vertices[right].Point.Y.RawValue;
                            _funnelRight[_funnelIndex].Point.Z.RawValue = _navmesh.Vertices[right].Point.Z.RawValue;
                            _funnelRight[_funnelIndex].RawPathIndex = i;

                            // Normals are computed only when requested; otherwise they are zeroed.
                            if (calculateNormals)
                            {
                                _funnelLeft[_funnelIndex].Normal = NavMeshVertex.CalculateNormal(left, _navmesh, regionMask);
                                _funnelRight[_funnelIndex].Normal = NavMeshVertex.CalculateNormal(right, _navmesh, regionMask);
                            }
                            else
                            {
                                _funnelLeft[_funnelIndex].Normal.X.RawValue = 0L;
                                _funnelLeft[_funnelIndex].Normal.Y.RawValue = 0L;
                                _funnelLeft[_funnelIndex].Normal.Z.RawValue = 0L;
                                _funnelRight[_funnelIndex].Normal.X.RawValue = 0L;
                                _funnelRight[_funnelIndex].Normal.Y.RawValue = 0L;
                                _funnelRight[_funnelIndex].Normal.Z.RawValue = 0L;
                            }
                            ++_funnelIndex;

                            // end the neighbour loop
                            break;
                        }
                    }
                }

                // The final portal is the end point on both sides; its RawPathIndex is the last
                // raw entry.
                _funnelLeft[_funnelIndex].Point.X.RawValue = end.X.RawValue;
                _funnelLeft[_funnelIndex].Point.Y.RawValue = end.Y.RawValue;
                _funnelLeft[_funnelIndex].Point.Z.RawValue = end.Z.RawValue;
                _funnelLeft[_funnelIndex].Normal.X.RawValue = 0L;
                _funnelLeft[_funnelIndex].Normal.Y.RawValue = 0L;
                _funnelLeft[_funnelIndex].Normal.Z.RawValue = 0L;
                _funnelLeft[_funnelIndex].RawPathIndex = _rawPathSize - 1;

                _funnelRight[_funnelIndex].Point.X.RawValue = end.X.RawValue;
                _funnelRight[_funnelIndex].Point.Y.RawValue = end.Y.RawValue;
                _funnelRight[_funnelIndex].Point.Z.RawValue = end.Z.RawValue;
                _funnelRight[_funnelIndex].Normal.X.RawValue = 0L;
                _funnelRight[_funnelIndex].Normal.Y.RawValue = 0L;
                _funnelRight[_funnelIndex].Normal.Z.RawValue = 0L;
                _funnelRight[_funnelIndex].Normal = FPVector3.Zero;
                _funnelRight[_funnelIndex].RawPathIndex = _rawPathSize - 1;
                ++_funnelIndex;

                int nextFunnelNode = 0;
                // The first corner is the raw start; FillFunneledPath continues from portal 0's
                // point.
                _funnel[nextFunnelNode++] = _rawPath[0];
                FillFunneledPath(_funnelLeft[0].Point, ref nextFunnelNode, 0);
                // Removes repeated consecutive points from the corners FillFunneledPath wrote.
                _funneledPathSize = CleanupFunnel(_funnel, _funneledPathSize);
            }

            /// <summary>
            /// Compacts the path in place, dropping each point equal in X, Y and Z to the point
            /// before it in the input; when a dropped point has a link, its link and triangle index
            /// are written to the preceding input slot. Returns the new size. Example: A, B, B
            /// (link), C becomes A, B (link), C with size 3.
            /// </summary>
            internal static int CleanupFunnel(PathVertex[] funnel, int size)
            {
                int out_i = 1;
                int newSize = size;
                for (int i = 1; i < size; ++i)
                {
                    if ((funnel[i].Point.X.RawValue == funnel[i - 1].Point.X.RawValue) && funnel[i].Point.Y.RawValue == funnel[i - 1].Point.Y.RawValue && funnel[i].Point.Z.RawValue == funnel[i - 1].Point.Z.RawValue)
                    {
                        if (funnel[i].Link >= 0)
                        {
                            funnel[i - 1].Link = funnel[i].Link;
                            funnel[i - 1].Index = funnel[i].Index;
                        }

                        --newSize;
                        continue;
                    }

                    if (i != out_i)
                    {
                        funnel[out_i].Normal.X.RawValue = funnel[i].Normal.X.RawValue;
                        funnel[out_i].Normal.Y.RawValue = funnel[i].Normal.Y.RawValue;
                        funnel[out_i].Normal.Z.RawValue = funnel[i].Normal.Z.RawValue;
                        funnel[out_i].Point.X.RawValue = funnel[i].Point.X.RawValue;
                        funnel[out_i].Point.Y.RawValue = funnel[i].Point.Y.RawValue;
                        funnel[out_i].Point.Z.RawValue = funnel[i].Point.Z.RawValue;
                        funnel[out_i].Index = funnel[i].Index;
                        funnel[out_i].Link = funnel[i].Link;
                    }

                    ++out_i;
                }
                return newSize;
            }

            /// <summary>
            /// Twice the signed XZ area of triangle a, b, c, computed as cross(ac, ab); the sign
            /// tells on which side of a→b the point c lies. Example: a (0, 0), b (1, 0) and c (0,
            /// 1) give 0 × 0 − 1 × 1 = −1.
            /// </summary>
            internal static long CalculateTriangleArea(ref FPVector3 a, ref FPVector3 b, ref FPVector3 c)
            {
                var abx = b.X.RawValue - a.X.RawValue;
                var abz = b.Z.RawValue - a.Z.RawValue;
                var acx = c.X.RawValue - a.X.RawValue;
                var acz = c.Z.RawValue - a.Z.RawValue;

                return (acx * abz + FP._0_50.RawValue >> 16) - (abx * acz + FP._0_50.RawValue >> 16);
            }

            /// <summary>
            /// Funnel walk: current is the apex, and left and right are the funnel sides. Each new
            /// portal side either narrows its own side or, when it crosses the opposite side, that
            /// opposite corner becomes a path point and the new apex, and the scan restarts after
            /// that portal. Link points met while the funnel is still collapsed to one portal are
            /// emitted directly. The walk stops when _funnel is full, and the raw end point is
            /// appended if room remains.
            /// </summary>
            private void FillFunneledPath(FPVector3 apex, ref int nextFunnelNode, int startFunnelIndex = 0)
            {
                int portalLeft = 0, portalRight = 0;

                var current = apex;
                var left = _funnelLeft[startFunnelIndex].Point;
                var right = _funnelRight[startFunnelIndex].Point;

                for (int i = 1, funnelSize = _funnelIndex; i < funnelSize; ++i)
                {
                    // A full output ends the walk early; the path then stops at the last corner
                    // written.
                    if (nextFunnelNode >= Navigation.Constants.MaxFunnelPathSize)
                    {
                        break;
                    }

                    // Both sides still at the previous portal means the funnel has not widened; a
                    // link point there is taken as a corner and the funnel restarts at portal i.
                    if (portalLeft >= i - 1 && portalRight >= i - 1)
                    {
                        if (_rawPath[_funnelRight[portalRight].RawPathIndex].Link >= 0)
                        {
                            _funnel[nextFunnelNode++] = _rawPath[_funnelRight[portalRight].RawPathIndex];
                            current = right = left = _funnelRight[portalRight].Point;
                            portalLeft = portalRight = i;
                            continue;
                        }

                        if (_rawPath[_funnelLeft[portalLeft].RawPathIndex].Link >= 0)
                        {
                            _funnel[nextFunnelNode++] = _rawPath[_funnelLeft[portalLeft].RawPathIndex];
                            current = right = left = _funnelLeft[portalLeft].Point;
                            portalLeft = portalRight = i;
                            continue;
                        }
                    }

                    var tempLeft = _funnelLeft[i].Point;
                    var tempRight = _funnelRight[i].Point;

                    // Right side: a non-positive area means the new right point does not widen the
                    // funnel. It tightens the funnel unless it crosses the left side, in which
                    // case the left corner is emitted.
                    if (CalculateTriangleArea(ref current, ref right, ref tempRight) <= 0L)
                    {
                        if (current == right || CalculateTriangleArea(ref current, ref left, ref tempRight) > 0L)
                        {
                            right = tempRight;
                            portalRight = i;
                        }
                        else
                        {
                            _funnel[nextFunnelNode].Point = left;
                            _funnel[nextFunnelNode].Normal = _funnelLeft[portalLeft].Normal;
                            _funnel[nextFunnelNode].Link = _rawPath[_funnelLeft[portalLeft].RawPathIndex].Link;
                            _funnel[nextFunnelNode].Index = _rawPath[_funnelLeft[portalLeft].RawPathIndex].Index;
                            nextFunnelNode++;
                            current = right = left;
                            portalRight = portalLeft;
                            // Setting i to portalLeft and then ++i resumes the scan at the portal
                            // after the new apex.
                            i = portalLeft;
                            continue;
                        }
                    }

                    // The left side mirrors the right with the signs reversed.
                    if (CalculateTriangleArea(ref current, ref left, ref tempLeft) >= 0L)
                    {
                        if (current == left || CalculateTriangleArea(ref current, ref right, ref tempLeft) < 0L)
                        {
                            left = tempLeft;
                            portalLeft = i;
                        }
                        else
                        {
                            _funnel[nextFunnelNode].Point = right;
                            _funnel[nextFunnelNode].Normal = _funnelRight[portalRight].Normal;
                            _funnel[nextFunnelNode].Link = _rawPath[_funnelRight[portalRight].RawPathIndex].Link;
                            _funnel[nextFunnelNode].Index = _rawPath[_funnelRight[portalRight].RawPathIndex].Index;
                            nextFunnelNode++;
                            current = left = right;
                            portalLeft = portalRight;
                            // Resumes after the right corner; the loop's ++i moves on to the next
                            // portal.
                            i = portalRight;
                        }
                    }
                }

                // The raw end point closes the path only if there is room left in the output.
                if (nextFunnelNode < Navigation.Constants.MaxFunnelPathSize)
                {
                    _funnel[nextFunnelNode++] = _rawPath[_rawPathSize - 1];
                }

                _funneledPathSize = nextFunnelNode;
            }
            #endregion
        }

        [global::System.Serializable]
        public enum AvoidanceType : byte
        {
            None = 0,
            /// <summary>
            /// Only Internal changes the direction in RunAvoidanceOnAgent; Rvo2 has the same value,
            /// so it behaves the same.
            /// </summary>
            Internal = 2,
            /// <summary>
            /// The name NavMeshAgentConfig uses for the avoidance that Internal runs.
            /// </summary>
            Rvo2 = Internal
        }
    }
}
