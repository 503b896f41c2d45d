using Photon.Deterministic;
using System;
using System.Linq;
using static Photon.Deterministic.Native;
using UnityEngine.Profiling;

namespace Quantum
{
  [Migration.IgnoreInAssetObjectCheck]
  public class NavMesh : AssetObject
  {
    /// <summary>
    /// A readable description of this NavMesh.
    /// Only relevant for debugging, not remotely used for any runtime operations.
    /// </summary>
    public string Name;

    /// <summary>
    /// Defines how to resolve the 'DataAsset' on deserialization.
    /// </summary>
    public NavMeshSerializeType SerializeType;

    /// <summary>
    /// Relevant is SerializeType is 'FullData'. Refers to a BinaryData asset that contains a serialized NavMesh structure.
    /// </summary>
    public AssetRef<BinaryData> DataAsset;

    /// <summary>
    /// The number of cells in X this NavMesh covers.
    /// </summary>
    public int GridSizeX;

    /// <summary>
    /// The number of cells in Y this NavMesh covers.
    /// </summary>
    public int GridSizeY;

    /// <summary>
    /// The size of all grid nodes in world coordinates (in meters). So each NavMesh grid cell is (GridNodeSize x GridNodeSize) meters big.
    /// </summary>
    public int GridNodeSize;

    /// <summary>
    /// The world offset added to all queries, where the first NavMesh vertex' X and Y are of value (0, 0).
    /// </summary>
    public FPVector2 WorldOffset;

    /// <summary>
    /// The default minimum agent radius (the radius is 'baked' into the NavMesh when it is modified).
    /// Useful for definition on client. FPMath.Max(NavMashAgent.Radius, NavMash.MinAgentRadius) sets the minimum radius.
    /// </summary>
    public FP MinAgentRadius;

    [NonSerialized] public NavMeshTriangle[]               Triangles;
    [NonSerialized] public NavMeshTriangleNode[]           TrianglesGrid;
    [NonSerialized] public NavMeshVertex[]                 Vertices;
    [NonSerialized] public NavMeshBorderNode[]             BorderGrid;
    [NonSerialized] public NavMeshTriangleCenterGridNode[] TrianglesCenterGrid;
    [NonSerialized] public NavMeshBorder[]                 Borders;
    [NonSerialized] public NavMeshLink[]                   Links;

    [NonSerialized] public NavMeshBakeData BakeData = new NavMeshBakeData();

    [Obsolete("No longer needed, access asset properties directly.")]
    public NavMesh Settings      => this;
    [Obsolete("No longer needed, access asset properties directly.")]
    public AssetObject  AssetObject => this;
    [Obsolete("No longer needed, access asset properties directly.")]
    public NavMesh  AssetObjectT => this;
    [Obsolete("No longer needed, access asset properties directly.")]
    public NavMesh GetUnityAsset() => this;

    [Obsolete("Use AssetObject.Create<T> instead")]
    public static NavMesh Create() => AssetObject.Create<NavMesh>();

    [Obsolete("Use AssetObject.Create<T> instead")]
    public static NavMesh Create(Action<NavMesh> initializer) => AssetObject.Create(initializer);

    public int BorderCount => Borders?.Length ?? 0;

    public override void Loaded(IResourceManager assets, Native.Allocator allocator)
    {
      if (DataAsset.Id.IsValid) {
        var dataAsset = (BinaryData) assets.GetAsset(DataAsset.Id);
        if (dataAsset.IsNotNull()) {
          try
          {
            using (var serializer = dataAsset.CreateByteStream())
            {
              Serialize(serializer, false);
            }
          }
          catch (Exception e)
          {
            Log.ErrorNavigation($"Deserializing the asset with guid {DataAsset.Id} for navmesh {Name} {Identifier} caused an error");
            throw e;
          }
          finally
          {
            if (DataAsset.Id.IsDynamic == false)
            {
              assets.DisposeAsset(DataAsset.Id);
            }
          }
        }
        else {
          Log.WarnNavigation("NavMesh cannot load data file from " + DataAsset.Id);
        }

      }
    }

    /////////////////////////
    // Runtime interface from here

    internal int CalculateNodeGridIndex(FP positionX, FP positionZ)
    {
      // Grid origin is the mesh centre. Half the grid extent (GridSizeX * GridNodeSize / 2 meters)
      // is shifted into 16.16 raw units and added, so that world X = -extent/2 maps to raw 0.
      // Example: GridSizeX 10 and GridNodeSize 2 give a half extent of 10, so X = -10 lands in
      // cell 0 and X = 0 lands in cell 5.
      long x = (GridSizeX * GridNodeSize / 2 << 16) + positionX.RawValue;
      long y = (GridSizeY * GridNodeSize / 2 << 16) + positionZ.RawValue;
      // Integer division truncates toward zero. Positions just left of the grid therefore still
      // land in column 0 instead of going negative. Callers bounds-check the resulting index, not
      // the column.
      int px = (int)(x >> 16) / GridNodeSize;
      int pz = (int)(y >> 16) / GridNodeSize;

      // Row-major index: row pz times GridSizeX plus column px. A column outside 0..GridSizeX-1
      // wraps into a neighbouring row, not a negative index.
      return pz * GridSizeX + px;
    }

    /// <summary>
    /// Calculates the closest Grid position based on a world position
    /// </summary>
    /// <param name="positionX"></param>
    /// <param name="positionZ"></param>
    /// <param name="x"></param>
    /// <param name="z"></param>
    internal void CalculateNodeGridPosition(FP positionX, FP positionZ, out int x, out int z)
    {
      // Same centre-origin mapping as CalculateNodeGridIndex. It returns the column and row
      // separately, so callers can clamp each axis before combining them.
      long longX = (GridSizeX * GridNodeSize / 2 << 16) + positionX.RawValue;
      long longZ = (GridSizeY * GridNodeSize / 2 << 16) + positionZ.RawValue;
      x = (int)(longX >> 16) / GridNodeSize;
      z = (int)(longZ >> 16) / GridNodeSize;
    }

    /// <summary>
    /// Clamps a position to the outer bounds of the NavMesh grid.
    /// </summary>
    /// <param name="position"></param>
    public void ClampToGrid(ref FPVector2 position)
    {
      // The mesh spans -extent/2..+extent/2 on each axis around the origin. WorldOffset is not
      // applied here, unlike in Raycast2D and MovePositionIntoNavmesh.
      FPVector2 navMeshMax = new FPVector2(GridSizeX * GridNodeSize / 2, GridSizeY * GridNodeSize / 2);
      FPVector2 navMeshMin = -navMeshMax;

      position = FPVector2.Clamp(position, navMeshMin, navMeshMax);
    }

    /// <summary>
    /// Clamps a position to the outer bounds of the NavMesh grid.
    /// </summary>
    /// <param name="position"></param>
    public void ClampToGrid(ref FPVector3 position)
    {
      FPVector2 navMeshMax = new FPVector2(GridSizeX * GridNodeSize / 2, GridSizeY * GridNodeSize / 2);
      FPVector2 navMeshMin = -navMeshMax;

      // Only X and Z are clamped; Y (height) is left untouched. The 2D bounds' Y holds the Z
      // range.
      position.X = FPMath.Clamp(position.X, navMeshMin.X, navMeshMax.X);
      position.Z = FPMath.Clamp(position.Z, navMeshMin.Y, navMeshMax.Y);
    }

    /// <summary>
    /// Solves the plane equation n·p = n·v0 for p.Y, all in 16.16 raw fixed point. Each product is
    /// rounded by adding 32768 (half of 1&lt;&lt;16) before shifting right by 16.
    /// </summary>
    public static long GetHeightAtTriangleRaw(FPVector3 p, FPVector3 normal, FPVector3 v0)
    {
      long constant = (normal.X.RawValue * v0.X.RawValue + 32768 >> 16)
                      + (normal.Y.RawValue * v0.Y.RawValue + 32768 >> 16)
                      + (normal.Z.RawValue * v0.Z.RawValue + 32768 >> 16);

      // A plane with a zero Y normal is vertical and has no single height. The input height is
      // returned unchanged, which also avoids dividing by zero.
      if (normal.Y.RawValue == 0)
      {
        return p.Y.RawValue;
      }

      return (constant
            - (normal.X.RawValue * p.X.RawValue + 32768 >> 16)
            - (normal.Z.RawValue * p.Z.RawValue + 32768 >> 16) << 16) / normal.Y.RawValue;
    }

    /// <summary>
    /// Queries the closest triangle to a position.
    /// </summary>
    /// <param name="frame">The frame instance.</param>
    /// <param name="sourcePosition">The position to search from.</param>
    /// <param name="radius">The search radius, if positive it will search further than just triangles projected to the XZ plane.</param>
    /// <param name="regionMask">The region filter, triangles are only checked if they are part of the regionMask.</param>
    /// <param name="triangle">If a closest triangle was found it is stored in this variable.</param>
    /// <param name="closestPosition">If a closest triangle was found the closest position on that triangle to the sourcePosition is stored in this variable.</param>
    /// <returns><code>true</code> if a triangle within range is found; <code>false</code> if no triangle is found within range.</returns>
    public bool FindClosestTriangle(FrameThreadSafe frame, FPVector3 sourcePosition, FP radius, NavMeshRegionMask regionMask, out int triangle, out FPVector3 closestPosition)
    {
      // The mailbox buffer is per thread and sized for this mesh. It must be allocated before the
      // search, or the thread-local Mailbox may not fit this mesh's triangle count.
      var threadLocal = Navigation.GetThreadLocal(frame);
      threadLocal.AllocateMailboxBuffer(this);
      return FindClosestTriangle(sourcePosition, radius, regionMask, out triangle, out closestPosition, threadLocal.Mailbox);
    }

    /// <summary>
    /// Queries the closest triangle to a position.
    /// </summary>
    /// <param name="frame">The frame instance.</param>
    /// <param name="sourcePosition">The position to search from.</param>
    /// <param name="radius">The search radius, if positive it will search further than just triangles projected to the XZ plane.</param>
    /// <param name="regionMask">The region filter, triangles are only checked if they are part of the regionMask.</param>
    /// <param name="triangle">If a closest triangle was found it is stored in this variable.</param>
    /// <param name="closestPosition">If a closest triangle was found the closest position on that triangle to the sourcePosition is stored in this variable.</param>
    /// <returns><code>true</code> if a triangle within range is found; <code>false</code> if no triangle is found within range.</returns>
    public bool FindClosestTriangle(Core.FrameBase frame, FPVector3 sourcePosition, FP radius, NavMeshRegionMask regionMask, out int triangle, out FPVector3 closestPosition)
    {
      var threadLocal = Navigation.GetThreadLocal((FrameThreadSafe)frame);
      threadLocal.AllocateMailboxBuffer(this);
      return FindClosestTriangle(sourcePosition, radius, regionMask, out triangle, out closestPosition, threadLocal.Mailbox);
    }

    /// <summary>
    /// Queries the closest triangle to a position.
    /// </summary>
    /// <param name="sourcePosition">The position to search from.</param>
    /// <param name="radius">The search radius, if positive it will search further than just triangles projected to the XZ plane.</param>
    /// <param name="regionMask">The region filter, triangles are only checked if they are part of the regionMask.</param>
    /// <param name="triangle">If a closest triangle was found it is stored in this variable.</param>
    /// <param name="closestPosition">If a closest triangle was found the closest position on that triangle to the sourcePosition is stored in this variable.</param>
    /// <param name="mailbox">A buffer that allows to prevent checking a single triangle multiple times in one search operation. Not supported on the client.</param>
    /// <returns><code>true</code> if a triangle within range is found; <code>false</code> if no triangle is found within range.</returns>
    public bool FindClosestTriangle(FPVector3 sourcePosition, FP radius, NavMeshRegionMask regionMask, out int triangle, out FPVector3 closestPosition, MailboxSet8 mailbox = null)
    {
      // barycentric is only a scratch output of ClosestDistanceToTriangle; closestPoint receives
      // the closest point.
      FPVector3 barycentric = default;
      FPVector3 closestPoint = default;
      triangle = -1;
      closestPosition = default;
      mailbox?.StartSearch();
      // closestDistance tracks the best 3D distance found and closestHeightDelta the best vertical
      // gap. Both start at the maximum so any hit replaces them, and a containing triangle sets
      // closestDistance to 0 so later outside candidates cannot beat it.
      long closestDistance = FP.UseableMax.RawValue;
      long closestHeightDelta = FP.UseableMax.RawValue;

      // Get grid position for the source position and calculate number of maximum rings we need to iterate
      CalculateNodeGridPosition(sourcePosition.X, sourcePosition.Z, out int center_x, out int center_y);
      // The centre is clamped so a source outside the grid still searches from the nearest edge
      // cells.
      center_x = FPMath.Clamp(center_x, 0, GridSizeX - 1);
      center_y = FPMath.Clamp(center_y, 0, GridSizeY - 1);
      // The ring count is radius divided by half a cell size, rounded. Example: radius 3 with
      // GridNodeSize 4 gives 3 / 2 = 1.5, which rounds to 2 rings. A radius of 0 searches only the
      // centre cell. Computed as 2 * radius / GridNodeSize, so a node size of 1 (half of it is not
      // an integer) works too.
      int maxRings = FPMath.RoundToInt(FP.FromRaw((radius.RawValue << 1) / GridNodeSize));

      // Iterate search rings up to the maximum ring
      for (int ring = 0; ring <= maxRings; ++ring)
      {
        // Go through all cells in the ring
        for (int y = -ring; y <= ring; ++y)
        {
          // Only the perimeter of each ring is visited, because the inner cells were covered by
          // smaller rings.
          for (int x = -ring; x <= ring; ++x)
          {
            // Skip cells in the middle
            if (Math.Abs(x) != ring && Math.Abs(y) != ring)
              continue;

            // Check validity of grid cell
            if (center_x + x < 0 || center_x + x > GridSizeX - 1 || center_y + y < 0 || center_y + y > GridSizeY - 1)
              continue;
            // Triangles can span several cells, which is why the mailbox check below prevents
            // evaluating the same one twice.
            int gridIndex = center_x + x + (center_y + y) * GridSizeX;

            // Go through all nodes in the grid
            if (TrianglesGrid[gridIndex].Triangles == null)
              continue;
            for (int nodeIndex = 0; nodeIndex < TrianglesGrid[gridIndex].Triangles.Length; ++nodeIndex)
            {
              int triangleIndex = TrianglesGrid[gridIndex].Triangles[nodeIndex];

              // Was already checked
              if (mailbox != null && mailbox.AlreadyChecked(triangleIndex))
                continue;

              // Check region mask subset
              if (!Triangles[triangleIndex].Regions.IsSubset(regionMask)) 
                continue;

              FPVector3 v0 = Vertices[Triangles[triangleIndex].Vertex0].Point;
              FPVector3 v1 = Vertices[Triangles[triangleIndex].Vertex1].Point;
              FPVector3 v2 = Vertices[Triangles[triangleIndex].Vertex2].Point;

              // Fast inclusive check, only works if there is zero movement, should be run first to exit fast
              if (FPCollision.TriangleContainsPointInclusive(sourcePosition, v0, v1, v2))
              {
                long newHeight = GetHeightAtTriangleRaw(sourcePosition, Triangles[triangleIndex].Normal, v0);
                long dy = Math.Abs(sourcePosition.Y.RawValue - newHeight);
                // With radius 0 any containing triangle is accepted, keeping the one vertically
                // closest. With a positive radius, the height gap must also be within radius. This
                // lets stacked floors be told apart.
                if ((radius.RawValue == 0 && dy < closestHeightDelta) || (dy <= radius.RawValue && dy < closestHeightDelta))
                {
                  triangle = triangleIndex;
                  // A containing triangle counts as distance zero. Any non-containing candidate
                  // found later can no longer replace it.
                  closestDistance = 0;
                  closestHeightDelta = dy;
                  closestPosition = sourcePosition;
                  closestPosition.Y.RawValue = newHeight;
                }
              }
              else if (radius.RawValue > 0)
              {
                // The distance is measured in 3D to the triangle, and only when a radius is given.
                // With radius 0 only containing triangles are found.
                FP dist = FPCollision.ClosestDistanceToTriangle(sourcePosition, v0, v1, v2, ref closestPoint, ref barycentric);
                if (dist.RawValue < closestDistance)
                {
                  triangle = triangleIndex;
                  closestDistance = dist.RawValue;
                  closestPosition = closestPoint;
                }
              }
            }
          }
        }
      }
      return triangle != -1;
    }

    /// <summary>
    /// Finds the best triangle that matches the given query similar to Unity's navmesh RayCast
    /// https://docs.unity3d.com/ScriptReference/AI.NavMesh.Raycast.html
    /// </summary>
    /// <param name="position">The 3D position to inspect</param>
    /// <param name="regionMask">The region filter, triangles are only checked if they are part of the regionMask</param>
    /// <param name="inclusive">If true, then the edges of the triangle will also be calculated</param>
    /// <returns>The best found triangle or -1 if not found</returns>
    public int FindTriangle2D(FPVector3 position, NavMeshRegionMask regionMask, bool inclusive = false)
    {
      // Calculate the grid position for the given position
      int gridIndex = CalculateNodeGridIndex(position.X, position.Z);
      // Positions off the grid produce out-of-range or wrapped indices. Only the array bounds are
      // checked here, so columns outside the grid can alias into neighbouring rows.
      if (gridIndex >= 0 && gridIndex < TrianglesGrid.Length)
      {
        // Only the single cell under the position is searched, so no triangle from an adjacent
        // cell is found.
        int[] triangles = TrianglesGrid[gridIndex].Triangles;

        // Return early, there is no info in this grid
        if (triangles == null)
          return -1;


        // In this cell we have information about the triangles in it
        for (int i = 0; i < triangles.Length; ++i)
        {
          int triangleIndex = triangles[i];

          if (!Triangles[triangleIndex].Regions.IsSubset(regionMask))
            continue;

          // Doesnt matter generally if we use inclusive or exclusive for this
          if (inclusive)
          {
            if (FPCollision.TriangleContainsPointInclusive(position, Vertices[Triangles[triangleIndex].Vertex0].Point,
              Vertices[Triangles[triangleIndex].Vertex1].Point, Vertices[Triangles[triangleIndex].Vertex2].Point))
                return triangleIndex;
          }
          else
          {
            if (FPCollision.TriangleContainsPointExclusive(position, Vertices[Triangles[triangleIndex].Vertex0].Point,
              Vertices[Triangles[triangleIndex].Vertex1].Point, Vertices[Triangles[triangleIndex].Vertex2].Point))
              return triangleIndex;
          }
            
        }
      }

      return -1;
    }

    /// <summary>
    /// Returns the first region-matching triangle registered in the cell's centre grid, not the
    /// geometrically closest one. The centre grid's Triangles is read without a null check, so each
    /// cell is expected to hold an array.
    /// </summary>
    public int FindClosestTriangleFast(FPVector3 position, NavMeshRegionMask regionMask)
    {
      // Calculate the grid position for the given position
      int gridIndex = CalculateNodeGridIndex(position.X, position.Z);
      if (gridIndex >= 0 && gridIndex < TrianglesCenterGrid.Length)
      {
        // In this cell we have information about the triangles in it
        for (int i = 0; i < TrianglesCenterGrid[gridIndex].Triangles.Length; ++i)
        {
          int triangleIndex = TrianglesCenterGrid[gridIndex].Triangles[i];

          // Skip triangles that are not part of the regionflags
          NavMeshRegionMask mask = Triangles[triangleIndex].Regions;
          if (!mask.IsSubset(regionMask))
            continue;

          return triangleIndex;
        }
      }
      return -1;
    }

    /// <summary>
    /// Evaluates a random point on a triangle for fast-succeeding random inside navmesh queries.
    /// </summary>
    /// <param name="triangle">The triangle to evaluate the point on.</param>
    /// <param name="rngSession">The rgn session to query RNG from.</param>
    /// <param name="result">The result position (always valid).</param>
    /// <returns>Returns true on success.</returns>
    public unsafe bool FindRandomPointOnTriangle(int triangle, RNGSession* rngSession, out FPVector3 result)
    {
      // An out-of-range index yields false with the origin as result, rather than throwing.
      if (triangle < 0 || triangle >= Triangles.Length)
      {
        result = FPVector3.Zero;
        return false;
      }

      FP a = (*rngSession).Next();
      FP b = (*rngSession).Next();

      // Two uniform numbers give a point in the parallelogram spanned by two triangle edges.
      // Reflecting pairs whose sum is at least 1 folds the far half back, so the point is uniform
      // over the triangle. Example: a 0.7 and b 0.6 become 0.3 and 0.4.
      if (a + b >= FP._1)
      {
        a = FP._1 - a;
        b = FP._1 - b;
      }

      result = Vertices[Triangles[triangle].Vertex0].Point + a * (Vertices[Triangles[triangle].Vertex1].Point - Vertices[Triangles[triangle].Vertex0].Point) + b * (Vertices[Triangles[triangle].Vertex2].Point - Vertices[Triangles[triangle].Vertex0].Point);

      return true;
    }

    /// <summary>
    /// Evaluates a random point on the navmesh.
    /// </summary>
    /// <param name="position">The querie's position.</param>
    /// <param name="radius">The querie's radius.</param>
    /// <param name="rngSession">The rgn session to query RNG from.</param>
    /// <param name="regionMask">The region filter.</param>
    /// <param name="result">The result position (always valid).</param>
    /// <returns>Returns true of a random point was found ot on the navmesh itself, false if the closest point on the navmesh was selected.</returns>
    public unsafe bool FindRandomPointOnNavmesh(FPVector3 position, FP radius, RNGSession* rngSession, NavMeshRegionMask regionMask, out FPVector3 result)
    {
      // Multiplying a [0,1) random number by Pi and shifting by 15 instead of 16 doubles the
      // result, giving an angle in [0, 2π).
      FP r = FP.FromRaw((*rngSession).Next().RawValue * FP.Pi.RawValue + 32768 >> 15);
      // The distance is radius times sqrt(random). The square root spreads samples evenly over the
      // disc's area instead of clustering them at the centre.
      long distance = radius.RawValue * FPMath.SqrtRaw((*rngSession).Next().RawValue) + 32768 >> 16;

      FPVector3 v = default;
      v.X.RawValue = position.X.RawValue + (FPMath.Cos(r).RawValue * distance + 32768 >> 16);
      v.Y.RawValue = position.Y.RawValue;
      v.Z.RawValue = position.Z.RawValue + (FPMath.Sin(r).RawValue * distance + 32768 >> 16);

      int closestTriangle;
      FPVector3 closestPointOn;

      // The remaining radius allows snapping to a triangle only within the original circle.
      // Example: radius 5 with a sampled distance of 3 searches 2 more meters. The Y of the sample
      // is the query's height, so the vertical tolerance is that same remaining radius.
      if (FindClosestTriangle(v, FP.FromRaw(Math.Max(radius.RawValue - distance, 0)), regionMask, out closestTriangle, out closestPointOn))
      {
        result.X.RawValue = closestPointOn.X.RawValue;
        result.Y.RawValue = closestPointOn.Y.RawValue;
        result.Z.RawValue = closestPointOn.Z.RawValue;

        return true;
      }

      result.X.RawValue = 0;
      result.Y.RawValue = 0;
      result.Z.RawValue = 0;

      return false;
    }

    /// <summary>
    /// Test if a specific border is currently active (was not deactivated via a regional update).
    /// </summary>
    /// <param name="borderIndex"></param>
    /// <param name="regionMask"></param>
    /// <returns></returns>
    public bool IsBorderActive(int borderIndex, NavMeshRegionMask regionMask)
    {
      // The XOR makes a border active when exactly one of its two sides is passable for the mask.
      // If both sides are enabled, the edge is interior; if neither is, it is not reachable.
      return (Borders[borderIndex].Regions.HasValidRegions && Borders[borderIndex].Regions.IsSubset(regionMask)) ^
        (Borders[borderIndex].RegionsOffmesh.HasValidRegions && Borders[borderIndex].RegionsOffmesh.IsSubset(regionMask));
    }

    /// <summary>
    /// Tests if position is on the NavMesh.
    /// </summary>
    /// <param name="position">The position to be tested.</param>
    /// <param name="regionMask">The regions which are permitted for this test</param>
    /// <returns></returns>
    public bool Contains(FPVector3 position, NavMeshRegionMask regionMask, bool inclusive = false)
    {
      var triangle = FindTriangle2D(position, regionMask, inclusive);
      return triangle >= 0;
    }

    internal bool LineOfSight(FPVector3 positionStart, FPVector3 positionDestination, NavMeshRegionMask regionMask,
      int triangleStart = -1, int triangleDestination = -1, bool considerCost = false)
    {
      // Check if nulls vector, return true as fast as possilbe otherwise.
      if (positionStart.X.RawValue == positionDestination.X.RawValue && positionStart.Y.RawValue == positionDestination.Y.RawValue && positionStart.Z.RawValue == positionDestination.Z.RawValue)
        return true;
      
      FPVector3 closestPosition;

      // If no triangles defined, try to find them
      if (triangleStart < 0 && !FindClosestTriangle(positionStart, FP._0, regionMask, out triangleStart, out closestPosition))
      {
        return false;
      }

      if (triangleDestination < 0 && !FindClosestTriangle(positionDestination, FP._0, regionMask, out triangleDestination, out closestPosition))
      {
        return false;
      }

      // Cost is only compared when considerCost is set. Walking into a triangle of a different
      // cost then counts as blocked.
      long startingCost = Triangles[triangleStart].Cost.RawValue;
      int triangleIndex = triangleStart;
      int lastTriangleIndex = -1;
      // This caps the walk at 1000 triangle steps, in case portal tests bounce between triangles.
      var safeguard = 1000;
      while (triangleIndex != triangleDestination)
      {
        bool foundNextTriangle = false;
        for (int i = 0; i < Triangles[triangleIndex].Neighbors.Length; ++i)
        {
          NavMeshPortal portal = Triangles[triangleIndex].Neighbors[i];

          // Check the region of the neighbor triangle, if skipped
          if (!Triangles[portal.Neighbor].Regions.IsSubset(regionMask))
            continue;

          // Check if the found neighbor has the same cost (optionally)
          if (considerCost && Triangles[portal.Neighbor].Cost.RawValue != startingCost)
            continue;

          // Skip last triangle if it is the currently evaluated triangle
          if (portal.Neighbor == lastTriangleIndex)
            continue;

          // If we hit the triangleDestination index, we are done
          if ((
               positionDestination.X.RawValue == Vertices[portal.LeftVertex].Point.X.RawValue
            && positionDestination.Y.RawValue == Vertices[portal.LeftVertex].Point.Y.RawValue
            && positionDestination.Z.RawValue == Vertices[portal.LeftVertex].Point.Z.RawValue)
            || 
              (positionDestination.X.RawValue == Vertices[portal.RightVertex].Point.X.RawValue
            && positionDestination.Y.RawValue == Vertices[portal.RightVertex].Point.Y.RawValue
            && positionDestination.Z.RawValue == Vertices[portal.RightVertex].Point.Z.RawValue)
          )  
          {
            return true;
          }

          long areaL = Navigation.PathFinder.CalculateTriangleArea(ref positionStart, ref Vertices[portal.LeftVertex].Point, ref positionDestination);
          long areaR = Navigation.PathFinder.CalculateTriangleArea(ref positionStart, ref Vertices[portal.RightVertex].Point, ref positionDestination);

          // ccw check inclusive
          if (areaL >= 0 && areaR <= 0)
          {
            lastTriangleIndex = triangleIndex;
            triangleIndex = portal.Neighbor;
            foundNextTriangle = true;
            break;
          }
        }

        // If no neighbor was found that  is a direct LoS from current triangle to the target pos, no LoS
        if (!foundNextTriangle)
          return false;
        
        
        // Fail safe
        if (--safeguard <= 0)
        {
          Log.WarnNavigation($"Triggered safeguard to prevent infinite loop inside NavMesh.LineOfSight() checking " +
            $"start:{positionStart} dest:{positionDestination} triangleStart:{triangleStart} triangleDest:{triangleDestination}");
          return false;
        }
      }

      // Triangle destination ref found --> line of sight
      return true;
    }

    //Only casts up to borders
    internal bool Raycast2D(FPVector2 origin, FPVector2 direction, FP distance, NavMeshRegionMask regionMask, 
      MailboxSet8 mailbox, out FPVector2 hit, out Int32 borderIndex)
    {
      hit.X.RawValue = 0;
      hit.Y.RawValue = 0;
      borderIndex = -1;
      mailbox?.StartSearch();

      FPVector2 end;
      // The end point is origin + direction * distance in 16.16 raw with rounding. The direction
      // is not normalised here, so the cast length scales with its magnitude.
      end.X.RawValue = origin.X.RawValue + (direction.X.RawValue * distance.RawValue + 32768 >> 16);
      end.Y.RawValue = origin.Y.RawValue + (direction.Y.RawValue * distance.RawValue + 32768 >> 16);

      FPVector2 originLocal;
      // Grid cells are indexed from WorldOffset, not the centre as CalculateNodeGridIndex does.
      // Here cell 0 begins at the offset.
      originLocal.X.RawValue = -WorldOffset.X.RawValue + origin.X.RawValue;
      originLocal.Y.RawValue = -WorldOffset.Y.RawValue + origin.Y.RawValue;
      FPVector2 endLocal;
      endLocal.X.RawValue = -WorldOffset.X.RawValue + end.X.RawValue;
      endLocal.Y.RawValue = -WorldOffset.Y.RawValue + end.Y.RawValue;

      int gx1 = (int)(originLocal.X.RawValue / GridNodeSize >> 16);
      int gz1 = (int)(originLocal.Y.RawValue / GridNodeSize >> 16);
      int gx2 = (int)(endLocal.X.RawValue / GridNodeSize >> 16);
      int gz2 = (int)(endLocal.Y.RawValue / GridNodeSize >> 16);
      // Every cell in the bounding box of the segment is scanned, clamped to the grid. Long
      // diagonal rays therefore visit many cells the line never touches.
      int minX = Math.Max(Math.Min(gx1, gx2), 0);
      int maxX = Math.Min(Math.Max(gx1, gx2), GridSizeX - 1);
      int minZ = Math.Max(Math.Min(gz1, gz2), 0);
      int maxZ = Math.Min(Math.Max(gz1, gz2), GridSizeY - 1);

      long x0 = 0;
      long y0 = 0;
      long distance0Sqr = FP.UseableMax.RawValue;
      int rayHitBorderIndex = 0;

      FPVector2 v0, v1;
      FP t = default;
      for (int cy = minZ; cy <= maxZ; cy++)
      {
        for (int cx = minX; cx <= maxX; cx++)
        {
          int gridIdx = cy * GridSizeX + cx;
          var cell = BorderGrid[gridIdx];
          if (cell.Borders == null)
            continue;

          for (int i = 0; i < cell.Borders.Length; ++i)
          {
            var borderIdx = cell.Borders[i];

            if (mailbox != null && mailbox.AlreadyChecked(borderIdx))
              continue;

            // Check region settings if active or not
            if (!IsBorderActive(borderIdx, regionMask))
              continue;

            var border = Borders[borderIdx];
            var v0Data = Vertices[border.V0];
            var v1Data = Vertices[border.V1];
            v0.X.RawValue = v0Data.Point.X.RawValue;
            // Borders are 3D, so their Z becomes the 2D Y for the intersection test.
            v0.Y.RawValue = v0Data.Point.Z.RawValue;
            v1.X.RawValue = v1Data.Point.X.RawValue;
            v1.Y.RawValue = v1Data.Point.Z.RawValue;

            if (FPCollision.LineIntersectsLine(origin, end, v0, v1, out hit, out t))
            {
              long distX = hit.X.RawValue - origin.X.RawValue;
              long distY = hit.Y.RawValue - origin.Y.RawValue;
              // Squared distances are kept in 16.16 raw. Comparing squares avoids a square root.
              long distSqr = (distX * distX + 32768 >> 16) + (distY * distY + 32768 >> 16);
              if (distSqr < distance0Sqr)
              {
                distance0Sqr = distSqr;
                x0 = hit.X.RawValue;
                y0 = hit.Y.RawValue;
                rayHitBorderIndex = borderIdx;
              }
            }
          }
        }
      }

      // Intersections past the requested distance are discarded. LineIntersectsLine on the full
      // segment should already bound this, so it acts as a second limit.
      long maxDistanceSqr = distance.RawValue * distance.RawValue + 32768 >> 16;
      if (distance0Sqr < FP.UseableMax.RawValue
       && distance0Sqr < maxDistanceSqr)
      {
        // hit is overwritten by every intersection test. The best result is restored here, and on
        // a miss hit is left at the last tested intersection, not zero.
        hit.X.RawValue = x0;
        hit.Y.RawValue = y0;
        borderIndex = rayHitBorderIndex;
        return true;
      }
      return false;
    }
    

    public FPVector2 MovePositionIntoNavmesh(Core.FrameBase frame, FPVector2 position, FPVector2 newPosition, FP correction, NavMeshRegionMask regionMask)
    {
      var threadLocal = Navigation.GetThreadLocal((FrameThreadSafe)frame);
      threadLocal.AllocateMailboxBuffer(this);
      return MovePositionIntoNavmesh(position, newPosition, correction, regionMask, threadLocal.Mailbox);
    }
    
    public FPVector2 MovePositionIntoNavmesh(FrameThreadSafe frame, FPVector2 position, FPVector2 newPosition, FP correction, NavMeshRegionMask regionMask)
    {
      var threadLocal = Navigation.GetThreadLocal(frame);
      threadLocal.AllocateMailboxBuffer(this);
      return MovePositionIntoNavmesh(position, newPosition, correction, regionMask, threadLocal.Mailbox);
    }

    internal FPVector2 MovePositionIntoNavmesh(FPVector2 position, FPVector2 newPosition, FP correction, NavMeshRegionMask regionMask, MailboxSet8 mailbox) 
    {
      FPVector2 v0, v1, closestPoint;

      long x1 = position.X.RawValue;
      long z1 = position.Y.RawValue;
      long x2 = newPosition.X.RawValue;
      long z2 = newPosition.Y.RawValue;

      // grid bounds
      long maxx = -WorldOffset.X.RawValue + Math.Max(x1, x2);
      long minx = -WorldOffset.X.RawValue + Math.Min(x1, x2);
      long maxz = -WorldOffset.Y.RawValue + Math.Max(z1, z2);
      long minz = -WorldOffset.Y.RawValue + Math.Min(z1, z2);

      // to grid space
      maxx = (maxx >> 16) / GridNodeSize;
      if (maxx >= GridSizeX) maxx = GridSizeX - 1;
      minx = (minx >> 16) / GridNodeSize;
      if (minx < 0) minx = 0;
      maxz = (maxz >> 16) / GridNodeSize;
      if (maxz >= GridSizeY) maxz = GridSizeY - 1;
      minz = (minz >> 16) / GridNodeSize;
      if (minz < 0) minz = 0;

      // search
      bool found = false;
      bool computedContains = false;
      bool notContained = false;
      long closestDx = 0;
      long closestDy = 0;
      long closestDistSq = FP.UseableMax.RawValue;

      mailbox?.StartSearch();

      for (long x = minx; x <= maxx; x++)
      {
        for (long z = minz; z <= maxz; z++)
        {
          long gridIdx = x + z * GridSizeX;
          // Border cells are read without a null check here, unlike Raycast2D, so every border
          // grid cell is expected to hold an array.
          for (int i = 0; i < BorderGrid[gridIdx].Borders.Length; ++i)
          {

            var borderIdx = BorderGrid[gridIdx].Borders[i];

            if (mailbox != null && mailbox.AlreadyChecked(borderIdx))
              continue;

            // Check region settings if active or not
            if (!IsBorderActive(borderIdx, regionMask))
              continue;

            var border = Borders[borderIdx];
            var v0Data = Vertices[border.V0];
            var v1Data = Vertices[border.V1];
            v0.X.RawValue = v0Data.Point.X.RawValue;
            v0.Y.RawValue = v0Data.Point.Z.RawValue;
            v1.X.RawValue = v1Data.Point.X.RawValue;
            v1.Y.RawValue = v1Data.Point.Z.RawValue;

            // We can skip this, if the new position is contained inside the navmesh
            if (!computedContains)
            {
              // XOY lifts the 2D point to 3D with Y = 0 as the height. Containment is decided
              // purely in 2D.
              notContained = !Contains(newPosition.XOY, regionMask);
              computedContains = true;
            }

            if (notContained)
            {
              // The point is pushed to the nearest active border point, which is not necessarily
              // the border that was crossed.
              closestPoint = FPCollision.ClosestPointOnSegment(newPosition, v0, v1);
              long dx = closestPoint.X.RawValue - newPosition.X.RawValue;
              long dy = closestPoint.Y.RawValue - newPosition.Y.RawValue;
              long distSq = ((dx * dx + 32768) >> 16) + ((dy * dy + 32768) >> 16);
              if (distSq < closestDistSq)
              {
                found = true;
                closestDistSq = distSq;
                closestDx = dx;
                closestDy = dy;
              }
            }
          }
        }
      }

      if (!found)
      {
        return newPosition;
      }

      FPVector2 result;
      result.X.RawValue = newPosition.X.RawValue + closestDx;
      result.Y.RawValue = newPosition.Y.RawValue + closestDy;

      // Correction below 1 moves only part of the way back. Example: 0.5 leaves the agent halfway
      // between its new position and the border. Values of 1 or more snap fully.
      if (correction < FP._1)
      {
        return FPVector2.Lerp(newPosition, result, correction);
      }

      return result;
    }

    /// <summary>
    /// Serializes the NavMesh.
    /// </summary>
    /// <param name="stream"></param>
    /// <param name="write">True, if writing</param>
    public void Serialize(ByteStream stream, bool write)
    {
      // 1) Set type
      byte type = (byte)SerializeType;
      // The type byte is always written or read first, but SerializeType itself is not overwritten
      // on read. The switch uses the asset's configured type.
      stream.Serialize(write, type);

      switch (SerializeType)
      {
        case NavMeshSerializeType.AutomaticHashed:
        case NavMeshSerializeType.FullData:
          SerializeFull(stream, write);
          break;
        case NavMeshSerializeType.BakeDataOnly:
          // This is working a little different than the others.
          // Because the NavMesh itself must be baked again to be available for runtime queries.
          // Therefor we just serialize the BakeData and then correctly trigger the baking step again.

          BakeData.Serialize(stream, write);
          if (!write)
          {
            // Loading bake data alone leaves the runtime arrays empty, so baking must run again
            // after reading for queries to work.
            NavMeshBaker.BakeIntoExistingNavMesh(BakeData, this, null);
          }

          break;
        default:
          break;
      }
    }

    /// <summary>
    /// The order must match between writing and reading, because the stream has no field tags.
    /// </summary>
    private void SerializeFull(ByteStream stream, bool write)
    {
      SerializeVertices(stream, write);
      SerializeTriangles(stream, write);
      SerializeTrianglesGrid(stream, write);
      SerializeTriangleCenterGrid(stream, write);
      SerializeBorders(stream, write);
      SerializeBorderGrid(stream, write);
      SerializeLinks(stream, write);
    }

    private void SerializeTriangles(ByteStream stream, bool write)
    {
      Triangles = stream.SerializeArrayLength(write, Triangles);
      if (Triangles != null)
      {
        for (int i = 0; i < Triangles.Length; ++i)
        {
          Triangles[i].Serialize(stream, write, this);
        }
      }
    }

    private void SerializeLinks(ByteStream stream, bool write)
    {
      Links = stream.SerializeArrayLength(write, Links);
      if (Links != null)
      {
        // Link indices appear to be stored as shorts. This asserts that the count fits, checked on
        // both read and write.
        Assert.Always(Links.Length <= short.MaxValue, Links.Length);
        for (int i = 0; i < Links.Length; ++i)
        {
          Links[i].Serialize(stream, write);
        }
      }
    }

    private void SerializeBorders(ByteStream stream, bool write)
    {
      Borders = stream.SerializeArrayLength(write, Borders);
      if (Borders != null)
      {
        for (int i = 0; i < Borders.Length; ++i)
        {
          Borders[i].Serialize(stream, write, this);
        }
      }
    }
    private void SerializeTriangleCenterGrid(ByteStream stream, bool write)
    {
      TrianglesCenterGrid = stream.SerializeArrayLength(write, TrianglesCenterGrid);
      if (TrianglesCenterGrid != null)
      {
        for (int i = 0; i < TrianglesCenterGrid.Length; ++i)
        {
          TrianglesCenterGrid[i].Serialize(stream, write);
        }
      }
    }
    private void SerializeBorderGrid(ByteStream stream, bool write)
    {
      BorderGrid = stream.SerializeArrayLength(write, BorderGrid);
      if (BorderGrid != null)
      {
        for (int i = 0; i < BorderGrid.Length; ++i)
        {
          BorderGrid[i].Serialize(stream, write);
        }
      }
    }

    private void SerializeVertices(ByteStream stream, bool write)
    {
      Vertices = stream.SerializeArrayLength(write, Vertices);
      if (Vertices != null)
      {
        for (int i = 0; i < Vertices.Length; ++i)
        {
          Vertices[i].Serialize(stream, write);
        }
      }
    }

    private void SerializeTrianglesGrid(ByteStream stream, bool write)
    {
      TrianglesGrid = stream.SerializeArrayLength(write, TrianglesGrid);
      if (TrianglesGrid != null)
      {
        for (int i = 0; i < TrianglesGrid.Length; ++i)
        {
          TrianglesGrid[i].Serialize(stream, write);
        }
      }
    }
  }
}
