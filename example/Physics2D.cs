using System;
using Photon.Deterministic;
using Quantum.Core;

namespace Quantum.Example {
  /// <summary>
  /// 2D physics step: a crate dropped from a height falls under gravity onto the static floor of
  /// the map and comes to rest on it.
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
        context.OnSimulationBegin();
        context.OnFrameSimulationBegin(f);
        f.OnFrameSimulateBegin();
        var tasks = context.TaskContext;
        tasks.BeginFrame(f);
        f.Physics2D.Update(null, f.DeltaTime, tasks.AddRootTask());
        tasks.EndFrame();
        f.OnFrameSimulateEnd();
        context.OnFrameSimulationEnd();
        context.OnSimulationEnd();
      }

      var transform = f.Get<Transform2D>(crate);
      Console.WriteLine($"A crate dropped from (0, 5) came to rest at {transform.Position}, rotation {transform.Rotation}, velocity {f.Get<PhysicsBody2D>(crate).Velocity}");
      f.Destroy(crate);
    }
  }
}
