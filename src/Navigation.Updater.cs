using System;
using Photon.Deterministic;
using Quantum.Core;

namespace Quantum
{
    /// <summary>
    /// Second part of the navigation system: the agent update tasks, the avoidance math and the
    /// path finder search steps. The large pieces (entry creation, agent update, avoidance, A*
    /// expansion) are still to be written; the buffer helpers here are complete.
    /// </summary>
    public unsafe partial class Navigation
    {
        /// <summary>
        /// Computes the velocity that avoids the velocity obstacles of the agent's pairs.
        /// Returns false when no avoidance velocity was produced; the agent then keeps its desired
        /// direction.
        /// </summary>
        private static bool CalculateAgentAvoidance(FrameThreadSafe f, Entry* entry, NavMeshAgentConfig config, FP deltaTime, FPVector2 desiredVelocity, FP desiredSpeed, ref FPVector2 avoidanceVelocity)
        {
            throw new NotImplementedException("issue 8");
        }

        private partial class Updater
        {
            /// <summary>
            /// Fills the entry buffer with one entry per agent and obstacle of the frame and adds
            /// their broadphase end points.
            /// </summary>
            private void CreateEntries(FrameBase f, Config config)
            {
                throw new NotImplementedException("issue 8");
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

            private static void Task_PreUpdateAgents(FrameThreadSafe f, int start, int count, void* arg)
            {
                throw new NotImplementedException("issue 8");
            }

            private static void Task_IntegrateAvoidanceData(FrameThreadSafe f, int start, int count, void* arg)
            {
                throw new NotImplementedException("issue 8");
            }

            private static void Task_UpdateAgents(FrameThreadSafe f, int start, int count, void* arg)
            {
                throw new NotImplementedException("issue 8");
            }

            private static void Task_MoveAgentCallbacks(FrameThreadSafe f, int start, int count, void* arg)
            {
                throw new NotImplementedException("issue 8");
            }

            /// <summary>
            /// Advances the agents whose current waypoint was reached and reports waypoint and
            /// search failure callbacks. Runs on the main thread before the broadphase.
            /// </summary>
            private static void WaypointReachedDetection(FrameThreadSafe f, Updater updater)
            {
                throw new NotImplementedException("issue 8");
            }

            /// <summary>
            /// Builds the hybrid reciprocal velocity obstacles of a pair: voA is the obstacle b
            /// induces on a, voB the one a induces on b. radius is the sum of both avoidance radii
            /// (raw).
            /// </summary>
            private static void ComputeHRVO(FrameBase f, Entry* a, Entry* b, long radius, ref VelocityObstacle voA, ref VelocityObstacle voB, FPVector2 velocityA, FPVector2 velocityB, long heightThreshold, long truncationFactor)
            {
                throw new NotImplementedException("issue 8");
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
            /// Expands the triangle of vertex: adds or relaxes an active vertex for every
            /// neighbour and link of the triangle and pushes them on the open heap.
            /// </summary>
            private void CreateOrUpdateVertex(int triangle, ActiveVertex* vertex, PathQuality quality, FrameBase frame, NavMesh navmesh)
            {
                throw new NotImplementedException("issue 8");
            }

            /// <summary>
            /// Runs the A* search until the end vertex is popped and writes the raw path. Returns
            /// false when the raw path did not fit.
            /// </summary>
            private bool PathFindComplete(PathQuality quality, NavMeshRegionMask regionMask, FrameBase frame)
            {
                throw new NotImplementedException("issue 8");
            }
        }
    }
}
