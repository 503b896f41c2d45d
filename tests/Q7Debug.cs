using System;
using Photon.Deterministic;
using Quantum.Core;
using Quantum.Physics3D;
using Xunit;
using Xunit.Abstractions;

namespace Quantum.Tests {
  public unsafe class Q7Debug {
    readonly ITestOutputHelper _out;
    public Q7Debug(ITestOutputHelper o) { _out = o; }
    [Fact]
    public void Dump() {
      var map = AssetObject.Create<Map>();
      map.Guid = AssetGuid.NewGuid(); map.WorldSize = 64; map.BucketsCount = 4;
      map.StaticColliders3D = new[] { new MapStaticCollider3D { Rotation = FPQuaternion.Identity, ShapeType = Shape3DType.Mesh, StaticData = new StaticColliderData { ColliderIndex = 0 } } };
      map.StaticColliders3DMeshTriangles = new[] { new MeshTriangleVerticesCcw { MeshColliderIndex = 0,
          Vertices  = new[] { new FPVector3(-8, 1, -2), new FPVector3(-4, 1, -2), new FPVector3(-4, 1, 2), new FPVector3(-8, 1, 2) },
          Triangles = new[] { new TriangleVerticesCcw(0, 1, 3), new TriangleVerticesCcw(1, 2, 3) } } };
      using (var game = new TestGame(physics3D: true, assets: map)) {
        var f = game.CreateFrame(); f.IsVerified = true; f.Map = map; f.Physics3D.Init();
        var mesh = game.Context.Physics3D.SceneMesh;
        _out.WriteLine($"cells {mesh.CellCount} cap {mesh.CellCapacity} tris {mesh.TriangleCount} size {mesh.CellSize} runtime {map.AllRuntimeTriangles?.UsedCount}");
        mesh.VisitCells((x, y, z, t, c) => _out.WriteLine($"cell {x},{y},{z}: {c} first {t[0]}"));
        var tri = mesh.GetTriangle(1);
        _out.WriteLine($"tri {tri->A} {tri->B} {tri->C} n {tri->Normal} idx {tri->StaticDataIndex}");
        var h = f.Physics3D.RaycastAll(new FPVector3(-6, 5, 0), FPVector3.Down, 10);
        _out.WriteLine($"hits {h.Count}");
        f.Free();
      }
    }
  }
}
