using System;
using Photon.Deterministic;
using Quantum.Core;

namespace Quantum.Example {
  /// <summary>
  /// 3D physics: a tilted crate dropped from a height falls under gravity onto the static floor box
  /// of the map and comes to rest; then a ray query added before a step and read after it.
  /// </summary>
  internal static unsafe class Physics3DDemo {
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
      f.Set(crate, new Transform3D { Position = new FPVector3(0, 5, 0), Rotation = FPQuaternion.Euler(20, 0, 10) });
      f.Set(crate, PhysicsCollider3D.Create(f, Shape3D.CreateBox(new FPVector3(FP._0_50, FP._0_50, FP._0_50))));
      f.Set(crate, PhysicsBody3D.CreateDynamic(1));

      // three seconds of steps
      for (var step = 0; step < 180; ++step) {
        Program.Step(context, f, root => f.Physics3D.Update(null, f.DeltaTime, root));
      }

      var transform = f.Get<Transform3D>(crate);
      Console.WriteLine($"A tilted crate dropped from (0, 5, 0) came to rest at {transform.Position}, rotation {transform.Rotation}, velocity {f.Get<PhysicsBody3D>(crate).Velocity}");

      // The query is added where the systems of a frame run, resolved by the physics step and read
      // after it.
      var query = default(PhysicsQueryRef);
      var origin = new FPVector3(transform.Position.X, 10, transform.Position.Z);
      Program.Step(context, f, root => {
        query = f.Physics3D.AddRaycastQuery(origin, FPVector3.Down, 20, true, -1, QueryOptions.HitAll | QueryOptions.ComputeDetailedInfo);
        return f.Physics3D.Update(null, f.DeltaTime, root);
      });

      var hits = f.Physics3D.GetQueryHits(query);
      Console.WriteLine(hits.Count > 0
        ? $"3D ray query down onto the crate hits entity {hits[0].Entity} at {hits[0].Point}, normal {hits[0].Normal}"
        : "3D ray query down onto the crate hits nothing");
    }
  }
}
