using System;
using System.Collections.Generic;
using Photon.Deterministic;
using Quantum.Core;
using Quantum.Physics3D;
using Xunit;

namespace Quantum.Tests {
  using Assert = Xunit.Assert;

  /// <summary>
  /// A 3D physics scene as a game sets it up: a map with static colliders (boxes and a mesh
  /// collider), a frame with 3D physics, and steps of the simulation.
  /// </summary>
  public sealed unsafe class Physics3DScene : IDisposable {
    public readonly TestGame Game;
    public readonly Frame F;
    public readonly Map Map;
    public ICollisionCallbacks3D Callbacks;

    /// <summary>
    /// A floor box (top at y = 0) at x in [-10, 10]; a mesh floor (two triangles, y = 0) at x in
    /// [20, 40]; a trigger box around (0, 5, 10).
    /// </summary>
    public static Map CreateMap() {
      var map = AssetObject.Create<Map>();
      map.Guid = (AssetGuid)7001L;
      map.WorldSize = 256;
      map.BucketsCount = 4;
      map.StaticColliders3D = new[] {
        new MapStaticCollider3D {
          Position   = new FPVector3(0, -FP._0_50, 0),
          Rotation   = FPQuaternion.Identity,
          ShapeType  = Shape3DType.Box,
          BoxExtents = new FPVector3(10, FP._0_50, 10),
          StaticData = new StaticColliderData { ColliderIndex = 0 },
        },
        new MapStaticCollider3D {
          Rotation   = FPQuaternion.Identity,
          ShapeType  = Shape3DType.Mesh,
          StaticData = new StaticColliderData { ColliderIndex = 1 },
        },
        new MapStaticCollider3D {
          Position   = new FPVector3(0, 5, 10),
          Rotation   = FPQuaternion.Identity,
          ShapeType  = Shape3DType.Box,
          BoxExtents = new FPVector3(2, 2, 2),
          StaticData = new StaticColliderData { ColliderIndex = 2, IsTrigger = true },
        },
      };
      // counter-clockwise seen from above, so the normals point up
      map.StaticColliders3DMeshTriangles = new[] {
        new MeshTriangleVerticesCcw {
          MeshColliderIndex = 1,
          Vertices  = new[] { new FPVector3(20, 0, -10), new FPVector3(40, 0, -10), new FPVector3(40, 0, 10), new FPVector3(20, 0, 10) },
          Triangles = new[] { new TriangleVerticesCcw(0, 1, 2), new TriangleVerticesCcw(0, 2, 3) },
        },
      };
      return map;
    }

    public Physics3DScene() {
      Map  = CreateMap();
      Game = new TestGame(physics3D: true, assets: Map);
      F    = Game.CreateFrame();
      // a local game's frames are verified (the scene mesh only changes on verified frames)
      F.IsVerified = true;
      F.Map = Map;
      F.Physics3D.Init();
    }

    public PhysicsSceneSettings* Settings => F.PhysicsSceneSettings;

    public EntityRef CreateBody(Shape3D shape, FPVector3 position, FP mass, bool trigger = false, bool kinematic = false) {
      var e = F.Create();
      F.Set(e, new Transform3D { Position = position, Rotation = FPQuaternion.Identity });
      F.Set(e, PhysicsCollider3D.Create(F, shape, isTrigger: trigger));
      if (kinematic) {
        F.Set(e, PhysicsBody3D.CreateKinematic());
      } else if (mass > 0) {
        F.Set(e, PhysicsBody3D.CreateDynamic(mass));
      }
      return e;
    }

    public void Step(int count = 1) {
      var context = Game.Context;
      for (var i = 0; i < count; ++i) {
        context.OnSimulationBegin();
        context.OnFrameSimulationBegin(F);
        F.OnFrameSimulateBegin();
        var tasks = context.TaskContext;
        tasks.BeginFrame(F);
        var handle = tasks.AddRootTask();
        F.Physics3D.Update(Callbacks, F.DeltaTime, handle);
        tasks.EndFrame();
        F.OnFrameSimulateEnd();
        context.OnFrameSimulationEnd();
        context.OnSimulationEnd();
      }
    }

    public FPVector3 Position(EntityRef e) => F.Get<Transform3D>(e).Position;
    public PhysicsBody3D* Body(EntityRef e) => F.Unsafe.GetPointer<PhysicsBody3D>(e);

    public void Dispose() {
      F.Free();
      Game.Dispose();
    }
  }

  public unsafe class Physics3DStepTests {
    static double D(FP value) => value.RawValue / 65536.0;

    [Fact]
    public void SphereFallsOntoStaticBoxAndRests() {
      using (var scene = new Physics3DScene()) {
        var ball = scene.CreateBody(Shape3D.CreateSphere(FP._0_50), new FPVector3(0, 3, 0), 1);
        scene.Step(180);

        var position = scene.Position(ball);
        Assert.InRange(D(position.Y), 0.45, 0.52);
        Assert.InRange(D(scene.Body(ball)->Velocity.Magnitude), 0, 0.05);
      }
    }
  }
}
