/*
 * Bakes a small navmesh from hand-written data, then checks serialization round trips, path and
 * mesh queries, region masks, and agents moved by Navigation.Update. Bake runs TwoRooms through
 * the baker into a NavMesh prepared by CreateNavMesh. Tests that simulate register the baked mesh
 * and the agent configs as TestGame assets. Step runs one navigation update under a root task,
 * between the context, frame and task-context begin and end calls. Agent tests call Step in a
 * loop, read positions through PositionOf and collect events in Callbacks.
 */
using System;
using System.Collections.Generic;
using Photon.Deterministic;
using Quantum.Core;
using Xunit;

namespace Quantum.Tests {
  using Assert = Xunit.Assert;

  /// <summary>
  /// Navigation as a game uses it: a navmesh baked from two rooms joined by a corridor, path
  /// queries on it, and agents stepped by Navigation.Update in the task frame.
  /// </summary>
  public unsafe class NavigationTests {
    /// <summary>
    /// Room A spans x -8..-2 and room B x 2..8 (z -3..3); the corridor between them (x -2..2, z
    /// -0.5..0.5) is region "Corridor", bit 1. A triangle at z 6..8 is an island nothing leads to.
    /// </summary>
    static NavMeshBakeData TwoRooms() {
      var half = FP._0_50;
      // Vertices 0–5 outline room A, with 2 and 3 at its corridor mouth (x = −2, z = ±0.5); 6 and
      // 7 are the mouth on room B's side at x = 2; 8–11 are room B's remaining corners; 12–14 form
      // the island.
      var vertices = new[] {
        new FPVector3(-8, 0, -3), new FPVector3(-2, 0, -3), new FPVector3(-2, 0, -half), new FPVector3(-2, 0, half), new FPVector3(-2, 0, 3), new FPVector3(-8, 0, 3),
        new FPVector3(2, 0, -half), new FPVector3(2, 0, half), new FPVector3(2, 0, -3), new FPVector3(8, 0, -3), new FPVector3(8, 0, 3), new FPVector3(2, 0, 3),
        new FPVector3(-8, 0, 6), new FPVector3(-6, 0, 6), new FPVector3(-8, 0, 8),
      };
      // Room A is a fan of four triangles from vertex 0, and room B a fan of four from vertex 9.
      // The two triangles over vertices 2, 3, 6 and 7 form the corridor with region index 0. The
      // last triangle shares no edge with the others, which gives the 11 triangles and 15 vertices
      // the serialization test expects.
      var triangles = new[] {
        Triangle(0, 1, 2), Triangle(0, 2, 3), Triangle(0, 3, 4), Triangle(0, 4, 5),
        Triangle(2, 6, 7, 0), Triangle(2, 7, 3, 0),
        Triangle(9, 10, 11), Triangle(9, 11, 7), Triangle(9, 7, 6), Triangle(9, 6, 8),
        Triangle(12, 13, 14),
      };
      return new NavMeshBakeData { Name = "TwoRooms", Vertices = vertices, Triangles = triangles, Links = new NavMeshBakeDataLink[0] };
    }

    static NavMeshBakeDataTriangle Triangle(int a, int b, int c, int region = -1) {
      return new NavMeshBakeDataTriangle { VertexIds = new[] { a, b, c }, RegionIndex = region, Cost = FP._1 };
    }

    /// <summary>
    /// Only identity, serialize type and a 20 × 20 grid of unit nodes are set here; triangles and
    /// vertices come either from baking or, for a loaded mesh, from its DataAsset.
    /// </summary>
    static NavMesh CreateNavMesh(NavMeshSerializeType type = NavMeshSerializeType.Full) {
      var navmesh = AssetObject.Create<NavMesh>();
      navmesh.Guid = AssetGuid.NewGuid();
      navmesh.SerializeType = type;
      navmesh.GridSizeX = 20;
      navmesh.GridSizeY = 20;
      navmesh.GridNodeSize = 1;
      return navmesh;
    }

    static NavMesh Bake(NavMeshSerializeType type = NavMeshSerializeType.Full) {
      var navmesh = CreateNavMesh(type);
      NavMeshBaker.BakeIntoExistingNavMesh(TwoRooms(), navmesh, null);
      return navmesh;
    }

    static NavMeshAgentConfig AgentConfig() {
      var config = AssetObject.Create<NavMeshAgentConfig>();
      config.Guid = AssetGuid.NewGuid();
      return config;
    }

    static byte[] Write(NavMesh navmesh, NavMeshSerializeType type) {
      // The serialize type decides what Serialize writes, so it is switched for this call only and
      // then put back; the mesh passed in keeps its own type. The stream starts with room for 1 <<
      // 16 bytes.
      var previous = navmesh.SerializeType;
      navmesh.SerializeType = type;
      var stream = new ByteStream(1 << 16);
      navmesh.Serialize(stream, true);
      navmesh.SerializeType = previous;
      return stream.ToArray();
    }

    /// <summary>
    /// Each begin call is paired with an end call in reverse order: simulation, frame simulation,
    /// frame, then the task frame around Navigation.Update, which runs under the root task.
    /// Physics3DScene.Step uses the same bracket around the physics update.
    /// </summary>
    static void Step(TestGame game, Frame f, INavigationCallbacks callbacks = null) {
      var context = game.Context;
      context.OnSimulationBegin();
      context.OnFrameSimulationBegin(f);
      f.OnFrameSimulateBegin();
      var tasks = context.TaskContext;
      tasks.BeginFrame(f);
      var handle = tasks.AddRootTask();
      f.Navigation.Update(f, f.DeltaTime, callbacks, handle);
      tasks.EndFrame();
      f.OnFrameSimulateEnd();
      context.OnFrameSimulationEnd();
      context.OnSimulationEnd();
    }

    /// <summary>
    /// transform3D chooses between a Transform3D and a Transform2D that keeps only the X and Z of
    /// position. The pathfinder gets its target before it is stored on the entity.
    /// </summary>
    static EntityRef CreateAgent(Frame f, FPVector3 position, FPVector3 target, NavMesh navmesh, NavMeshAgentConfig config, bool transform3D, bool avoidance) {
      var entity = f.Create();
      if (transform3D) {
        f.Set(entity, new Transform3D { Position = position, Rotation = FPQuaternion.Identity });
      } else {
        f.Set(entity, new Transform2D { Position = position.XZ });
      }

      f.Set(entity, new NavMeshSteeringAgent());
      if (avoidance) {
        f.Set(entity, new NavMeshAvoidanceAgent());
      }

      var pathfinder = NavMeshPathfinder.Create(f, entity, config);
      pathfinder.SetTarget(f, target, navmesh);
      f.Set(entity, pathfinder);
      return entity;
    }

    static FPVector3 PositionOf(Frame f, EntityRef entity) {
      // A 2D agent's position is lifted back to 3D with y = 0 through XOY, so both kinds of agent
      // compare against the same FPVector3 targets.
      return f.Has<Transform3D>(entity) ? f.Get<Transform3D>(entity).Position : f.Get<Transform2D>(entity).Position.XOY;
    }

    static void AssertNear(FPVector3 expected, FPVector3 actual, FP tolerance) {
      Assert.True(FPVector3.Distance(expected, actual) <= tolerance, $"expected {expected}, got {actual}");
    }

    /// <summary>
    /// Records what navigation reports. OnSearchFailed also sets resetAgent, and the agent test
    /// relies on this when it expects the stranded agent to end up inactive.
    /// </summary>
    sealed class Callbacks : INavigationCallbacks {
      public readonly List<(EntityRef Entity, FPVector3 Waypoint, Navigation.WaypointFlag Flags)> Reached = new List<(EntityRef, FPVector3, Navigation.WaypointFlag)>();
      public readonly List<EntityRef> Failed = new List<EntityRef>();
      public int Moves;

      public void OnWaypointReached(EntityRef entity, FPVector3 waypoint, Navigation.WaypointFlag waypointFlags, ref bool resetAgent) {
        Reached.Add((entity, waypoint, waypointFlags));
      }

      public void OnSearchFailed(EntityRef entity, ref bool resetAgent) {
        Failed.Add(entity);
        resetAgent = true;
      }

      public void OnMoveAgent(EntityRef entity, FPVector2 desiredDirection) {
        Moves++;
      }
    }

    [Theory]
    [InlineData(NavMeshSerializeType.Full)]
    [InlineData(NavMeshSerializeType.FullData)]
    [InlineData(NavMeshSerializeType.BakeDataOnly)]
    public void BakedNavMeshLoadsBackWithTheSameTriangles(NavMeshSerializeType type) {
      // The mesh is baked in each serialize type and written. The bytes are then read into a fresh
      // mesh that only points at them through DataAsset and copies the baked world offset.
      var baked = Bake(type);
      Assert.Equal(11, baked.Triangles.Length);
      Assert.Equal(15, baked.Vertices.Length);

      var data = AssetObject.Create<BinaryData>();
      data.Guid = AssetGuid.NewGuid();
      data.Data = Write(baked, type);
      var loaded = CreateNavMesh(type);
      loaded.WorldOffset = baked.WorldOffset;
      loaded.DataAsset = new AssetRef<BinaryData>(data.Guid);

      var allocator = new Native.SystemAllocator();
      // The loaded mesh and its BinaryData are registered in a ResourceManagerStatic, which must
      // return the very object it was given and is disposed before the bytes are compared.
      using (var resources = new ResourceManagerStatic(new AssetObject[] { data, loaded }, allocator)) {
        Assert.Same(loaded, resources.GetAsset(loaded.Guid));
      }

      // Both meshes are written as FullData, whatever type they were baked or loaded with, so
      // equal bytes mean the loaded mesh matches the baked one in everything FullData writes.
      Assert.Equal(Write(baked, NavMeshSerializeType.FullData), Write(loaded, NavMeshSerializeType.FullData));
    }

    [Fact]
    public void FindPathGoesThroughTheCorridorOrFailsWithItsResultCode() {
      var navmesh = Bake();
      using var game = new TestGame(navigation: true, assets: new AssetObject[] { navmesh });
      var frame = game.CreateFrame();
      var f = (FrameThreadSafe)frame;
      var start = new FPVector3(-6, 0, 2);
      var end = new FPVector3(6, 0, -2);

      var result = frame.Navigation.FindPath(f, start, end, navmesh, NavMeshRegionMask.Default);
      Assert.Equal(Navigation.FindPathResult.Code.Success, result.Result);
      // From (−6, 2) in room A to (6, −2) in room B, the path bends only at the two corridor
      // corners it must round: the upper corner on room A's side and the lower corner on room B's
      // side, four points in all.
      var expected = new[] { start, new FPVector3(-2, 0, FP._0_50), new FPVector3(2, 0, -FP._0_50), end };
      Assert.Equal(expected.Length, result.PathSize);
      for (var i = 0; i < expected.Length; ++i) {
        Assert.Equal(expected[i], result.Path[i].Point);
      }

      // A target off the mesh is moved onto it.
      var offMesh = frame.Navigation.FindPath(f, new FPVector3(-6, 0, 0), new FPVector3(9, 0, 0), navmesh, NavMeshRegionMask.Default);
      Assert.Equal(Navigation.FindPathResult.Code.Success, offMesh.Result);
      // (9, 0, 0) lies one unit past room B's east edge at x = 8, so the corrected end and the
      // last path point are both (8, 0, 0).
      Assert.Equal(new FPVector3(8, 0, 0), offMesh.CorrectedEndPosition);
      Assert.Equal(new FPVector3(8, 0, 0), offMesh.Path[offMesh.PathSize - 1].Point);

      var island = frame.Navigation.FindPath(f, start, new FPVector3(-7, 0, 7), navmesh, NavMeshRegionMask.Default);
      // The island shares no edge with the rooms, so a target on it is valid but unreachable and
      // yields an empty path. (0, 0, 8) lies on no triangle and is reported as an invalid end
      // instead.
      Assert.Equal(Navigation.FindPathResult.Code.NoPathFound, island.Result);
      Assert.Equal(0, island.PathSize);

      var tooFar = frame.Navigation.FindPath(f, start, new FPVector3(0, 0, 8), navmesh, NavMeshRegionMask.Default);
      Assert.Equal(Navigation.FindPathResult.Code.InvalidEndPosition, tooFar.Result);

      // A raw path of 4 points cannot hold the triangles to the other room, unless it may grow.
      var fixedSize = new Navigation.PathFinder(game.Allocator, navmesh, 4, Navigation.RawPathAllocationStrategy.Fixed);
      var growing = new Navigation.PathFinder(game.Allocator, navmesh, 4, Navigation.RawPathAllocationStrategy.Allocating);
      // Both finders start with room for 4 raw entries. Fixed stops with PathTooLong, while
      // Allocating succeeds and ends with the same four corner points the frame's FindPath
      // returned.
      Assert.Equal(Navigation.FindPathResult.Code.PathTooLong, fixedSize.FindPath(f, start, end, true, FP._1, NavMeshRegionMask.Default).Result);
      Assert.Equal(Navigation.FindPathResult.Code.Success, growing.FindPath(f, start, end, true, FP._1, NavMeshRegionMask.Default).Result);
      Assert.Equal(4, growing.PathSize);
      fixedSize.Dispose();
      growing.Dispose();
    }

    [Fact]
    public void BakingWeldsASoupAndDropsDegenerateTriangles() {
      var data = new NavMeshBakeData {
        Name = "Soup",
        Vertices = new[] {
          new FPVector3(0, 0, 0), new FPVector3(4, 0, 0), new FPVector3(4, 0, 4),
          new FPVector3(0, 0, 0), new FPVector3(4, 0, 4), new FPVector3(0, 0, 4),
          new FPVector3(1, 0, 1), new FPVector3(2, 0, 2), new FPVector3(3, 0, 3),
        },
        Triangles = new[] { Triangle(0, 1, 2), Triangle(3, 4, 5), Triangle(6, 7, 8), Triangle(0, 0, 1) },
      };
      var navmesh = CreateNavMesh();

      NavMeshBaker.BakeIntoExistingNavMesh(data, navmesh, null);

      // Vertices 3 and 4 repeat 0 and 2, so welding leaves 9 − 2 = 7 vertices. The collinear
      // triangle (1,1), (2,2), (3,3) and the triangle that repeats vertex 0 are dropped, which
      // leaves the two halves of the square. They share only the diagonal 0–2, so each has the
      // other as its single neighbor, and the square's four outer edges become its four borders.
      Assert.Equal(2, navmesh.Triangles.Length);
      Assert.Equal(7, navmesh.Vertices.Length);
      Assert.Equal(1, Assert.Single(navmesh.Triangles[0].Neighbors).Neighbor);
      Assert.Equal(0, Assert.Single(navmesh.Triangles[1].Neighbors).Neighbor);
      Assert.Equal(4, navmesh.Borders.Length);
    }

    [Fact]
    public void NavMeshQueries() {
      var navmesh = Bake();
      using var game = new TestGame(navigation: true, assets: new AssetObject[] { navmesh });
      var frame = game.CreateFrame();
      var f = (FrameThreadSafe)frame;
      var navigation = frame.Navigation;
      var all = NavMeshRegionMask.Default;

      // Along z = 0 the segment runs through the corridor (z −0.5..0.5). The diagonal from (−6, 2)
      // to (6, −2) crosses x = −2 at z = 2/3, above the mouth, so it is blocked.
      Assert.True(navigation.LineOfSight(new FPVector3(-6, 0, 0), new FPVector3(6, 0, 0), all, navmesh));
      Assert.False(navigation.LineOfSight(new FPVector3(-6, 0, 2), new FPVector3(6, 0, -2), all, navmesh));

      // The ray from (−6, 2) heading +x meets room A's east wall at x = −2, since z = 2 is outside
      // the corridor mouth; border then holds that wall's border index.
      Assert.True(navigation.Raycast2D(f, new FPVector2(-6, 2), FPVector2.Right, 10, all, navmesh, out var hit, out var border));
      AssertNear(new FPVector3(-2, 0, 2), hit.XOY, FP.EN3);
      Assert.True(border >= 0);
      // At z = 0 the same ray passes through the corridor, and its 10 units end at x = 4 inside
      // room B, so nothing is hit and border comes back as −1.
      Assert.False(navigation.Raycast2D(f, new FPVector2(-6, 0), FPVector2.Right, 10, all, navmesh, out _, out border));
      Assert.Equal(-1, border);

      // (5, 0, 4) is one unit beyond room B's edge at z = 3, inside the radius of 2, so the
      // closest point is (5, 0, 3). (0, 0, 8) is more than five units from every triangle, beyond
      // the radius of 1, so no triangle is found.
      Assert.True(navmesh.FindClosestTriangle(f, new FPVector3(5, 0, 4), FP._2, all, out var triangle, out var closest));
      Assert.Equal(new FPVector3(5, 0, 3), closest);
      Assert.True(triangle >= 0);
      Assert.False(navmesh.FindClosestTriangle(f, new FPVector3(0, 0, 8), FP._1, all, out triangle, out _));
      Assert.Equal(-1, triangle);

      // A fixed seed makes the 20 sampled points the same on each run; each one must lie on the
      // mesh and within 2 of (5, 0, 0).
      var rng = new RNGSession(7);
      for (var i = 0; i < 20; ++i) {
        Assert.True(navmesh.FindRandomPointOnNavmesh(new FPVector3(5, 0, 0), FP._2, &rng, all, out var point));
        Assert.True(navmesh.Contains(point, all, true), $"{point} is off the navmesh");
        Assert.True(FPVector3.Distance(point, new FPVector3(5, 0, 0)) <= FP._2);
      }
    }

    [Fact]
    public void SwitchingTheCorridorRegionOffBlocksThePath() {
      var navmesh = Bake();
      using var game = new TestGame(navigation: true, assets: new AssetObject[] { navmesh });
      var frame = game.CreateFrame();
      var f = (FrameThreadSafe)frame;
      var start = new FPVector3(-6, 0, 0);
      var end = new FPVector3(6, 0, 0);

      *frame.NavMeshRegionMask = new NavMeshRegionMask(~2UL, UInt64.MaxValue); // every region but 1
      // ~2UL clears only the bit with value 2 and keeps every other bit set, so with the corridor
      // excluded no path joins the two rooms.
      Assert.Equal(Navigation.FindPathResult.Code.NoPathFound, frame.Navigation.FindPath(f, start, end, navmesh, *frame.NavMeshRegionMask).Result);
      // With the corridor excluded, the ray along z = 0 stops at x = −2, where room A meets the
      // corridor, instead of passing through as it does under the default mask.
      Assert.True(frame.Navigation.Raycast2D(f, start.XZ, FPVector2.Right, 10, *frame.NavMeshRegionMask, navmesh, out var hit, out _));
      AssertNear(new FPVector3(-2, 0, 0), hit.XOY, FP.EN3);

      *frame.NavMeshRegionMask = NavMeshRegionMask.Default;
      Assert.Equal(Navigation.FindPathResult.Code.Success, frame.Navigation.FindPath(f, start, end, navmesh, *frame.NavMeshRegionMask).Result);
    }

    [Fact]
    public void AgentWalksToItsTargetAndReportsItsWaypoints() {
      var navmesh = Bake();
      var config = AgentConfig();
      // Few cached waypoints: the path to the other room is searched again on the way.
      var fewWaypoints = AgentConfig();
      fewWaypoints.CachedWaypointCount = 2;
      using var game = new TestGame(cores: 4, navigation: true, assets: new AssetObject[] { navmesh, config, fewWaypoints });
      var f = game.CreateFrame();
      f.Navigation.NavigationConfig.EnableNavigationCallbacks = true;
      var callbacks = new Callbacks();
      var target = new FPVector3(6, 0, -2);
      var walker = CreateAgent(f, new FPVector3(-6, 0, 2), target, navmesh, config, true, false);
      var stranded = CreateAgent(f, new FPVector3(-6, 0, 0), new FPVector3(-7, 0, 7), navmesh, config, false, false);
      var searcher = CreateAgent(f, new FPVector3(-6, 0, 2), target, navmesh, fewWaypoints, true, false);
      Assert.Equal(3, f.Get<NavMeshPathfinder>(searcher).WaypointMaxCount);

      // Stepping stops once neither moving agent is active, with 400 steps as the limit; the
      // stranded agent is left out of the condition because its search fails.
      for (var i = 0; i < 400 && (f.Get<NavMeshPathfinder>(walker).IsActive || f.Get<NavMeshPathfinder>(searcher).IsActive); ++i) {
        Step(game, f, callbacks);
      }

      Assert.False(f.Get<NavMeshPathfinder>(walker).IsActive);
      AssertNear(target, PositionOf(f, walker), FP.EN2);
      var walked = callbacks.Reached.FindAll(r => r.Entity == walker);
      // The walker reports exactly three waypoints: the two corridor corners of the path that
      // FindPath returned, and a final waypoint flagged Target.
      Assert.Equal(3, walked.Count);
      AssertNear(new FPVector3(-2, 0, FP._0_50), walked[0].Waypoint, FP.EN3);
      AssertNear(new FPVector3(2, 0, -FP._0_50), walked[1].Waypoint, FP.EN3);
      Assert.Equal(Navigation.WaypointFlag.Target, walked[2].Flags);
      Assert.True(callbacks.Moves > 100);

      // Only the stranded agent fails its search, because its target is on the island; the reset
      // requested in OnSearchFailed leaves it inactive and unmoved at its start.
      Assert.Equal(new[] { stranded }, callbacks.Failed);
      Assert.False(f.Get<NavMeshPathfinder>(stranded).IsActive);
      Assert.Equal(new FPVector3(-6, 0, 0), PositionOf(f, stranded));

      Assert.False(f.Get<NavMeshPathfinder>(searcher).IsActive);
      AssertNear(target, PositionOf(f, searcher), FP.EN2);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void CrossingAgentsKeepApart(bool firstHasPriority) {
      var navmesh = Bake();
      var config = AgentConfig();
      using var game = new TestGame(cores: 4, navigation: true, assets: new AssetObject[] { navmesh, config });
      var f = game.CreateFrame();
      var left = new FPVector3(3, 0, 0);
      var right = new FPVector3(7, 0, 0);
      var a = CreateAgent(f, left, right, navmesh, config, false, true);
      var b = CreateAgent(f, right, left, navmesh, config, false, true);
      // Without this block both agents keep their default priorities. With it, a gets 0 and b gets
      // 100, and a must then stay on z = 0 on every step while b makes way.
      if (firstHasPriority) {
        f.Unsafe.GetPointer<NavMeshAvoidanceAgent>(a)->Priority = 0;
        f.Unsafe.GetPointer<NavMeshAvoidanceAgent>(b)->Priority = 100;
      }

      var closest = FP.UseableMax;
      for (var i = 0; i < 300; ++i) {
        Step(game, f);
        // The agent with the lower priority number keeps its course.
        if (firstHasPriority) {
          Assert.Equal(FP._0, PositionOf(f, a).Z);
        }
        // The smallest distance between the two agents over all 300 steps is kept for the check
        // after the loop.
        closest = FPMath.Min(closest, FPVector3.Distance(PositionOf(f, a), PositionOf(f, b)));
      }

      // Both avoidance radii are 0.5.
      Assert.True(closest >= FP._3 / 4, $"the agents came within {closest}");
      AssertNear(right, PositionOf(f, a), FP.EN2);
      AssertNear(left, PositionOf(f, b), FP.EN2);
    }

    [Fact]
    public void AgentGoesAroundAnObstacle() {
      var navmesh = Bake();
      var config = AgentConfig();
      using var game = new TestGame(navigation: true, assets: new AssetObject[] { navmesh, config });
      var f = game.CreateFrame();
      var target = new FPVector3(7, 0, 0);
      var agent = CreateAgent(f, new FPVector3(3, 0, 0), target, navmesh, config, true, true);
      var obstacle = f.Create();
      var obstaclePosition = new FPVector3(5, 0, 0);
      f.Set(obstacle, new Transform3D { Position = obstaclePosition, Rotation = FPQuaternion.Identity });
      // The obstacle sits halfway along the agent's straight line from x = 3 to x = 7, so the
      // agent must swerve to keep at least 0.75 from its center and still end at the target.
      f.Set(obstacle, new NavMeshAvoidanceObstacle { Radius = FP._0_50 });

      var closest = FP.UseableMax;
      for (var i = 0; i < 300; ++i) {
        Step(game, f);
        closest = FPMath.Min(closest, FPVector3.Distance(PositionOf(f, agent), obstaclePosition));
      }

      Assert.True(closest >= FP._3 / 4, $"the agent came within {closest} of the obstacle");
      AssertNear(target, PositionOf(f, agent), FP.EN2);
    }
  }
}
