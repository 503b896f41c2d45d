/*
 * Runs the 3D physics step on a fixed map. Physics3DScene builds the map with a floor box, a mesh
 * floor, a trigger box and a thin plate, then creates a frame and initializes physics on it. Step
 * calls Physics3D.Update between the context, frame and task-context begin and end calls. Bodies
 * are added with CreateBody and read back through Position and Body; writes through Body's pointer
 * change the frame's stored component. RecordingCallbacks3D collects collision and trigger events
 * once a test assigns it to Callbacks.
 */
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
    /// [20, 40]; a trigger box around (0, 5, 10); a thin plate (top at y = 0) at x in [-35, -25].
    /// </summary>
    public static Map CreateMap() {
      var map = AssetObject.Create<Map>();
      map.Guid = (AssetGuid)7001L;
      map.WorldSize = 256;
      map.BucketsCount = 4;
      // Positions are box centers and BoxExtents are half sizes. The floor box is centered at y =
      // −0.5 with half height 0.5, so its top is at y = 0. The plate is centered at y = −0.05 with
      // half height 0.05, so it is 0.1 thick with its top also at y = 0. The trigger spans x
      // −2..2, y 3..7 and z 8..12. Each ColliderIndex equals the entry's position in this array.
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
        new MapStaticCollider3D {
          Position   = new FPVector3(-30, -FP._0_05, 0),
          Rotation   = FPQuaternion.Identity,
          ShapeType  = Shape3DType.Box,
          BoxExtents = new FPVector3(5, FP._0_05, 5),
          StaticData = new StaticColliderData { ColliderIndex = 3 },
        },
      };
      // counter-clockwise seen from above, so the normals point up
      map.StaticColliders3DMeshTriangles = new[] {
        new MeshTriangleVerticesCcw {
          // MeshColliderIndex 1 ties these triangles to the Mesh entry of StaticColliders3D, which
          // sets no shape size of its own.
          MeshColliderIndex = 1,
          Vertices  = new[] { new FPVector3(20, 0, -10), new FPVector3(40, 0, -10), new FPVector3(40, 0, 10), new FPVector3(20, 0, 10) },
          Triangles = new[] { new TriangleVerticesCcw(0, 1, 2), new TriangleVerticesCcw(0, 2, 3) },
        },
      };
      return map;
    }

    /// <summary>
    /// setup runs on the map before TestGame receives it, so a test can change static collider
    /// data, such as a mutable mode, before Physics3D.Init runs on the frame.
    /// </summary>
    public Physics3DScene(int cores = 1, Action<Map> setup = null) {
      Map  = CreateMap();
      setup?.Invoke(Map);
      Game = new TestGame(cores, physics3D: true, assets: Map);
      F    = Game.CreateFrame();
      // a local game's frames are verified (the scene mesh only changes on verified frames)
      F.IsVerified = true;
      F.Map = Map;
      F.Physics3D.Init();
    }

    public PhysicsSceneSettings* Settings => F.PhysicsSceneSettings;

    /// <summary>
    /// kinematic takes precedence over mass. With neither the kinematic flag nor a positive mass,
    /// the entity gets only a transform and a collider, and no PhysicsBody3D.
    /// </summary>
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
        // Callbacks may be null when a test records nothing. It is read on each step, so assigning
        // it between steps changes what later steps report.
        F.Physics3D.Update(Callbacks, F.DeltaTime, handle);
        tasks.EndFrame();
        F.OnFrameSimulateEnd();
        context.OnFrameSimulationEnd();
        context.OnSimulationEnd();
      }
    }

    public FPVector3 Position(EntityRef e) => F.Get<Transform3D>(e).Position;
    public PhysicsBody3D* Body(EntityRef e) => F.Unsafe.GetPointer<PhysicsBody3D>(e);

    /// <summary>
    /// The frame is freed before the game that created it is disposed.
    /// </summary>
    public void Dispose() {
      F.Free();
      Game.Dispose();
    }
  }

  /// <summary>
  /// Records the 3D collision and trigger callbacks of a step.
  /// </summary>
  public sealed class RecordingCallbacks3D : ICollisionCallbacks3D {
    public readonly List<string> Events = new List<string>();
    public readonly List<FPVector3> ContactPoints = new List<FPVector3>();
    public FPVector3 LastNormal;

    public void OnCollision3D(FrameBase f, CollisionInfo3D info) => Record("Collision", info);
    public void OnCollisionEnter3D(FrameBase f, CollisionInfo3D info) => Record("CollisionEnter", info);
    public void OnCollisionExit3D(FrameBase f, ExitInfo3D info) => Events.Add("CollisionExit");
    public void OnTrigger3D(FrameBase f, TriggerInfo3D info) => Events.Add("Trigger");
    public void OnTriggerEnter3D(FrameBase f, TriggerInfo3D info) => Events.Add("TriggerEnter");
    public void OnTriggerExit3D(FrameBase f, ExitInfo3D info) => Events.Add("TriggerExit");

    /// <summary>
    /// Each collision event overwrites LastNormal and ContactPoints, so after a step they hold the
    /// data of the last collision reported; exit and trigger events only add their name.
    /// </summary>
    void Record(string name, CollisionInfo3D info) {
      Events.Add(name);
      LastNormal = info.ContactNormal;
      ContactPoints.Clear();
      while (info.ContactPoints.Next(out var point)) {
        ContactPoints.Add(point);
      }
    }
  }

  public unsafe class Physics3DStepTests {
    /// <summary>
    /// Converts a fixed-point value to a double by treating its raw value as having 16 fractional
    /// bits, so the tests can use Assert.InRange with decimal bounds.
    /// </summary>
    static double D(FP value) => value.RawValue / 65536.0;

    static FPVector3 HalfCube => new FPVector3(FP._0_50, FP._0_50, FP._0_50);

    [Fact]
    public void BodiesFallOntoStaticBoxAndMeshColliderAndRest() {
      using (var scene = new Physics3DScene()) {
        // A box with half size 0.5 over the floor box and a ball of radius 0.5 over the mesh floor
        // at x = 25 both start at y = 3. After 180 steps each center should sit 0.5 above y = 0,
        // with 0.02 allowed below that.
        var box  = scene.CreateBody(Shape3D.CreateBox(HalfCube), new FPVector3(0, 3, 0), 1);
        var ball = scene.CreateBody(Shape3D.CreateSphere(FP._0_50), new FPVector3(25, 3, 0), 1);
        scene.Step(180);

        // resting on the floor box (top at y = 0) and on the mesh floor (y = 0)
        Assert.InRange(D(scene.Position(box).Y), 0.48, 0.50);
        Assert.InRange(D(scene.Position(ball).Y), 0.48, 0.50);
        Assert.InRange(D(scene.Body(box)->Velocity.Magnitude), 0, 0.01);
        Assert.InRange(D(scene.Body(ball)->Velocity.Magnitude), 0, 0.01);
        // The box falls flat onto a flat floor, so its rotation must still be exactly the
        // identity.
        Assert.Equal(FPQuaternion.Identity, scene.F.Get<Transform3D>(box).Rotation);
      }
    }

    [Fact]
    public void TwoBodiesCollideAndShareTheirMomentum() {
      using (var scene = new Physics3DScene()) {
        scene.Settings->Gravity = FPVector3.Zero;
        // Both bodies have mass 1 and gravity is off. a moves at 4 toward b, which rests 3 units
        // away. The summed x velocity must stay 4 within 0.05, and b must pick up more than 1.
        var a = scene.CreateBody(Shape3D.CreateSphere(FP._0_50), new FPVector3(-3, 5, 0), 1);
        var b = scene.CreateBody(Shape3D.CreateSphere(FP._0_50), new FPVector3(0, 5, 0), 1);
        scene.Body(a)->Velocity = new FPVector3(4, 0, 0);

        scene.Step(60);

        var va = scene.Body(a)->Velocity;
        var vb = scene.Body(b)->Velocity;
        Assert.True(vb.X > FP._1, $"b was pushed: {vb}");
        Assert.InRange(D(va.X + vb.X), 3.95, 4.05);
        // The centers must stay at least 0.98 apart: the sum of the radii, 1, less a 0.02
        // tolerance.
        Assert.True(scene.Position(b).X - scene.Position(a).X >= FP._1 - FP._0_02, "the spheres do not overlap");
      }
    }

    [Fact]
    public void CollisionAndTriggerCallbacksOnEnterStayAndExit() {
      using (var scene = new Physics3DScene()) {
        var callbacks = new RecordingCallbacks3D();
        scene.Callbacks = callbacks;

        // The ball starts 0.1 above its resting height of 0.5, so it touches the floor within the
        // first steps. Only the static collision and static trigger callbacks are requested for
        // it.
        var ball = scene.CreateBody(Shape3D.CreateSphere(FP._0_50), new FPVector3(0, FP._0_50 + FP._0_10, 0), 1);
        scene.F.Physics3D.SetCallbacks(ball, CallbackFlags.OnStaticCollision | CallbackFlags.OnStaticCollisionEnter | CallbackFlags.OnStaticCollisionExit |
                                             CallbackFlags.OnStaticTrigger | CallbackFlags.OnStaticTriggerEnter | CallbackFlags.OnStaticTriggerExit);

        // falls onto the floor: enter once, then stay
        scene.Step(30);
        // CollisionEnter comes first and only once, and the sequence ends on a Collision stay
        // event.
        Assert.Equal("CollisionEnter", callbacks.Events[0]);
        Assert.Equal(1, callbacks.Events.FindAll(e => e == "CollisionEnter").Count);
        Assert.Equal("Collision", callbacks.Events[callbacks.Events.Count - 1]);
        // The last contact is a single point near (0, 0, 0), just under the ball, and its normal
        // is exactly up.
        Assert.Single(callbacks.ContactPoints);
        Assert.InRange(D(callbacks.ContactPoints[0].Y), -0.02, 0.01);
        Assert.InRange(D(callbacks.ContactPoints[0].X), -0.01, 0.01);
        Assert.Equal(FPVector3.Up, callbacks.LastNormal);

        // lifted off the floor: exit
        callbacks.Events.Clear();
        scene.Settings->Gravity = FPVector3.Zero;
        // With gravity off, moving the ball to y = 2 leaves its bottom 1.5 above the floor; the
        // two steps must produce a single CollisionExit and nothing else.
        scene.F.Unsafe.GetPointer<Transform3D>(ball)->Position = new FPVector3(0, 2, 0);
        scene.Step(2);
        Assert.Equal(new[] { "CollisionExit" }, callbacks.Events);

        // into the trigger box around (0, 5, 10): enter, stay, and out again: exit
        callbacks.Events.Clear();
        scene.F.Unsafe.GetPointer<Transform3D>(ball)->Position = new FPVector3(0, 5, 10);
        scene.Step(3);
        // The step in which the ball first lies inside the trigger reports both TriggerEnter and
        // Trigger, so three steps give four events.
        Assert.Equal(new[] { "TriggerEnter", "Trigger", "Trigger", "Trigger" }, callbacks.Events);

        callbacks.Events.Clear();
        // z = 20 is outside the trigger's z range of 8..12.
        scene.F.Unsafe.GetPointer<Transform3D>(ball)->Position = new FPVector3(0, 5, 20);
        scene.Step(2);
        Assert.Equal(new[] { "TriggerExit" }, callbacks.Events);
      }
    }

    /// <summary>
    /// Adds the PhysicsJoints3D component for the entity's first joint, then appends to the stored
    /// component through a pointer, so joints added later join those already there.
    /// </summary>
    static void AddJoint(Physics3DScene scene, EntityRef entity, Joint3D joint) {
      if (scene.F.Has<PhysicsJoints3D>(entity) == false) {
        scene.F.Set(entity, new PhysicsJoints3D());
      }
      scene.F.Unsafe.GetPointer<PhysicsJoints3D>(entity)->AddJoint(scene.F, ref joint);
    }

    [Fact]
    public void DistanceSpringAndHingeJointsHoldTheirBodies() {
      using (var scene = new Physics3DScene()) {
        // a pendulum on a 2 units rope, starting sideways
        var pendulum = scene.CreateBody(Shape3D.CreateSphere(FP._0_25), new FPVector3(-2, 10, -5), 1);
        // The pendulum starts 2 units along −x from its anchor, exactly the rope length, so the
        // rope is taut from the first step.
        AddJoint(scene, pendulum, DistanceJoint3D.CreateJoint(2, 2, connectedAnchor: new FPVector3(0, 10, -5)));

        // hanging from a spring with a rest length of 1: it settles where the spring holds its weight
        var hanging = scene.CreateBody(Shape3D.CreateSphere(FP._0_25), new FPVector3(0, 9, 5), 1);
        AddJoint(scene, hanging, SpringJoint3D.CreateJoint(100, 20, 1, default(EntityRef), FPVector3.Zero, new FPVector3(0, 10, 5)));

        // a door-like box hinged at its left edge around the Z axis
        var door = scene.CreateBody(Shape3D.CreateBox(HalfCube), new FPVector3(5, 10, 0), 1);
        AddJoint(scene, door, HingeJoint3D.CreateJoint(scene.F, door, FPVector3.Forward, null, null, null, null, localAnchorA: new FPVector3(-1, 0, 0), localAnchorB: new FPVector3(4, 10, 0)));

        scene.Step(180);

        var rope = scene.Position(pendulum) - new FPVector3(0, 10, -5);
        Assert.InRange(D(rope.Magnitude), 1.95, 2.05);
        Assert.True(scene.Position(pendulum).Y < 10 - FP._0_50, "the pendulum swung down");

        var spring = scene.Position(hanging) - new FPVector3(0, 10, 5);
        // The range 1.05..1.15 lets the 1-mass body stretch the spring about 0.1 past its rest
        // length once it settles.
        Assert.InRange(D(spring.Magnitude), 1.05, 1.15);

        var doorTransform = scene.F.Get<Transform3D>(door);
        // The door's local anchor (−1, 0, 0), taken through its rotation and position, starts at
        // the world anchor (4, 10, 0) and must stay within 0.05 of it.
        var hinge = doorTransform.Position + doorTransform.Rotation * new FPVector3(-1, 0, 0);
        Assert.InRange(D((hinge - new FPVector3(4, 10, 0)).Magnitude), 0, 0.05);
        Assert.True(doorTransform.Position.Y < 10 - FP._0_50, "the door turned down around the hinge");
        // A rotation only around Z keeps the quaternion's X and Y components at zero; their summed
        // magnitudes must stay under 0.01.
        Assert.InRange(D(FPMath.Abs(doorTransform.Rotation.X) + FPMath.Abs(doorTransform.Rotation.Y)), 0, 0.01);
      }
    }

    [Fact]
    public void RestingBodySleepsAndAnotherBodyWakesIt() {
      using (var scene = new Physics3DScene()) {
        scene.Settings->AllowSleeping = true;
        var ball = scene.CreateBody(Shape3D.CreateSphere(FP._0_50), new FPVector3(0, 1, 0), 1);

        scene.Step(90);
        // The ball starts 0.5 above its resting height and must have settled and gone to sleep
        // within 90 steps.
        Assert.True(scene.Body(ball)->IsSleeping);
        var resting = scene.Position(ball);

        // a sleeping body stays where it is
        scene.Step(30);
        Assert.True(scene.Body(ball)->IsSleeping);
        // Equality is exact: further steps must not move a sleeping body at all.
        Assert.Equal(resting, scene.Position(ball));

        // a box dropped onto it wakes it up
        scene.CreateBody(Shape3D.CreateBox(HalfCube), new FPVector3(0, 2, 0), 1);
        // The box starts with its bottom at 1.5, half a unit above the ball's top at 1, so it
        // lands on the ball within the 20 steps and must wake it.
        scene.Step(20);
        Assert.False(scene.Body(ball)->IsSleeping);
      }
    }

    [Fact]
    public void StepGivesTheSameResultOnAnyNumberOfThreads() {
      FPVector3[] Run(int cores) {
        using (var scene = new Physics3DScene(cores)) {
          var bodies = new List<EntityRef>();
          for (var i = 0; i < 12; ++i) {
            var shape = i % 3 == 0 ? Shape3D.CreateSphere(FP._0_50) : i % 3 == 1 ? Shape3D.CreateBox(HalfCube) : Shape3D.CreateCapsule(FP._0_25, FP._0_25);
            // Shapes cycle through sphere, box and capsule by i % 3. Heights rise by one per body,
            // (i % 4) × 0.5 and (i % 3) × 0.5 spread the bodies in x and z, and i / 6 shifts the
            // second six 25 units along x.
            bodies.Add(scene.CreateBody(shape, new FPVector3(-8 + (i % 4) * FP._0_50 + 25 * (i / 6), 1 + i, (i % 3) * FP._0_50), 1));
          }
          scene.Step(120);

          var result = new List<FPVector3>();
          foreach (var body in bodies) {
            result.Add(scene.Position(body));
            result.Add(scene.Body(body)->AngularVelocity);
          }
          return result.ToArray();
        }
      }

      // The arrays are compared element by element with exact equality, so any difference in a
      // position or an angular velocity between one core and four fails the test.
      Assert.Equal(Run(1), Run(4));
    }

    [Fact]
    public void KinematicBodiesAreNotPushed() {
      using (var scene = new Physics3DScene()) {
        scene.Settings->Gravity = FPVector3.Zero;
        // With mass 0 and kinematic set, the wall gets a kinematic body; its x half size of 0.5
        // puts its near face at x = 1.5.
        var wall = scene.CreateBody(Shape3D.CreateBox(new FPVector3(FP._0_50, 2, 2)), new FPVector3(2, 5, 0), 0, kinematic: true);
        var ball = scene.CreateBody(Shape3D.CreateSphere(FP._0_50), new FPVector3(-1, 5, 0), 1);
        scene.Body(ball)->Velocity = new FPVector3(3, 0, 0);

        scene.Step(60);

        Assert.Equal(new FPVector3(2, 5, 0), scene.Position(wall));
        Assert.Equal(FPVector3.Zero, scene.Body(wall)->Velocity);
        // A ball of radius 0.5 stopped at that face has its center at x = 1, with 0.02 allowed
        // past it, and must not keep moving in +x.
        Assert.True(scene.Position(ball).X <= 1 + FP._0_02, $"the ball stopped at the wall: {scene.Position(ball)}");
        Assert.True(scene.Body(ball)->Velocity.X <= FP._0_01);
      }
    }

    [Fact]
    public void LayerMatrixLetsBodiesPassThrough() {
      using (var scene = new Physics3DScene()) {
        // layer 1 ("Other") does not collide with layer 0
        scene.Settings->Layers[0] = ~(1 << 1);
        scene.Settings->Layers[1] = ~(1 << 0);
        var ghost = scene.CreateBody(Shape3D.CreateSphere(FP._0_50), new FPVector3(0, 1, 0), 1);
        scene.F.Unsafe.GetPointer<PhysicsCollider3D>(ghost)->Layer = 1;
        var ball = scene.CreateBody(Shape3D.CreateSphere(FP._0_50), new FPVector3(2, 1, 0), 1);

        scene.Step(60);

        Assert.True(scene.Position(ghost).Y < -2, "layer 1 falls through the floor");
        Assert.InRange(D(scene.Position(ball).Y), 0.48, 0.50);
      }
    }

    [Fact]
    public void ToggleableStaticCollidersCanBeDisabledAndImmutableOnesNot() {
      // The setup changes only the mesh floor at index 1, making it toggleable and enabled at the
      // start; the floor box at index 0 keeps its mode.
      using (var scene = new Physics3DScene(setup: map => map.StaticColliders3D[1].StaticData.MutableMode = PhysicsCommon.StaticColliderMutableMode.ToggleableStartOn)) {
        var physics = scene.F.Physics3D;

        // the floor box is immutable
        Assert.Throws<InvalidOperationException>(() => physics.SetStaticColliderEnabled(0, false));

        // the scene mesh grid loses the mesh floor's triangles and gets them back
        var mesh = scene.F.Context.Physics3D.SceneMesh;
        int TrianglesInCells() {
          var total = 0;
          // Sums the triangle counts of every cell of the scene mesh, so the first check asks only
          // for at least the mesh floor's 2 triangles rather than an exact total.
          mesh.VisitCells((x, y, z, triangles, count) => total += count);
          return total;
        }
        var inCells = TrianglesInCells();
        Assert.True(inCells >= 2);

        // without the mesh floor a body falls through; back on, a body rests on it again
        physics.SetStaticColliderEnabled(1, false);
        Assert.False(physics.IsStaticColliderEnabled(1));
        Assert.Equal(0, TrianglesInCells());
        var falling = scene.CreateBody(Shape3D.CreateSphere(FP._0_50), new FPVector3(25, 1, 0), 1);
        scene.Step(60);
        Assert.True(scene.Position(falling).Y < -2);

        physics.SetStaticColliderEnabled(1, true);
        Assert.Equal(inCells, TrianglesInCells());
        var resting = scene.CreateBody(Shape3D.CreateSphere(FP._0_50), new FPVector3(30, 1, 0), 1);
        scene.Step(60);
        Assert.InRange(D(scene.Position(resting).Y), 0.48, 0.50);
      }
    }

    [Fact]
    public void ContinuousCollisionDetectionStopsFastBodiesAtThinColliders() {
      FP Drop(bool ccd) {
        using (var scene = new Physics3DScene()) {
          scene.Settings->CCDSettings.AllowCCD = true;
          // CCD is allowed in the scene settings, and the body flag decides for each run whether
          // the bullet uses it. The bullet has radius 0.1 and starts 2.5 above the plate's top,
          // moving down at 60.
          var bullet = scene.CreateBody(Shape3D.CreateSphere(FP._0_10), new FPVector3(-30, 2 + FP._0_50, 0), 1);
          scene.Body(bullet)->UseContinuousCollisionDetection = ccd;
          scene.Body(bullet)->Velocity = new FPVector3(0, -60, 0);
          scene.Step(10);
          return scene.Position(bullet).Y;
        }
      }

      // a step moves the bullet by one unit, ten times the plate's thickness
      Assert.True(Drop(false) < -3, "without CCD the bullet passes through the plate");
      // With CCD the bullet stops on the plate, its center about one radius, 0.1, above the
      // plate's top at y = 0.
      Assert.InRange(D(Drop(true)), 0.05, 0.11);
    }

    [Fact]
    public void LegacyGaussSeidelSolverStacksAndRestsBodies() {
      using (var scene = new Physics3DScene()) {
        scene.Settings->SolverType = PhysicsCommon.ConstraintsSolverType.LegacyGaussSeidel;
        // The bottom box starts at rest on the floor (center 0.5) and the top box falls from 2
        // onto it. The top box settles near 1.5: the bottom box's top at 1 plus its own half size
        // 0.5, with 0.04 allowed below that.
        var bottom = scene.CreateBody(Shape3D.CreateBox(HalfCube), new FPVector3(0, FP._0_50, 0), 1);
        var top    = scene.CreateBody(Shape3D.CreateBox(HalfCube), new FPVector3(0, 2, 0), 1);
        var ball   = scene.CreateBody(Shape3D.CreateSphere(FP._0_50), new FPVector3(25, 2, 0), 1);

        scene.Step(180);

        Assert.InRange(D(scene.Position(bottom).Y), 0.48, 0.50);
        Assert.InRange(D(scene.Position(top).Y), 1.46, 1.50);
        Assert.InRange(D(scene.Position(ball).Y), 0.48, 0.50);
        Assert.InRange(D(scene.Body(top)->Velocity.Magnitude), 0, 0.02);
      }
    }

    [Fact]
    public void CompoundAndCapsuleBodiesRestOnTheirSides() {
      using (var scene = new Physics3DScene()) {
        // a dumbbell: two spheres 2 units apart
        var shape = Shape3D.CreatePersistentCompound();
        var left  = Shape3D.CreateSphere(FP._0_50, new FPVector3(-1, 0, 0));
        var right = Shape3D.CreateSphere(FP._0_50, new FPVector3(1, 0, 0));
        shape.Compound.AddShape(scene.F, ref left);
        shape.Compound.AddShape(scene.F, ref right);
        var dumbbell = scene.CreateBody(shape, new FPVector3(0, 2, 0), 1);
        shape.Compound.FreePersistent(scene.F);

        // a capsule lying along X
        var capsule = scene.CreateBody(Shape3D.CreateCapsule(FP._0_50, 1), new FPVector3(4, 2, 0), 1);
        scene.F.Unsafe.GetPointer<Transform3D>(capsule)->Rotation = FPQuaternion.Euler(0, 0, 90);

        scene.Step(180);

        // Both shapes end up lying down with their centers 0.5 above the floor: the sphere radius
        // for the dumbbell and the capsule radius for the capsule.
        Assert.InRange(D(scene.Position(dumbbell).Y), 0.48, 0.50);
        Assert.InRange(D(scene.Position(capsule).Y), 0.48, 0.50);
        Assert.InRange(D(scene.Body(dumbbell)->Velocity.Magnitude), 0, 0.01);
        Assert.InRange(D(scene.Body(capsule)->Velocity.Magnitude), 0, 0.01);
      }
    }
  }
}
