using System;
using Photon.Deterministic;
using Quantum.Core;

namespace Quantum.Example {
  /// <summary>
  /// 3D physics queries: a map with a floor, a crate standing on it and a ray query added before a
  /// physics step and read after it.
  /// </summary>
  internal static unsafe class Physics3DQueriesDemo {
    public static void Run(FrameContext context, Frame f, ResourceManagerStatic resources) {
      var map = AssetObject.Create<Map>();
      map.Guid = AssetGuid.NewGuid();
      map.StaticColliders3D = new[] {
        new MapStaticCollider3D { Position = new FPVector3(0, -1, 0), Rotation = FPQuaternion.Identity, ShapeType = Shape3DType.Box, BoxExtents = new FPVector3(20, 1, 20) },
      };
      resources.AddAsset(map, false);
      f.Map = map;
      f.Physics3D.Init();

      var crate = f.Create();
      f.Set(crate, new Transform3D { Position = new FPVector3(2, FP._0_50, 0), Rotation = FPQuaternion.Identity });
      f.Set(crate, PhysicsCollider3D.Create(f, Shape3D.CreateBox(new FPVector3(FP._0_50, FP._0_50, FP._0_50))));

      // The query is added where the systems of a frame run, resolved by the physics step and read
      // after it.
      context.OnSimulationBegin();
      context.OnFrameSimulationBegin(f);
      f.OnFrameSimulateBegin();
      var tasks = context.TaskContext;
      tasks.BeginFrame(f);
      var query = f.Physics3D.AddRaycastQuery(new FPVector3(2, 10, 0), FPVector3.Down, 20, true, -1, QueryOptions.HitAll | QueryOptions.ComputeDetailedInfo);
      f.Physics3D.Update(null, f.DeltaTime, tasks.AddRootTask());
      tasks.EndFrame();
      f.OnFrameSimulateEnd();
      context.OnFrameSimulationEnd();
      context.OnSimulationEnd();

      var hits = f.Physics3D.GetQueryHits(query);
      Console.WriteLine(hits.Count > 0
        ? $"3D ray query down at x = 2 hits entity {hits[0].Entity} at {hits[0].Point}, normal {hits[0].Normal}"
        : "3D ray query down at x = 2 hits nothing");
    }
  }
}
