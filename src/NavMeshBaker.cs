namespace Quantum {
  using System;
  using System.Collections.Generic;
  using Photon.Deterministic;

  /// <summary>
  /// Turns bake data into the runtime data of a NavMesh: welded vertices, triangles with their
  /// neighbour portals, borders, links and the triangle, border and centre grids. All geometry is
  /// integer math on raw values, so every peer that bakes the same data gets the same arrays.
  /// </summary>
  public static class NavMeshBaker {
    /// <summary>
    /// Bakes data into the runtime arrays of navmesh, keeping the asset settings (grid size, node
    /// size). The grid is centred on the world origin (see NavMesh.CalculateNodeGridIndex), so
    /// WorldOffset becomes minus half the grid extent. The navmesh keeps data as its BakeData, so it
    /// can be written again with <see cref="NavMeshSerializeType.BakeDataOnly"/>. progressBar may be
    /// null.
    /// </summary>
    public static void BakeIntoExistingNavMesh(NavMeshBakeData data, NavMesh navmesh, IProgressBar progressBar) {
      Assert.Always(data != null, "The bake data of navmesh {0} is null", navmesh.Name);
      Assert.Always(navmesh.GridSizeX > 0 && navmesh.GridSizeY > 0 && navmesh.GridNodeSize > 0,
        "NavMesh {0} needs a positive grid size and node size to bake, it has {1} cells of size {2}",
        data.Name, navmesh.GridSizeX + " x " + navmesh.GridSizeY, navmesh.GridNodeSize);

      progressBar?.SetInfo("Baking navmesh " + data.Name);
      progressBar?.SetProgress(0.0f);

      navmesh.BakeData = data;
      navmesh.Name = data.Name;
      navmesh.MinAgentRadius = data.AgentRadius;
      navmesh.WorldOffset = new FPVector2(-(navmesh.GridSizeX * navmesh.GridNodeSize / 2), -(navmesh.GridSizeY * navmesh.GridNodeSize / 2));

      var points = WeldVertices(data.Vertices, out var remap);
      navmesh.Vertices = new NavMeshVertex[points.Count];
      for (var i = 0; i < points.Count; ++i) {
        navmesh.Vertices[i].Point = points[i];
      }

      navmesh.Triangles = CreateTriangles(data, navmesh, remap);
      for (var i = 0; i < navmesh.Triangles.Length; ++i) {
        navmesh.Triangles[i].ComputeNormal(navmesh);
        navmesh.Triangles[i].ComputeCenter(navmesh);
      }
      progressBar?.SetProgress(0.2f);

      ConnectTriangles(navmesh);
      progressBar?.SetProgress(0.4f);

      var triangleCells = BuildTriangleGrid(navmesh);
      BuildBorderGrid(navmesh);
      progressBar?.SetProgress(0.6f);

      BuildCenterGrid(navmesh, data, triangleCells);
      progressBar?.SetProgress(0.9f);

      CreateLinks(navmesh, data);
      progressBar?.SetProgress(1.0f);
    }

    /// <summary>
    /// The region bits of a triangle or link: index k is bit k + 1, -1 is the main area (bit 0) for
    /// triangles and no region (always open) for links.
    /// </summary>
    static NavMeshRegionMask RegionMask(Int32 regionIndex, Boolean mainArea) {
      if (regionIndex < 0) {
        return mainArea ? NavMeshRegionMask.MainArea : NavMeshRegionMask.Empty;
      }

      Assert.Always(regionIndex + 1 < NavMeshRegionMask.MAX_REGIONS, "Region index {0} does not fit the {1} regions of a NavMeshRegionMask", regionIndex, NavMeshRegionMask.MAX_REGIONS - 1);
      return NavMeshRegionMask.Create(regionIndex + 1);
    }

    /// <summary>
    /// Merges vertices with the same raw position, so triangles of a soup that touch share their
    /// edges. remap maps every input index to its welded index.
    /// </summary>
    static List<FPVector3> WeldVertices(FPVector3[] input, out Int32[] remap) {
      var result = new List<FPVector3>();
      remap = new Int32[input?.Length ?? 0];
      var lookup = new Dictionary<(Int64, Int64, Int64), Int32>();
      for (var i = 0; i < remap.Length; ++i) {
        var p = input[i];
        var key = (p.X.RawValue, p.Y.RawValue, p.Z.RawValue);
        if (lookup.TryGetValue(key, out var index) == false) {
          index = result.Count;
          lookup.Add(key, index);
          result.Add(p);
        }

        remap[i] = index;
      }

      return result;
    }

    /// <summary>
    /// Copies the input triangles onto the welded vertices. Triangles with a bad index, two equal
    /// corners or no area on the XZ plane are dropped with a warning, because no position can lie
    /// inside them.
    /// </summary>
    static NavMeshTriangle[] CreateTriangles(NavMeshBakeData data, NavMesh navmesh, Int32[] remap) {
      var result = new List<NavMeshTriangle>(data.Triangles?.Length ?? 0);
      var dropped = 0;
      for (var i = 0; data.Triangles != null && i < data.Triangles.Length; ++i) {
        var ids = data.Triangles[i].VertexIds;
        if (ids == null || ids.Length != 3 || !InRange(ids[0], remap.Length) || !InRange(ids[1], remap.Length) || !InRange(ids[2], remap.Length)) {
          Log.WarnNavigation($"NavMesh {data.Name}: triangle {i} does not have three valid vertex indices and is skipped");
          continue;
        }

        var a = remap[ids[0]];
        var b = remap[ids[1]];
        var c = remap[ids[2]];
        if (a == b || b == c || a == c || Cross(navmesh.Vertices[a].Point, navmesh.Vertices[b].Point, navmesh.Vertices[c].Point) == 0) {
          dropped++;
          continue;
        }

        var regionIndex = data.Triangles[i].RegionIndex;
        result.Add(new NavMeshTriangle {
          Vertex0 = a,
          Vertex1 = b,
          Vertex2 = c,
          Regions = RegionMask(regionIndex, true),
          Area = regionIndex < 0 ? 0 : regionIndex + 1,
          Cost = data.Triangles[i].Cost.RawValue > 0 ? data.Triangles[i].Cost : FP._1,
        });
      }

      if (dropped > 0) {
        Log.WarnNavigation($"NavMesh {data.Name}: {dropped} degenerate triangles skipped");
      }

      return result.ToArray();
    }

    static Boolean InRange(Int32 index, Int32 length) {
      return index >= 0 && index < length;
    }

    /// <summary>
    /// Cross product of (b - a) and (c - a) on the XZ plane: positive when a, b, c turn counter
    /// clockwise seen from above with X to the right and Z up.
    /// </summary>
    static Int128 Cross(FPVector3 a, FPVector3 b, FPVector3 c) {
      return Cross(b.X.RawValue - a.X.RawValue, b.Z.RawValue - a.Z.RawValue, c.X.RawValue - a.X.RawValue, c.Z.RawValue - a.Z.RawValue);
    }

    static Int128 Cross(Int64 ax, Int64 az, Int64 bx, Int64 bz) {
      return (Int128)ax * bz - (Int128)az * bx;
    }

    /// <summary>
    /// Finds the shared edges. Each edge shared with another triangle becomes a portal whose left
    /// and right vertices are seen from inside the triangle looking across the edge (the funnel and
    /// line of sight rely on that side). An edge without a neighbour, or one between triangles of
    /// different regions, becomes a border: V0 is the left and V1 the right vertex, so the border
    /// normal points into the triangle; Regions holds the triangle's regions and RegionsOffmesh the
    /// regions across the edge (none for the outline), so the border blocks exactly when one side
    /// is switched off.
    /// </summary>
    static void ConnectTriangles(NavMesh navmesh) {
      var triangles = navmesh.Triangles;
      var edges = new Dictionary<(Int32, Int32), List<Int32>>();
      for (var i = 0; i < triangles.Length; ++i) {
        for (var e = 0; e < 3; ++e) {
          var key = EdgeKey(GetVertex(ref triangles[i], e), GetVertex(ref triangles[i], e + 1));
          if (edges.TryGetValue(key, out var list) == false) {
            list = new List<Int32>(2);
            edges.Add(key, list);
          }

          list.Add(i);
        }
      }

      var borders = new List<NavMeshBorder>();
      var vertexBorders = new List<Int32>[navmesh.Vertices.Length];
      var regionBorders = new Dictionary<(Int32, Int32, Int32, Int32), Int32>();
      var portals = new List<NavMeshPortal>(3);
      var triangleBorders = new List<Int32>(3);

      for (var i = 0; i < triangles.Length; ++i) {
        portals.Clear();
        triangleBorders.Clear();
        var counterClockwise = Cross(navmesh.Vertices[triangles[i].Vertex0].Point, navmesh.Vertices[triangles[i].Vertex1].Point, navmesh.Vertices[triangles[i].Vertex2].Point) > 0;

        for (var e = 0; e < 3; ++e) {
          var va = GetVertex(ref triangles[i], e);
          var vb = GetVertex(ref triangles[i], e + 1);
          var left = counterClockwise ? vb : va;
          var right = counterClockwise ? va : vb;
          var key = EdgeKey(va, vb);
          var shared = false;

          foreach (var j in edges[key]) {
            if (j == i) {
              continue;
            }

            shared = true;
            portals.Add(new NavMeshPortal { LeftVertex = left, RightVertex = right, Neighbor = j });

            if (triangles[i].Regions.Equals(triangles[j].Regions) == false) {
              var pairKey = (key.Item1, key.Item2, Math.Min(i, j), Math.Max(i, j));
              if (regionBorders.TryGetValue(pairKey, out var borderIndex) == false) {
                borderIndex = AddBorder(navmesh, borders, vertexBorders, left, right, triangles[i].Regions, triangles[j].Regions);
                regionBorders.Add(pairKey, borderIndex);
              }

              triangleBorders.Add(borderIndex);
            }
          }

          if (shared == false) {
            triangleBorders.Add(AddBorder(navmesh, borders, vertexBorders, left, right, triangles[i].Regions, NavMeshRegionMask.Empty));
          }
        }

        triangles[i].Neighbors = portals.ToArray();
        triangles[i].Borders = triangleBorders.ToArray();
      }

      navmesh.Borders = borders.ToArray();
      for (var i = 0; i < navmesh.Vertices.Length; ++i) {
        navmesh.Vertices[i].Borders = vertexBorders[i]?.ToArray() ?? Array.Empty<Int32>();
      }
    }

    static Int32 GetVertex(ref NavMeshTriangle triangle, Int32 corner) {
      switch (corner % 3) {
        case 0: return triangle.Vertex0;
        case 1: return triangle.Vertex1;
        default: return triangle.Vertex2;
      }
    }

    static (Int32, Int32) EdgeKey(Int32 a, Int32 b) {
      return a < b ? (a, b) : (b, a);
    }

    static Int32 AddBorder(NavMesh navmesh, List<NavMeshBorder> borders, List<Int32>[] vertexBorders, Int32 v0, Int32 v1, NavMeshRegionMask regions, NavMeshRegionMask regionsOffmesh) {
      var border = new NavMeshBorder { V0 = v0, V1 = v1, Regions = regions, RegionsOffmesh = regionsOffmesh };
      // The normal is recomputed on load for every type but FullWithMetaData; the same method
      // keeps a fresh bake and a loaded one equal.
      border.ComputeNormal(navmesh);

      var index = borders.Count;
      borders.Add(border);
      (vertexBorders[v0] ??= new List<Int32>(2)).Add(index);
      (vertexBorders[v1] ??= new List<Int32>(2)).Add(index);
      return index;
    }

    /// <summary>
    /// The raw grid geometry: cell (x, z) spans origin + index * cell size on each axis.
    /// </summary>
    struct Grid {
      public Int32 SizeX;
      public Int32 SizeY;
      public Int64 CellRaw;
      public Int64 OriginX;
      public Int64 OriginZ;

      public Grid(NavMesh navmesh) {
        SizeX = navmesh.GridSizeX;
        SizeY = navmesh.GridSizeY;
        CellRaw = (Int64)navmesh.GridNodeSize << 16;
        OriginX = -((Int64)(navmesh.GridSizeX * navmesh.GridNodeSize / 2) << 16);
        OriginZ = -((Int64)(navmesh.GridSizeY * navmesh.GridNodeSize / 2) << 16);
      }

      public Int32 CellX(Int64 x) {
        return (Int32)FloorDiv(x - OriginX, CellRaw);
      }

      public Int32 CellZ(Int64 z) {
        return (Int32)FloorDiv(z - OriginZ, CellRaw);
      }

      static Int64 FloorDiv(Int64 a, Int64 b) {
        var q = a / b;
        if (a % b != 0 && a < 0) {
          q--;
        }

        return q;
      }

      /// <summary>
      /// The four corners of a cell, counter clockwise, as raw X and Z.
      /// </summary>
      public unsafe void Corners(Int32 x, Int32 z, Int64* cornersX, Int64* cornersZ) {
        var x0 = OriginX + x * CellRaw;
        var z0 = OriginZ + z * CellRaw;
        cornersX[0] = x0;
        cornersZ[0] = z0;
        cornersX[1] = x0 + CellRaw;
        cornersZ[1] = z0;
        cornersX[2] = x0 + CellRaw;
        cornersZ[2] = z0 + CellRaw;
        cornersX[3] = x0;
        cornersZ[3] = z0 + CellRaw;
      }

      public FPVector3 Centre(Int32 x, Int32 z) {
        FPVector3 result = default;
        result.X.RawValue = OriginX + x * CellRaw + (CellRaw >> 1);
        result.Z.RawValue = OriginZ + z * CellRaw + (CellRaw >> 1);
        return result;
      }
    }

    /// <summary>
    /// True when every corner of the cell lies strictly on the outer side of the line a-b, where
    /// the inner side is the one that holds reference (for a triangle edge the third corner). The
    /// cells are picked by the bounding box first, so no edge separating them means they touch.
    /// </summary>
    static unsafe Boolean Separates(Int64 ax, Int64 az, Int64 bx, Int64 bz, Int128 inner, Int64* cornersX, Int64* cornersZ) {
      for (var k = 0; k < 4; ++k) {
        var side = Cross(bx - ax, bz - az, cornersX[k] - ax, cornersZ[k] - az);
        if (side == 0 || (side > 0) == (inner > 0)) {
          return false;
        }
      }

      return true;
    }

    /// <summary>
    /// Registers every triangle in each cell it overlaps or touches (the triangle grid). Empty cells
    /// stay null. Returns the cell lists for the centre grid.
    /// </summary>
    static unsafe List<Int32>[] BuildTriangleGrid(NavMesh navmesh) {
      var grid = new Grid(navmesh);
      var cells = new List<Int32>[grid.SizeX * grid.SizeY];
      var outside = 0;
      var cornersX = stackalloc Int64[4];
      var cornersZ = stackalloc Int64[4];
      var px = stackalloc Int64[3];
      var pz = stackalloc Int64[3];

      for (var i = 0; i < navmesh.Triangles.Length; ++i) {
        for (var k = 0; k < 3; ++k) {
          var point = navmesh.Vertices[GetVertex(ref navmesh.Triangles[i], k)].Point;
          px[k] = point.X.RawValue;
          pz[k] = point.Z.RawValue;
        }

        var x0 = grid.CellX(Math.Min(px[0], Math.Min(px[1], px[2])));
        var x1 = grid.CellX(Math.Max(px[0], Math.Max(px[1], px[2])));
        var z0 = grid.CellZ(Math.Min(pz[0], Math.Min(pz[1], pz[2])));
        var z1 = grid.CellZ(Math.Max(pz[0], Math.Max(pz[1], pz[2])));
        if (x0 < 0 || z0 < 0 || x1 >= grid.SizeX || z1 >= grid.SizeY) {
          outside++;
        }

        x0 = Math.Max(x0, 0);
        z0 = Math.Max(z0, 0);
        x1 = Math.Min(x1, grid.SizeX - 1);
        z1 = Math.Min(z1, grid.SizeY - 1);

        for (var z = z0; z <= z1; ++z) {
          for (var x = x0; x <= x1; ++x) {
            grid.Corners(x, z, cornersX, cornersZ);
            var separated = false;
            for (var k = 0; k < 3 && !separated; ++k) {
              var a = k;
              var b = (k + 1) % 3;
              var c = (k + 2) % 3;
              var inner = Cross(px[b] - px[a], pz[b] - pz[a], px[c] - px[a], pz[c] - pz[a]);
              separated = Separates(px[a], pz[a], px[b], pz[b], inner, cornersX, cornersZ);
            }

            if (!separated) {
              (cells[z * grid.SizeX + x] ??= new List<Int32>()).Add(i);
            }
          }
        }
      }

      if (outside > 0) {
        Log.WarnNavigation($"NavMesh {navmesh.Name}: {outside} triangles reach past the grid of {grid.SizeX} x {grid.SizeY} cells of size {navmesh.GridNodeSize} around the origin; positions there are not found");
      }

      navmesh.TrianglesGrid = new NavMeshTriangleNode[cells.Length];
      for (var i = 0; i < cells.Length; ++i) {
        navmesh.TrianglesGrid[i].Triangles = cells[i]?.ToArray();
      }

      return cells;
    }

    /// <summary>
    /// Registers every border in each cell its segment touches. Every cell holds an array, empty
    /// when no border passes (MovePositionIntoNavmesh reads them without a null check).
    /// </summary>
    static unsafe void BuildBorderGrid(NavMesh navmesh) {
      var grid = new Grid(navmesh);
      var cells = new List<Int32>[grid.SizeX * grid.SizeY];
      var cornersX = stackalloc Int64[4];
      var cornersZ = stackalloc Int64[4];

      for (var i = 0; i < navmesh.Borders.Length; ++i) {
        var a = navmesh.Vertices[navmesh.Borders[i].V0].Point;
        var b = navmesh.Vertices[navmesh.Borders[i].V1].Point;
        var x0 = Math.Max(grid.CellX(Math.Min(a.X.RawValue, b.X.RawValue)), 0);
        var x1 = Math.Min(grid.CellX(Math.Max(a.X.RawValue, b.X.RawValue)), grid.SizeX - 1);
        var z0 = Math.Max(grid.CellZ(Math.Min(a.Z.RawValue, b.Z.RawValue)), 0);
        var z1 = Math.Min(grid.CellZ(Math.Max(a.Z.RawValue, b.Z.RawValue)), grid.SizeY - 1);

        for (var z = z0; z <= z1; ++z) {
          for (var x = x0; x <= x1; ++x) {
            grid.Corners(x, z, cornersX, cornersZ);
            // A segment touches the cell unless all corners lie strictly on one side of its line.
            var positive = false;
            var negative = false;
            for (var k = 0; k < 4; ++k) {
              var side = Cross(b.X.RawValue - a.X.RawValue, b.Z.RawValue - a.Z.RawValue, cornersX[k] - a.X.RawValue, cornersZ[k] - a.Z.RawValue);
              positive |= side >= 0;
              negative |= side <= 0;
            }

            if (positive && negative) {
              (cells[z * grid.SizeX + x] ??= new List<Int32>()).Add(i);
            }
          }
        }
      }

      navmesh.BorderGrid = new NavMeshBorderNode[cells.Length];
      for (var i = 0; i < cells.Length; ++i) {
        navmesh.BorderGrid[i].Borders = cells[i]?.ToArray() ?? Array.Empty<Int32>();
      }
    }

    /// <summary>
    /// For each cell, the closest triangle of every region combination, ordered by their distance
    /// from the cell centre, so FindClosestTriangleFast returns the closest triangle that the query
    /// mask allows. A covered cell looks at its own triangles; an empty cell looks at all triangles
    /// (BruteForce) or at those of the rings up to ClosestTriangleCalculationDepth around it
    /// (SpiralOut), and stays empty when those hold none.
    /// </summary>
    static void BuildCenterGrid(NavMesh navmesh, NavMeshBakeData data, List<Int32>[] triangleCells) {
      var grid = new Grid(navmesh);
      var centerGrid = new NavMeshTriangleCenterGridNode[triangleCells.Length];
      var seen = new HashSet<Int32>();
      var candidates = new List<Int32>();
      var closest = new List<(Int64 Distance, Int32 Triangle)>();
      var closestByRegion = new Dictionary<NavMeshRegionMask, Int32>();

      for (var z = 0; z < grid.SizeY; ++z) {
        for (var x = 0; x < grid.SizeX; ++x) {
          var cell = z * grid.SizeX + x;
          candidates.Clear();
          if (triangleCells[cell] != null) {
            candidates.AddRange(triangleCells[cell]);
          } else if (data.ClosestTriangleCalculation == NavMeshBakeDataFindClosestTriangle.BruteForce) {
            for (var i = 0; i < navmesh.Triangles.Length; ++i) {
              candidates.Add(i);
            }
          } else {
            seen.Clear();
            for (var ring = 1; ring <= data.ClosestTriangleCalculationDepth; ++ring) {
              for (var rz = z - ring; rz <= z + ring; ++rz) {
                for (var rx = x - ring; rx <= x + ring; ++rx) {
                  if (Math.Abs(rx - x) != ring && Math.Abs(rz - z) != ring) {
                    continue;
                  }

                  if (rx < 0 || rz < 0 || rx >= grid.SizeX || rz >= grid.SizeY || triangleCells[rz * grid.SizeX + rx] == null) {
                    continue;
                  }

                  foreach (var triangle in triangleCells[rz * grid.SizeX + rx]) {
                    if (seen.Add(triangle)) {
                      candidates.Add(triangle);
                    }
                  }
                }
              }
            }
          }

          closest.Clear();
          closestByRegion.Clear();
          var centre = grid.Centre(x, z);
          foreach (var triangle in candidates) {
            var distance = DistanceXZ(navmesh, triangle, centre);
            var regions = navmesh.Triangles[triangle].Regions;
            if (closestByRegion.TryGetValue(regions, out var slot)) {
              if (distance < closest[slot].Distance || (distance == closest[slot].Distance && triangle < closest[slot].Triangle)) {
                closest[slot] = (distance, triangle);
              }
            } else {
              closestByRegion.Add(regions, closest.Count);
              closest.Add((distance, triangle));
            }
          }

          closest.Sort((a, b) => a.Distance != b.Distance ? a.Distance.CompareTo(b.Distance) : a.Triangle.CompareTo(b.Triangle));
          var triangles = new Int32[closest.Count];
          for (var i = 0; i < triangles.Length; ++i) {
            triangles[i] = closest[i].Triangle;
          }

          centerGrid[cell].Triangles = triangles;
        }
      }

      navmesh.TrianglesCenterGrid = centerGrid;
    }

    /// <summary>
    /// Raw distance on the XZ plane from point to the triangle, 0 when it lies inside.
    /// </summary>
    static Int64 DistanceXZ(NavMesh navmesh, Int32 triangle, FPVector3 point) {
      var a = navmesh.Vertices[navmesh.Triangles[triangle].Vertex0].Point;
      var b = navmesh.Vertices[navmesh.Triangles[triangle].Vertex1].Point;
      var c = navmesh.Vertices[navmesh.Triangles[triangle].Vertex2].Point;
      a.Y = default;
      b.Y = default;
      c.Y = default;
      point.Y = default;
      FPVector3 closestPoint = default;
      FPVector3 barycentric = default;
      return FPCollision.ClosestDistanceToTriangle(point, a, b, c, ref closestPoint, ref barycentric).RawValue;
    }

    /// <summary>
    /// Places the off-mesh links: each end must lie on a triangle (with LinkErrorCorrection within
    /// one grid cell of one, and it is then moved onto it), else the link is skipped with a warning.
    /// The link is registered on the triangle of its start; a bidirectional link is added a second
    /// time in the other direction.
    /// </summary>
    static void CreateLinks(NavMesh navmesh, NavMeshBakeData data) {
      var links = new List<NavMeshLink>();
      var triangleLinks = new List<Int32>[navmesh.Triangles.Length];
      var radius = data.LinkErrorCorrection ? (FP)navmesh.GridNodeSize : FP._0;

      for (var i = 0; data.Links != null && i < data.Links.Length; ++i) {
        var link = data.Links[i];
        if (navmesh.FindClosestTriangle(link.Start, radius, NavMeshRegionMask.Default, out var startTriangle, out var start) == false ||
            navmesh.FindClosestTriangle(link.End, radius, NavMeshRegionMask.Default, out var endTriangle, out var end) == false) {
          Log.WarnNavigation($"NavMesh {data.Name}: link {i} ({link.Name}) from {link.Start} to {link.End} has an end off the mesh and is skipped");
          continue;
        }

        if (data.LinkErrorCorrection == false) {
          start = link.Start;
          end = link.End;
        }

        var region = RegionMask(link.RegionIndex, false);
        AddLink(links, triangleLinks, start, end, startTriangle, link, region);
        if (link.Bidirectional) {
          AddLink(links, triangleLinks, end, start, endTriangle, link, region);
        }
      }

      Assert.Always(links.Count <= Int16.MaxValue, "NavMesh {0} has {1} links, more than waypoints can refer to", data.Name, links.Count);
      navmesh.Links = links.ToArray();
      for (var i = 0; i < navmesh.Triangles.Length; ++i) {
        navmesh.Triangles[i].Links = triangleLinks[i]?.ToArray() ?? Array.Empty<Int32>();
      }
    }

    static void AddLink(List<NavMeshLink> links, List<Int32>[] triangleLinks, FPVector3 start, FPVector3 end, Int32 startTriangle, NavMeshBakeDataLink link, NavMeshRegionMask region) {
      (triangleLinks[startTriangle] ??= new List<Int32>(1)).Add(links.Count);
      links.Add(new NavMeshLink {
        Start = start,
        End = end,
        Triangle = startTriangle,
        CostOverride = link.CostOverride,
        Region = region,
        Name = link.Name,
      });
    }
  }
}
