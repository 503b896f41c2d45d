using System;
using Photon.Deterministic;
using Quantum.Core;

namespace Quantum
{
    /// <summary>
    /// Second part of the navigation system: the agent update tasks, the avoidance math and the
    /// path finder search steps.
    /// </summary>
    public unsafe partial class Navigation
    {
        /// <summary>
        /// Computes the velocity that avoids the velocity obstacles of the agent's pairs.
        /// Returns false when no avoidance velocity was produced; the agent then keeps its desired
        /// direction.
        /// </summary>
        /// <remarks>
        /// The desired velocity is kept when it lies outside every obstacle. Otherwise candidates
        /// on the obstacle edges are gathered (AvoidanceQuality Fast: projections on the legs; Good:
        /// also the legs crossing the desired speed circle and each other; Best: also the legs
        /// crossing the desired direction), sorted by how far they are from the desired velocity,
        /// and the first one outside all other obstacles wins. When the agent may not slow down
        /// (AvoidanceCanReduceSpeed false) candidates at full speed are tried first. When every
        /// candidate is blocked the one closest to the desired velocity is used.
        /// </remarks>
        private static bool CalculateAgentAvoidance(FrameThreadSafe f, Entry* entry, NavMeshAgentConfig config, FP deltaTime, FPVector2 desiredVelocity, FP desiredSpeed, ref FPVector2 avoidanceVelocity)
        {
            if (entry->VoStart == null)
            {
                return false;
            }

            bool blocked = false;
            for (var vo = entry->VoStart; vo != null && !blocked; vo = vo->Next)
            {
                blocked = IsInsideVelocityObstacle(vo, desiredVelocity);
            }

            if (!blocked)
            {
                return false;
            }

            var threadLocal = GetThreadLocal(f);
            int maxCandidates = Math.Max(1, config.MaxAvoidanceCandidates);
            if (threadLocal.VelocityCandidates == null || threadLocal.VelocityCandidates.Length < maxCandidates)
            {
                threadLocal.VelocityCandidates = new VelocityCandidate[maxCandidates];
            }

            var candidates = threadLocal.VelocityCandidates;
            FP preferredDistanceSqr;
            preferredDistanceSqr.RawValue = desiredSpeed.RawValue * desiredSpeed.RawValue + FP_0_50 >> 16;
            var quality = config.AvoidanceQuality;

            int count = 0;
            int index = 0;
            for (var vo = entry->VoStart; vo != null; vo = vo->Next, index++)
            {
                VelocityObstacle.GetCandidates1(desiredVelocity, preferredDistanceSqr, index, vo, ref count, candidates, maxCandidates);
                if (quality >= AvoidanceQuality.Good)
                {
                    VelocityObstacle.GetCandidates2(desiredVelocity, preferredDistanceSqr, index, vo, ref count, candidates, maxCandidates);
                }

                if (quality >= AvoidanceQuality.Best)
                {
                    VelocityObstacle.GetCandidates0(desiredVelocity, desiredSpeed, preferredDistanceSqr, index, vo, ref count, candidates, maxCandidates);
                }
            }

            if (quality >= AvoidanceQuality.Good)
            {
                index = 0;
                for (var vo1 = entry->VoStart; vo1 != null; vo1 = vo1->Next, index++)
                {
                    int index2 = index + 1;
                    for (var vo2 = vo1->Next; vo2 != null; vo2 = vo2->Next, index2++)
                    {
                        VelocityObstacle.GetCandidates3(desiredVelocity, preferredDistanceSqr, index, vo1, index2, vo2, ref count, candidates, maxCandidates);
                    }
                }
            }

            if (count == 0)
            {
                return false;
            }

            Quicksort(candidates, 0, count - 1);

            // Candidates of at least 15/16 of the squared desired speed count as full speed.
            long fullSpeedSqr = preferredDistanceSqr.RawValue * 15 >> 4;
            for (int pass = config.AvoidanceCanReduceSpeed ? 1 : 0; pass < 2; pass++)
            {
                for (int i = 0; i < count; i++)
                {
                    var velocity = candidates[i].Velocity;
                    if (pass == 0 && (velocity.X.RawValue * velocity.X.RawValue + FP_0_50 >> 16) + (velocity.Y.RawValue * velocity.Y.RawValue + FP_0_50 >> 16) < fullSpeedSqr)
                    {
                        continue;
                    }

                    if (IsCandidateFree(entry, ref candidates[i]))
                    {
                        avoidanceVelocity = velocity;
                        return true;
                    }
                }
            }

            avoidanceVelocity = candidates[0].Velocity;
            return true;
        }

        /// <summary>
        /// A velocity is inside an obstacle when it lies clockwise of the left leg and counter
        /// clockwise of the right leg, both seen from the apex. Points on a leg are outside.
        /// </summary>
        private static bool IsInsideVelocityObstacle(VelocityObstacle* vo, FPVector2 velocity)
        {
            long x = velocity.X.RawValue - vo->Apex.X.RawValue;
            long y = velocity.Y.RawValue - vo->Apex.Y.RawValue;
            long left = (vo->Left.X.RawValue * y + FP_0_50 >> 16) - (vo->Left.Y.RawValue * x + FP_0_50 >> 16);
            long right = (vo->Right.X.RawValue * y + FP_0_50 >> 16) - (vo->Right.Y.RawValue * x + FP_0_50 >> 16);
            return left < 0L && right > 0L;
        }

        /// <summary>
        /// A candidate lies on the edges of the obstacles it was built from (Index1, Index2), so only
        /// the others are tested.
        /// </summary>
        private static bool IsCandidateFree(Entry* entry, ref VelocityCandidate candidate)
        {
            int index = 0;
            for (var vo = entry->VoStart; vo != null; vo = vo->Next, index++)
            {
                if (index == candidate.Index1 || index == candidate.Index2)
                {
                    continue;
                }

                if (IsInsideVelocityObstacle(vo, candidate.Velocity))
                {
                    return false;
                }
            }

            return true;
        }

        private partial class Updater
        {
            /// <summary>
            /// Entries handed to a worker at a time by the threaded agent tasks.
            /// </summary>
            private const int AgentBucketSize = 16;

            /// <summary>
            /// Fills the entry buffer with one entry per agent and obstacle of the frame and adds
            /// their broadphase end points.
            /// </summary>
            /// <remarks>
            /// Agents are the entities with a NavMeshPathfinder and a Transform2D or Transform3D,
            /// in component order; then come the obstacles of entities without a pathfinder. An
            /// agent walks the regions of its own mask that the frame mask
            /// (<see cref="FrameBase.NavMeshRegionMask"/>) has switched on. An entry takes part in
            /// the avoidance broadphase when it has an avoidance agent or an obstacle.
            /// </remarks>
            private void CreateEntries(FrameBase f, Config config)
            {
                _entriesCount = 0;
                _radixEndPointCount = 0;
                var frameRegions = *f.NavMeshRegionMask;

                var agents = f.Unsafe.GetComponentBlockIterator<NavMeshPathfinder>();
                while (agents.Next(out var entity, out var pathfinder))
                {
                    var agentConfig = FindAgentConfig((FrameThreadSafe)f, pathfinder);
                    if (agentConfig == null)
                    {
                        continue;
                    }

                    var entry = GetNextEntry(f);
                    entry->Entity = entity;
                    entry->PathfinderAgent = pathfinder;
                    if (!ReadTransform(f, entry))
                    {
                        _entriesCount--;
                        continue;
                    }

                    f.Unsafe.TryGetPointer(entity, out entry->SteeringAgent);
                    f.Unsafe.TryGetPointer(entity, out entry->AvoidanceAgent);
                    f.Unsafe.TryGetPointer(entity, out entry->AvoidanceObstacle);
                    f.Unsafe.TryGetPointer(entity, out entry->PhysicsBody2D);
                    f.Unsafe.TryGetPointer(entity, out entry->PhysicsBody3D);
                    f.Unsafe.TryGetPointer(entity, out entry->KCC3D);
                    entry->RegionMask = pathfinder->RegionMask & frameRegions;

                    Entry.AgentFlags flags = 0;
                    if (agentConfig.UpdateInterval <= 1 || (f.Number + entity.Index) % agentConfig.UpdateInterval == 0)
                    {
                        flags |= Entry.AgentFlags.UpdateThisTick;
                    }

                    if (config.EnableAvoidance && agentConfig.AvoidanceType == AvoidanceType.Internal && entry->AvoidanceAgent != null)
                    {
                        flags |= Entry.AgentFlags.IsAvoidanceInternal;
                    }

                    if (agentConfig.ShowDebugAvoidance)
                    {
                        flags |= Entry.AgentFlags.ShowDebugAvoidance;
                    }

                    if (pathfinder->IsOnLink(f))
                    {
                        flags |= Entry.AgentFlags.IsOnLink;
                    }

                    entry->Flags = flags;
                    var radius = entry->AvoidanceAgent == null && entry->AvoidanceObstacle != null ? entry->AvoidanceObstacle->Radius : agentConfig.AvoidanceRadius;
                    entry->AvoidanceRadius = (int)radius.RawValue;

                    if (config.EnableAvoidance && (entry->AvoidanceAgent != null || entry->AvoidanceObstacle != null))
                    {
                        AddEndPoints(f, entry, config);
                    }
                }

                var obstacles = f.Unsafe.GetComponentBlockIterator<NavMeshAvoidanceObstacle>();
                while (obstacles.Next(out var entity, out var obstacle))
                {
                    if (f.Has<NavMeshPathfinder>(entity))
                    {
                        continue;
                    }

                    var entry = GetNextEntry(f);
                    entry->Entity = entity;
                    entry->AvoidanceObstacle = obstacle;
                    if (!ReadTransform(f, entry))
                    {
                        _entriesCount--;
                        continue;
                    }

                    entry->AvoidanceRadius = (int)obstacle->Radius.RawValue;
                    entry->DesiredVelocity = obstacle->Velocity;
                    entry->DesiredSpeed = obstacle->Velocity.Magnitude;

                    if (config.EnableAvoidance)
                    {
                        AddEndPoints(f, entry, config);
                    }
                }
            }

            /// <summary>
            /// The next entry slot, cleared, doubling the entry buffer when it is full. Entry
            /// pointers stay valid once the entries of a tick are created.
            /// </summary>
            private Entry* GetNextEntry(FrameBase frame)
            {
                if (_entriesCount == _entriesCapacity)
                {
                    int newCapacity = _entriesCapacity * 2;
                    _entries = frame.Context.Allocator.ExpandArray<Entry>(_entries, _entriesCapacity, newCapacity);
                    _entriesCapacity = newCapacity;
                }

                var entry = _entries + _entriesCount;
                *entry = default;
                entry->EntryIndex = _entriesCount;
                _entriesCount++;
                return entry;
            }

            /// <summary>
            /// The agent config of a pathfinder, or the default one of the navigation config.
            /// </summary>
            private static NavMeshAgentConfig FindAgentConfig(FrameThreadSafe f, NavMeshPathfinder* pathfinder)
            {
                var config = f.FindAsset<NavMeshAgentConfig>(pathfinder->_configId);
                if (config == null)
                {
                    config = f.FindAsset<NavMeshAgentConfig>(f.Context.Navigation.NavigationConfig.DefaultNavMeshAgent.Id);
                }

                return config;
            }
            /// <summary>
            /// Reads position and heading: a Transform3D is used as is (heading = yaw, 0 facing +Z);
            /// a Transform2D is lifted onto the XZ plane with the height of its Transform2DVertical,
            /// if any (heading = its rotation, 0 facing +Y). False when the entity has neither.
            /// </summary>
            private static bool ReadTransform(FrameBase f, Entry* entry)
            {
                if (f.Unsafe.TryGetPointer<Transform3D>(entry->Entity, out var transform3D))
                {
                    entry->Transform3D = transform3D;
                    entry->Position = transform3D->Position;
                    var forward = transform3D->Rotation * FPVector3.Forward;
                    entry->Rotation = forward.X.RawValue == 0L && forward.Z.RawValue == 0L ? FP._0 : FPMath.Atan2(forward.X, forward.Z);
                    return true;
                }

                if (f.Unsafe.TryGetPointer<Transform2D>(entry->Entity, out var transform2D))
                {
                    entry->Transform2D = transform2D;
                    entry->Position.X = transform2D->Position.X;
                    entry->Position.Z = transform2D->Position.Y;
                    if (f.Unsafe.TryGetPointer<Transform2DVertical>(entry->Entity, out var vertical))
                    {
                        entry->Position.Y = vertical->Position;
                    }

                    entry->Rotation = transform2D->Rotation;
                    return true;
                }

                return false;
            }

            /// <summary>
            /// Adds the interval of the entry on the Z axis: the opening end point carries the
            /// MIN_FLAG. The bounds are the ones the broadphase computes for the entry.
            /// </summary>
            private void AddEndPoints(FrameBase f, Entry* entry, Config config)
            {
                long center = entry->Position.Z.RawValue;
                if (center > FP.UseableMax.RawValue)
                {
                    center = FP.UseableMax.RawValue;
                }
                else if (center < FP.UseableMin.RawValue)
                {
                    center = FP.UseableMin.RawValue;
                }

                center += 1073741823L;
                long extent = entry->AvoidanceRadius + entry->AvoidanceRadius + config.AvoidanceRange.RawValue;
                long min = Math.Min(Math.Max(center - extent, 0L), 2147483646L);
                long max = Math.Min(Math.Max(center + extent, 1L), 2147483647L);
                if (min == max)
                {
                    max = min + 1L;
                }

                var open = GetNextRadixEndPoint(f);
                open->Index = entry->EntryIndex | Radix.EndPoint.MIN_FLAG;
                open->Value = (int)min;

                var close = GetNextRadixEndPoint(f);
                close->Index = entry->EntryIndex;
                close->Value = (int)max;
            }

            /// <summary>
            /// Returns the next free pair slot, doubling the pair buffer when it is full. Only the
            /// index is set; the caller fills A and B, and the velocity obstacles keep their old
            /// contents until the avoidance data task writes them. The pointer is valid until the
            /// next call.
            /// </summary>
            private EntryPair* GetNextPair(FrameBase frame)
            {
                if (_pairsCount == _pairsCapacity)
                {
                    int newCapacity = _pairsCapacity * 2;
                    _pairs = frame.Context.Allocator.ExpandArray<EntryPair>(_pairs, _pairsCapacity, newCapacity);
                    _pairsCapacity = newCapacity;
                }

                var pair = _pairs + _pairsCount;
                pair->Index = _pairsCount;
                _pairsCount++;
                return pair;
            }

            /// <summary>
            /// The agent config and navmesh of an active pathfinder; false when the navmesh is not
            /// found.
            /// </summary>
            private static bool GetAgentAssets(FrameThreadSafe f, NavMeshPathfinder* pathfinder, out NavMeshAgentConfig config, out NavMesh navmesh)
            {
                config = FindAgentConfig(f, pathfinder);
                navmesh = f.FindAsset<NavMesh>(pathfinder->_navMeshID);
                if (navmesh == null || config == null)
                {
                    Log.WarnNavigation($"The navmesh {pathfinder->_navMeshID} or agent config {pathfinder->_configId} of an agent is not found");
                    return false;
                }

                return true;
            }

            /// <summary>
            /// Threaded: for each active agent, searches a path when it has none, finds the current
            /// waypoint and whether it was reached, and points the desired velocity at it. Buckets of
            /// entries are claimed through _preUpdateBuckets.
            /// </summary>
            private static void Task_PreUpdateAgents(FrameThreadSafe f, int start, int count, void* arg)
            {
                try
                {
                    var updater = f.Context.Navigation._updater;
                    while (true)
                    {
                        int first = (updater._preUpdateBuckets.IncrementPre() - 1) * AgentBucketSize;
                        if (first >= updater._entriesCount)
                        {
                            break;
                        }

                        int end = Math.Min(first + AgentBucketSize, updater._entriesCount);
                        for (int i = first; i < end; i++)
                        {
                            PreUpdateAgent(f, updater, updater._entries + i);
                        }
                    }
                }
                catch (Exception e)
                {
                    Log.Exception(e);
                }
            }

            private static void PreUpdateAgent(FrameThreadSafe f, Updater updater, Entry* entry)
            {
                var pathfinder = entry->PathfinderAgent;
                if (pathfinder == null || !pathfinder->IsActive)
                {
                    return;
                }

                if (!GetAgentAssets(f, pathfinder, out var config, out var navmesh))
                {
                    entry->Flags |= Entry.AgentFlags.SearchFailed;
                    return;
                }

                if (PreUpdate(f, entry, config, navmesh, updater._deltaTime, updater._config.HeightThresholdForWaypoints.RawValue))
                {
                    entry->Flags |= Entry.AgentFlags.PreUpdateSuccessful;
                    if (entry->SteeringAgent != null)
                    {
                        UpdateDesiredVelocity(f, entry);
                    }
                }
            }

            /// <summary>
            /// Main thread: links the velocity obstacles of the pairs into the list of the entry
            /// that has to avoid them (VoA to A, VoB to B). Pairs without an internal avoidance agent
            /// were not computed this tick and are skipped.
            /// </summary>
            private static void Task_IntegrateAvoidanceData(FrameThreadSafe f, int start, int count, void* arg)
            {
                var updater = f.Context.Navigation._updater;
                for (int i = 0; i < updater._pairsCount; i++)
                {
                    var pair = updater._pairs + i;
                    if ((pair->A->Flags & Entry.AgentFlags.IsAvoidanceInternal) == 0 && (pair->B->Flags & Entry.AgentFlags.IsAvoidanceInternal) == 0)
                    {
                        continue;
                    }

                    if (pair->VoA.IsValid)
                    {
                        pair->VoA.Next = pair->A->VoStart;
                        pair->A->VoStart = &pair->VoA;
                    }

                    if (pair->VoB.IsValid)
                    {
                        pair->VoB.Next = pair->B->VoStart;
                        pair->B->VoStart = &pair->VoB;
                    }
                }

                DrawAgentPairs(updater);
                VerifyNoDuplicatePairs(updater);
            }

            /// <summary>
            /// Threaded: steers and moves the agents; buckets are claimed through _updateBuckets.
            /// </summary>
            private static void Task_UpdateAgents(FrameThreadSafe f, int start, int count, void* arg)
            {
                try
                {
                    var updater = f.Context.Navigation._updater;
                    while (true)
                    {
                        int first = (updater._updateBuckets.IncrementPre() - 1) * AgentBucketSize;
                        if (first >= updater._entriesCount)
                        {
                            break;
                        }

                        int end = Math.Min(first + AgentBucketSize, updater._entriesCount);
                        for (int i = first; i < end; i++)
                        {
                            UpdateAgent(f, updater, updater._entries + i);
                        }
                    }
                }
                catch (Exception e)
                {
                    Log.Exception(e);
                }
            }

            /// <summary>
            /// Steers one agent: the avoidance direction and speed (slowed down inside the auto
            /// braking distance of the target) give the wanted velocity, which the steering velocity
            /// approaches by at most Acceleration * dt (0 means at once). With MovementType.Transform
            /// the agent then moves: it stops on the current waypoint instead of passing it, is
            /// pushed back into the navmesh when ClampAgentToNavmesh is set, takes its height from the
            /// vertical positioning, and turns towards its velocity at AngularSpeed (radians per
            /// second). On an off-mesh link it moves straight towards the link end instead. Agents
            /// whose search failed stand still.
            /// </summary>
            private static void UpdateAgent(FrameThreadSafe f, Updater updater, Entry* entry)
            {
                var pathfinder = entry->PathfinderAgent;
                var steering = entry->SteeringAgent;
                if (pathfinder == null || steering == null)
                {
                    return;
                }

                if (!pathfinder->IsActive || (entry->Flags & Entry.AgentFlags.PreUpdateSuccessful) == 0)
                {
                    if ((entry->Flags & Entry.AgentFlags.SearchFailed) != 0)
                    {
                        steering->_velocity = default;
                    }

                    return;
                }

                if (!GetAgentAssets(f, pathfinder, out var config, out var navmesh))
                {
                    return;
                }

                var frame = (FrameBase)f;
                var deltaTime = updater._deltaTime;
                FP speed = default;
                var direction = RunAvoidanceOnAgent(f, entry, config, deltaTime, ref speed);
                if (entry->AvoidanceAgent != null)
                {
                    entry->AvoidanceAgent->_desiredDirection = direction;
                    entry->AvoidanceAgent->_desiredSpeed = speed;
                }

                bool isTarget = pathfinder->CurrentWaypointHasFlag(frame, WaypointFlag.Target);
                bool onLink = pathfinder->CurrentWaypointHasFlag(frame, WaypointFlag.LinkEnd);
                var goal = isTarget ? pathfinder->_internalTarget : entry->CurrentWaypoint;

                long toX = goal.X.RawValue - entry->Position.X.RawValue;
                long toZ = goal.Z.RawValue - entry->Position.Z.RawValue;
                long toSqr = (toX * toX + FP_0_50 >> 16) + (toZ * toZ + FP_0_50 >> 16);
                if (config.AutoBraking && isTarget && config.AutoBrakingDistance.RawValue > 0L && toSqr < config.AutoBrakingDistanceSqrRaw)
                {
                    speed.RawValue = speed.RawValue * FPMath.SqrtRaw(toSqr) / config.AutoBrakingDistance.RawValue;
                }

                FPVector2 wanted;
                wanted.X.RawValue = direction.X.RawValue * speed.RawValue + FP_0_50 >> 16;
                wanted.Y.RawValue = direction.Y.RawValue * speed.RawValue + FP_0_50 >> 16;
                var velocity = MoveTowards(steering->_velocity, wanted, steering->Acceleration.RawValue * deltaTime.RawValue + FP_0_50 >> 16);
                steering->_velocity = velocity;
                entry->DesiredDirection = direction;

                if (config.MovementType != MovementType.Transform)
                {
                    return;
                }

                var position = entry->Position;
                if ((entry->Flags & Entry.AgentFlags.Teleport) == Entry.AgentFlags.Teleport && pathfinder->_waypointCount > 0)
                {
                    var corrected = pathfinder->GetWaypoint(frame, 0);
                    position.X = corrected.X;
                    position.Z = corrected.Z;
                    toX = goal.X.RawValue - position.X.RawValue;
                    toZ = goal.Z.RawValue - position.Z.RawValue;
                    toSqr = (toX * toX + FP_0_50 >> 16) + (toZ * toZ + FP_0_50 >> 16);
                }

                long stepX = velocity.X.RawValue * deltaTime.RawValue + FP_0_50 >> 16;
                long stepZ = velocity.Y.RawValue * deltaTime.RawValue + FP_0_50 >> 16;
                long stepSqr = (stepX * stepX + FP_0_50 >> 16) + (stepZ * stepZ + FP_0_50 >> 16);

                if (onLink)
                {
                    long toY = goal.Y.RawValue - position.Y.RawValue;
                    long distance = FPMath.SqrtRaw(toSqr + (toY * toY + FP_0_50 >> 16));
                    long step = FPMath.SqrtRaw(stepSqr);
                    if (step >= distance)
                    {
                        position = goal;
                    }
                    else
                    {
                        position.X.RawValue += toX * step / distance;
                        position.Y.RawValue += toY * step / distance;
                        position.Z.RawValue += toZ * step / distance;
                    }
                }
                else
                {
                    FPVector2 next;
                    if (stepSqr >= toSqr)
                    {
                        next.X = goal.X;
                        next.Y = goal.Z;
                    }
                    else
                    {
                        next.X.RawValue = position.X.RawValue + stepX;
                        next.Y.RawValue = position.Z.RawValue + stepZ;
                    }

                    if (config.ClampAgentToNavmesh)
                    {
                        next = navmesh.MovePositionIntoNavmesh(f, position.XZ, next, config.ClampAgentToNavmeshCorrection, entry->RegionMask);
                    }

                    position.X = next.X;
                    position.Z = next.Y;

                    ThreadLocal threadLocal = null;
                    if (TryGetVerticalPositionRaw(f, entry, config.VerticalPositioning, position, updater._config.HeightThresholdForWaypoints.RawValue << 1, ref navmesh, ref threadLocal, out long height))
                    {
                        position.Y.RawValue = height;
                    }
                }

                if (velocity.X.RawValue != 0L || velocity.Y.RawValue != 0L)
                {
                    var heading = entry->Transform3D != null ? FPMath.Atan2(velocity.X, velocity.Y) : FPMath.Atan2(-velocity.X, velocity.Y);
                    entry->Rotation = RotateTowards(entry->Rotation, heading, config.AngularSpeed, deltaTime);
                }

                entry->Position = position;
                if (entry->Transform3D != null)
                {
                    entry->Transform3D->Position = position;
                    entry->Transform3D->Rotation = FPQuaternion.CreateFromYawPitchRoll(entry->Rotation, FP._0, FP._0);
                }
                else
                {
                    if (f.TryGetPointer<Transform2DVertical>(entry->Entity, out var vertical))
                    {
                        ApplyToTransform(position, entry->Transform2D, vertical);
                    }
                    else
                    {
                        entry->Transform2D->Position.X = position.X;
                        entry->Transform2D->Position.Y = position.Z;
                    }

                    entry->Transform2D->Rotation = entry->Rotation;
                }
            }

            /// <summary>
            /// Moves current towards target by at most maxDelta (raw); a maxDelta of 0 or less
            /// reaches the target at once.
            /// </summary>
            private static FPVector2 MoveTowards(FPVector2 current, FPVector2 target, long maxDelta)
            {
                long dx = target.X.RawValue - current.X.RawValue;
                long dy = target.Y.RawValue - current.Y.RawValue;
                long distance = FPMath.SqrtRaw((dx * dx + FP_0_50 >> 16) + (dy * dy + FP_0_50 >> 16));
                if (maxDelta <= 0L || distance <= maxDelta)
                {
                    return target;
                }

                current.X.RawValue += dx * maxDelta / distance;
                current.Y.RawValue += dy * maxDelta / distance;
                return current;
            }

            /// <summary>
            /// Turns the angle towards target along the shorter way by at most angularSpeed * dt;
            /// speeds of AngularSpeedInstantRotationThreshold and more turn at once.
            /// </summary>
            private static FP RotateTowards(FP current, FP target, FP angularSpeed, FP deltaTime)
            {
                if (angularSpeed.RawValue >= AngularSpeedInstantRotationThreshold)
                {
                    return target;
                }

                long delta = target.RawValue - current.RawValue;
                while (delta > FP.Pi.RawValue)
                {
                    delta -= FP.PiTimes2.RawValue;
                }

                while (delta < -FP.Pi.RawValue)
                {
                    delta += FP.PiTimes2.RawValue;
                }

                long maxStep = angularSpeed.RawValue * deltaTime.RawValue + FP_0_50 >> 16;
                if (Math.Abs(delta) <= maxStep)
                {
                    return target;
                }

                return FP.FromRaw(current.RawValue + (delta > 0L ? maxStep : -maxStep));
            }

            /// <summary>
            /// Main thread, only with callbacks: reports the direction each steered agent moves in
            /// (the agent moves itself with MovementType.Callback).
            /// </summary>
            private static void Task_MoveAgentCallbacks(FrameThreadSafe f, int start, int count, void* arg)
            {
                var updater = f.Context.Navigation._updater;
                var callbacks = updater._navigationCallbacks;
                if (callbacks == null)
                {
                    return;
                }

                for (int i = 0; i < updater._entriesCount; i++)
                {
                    var entry = updater._entries + i;
                    if (entry->PathfinderAgent == null || entry->SteeringAgent == null || !entry->PathfinderAgent->IsActive || (entry->Flags & Entry.AgentFlags.PreUpdateSuccessful) == 0)
                    {
                        continue;
                    }

                    callbacks.OnMoveAgent(entry->Entity, entry->DesiredDirection);
                }
            }

            /// <summary>
            /// Advances the agents whose current waypoint was reached and reports waypoint and
            /// search failure callbacks. Runs on the main thread before the broadphase.
            /// </summary>
            /// <remarks>
            /// The target counts as reached within the stopping distance; the agent then stops
            /// unless OnWaypointReached clears resetAgent. Another reached waypoint is reported with
            /// resetAgent false (set it to stop the agent) and the agent heads for the next one; a
            /// path that is used up before the target, a RepathWhenReached waypoint or a link end
            /// whose target changed searches again at once. A failed search is reported with
            /// resetAgent false: the agent stands and searches again next tick unless the callback
            /// stops it.
            /// </remarks>
            private static void WaypointReachedDetection(FrameThreadSafe f, Updater updater)
            {
                var callbacks = updater._navigationCallbacks;
                var frame = (FrameBase)f;
                for (int i = 0; i < updater._entriesCount; i++)
                {
                    var entry = updater._entries + i;
                    var pathfinder = entry->PathfinderAgent;
                    if (pathfinder == null || !pathfinder->IsActive)
                    {
                        continue;
                    }

                    if ((entry->Flags & Entry.AgentFlags.PreUpdateSuccessful) != 0 && GetAgentAssets(f, pathfinder, out var config, out var navmesh))
                    {
                        int index = pathfinder->_waypointIndex;
                        var flags = pathfinder->GetWaypointFlags(frame, index);
                        if ((flags & WaypointFlag.Target) == WaypointFlag.Target)
                        {
                            if (IsTargetReached(entry, pathfinder, config, flags))
                            {
                                bool reset = true;
                                callbacks?.OnWaypointReached(entry->Entity, pathfinder->_internalTarget, flags, ref reset);
                                if (reset)
                                {
                                    StopAgent(frame, entry);
                                }
                            }
                        }
                        else if ((entry->Flags & Entry.AgentFlags.WaypointReached) == Entry.AgentFlags.WaypointReached)
                        {
                            bool reset = false;
                            callbacks?.OnWaypointReached(entry->Entity, pathfinder->GetWaypoint(frame, index), flags, ref reset);
                            if (reset)
                            {
                                StopAgent(frame, entry);
                            }
                            else
                            {
                                AdvanceWaypoint(f, updater, entry, config, navmesh, flags);
                            }
                        }
                    }

                    if ((entry->Flags & Entry.AgentFlags.SearchFailed) == Entry.AgentFlags.SearchFailed && pathfinder->IsActive)
                    {
                        bool reset = false;
                        callbacks?.OnSearchFailed(entry->Entity, ref reset);
                        if (reset)
                        {
                            StopAgent(frame, entry);
                        }
                    }
                }
            }

            /// <summary>
            /// Within the stopping distance of the internal target on the XZ plane (and in height
            /// too when the target ends a link).
            /// </summary>
            private static bool IsTargetReached(Entry* entry, NavMeshPathfinder* pathfinder, NavMeshAgentConfig config, WaypointFlag flags)
            {
                long dx = pathfinder->_internalTarget.X.RawValue - entry->Position.X.RawValue;
                long dy = pathfinder->_internalTarget.Y.RawValue - entry->Position.Y.RawValue;
                long dz = pathfinder->_internalTarget.Z.RawValue - entry->Position.Z.RawValue;
                long sqrDistance = (dx * dx + FP_0_50 >> 16) + (dz * dz + FP_0_50 >> 16);
                if ((flags & WaypointFlag.LinkEnd) == WaypointFlag.LinkEnd)
                {
                    sqrDistance += dy * dy + FP_0_50 >> 16;
                }

                return sqrDistance <= config.StoppingDistanceSqrRaw;
            }

            private static void AdvanceWaypoint(FrameThreadSafe f, Updater updater, Entry* entry, NavMeshAgentConfig config, NavMesh navmesh, WaypointFlag flags)
            {
                var frame = (FrameBase)f;
                var pathfinder = entry->PathfinderAgent;
                entry->Flags &= ~Entry.AgentFlags.WaypointReached;

                if ((flags & (WaypointFlag.RepathWhenReached | WaypointFlag.LinkRecalculate)) != 0 || pathfinder->_waypointIndex + 1 >= pathfinder->_waypointCount)
                {
                    pathfinder->ResetWaypoints(frame);
                    entry->Flags &= ~Entry.AgentFlags.PreUpdateSuccessful;
                    if (PreUpdate(f, entry, config, navmesh, updater._deltaTime, updater._config.HeightThresholdForWaypoints.RawValue))
                    {
                        entry->Flags |= Entry.AgentFlags.PreUpdateSuccessful;
                        if (entry->SteeringAgent != null)
                        {
                            UpdateDesiredVelocity(frame, entry);
                        }
                    }

                    return;
                }

                pathfinder->_waypointIndex++;
                pathfinder->_ttl = FP._0;
                entry->CurrentWaypoint = pathfinder->GetWaypoint(frame, pathfinder->_waypointIndex);
                if (entry->SteeringAgent != null)
                {
                    UpdateDesiredVelocity(frame, entry);
                }
            }

            /// <summary>
            /// Stops the pathfinder (and the steering velocity) and keeps the agent out of the rest
            /// of this tick's update.
            /// </summary>
            private static void StopAgent(FrameBase f, Entry* entry)
            {
                entry->PathfinderAgent->Stop(f, entry->Entity, true);
                entry->Flags &= ~(Entry.AgentFlags.PreUpdateSuccessful | Entry.AgentFlags.WaypointReached);
                entry->DesiredVelocity = default;
                entry->DesiredDirection = default;
                entry->DesiredSpeed = default;
            }

            /// <summary>
            /// Builds the hybrid reciprocal velocity obstacles of a pair: voA is the obstacle b
            /// induces on a, voB the one a induces on b. radius is the sum of both avoidance radii
            /// (raw).
            /// </summary>
            /// <remarks>
            /// An entry avoids the other when it is an active agent with internal avoidance whose
            /// mask holds the other's layer; an obstacle is valid only for an entry that avoids.
            /// When both avoid, they share the work by priority: a's part is pa / (pa + pb), so the
            /// lower priority number avoids less (equal priorities avoid half each). When only one
            /// avoids it takes all of it, so obstacles and agents that do not avoid are treated as
            /// plain velocity obstacles. Entries farther apart in height than heightThreshold (when
            /// positive) ignore each other. The radius is scaled by truncationFactor.
            /// </remarks>
            private static void ComputeHRVO(FrameBase f, Entry* a, Entry* b, long radius, ref VelocityObstacle voA, ref VelocityObstacle voB, FPVector2 velocityA, FPVector2 velocityB, long heightThreshold, long truncationFactor)
            {
                voA.IsValid = false;
                voA.Next = null;
                voB.IsValid = false;
                voB.Next = null;

                if (heightThreshold > 0L && Math.Abs(a->Position.Y.RawValue - b->Position.Y.RawValue) > heightThreshold)
                {
                    return;
                }

                bool aAvoids = AvoidsOther(a, b);
                bool bAvoids = AvoidsOther(b, a);
                long responsibilityA = 65536L;
                long responsibilityB = 65536L;
                if (aAvoids && bAvoids)
                {
                    long priorityA = a->AvoidanceAgent->Priority;
                    long priorityB = b->AvoidanceAgent->Priority;
                    responsibilityA = priorityA + priorityB == 0L ? FP_0_50 : (priorityA << 16) / (priorityA + priorityB);
                    responsibilityB = 65536L - responsibilityA;
                }

                if (truncationFactor > 0L)
                {
                    radius = radius * truncationFactor + FP_0_50 >> 16;
                }

                if (aAvoids && responsibilityA > 0L)
                {
                    BuildVelocityObstacle(a->Position, b->Position, velocityA, velocityB, radius, responsibilityA, ref voA);
                }

                if (bAvoids && responsibilityB > 0L)
                {
                    BuildVelocityObstacle(b->Position, a->Position, velocityB, velocityA, radius, responsibilityB, ref voB);
                }
            }

            private static bool AvoidsOther(Entry* self, Entry* other)
            {
                return self->AvoidanceAgent != null
                    && (self->Flags & Entry.AgentFlags.IsAvoidanceInternal) == Entry.AgentFlags.IsAvoidanceInternal
                    && self->PathfinderAgent != null
                    && self->PathfinderAgent->IsActive
                    && ((1 << other->AvoidanceLayer) & self->AvoidanceMask) != 0;
            }

            /// <summary>
            /// The obstacle other induces on self in velocity space (X and Z): a cone around the
            /// direction to other, opened by the angle under which the combined radius is seen
            /// (a half plane when they overlap). Left is the leg turned counter clockwise, Right the
            /// one turned clockwise. The apex lies on the plain obstacle's leg on the side self
            /// passes on the wrong side of, and on the reciprocal obstacle's other leg, whose apex is
            /// other's velocity plus (1 - responsibility) of the relative velocity; with full
            /// responsibility that is the plain velocity obstacle.
            /// </summary>
            private static void BuildVelocityObstacle(FPVector3 self, FPVector3 other, FPVector2 velocitySelf, FPVector2 velocityOther, long radius, long responsibility, ref VelocityObstacle vo)
            {
                long rx = other.X.RawValue - self.X.RawValue;
                long rz = other.Z.RawValue - self.Z.RawValue;
                long distance = FPMath.SqrtRaw((rx * rx + FP_0_50 >> 16) + (rz * rz + FP_0_50 >> 16));
                long dx = 65536L;
                long dz = 0L;
                if (distance > 0L)
                {
                    dx = (rx << 16) / distance;
                    dz = (rz << 16) / distance;
                }

                long sin = 65536L;
                long cos = 0L;
                if (distance > radius)
                {
                    sin = (radius << 16) / distance;
                    cos = FPMath.SqrtRaw(65536L - (sin * sin + FP_0_50 >> 16));
                }

                vo.Left.X.RawValue = (dx * cos + FP_0_50 >> 16) - (dz * sin + FP_0_50 >> 16);
                vo.Left.Y.RawValue = (dx * sin + FP_0_50 >> 16) + (dz * cos + FP_0_50 >> 16);
                vo.Right.X.RawValue = (dx * cos + FP_0_50 >> 16) + (dz * sin + FP_0_50 >> 16);
                vo.Right.Y.RawValue = (dz * cos + FP_0_50 >> 16) - (dx * sin + FP_0_50 >> 16);

                long wx = velocitySelf.X.RawValue - velocityOther.X.RawValue;
                long wz = velocitySelf.Y.RawValue - velocityOther.Y.RawValue;
                long share = 65536L - responsibility;
                long sin2 = 2L * sin * cos + FP_0_50 >> 16;

                vo.Apex = velocityOther;
                if (sin2 <= Epsilon)
                {
                    // Overlapping (or nearly touching): the reciprocal apex.
                    vo.Apex.X.RawValue += wx * share + FP_0_50 >> 16;
                    vo.Apex.Y.RawValue += wz * share + FP_0_50 >> 16;
                }
                else if ((rx * wz + FP_0_50 >> 16) - (rz * wx + FP_0_50 >> 16) > 0L)
                {
                    long cross = (wx * vo.Left.Y.RawValue + FP_0_50 >> 16) - (wz * vo.Left.X.RawValue + FP_0_50 >> 16);
                    long s = ((share * cross + FP_0_50 >> 16) << 16) / sin2;
                    vo.Apex.X.RawValue += s * vo.Right.X.RawValue + FP_0_50 >> 16;
                    vo.Apex.Y.RawValue += s * vo.Right.Y.RawValue + FP_0_50 >> 16;
                }
                else
                {
                    long cross = (wx * vo.Right.Y.RawValue + FP_0_50 >> 16) - (wz * vo.Right.X.RawValue + FP_0_50 >> 16);
                    long s = -((share * cross + FP_0_50 >> 16) << 16) / sin2;
                    vo.Apex.X.RawValue += s * vo.Left.X.RawValue + FP_0_50 >> 16;
                    vo.Apex.Y.RawValue += s * vo.Left.Y.RawValue + FP_0_50 >> 16;
                }

                vo.TruncationLength = FP._0;
                vo.IsValid = true;
            }
        }

        internal partial struct Entry
        {
            /// <summary>
            /// An obstacle is active unless disabled; an agent is active while its pathfinder is
            /// active.
            /// </summary>
            public bool IsActive
            {
                get
                {
                    if (AvoidanceObstacle != null)
                    {
                        return AvoidanceObstacle->IsActive;
                    }

                    return PathfinderAgent != null && PathfinderAgent->IsActive;
                }
            }

            /// <summary>
            /// The layer other agents test against their mask: the avoidance agent's layer, else
            /// the obstacle's, else 0.
            /// </summary>
            public int AvoidanceLayer
            {
                get
                {
                    if (AvoidanceAgent != null)
                    {
                        return AvoidanceAgent->AvoidanceLayer;
                    }

                    if (AvoidanceObstacle != null)
                    {
                        return AvoidanceObstacle->AvoidanceLayer;
                    }

                    return 0;
                }
            }

            /// <summary>
            /// The layers this entry avoids. Entries without an avoidance agent (obstacles) avoid
            /// nothing.
            /// </summary>
            public int AvoidanceMask
            {
                get
                {
                    return AvoidanceAgent != null ? AvoidanceAgent->AvoidanceMask : 0;
                }
            }
        }

        public unsafe partial class PathFinder
        {
            /// <summary>
            /// The region mask of the running search, set by FindPath.
            /// </summary>
            private NavMeshRegionMask _regionMask;

            /// <summary>
            /// Hands out the next active vertex, cleared. Vertices live in blocks of
            /// Constants.ActiveVertexDefaultSize; a new block is added when all are used, so
            /// existing vertices (and Parent pointers to them) never move. FindPath resets the count,
            /// which reuses the blocks for the next search.
            /// </summary>
            private ActiveVertex* GetNextActiveVertex(FrameBase frame)
            {
                int blockSize = Constants.ActiveVertexDefaultSize;
                int block = _verticesCount / blockSize;
                if (block >= _verticesBlocksCount)
                {
                    var blocks = (ActiveVertex**)_allocator.AllocAndClear(sizeof(ActiveVertex*) * (_verticesBlocksCount + 1));
                    for (int i = 0; i < _verticesBlocksCount; i++)
                    {
                        blocks[i] = _verticesBlocks[i];
                    }

                    _allocator.Free(_verticesBlocks);
                    _verticesBlocks = blocks;
                    _verticesBlocks[_verticesBlocksCount] = (ActiveVertex*)_allocator.AllocAndClear(sizeof(ActiveVertex) * blockSize);
                    _verticesBlocksCount++;
                }

                var vertex = _verticesBlocks[block] + (_verticesCount % blockSize);
                *vertex = default;
                _verticesCount++;
                return vertex;
            }

            /// <summary>
            /// Forgets the active vertices and the closed set of the previous search.
            /// </summary>
            private void ClearSearch()
            {
                int count = _navmesh.Triangles.Length;
                Native.Utils.Clear(_active, sizeof(ActiveVertex*) * count);
                Native.Utils.Clear(_closedSet, (count + 7) >> 3);
            }

            private bool IsClosed(int triangle)
            {
                return (_closedSet[triangle >> 3] & (1 << (triangle & 7))) != 0;
            }

            /// <summary>
            /// Expands the triangle of vertex: adds or relaxes an active vertex for every
            /// neighbour and link of the triangle and pushes them on the open heap.
            /// </summary>
            /// <remarks>
            /// The triangle is closed. Walking inside it costs the distance (PathQuality Best:
            /// euclidean, else the sum of the axes) times the triangle's cost. A neighbour is
            /// entered at a pivot on the shared portal (see <see cref="PortalPivot"/>); a link from
            /// its start to its end costs its CostOverride when set, else its length. Neighbours,
            /// links and link ends outside the search's region mask are skipped. The end vertex is
            /// relaxed when the triangle holds the end position.
            /// </remarks>
            private void CreateOrUpdateVertex(int triangle, ActiveVertex* vertex, PathQuality quality, FrameBase frame, NavMesh navmesh)
            {
                _closedSet[triangle >> 3] |= (byte)(1 << (triangle & 7));
                var triangles = navmesh.Triangles;
                long cost = triangles[triangle].Cost.RawValue;

                if (triangle == tri_end)
                {
                    long g = vertex->G + (ActiveVertex.Distance(vertex->Pivot, pos_end, quality) * cost + FP_0_50 >> 16);
                    if (vertex_end->Parent == null || g < vertex_end->G)
                    {
                        vertex_end->Parent = vertex;
                        vertex_end->G = g;
                        vertex_end->H = 0L;
                        vertex_end->F = g;
                        if (vertex_end->Slot > 0)
                        {
                            _open.Update(vertex_end);
                        }
                        else
                        {
                            _open.Push(vertex_end);
                        }
                    }
                }

                var portals = triangles[triangle].Neighbors;
                for (int i = 0; i < portals.Length; i++)
                {
                    int neighbor = portals[i].Neighbor;
                    if (IsClosed(neighbor) || !triangles[neighbor].Regions.IsSubset(_regionMask))
                    {
                        continue;
                    }

                    var pivot = PortalPivot(vertex->Pivot, navmesh.Vertices[portals[i].LeftVertex].Point, navmesh.Vertices[portals[i].RightVertex].Point, pos_end, quality);
                    long g = vertex->G + (ActiveVertex.Distance(vertex->Pivot, pivot, quality) * cost + FP_0_50 >> 16);
                    Relax(frame, neighbor, pivot, g, portals[i].LeftVertex, portals[i].RightVertex, -1, vertex, quality);
                }

                var links = triangles[triangle].Links;
                for (int i = 0; links != null && i < links.Length; i++)
                {
                    var link = navmesh.Links[links[i]];
                    if (!link.Region.IsSubset(_regionMask))
                    {
                        continue;
                    }

                    if (!navmesh.FindClosestTriangle(link.End, FP._0, _regionMask, out int target, out FPVector3 _, null) || target == triangle || IsClosed(target))
                    {
                        continue;
                    }

                    long linkCost = link.CostOverride.RawValue > 0L ? link.CostOverride.RawValue : ActiveVertex.Distance(link.Start, link.End, quality);
                    long g = vertex->G + (ActiveVertex.Distance(vertex->Pivot, link.Start, quality) * cost + FP_0_50 >> 16) + linkCost;
                    Relax(frame, target, link.End, g, -1, -1, links[i], vertex, quality);
                }
            }

            /// <summary>
            /// Creates the active vertex of a triangle, or moves it to the cheaper way found.
            /// </summary>
            private void Relax(FrameBase frame, int triangle, FPVector3 pivot, long g, int portalLeft, int portalRight, int link, ActiveVertex* parent, PathQuality quality)
            {
                var active = _active[triangle];
                if (active == null)
                {
                    active = GetNextActiveVertex(frame);
                    active->Create(triangle, pivot, portalLeft, portalRight, parent, quality);
                    active->Link = link;
                    active->G = g;
                    active->H = ActiveVertex.Distance(pivot, pos_end, quality);
                    active->F = g + active->H;
                    _active[triangle] = active;
                    _open.Push(active);
                }
                else if (g < active->G)
                {
                    active->Pivot = pivot;
                    active->Parent = parent;
                    active->PortalLeft = portalLeft;
                    active->PortalRight = portalRight;
                    active->Link = link;
                    active->G = g;
                    active->H = ActiveVertex.Distance(pivot, pos_end, quality);
                    active->F = g + active->H;
                    _open.Update(active);
                }
            }

            /// <summary>
            /// Where the path crosses a portal: its middle for PathQuality.Fast; otherwise where the
            /// straight line from the previous pivot to the end crosses it, or, when that line
            /// misses it, the portal corner with the shorter way round.
            /// </summary>
            private static FPVector3 PortalPivot(FPVector3 from, FPVector3 left, FPVector3 right, FPVector3 end, PathQuality quality)
            {
                FPVector3 result;
                if (quality == PathQuality.Fast)
                {
                    result.X.RawValue = left.X.RawValue + right.X.RawValue >> 1;
                    result.Y.RawValue = left.Y.RawValue + right.Y.RawValue >> 1;
                    result.Z.RawValue = left.Z.RawValue + right.Z.RawValue >> 1;
                    return result;
                }

                long dx = end.X.RawValue - from.X.RawValue;
                long dz = end.Z.RawValue - from.Z.RawValue;
                long ex = right.X.RawValue - left.X.RawValue;
                long ez = right.Z.RawValue - left.Z.RawValue;
                long wx = left.X.RawValue - from.X.RawValue;
                long wz = left.Z.RawValue - from.Z.RawValue;

                Int128 denominator = (Int128)dx * ez - (Int128)dz * ex;
                if (denominator != 0)
                {
                    Int128 t = (Int128)wx * dz - (Int128)wz * dx;
                    Int128 s = (Int128)wx * ez - (Int128)wz * ex;
                    if (denominator < 0)
                    {
                        denominator = -denominator;
                        t = -t;
                        s = -s;
                    }

                    if (t >= 0 && t <= denominator && s >= 0)
                    {
                        long fraction = (long)((t << 16) / denominator);
                        result.X.RawValue = left.X.RawValue + (ex * fraction + FP_0_50 >> 16);
                        result.Y.RawValue = left.Y.RawValue + ((right.Y.RawValue - left.Y.RawValue) * fraction + FP_0_50 >> 16);
                        result.Z.RawValue = left.Z.RawValue + (ez * fraction + FP_0_50 >> 16);
                        return result;
                    }
                }

                long viaLeft = ActiveVertex.Distance(from, left, quality) + ActiveVertex.Distance(left, end, quality);
                long viaRight = ActiveVertex.Distance(from, right, quality) + ActiveVertex.Distance(right, end, quality);
                return viaLeft <= viaRight ? left : right;
            }

            /// <summary>
            /// Runs the A* search until the end vertex is popped and writes the raw path. Returns
            /// false when the raw path did not fit.
            /// </summary>
            /// <remarks>
            /// A raw path FindPath already wrote (start and end in one triangle or in sight) is kept.
            /// When the open vertices run out first there is no path and the raw path stays empty.
            /// </remarks>
            private bool PathFindComplete(PathQuality quality, NavMeshRegionMask regionMask, FrameBase frame)
            {
                if (_rawPathSize > 0)
                {
                    find_done = true;
                    return true;
                }

                while (_open.Size > 0)
                {
                    var vertex = _open.Pop();
                    if (vertex == vertex_end)
                    {
                        pop_end = true;
                        break;
                    }

                    CreateOrUpdateVertex(vertex->Index, vertex, quality, frame, _navmesh);
                }

                find_done = true;
                if (!pop_end)
                {
                    return true;
                }

                return WriteRawPath();
            }

            /// <summary>
            /// Writes the raw path from the parents of the end vertex: the start (index -1), the
            /// start triangle, the pivot of every triangle passed (a link adds its start in the
            /// triangle before and its end in the triangle after, both marked with the link) and the
            /// end (index -2). The funnel takes the portals between consecutive triangles.
            /// </summary>
            private bool WriteRawPath()
            {
                int count = 3;
                for (var vertex = vertex_end->Parent; vertex != null && vertex != vertex_start; vertex = vertex->Parent)
                {
                    count += vertex->Link >= 0 ? 3 : 1;
                }

                if (count > _rawPath.Length)
                {
                    if (_rawPathAllocationStrategy == RawPathAllocationStrategy.Fixed)
                    {
                        return false;
                    }

                    Array.Resize(ref _rawPath, FPMath.NextPowerOfTwo(count));
                }

                _rawPathSize = count;
                int index = count - 1;
                SetRawPathVertex(index--, pos_end, vertex_end->Index, -1);
                for (var vertex = vertex_end->Parent; vertex != null && vertex != vertex_start; vertex = vertex->Parent)
                {
                    SetRawPathVertex(index--, vertex->Pivot, vertex->Index, -1);
                    if (vertex->Link >= 0)
                    {
                        var link = _navmesh.Links[vertex->Link];
                        SetRawPathVertex(index--, link.End, vertex->Index, vertex->Link);
                        SetRawPathVertex(index--, link.Start, vertex->Parent == vertex_start ? tri_start : vertex->Parent->Index, vertex->Link);
                    }
                }

                SetRawPathVertex(index--, pos_start, tri_start, -1);
                SetRawPathVertex(index, pos_start, vertex_start->Index, -1);
                return true;
            }

            private void SetRawPathVertex(int index, FPVector3 point, int triangle, int link)
            {
                _rawPath[index] = new PathVertex
                {
                    Point = point,
                    Index = triangle,
                    Normal = default,
                    Link = link
                };
            }
        }
    }
}
