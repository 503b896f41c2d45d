using System;
using Photon.Deterministic;
using Quantum.Core;

namespace Quantum.Example {
  /// <summary>
  /// 2D physics queries: a map with a floor and a crate standing on it, a ray cast straight away
  /// and an overlap query added before a physics step and read after it.
  /// </summary>
  internal static unsafe class Physics2DQueriesDemo {
    public static void Run(FrameContext context, Frame f, ResourceManagerStatic resources) {
      var map = AssetObject.Create<Map>();
      map.Guid = AssetGuid.NewGuid();
      map.StaticColliders2D = new[] {
        new MapStaticCollider2D { Position = new FPVector2(0, -1), ShapeType = Shape2DType.Box, BoxExtents = new FPVector2(20, 1) },
      };
      resources.AddAsset(map, false);
      f.Map = map;
      f.Physics2D.Init();

      var crate = f.Create();
      f.Set(crate, new Transform2D { Position = new FPVector2(2, FP._0_50) });
      f.Set(crate, PhysicsCollider2D.Create(f, Shape2D.CreateBox(new FPVector2(FP._0_50, FP._0_50))));

      var options = QueryOptions.HitAll | QueryOptions.ComputeDetailedInfo;
      var ray = f.Physics2D.Raycast(new FPVector2(2, 10), FPVector2.Down, 20, options: options);
      Console.WriteLine($"Ray down at x = 2 hits entity {ray.Value.Entity} at {ray.Value.Point}, normal {ray.Value.Normal}");

      // A query added before the physics step is resolved by it and read afterwards.
      context.OnSimulationBegin();
      context.OnFrameSimulationBegin(f);
      f.OnFrameSimulateBegin();
      var tasks = context.TaskContext;
      tasks.BeginFrame(f);
      var query = f.Physics2D.AddOverlapShapeQuery(new FPVector2(FP._1 + FP._0_50, FP._0_50 + FP._0_25), 0, Shape2D.CreateCircle(FP._0_50), options: options);
      f.Physics2D.Update(null, f.DeltaTime, tasks.AddRootTask());
      tasks.EndFrame();
      f.OnFrameSimulateEnd();
      context.OnFrameSimulationEnd();
      context.OnSimulationEnd();

      var hits = f.Physics2D.GetQueryHits(query);
      Console.Write($"Overlap query of a circle at (1.5, 0.75) has {hits.Count} hits:");
      for (var i = 0; i < hits.Count; ++i) {
        Console.Write(hits[i].IsStatic ? $" static collider {hits[i].StaticColliderIndex}" : $" entity {hits[i].Entity}");
      }
      Console.WriteLine();
    }
  }
}
