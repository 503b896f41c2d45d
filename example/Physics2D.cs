using System;
using Photon.Deterministic;
using Quantum.Core;

namespace Quantum.Example {
  /// <summary>
  /// 2D physics: a crate dropped from a height falls under gravity onto the static floor of the
  /// map and comes to rest; then a ray cast straight away and an overlap query added before a step
  /// and read after it.
  /// </summary>
  internal static unsafe class Physics2DDemo {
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
      f.Set(crate, new Transform2D { Position = new FPVector2(0, 5), Rotation = FP._0_25 });
      f.Set(crate, PhysicsCollider2D.Create(f, Shape2D.CreateBox(new FPVector2(FP._0_50, FP._0_50))));
      f.Set(crate, PhysicsBody2D.CreateDynamic(1));

      // two seconds of steps
      for (var step = 0; step < 120; ++step) {
        Program.Step(context, f, root => f.Physics2D.Update(null, f.DeltaTime, root));
      }

      var transform = f.Get<Transform2D>(crate);
      Console.WriteLine($"A crate dropped from (0, 5) came to rest at {transform.Position}, rotation {transform.Rotation}, velocity {f.Get<PhysicsBody2D>(crate).Velocity}");

      var options = QueryOptions.HitAll | QueryOptions.ComputeDetailedInfo;
      var ray = f.Physics2D.Raycast(new FPVector2(transform.Position.X, 10), FPVector2.Down, 20, options: options);
      Console.WriteLine($"Ray down onto the crate hits entity {ray.Value.Entity} at {ray.Value.Point}, normal {ray.Value.Normal}");

      // A query added before the physics step is resolved by it and read afterwards.
      var query = default(PhysicsQueryRef);
      Program.Step(context, f, root => {
        query = f.Physics2D.AddOverlapShapeQuery(transform.Position, 0, Shape2D.CreateCircle(FP._0_50), options: options);
        return f.Physics2D.Update(null, f.DeltaTime, root);
      });

      var hits = f.Physics2D.GetQueryHits(query);
      Console.Write($"Overlap query of a circle at the crate has {hits.Count} hits:");
      for (var i = 0; i < hits.Count; ++i) {
        Console.Write(hits[i].IsStatic ? $" static collider {hits[i].StaticColliderIndex}" : $" entity {hits[i].Entity}");
      }
      Console.WriteLine();
      f.Destroy(crate);
    }
  }
}
