using System;
using Photon.Deterministic;
using Quantum.Core;
using Quantum.Physics3D;
using Xunit;

namespace Quantum.Tests {
  using Assert = Xunit.Assert;

  /// <summary>
  /// A dynamic map made from a static one at run time, with colliders added, removed and edited
  /// while the physics engines use it.
  /// </summary>
  public unsafe class DynamicMapTests {
    static readonly FPVector2 Above2D = new FPVector2(0, 10);

    static Map StaticMap() {
      return AssetObject.Create<Map>(m => {
        m.Guid              = AssetGuid.NewGuid();
        m.StaticColliders2D = new[] {
          new MapStaticCollider2D { Position = new FPVector2(0, -1), ShapeType = Shape2DType.Box, BoxExtents = new FPVector2(20, 1) },
        };
        m.StaticColliders3D = new[] {
          new MapStaticCollider3D { Position = new FPVector3(0, -1, 0), Rotation = FPQuaternion.Identity, ShapeType = Shape3DType.Box, BoxExtents = new FPVector3(20, 1, 20) },
          new MapStaticCollider3D { Rotation = FPQuaternion.Identity, ShapeType = Shape3DType.Mesh },
        };
        // a flat mesh facing up at y = 1, from x = -8 to -4
        m.StaticColliders3DMeshTriangles = new[] {
          new MeshTriangleVerticesCcw {
            MeshColliderIndex = 1,
            Vertices  = new[] { new FPVector3(-8, 1, -2), new FPVector3(-4, 1, -2), new FPVector3(-4, 1, 2), new FPVector3(-8, 1, 2) },
            Triangles = new[] { new TriangleVerticesCcw(0, 1, 3), new TriangleVerticesCcw(1, 2, 3) },
          },
        };
      });
    }

    /// <summary>
    /// A game turns the map asset into a dynamic map on a verified frame and lets the physics
    /// engines load it.
    /// </summary>
    static DynamicMap LoadDynamicMap(TestGame game, Frame f, Map source) {
      f.IsVerified = true;
      var map = DynamicMap.FromStaticMap(f.FindAsset<Map>(source.Guid));
      f.AddAsset(map);
      f.Map = map;
      f.Physics2D?.Init();
      f.Physics3D?.Init();
      return map;
    }

    static void Near(int expected, FP actual) => Assert.True(FPMath.Abs(actual - expected) < FP._0_01, $"{actual} is not {expected}");

    static int? HitIndex(Frame f) {
      var hit = f.Physics2D.Raycast(Above2D, FPVector2.Down, 20);
      return hit?.StaticColliderIndex;
    }

    [Fact]
    public void Colliders2DAddedAndRemovedAreSeenByPhysics() {
      var source = StaticMap();
      using var game = new TestGame(physics2D: true, assets: new AssetObject[] { source });
      var f   = game.CreateFrame();
      var map = LoadDynamicMap(game, f, source);
      Assert.True(map.Guid.IsDynamic);
      Assert.Same(source, f.FindAsset(map.SourceMap));
      Assert.Equal(0, HitIndex(f));

      var circle = new MapStaticCollider2D { Position = new FPVector2(0, 5), ShapeType = Shape2DType.Circle, CircleRadius = 1 };
      Assert.Equal(1, map.AddCollider2D(f, circle));
      Assert.Equal(1, HitIndex(f));
      Near(6, f.Physics2D.Raycast(Above2D, FPVector2.Down, 20, options: QueryOptions.ComputeDetailedInfo | QueryOptions.HitAll).Value.Point.Y);
      Assert.Single(source.StaticColliders2D);

      Assert.True(map.RemoveCollider2D(f, 1));
      Assert.Equal(0, HitIndex(f));

      // the harmless mistakes: a shapeless collider, an index that isn't there, a predicted frame
      Assert.Equal(-1, map.AddCollider2D(f, new MapStaticCollider2D()));
      Assert.False(map.RemoveCollider2D(f, 3));
      f.IsVerified = false;
      Assert.Equal(-1, map.AddCollider2D(f, circle));
      Assert.Equal(0, HitIndex(f));
      f.Free();
    }

    [Fact]
    public void Colliders3DAndMeshesAddedEditedAndRemovedAreSeenByPhysics() {
      var source = StaticMap();
      using var game = new TestGame(physics3D: true, assets: new AssetObject[] { source });
      var f    = game.CreateFrame();
      var map  = LoadDynamicMap(game, f, source);
      var down = new FPVector3(0, -1, 0);

      Hit3D? Ray(int x) => f.Physics3D.Raycast(new FPVector3(x, 10, 0), down, 20, options: QueryOptions.ComputeDetailedInfo | QueryOptions.HitAll);

      // the source map's mesh came along in the dynamic map's triangle data
      Assert.Equal(0, Ray(0).Value.StaticColliderIndex);
      Assert.Equal(1, Ray(-6).Value.StaticColliderIndex);
      Near(1, Ray(-6).Value.Point.Y);

      var sphere = new MapStaticCollider3D { Position = new FPVector3(0, 5, 0), Rotation = FPQuaternion.Identity, ShapeType = Shape3DType.Sphere, SphereRadius = 1 };
      Assert.Equal(2, map.AddCollider3D(f, sphere));
      Assert.Equal(2, Ray(0).Value.StaticColliderIndex);
      Near(6, Ray(0).Value.Point.Y);

      // a flat mesh (two triangles facing up at y = 2) around x = 4, with room for one more
      var quad = new[] { new FPVector3(3, 2, -1), new FPVector3(3, 2, 1), new FPVector3(5, 2, 1), new FPVector3(5, 2, -1) };
      var mesh = map.AddMeshCollider(f, quad, new[] { 0, 2, 1, 0, 3, 2 }, additionalCapacity: 1);
      Assert.Equal(3, mesh);
      Assert.Equal(3, Ray(4).Value.StaticColliderIndex);
      Near(2, Ray(4).Value.Point.Y);

      // raise the mesh to y = 3 and add a third triangle reaching x = 7
      using (var edit = map.EditMeshTriangles(f, mesh)) {
        for (var i = 0; i < 2; ++i) {
          var tri = edit.GetTriangle(i);
          var raised = new TriangleCCW { A = tri.A + FPVector3.Up, B = tri.B + FPVector3.Up, C = tri.C + FPVector3.Up };
          edit.SetTriangle(i, ref raised);
        }

        var extra = new TriangleCCW { A = new FPVector3(5, 3, -1), B = new FPVector3(8, 3, 0), C = new FPVector3(5, 3, 1) };
        edit.AddTriangle(ref extra);
        Assert.Throws<InvalidOperationException>(() => {
          var full = edit;
          full.AddTriangle(ref extra);
        });
      }
      Near(3, Ray(4).Value.Point.Y);
      Assert.Equal(3, Ray(6).Value.StaticColliderIndex);

      // removing the sphere moves the new mesh, the last collider, into its index
      Assert.True(map.RemoveCollider3D(f, 2));
      Assert.Equal(0, Ray(0).Value.StaticColliderIndex);
      Assert.Equal(2, Ray(6).Value.StaticColliderIndex);
      Assert.True(map.RemoveCollider3D(f, 2));
      Assert.Equal(0, Ray(4).Value.StaticColliderIndex);
      Assert.Equal(1, Ray(-6).Value.StaticColliderIndex);
      Assert.Equal(2, source.StaticColliders3D.Length);

      // the harmless mistakes: a mesh through AddCollider3D, editing on a predicted frame
      Assert.Equal(-1, map.AddCollider3D(f, new MapStaticCollider3D { ShapeType = Shape3DType.Mesh }));
      mesh = map.AddMeshCollider(f, quad, new[] { 0, 2, 1, 0, 3, 2 });
      f.IsVerified = false;
      Assert.Throws<InvalidOperationException>(() => map.EditMeshTriangles(f, mesh));
      Assert.Equal(-1, map.AddMeshCollider(f, quad));
      f.Free();
    }
  }
}
