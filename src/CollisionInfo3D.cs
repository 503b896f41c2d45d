namespace Quantum
{
  using System;
  using System.Runtime.CompilerServices;
  using Physics3D;
  using Photon.Deterministic;

  /// <summary>
  /// Information about a 3D collision
  /// </summary>
  public unsafe struct CollisionInfo3D
  {
    private Map                      _map;
    private TriangleMesh             _sceneMesh;
    private Boolean                  _isStatic;
    private Boolean                  _isMesh;
    private Boolean                  _isInverse;
    /// <summary>
    /// Root manifold for the pair; for mesh collisions its NextInMesh links into the triangle
    /// manifold array.
    /// </summary>
    private CollisionManifold3D*     _manifold;
    private Entry3D*                 _entryA;
    private Entry3D*                 _entryB;

    /// <summary>
    /// Iterator for the collision contacts points. Contact points can only be iterated once per-frame. Use <see cref="ContactPointIterator3D.ResetIterator" /> to reset the iterator.
    /// </summary>
    public ContactPointIterator3D ContactPoints;

    /// <summary>
    /// Iterator for the mesh triangles collided with. Triangles can only be iterated once per-frame. Use <see cref="TriangleCollisionIterator.ResetIterator" /> to reset the iterator.
    /// </summary>
    public TriangleCollisionIterator MeshTriangleCollisions;

    internal CollisionInfo3D(CollisionManifold3D* manifold, Entry3D* entryA, Entry3D* entryB, TriangleMesh sceneMesh = null, Map map = null, Boolean isStatic = false, Boolean invertedEntries = false, Boolean isMesh = false, CollisionManifold3D* triManifolds = null)
    {
      // Entry A and B must match the manifold's own order, because the inverse flag swaps roles
      // relative to that order.
      Assert.Check(entryA->Index == manifold->EntryIndexA, entryA->Index, manifold->EntryIndexA);
      Assert.Check(entryB->Index == manifold->EntryIndexB, entryB->Index, manifold->EntryIndexB);

      _sceneMesh = sceneMesh;
      _map = map;
      _manifold = manifold;
      _entryA = entryA;
      _entryB = entryB;
      _isStatic = isStatic;
      _isInverse = invertedEntries;
      _isMesh = isMesh;
      // Both iterators share the root manifold; the triangle iterator is left default for non-mesh
      // collisions, so its members must not be used then.
      ContactPoints = new ContactPointIterator3D(manifold, invertedEntries, isMesh, triManifolds);
      MeshTriangleCollisions = isMesh ? new TriangleCollisionIterator(_sceneMesh, manifold, triManifolds) : default(TriangleCollisionIterator);
    }

    /// <summary>
    /// A flag that tells the physics engine if collision should be ignored.
    /// <para /> You can only change this value in a <see cref="CollisionSystem3D.OnCollision" /> event.
    /// </summary>
    public Boolean IgnoreCollision { get => _manifold->Ignore; set => _manifold->Ignore = value; }

    /// <summary>
    /// Normal of the collision contact(s). Normalized.
    /// </summary>
    public FPVector3 ContactNormal => _isMesh  ? MeshTriangleCollisions.AverageNormal : _isInverse ? _manifold->Normal : -_manifold->Normal;

    /// <summary>
    /// Penetration of the collision.
    /// </summary>
    public FP Penetration => _isMesh ? MeshTriangleCollisions.AveragePenetration : _manifold->Penetration;

    /// <summary>
    /// If true this collision is with a static collider.
    /// </summary>
    public Boolean IsStatic => _isStatic;

    /// <summary>
    /// If true this collision is with a mesh collider
    /// </summary>
    public Boolean IsMeshCollision => _isMesh;

    /// <summary>
    /// The entity instigating the collision.
    /// </summary>
    public EntityRef Entity => _isInverse ? _entryB->Ref : _entryA->Ref;

    /// <summary>
    /// The <see cref="Shape3D.UserTag" /> of the shape used on the entity.
    /// </summary>
    public UInt16 EntityShapeUserTag => _isInverse ? _entryB->Shape->UserTag : _entryA->Shape->UserTag;

    /// <summary>
    /// The entity being collided with. Will be <see cref="EntityRef.None" /> for static colliders.
    /// </summary>
    public EntityRef Other => _isStatic ? EntityRef.None : _isInverse ? _entryA->Ref : _entryB->Ref;

    /// <summary>
    /// The <see cref="Shape3D.UserTag" /> of the shape used on the other entity.
    /// </summary>
    public UInt16 OtherShapeUserTag => _isStatic ? (UInt16)0 : _isInverse ? _entryA->Shape->UserTag : _entryB->Shape->UserTag;

    /// <summary>
    /// Information about the static collider (if it exists)
    /// </summary>
    public StaticColliderData StaticData =>
      !_entryB->IsDynamic  ? _map.StaticColliders3D[_entryB->StaticColliderIndex].StaticData :
      !_entryA->IsDynamic ? _map.StaticColliders3D[_entryA->StaticColliderIndex].StaticData : default;

    /// <summary>
    /// A struct for iterating over contact points.
    /// Iterator does not support nested iteration.
    /// </summary>
    public struct ContactPointIterator3D
    {
      private CollisionManifold3D*   _rootManifold;
      private CollisionManifold3D*   _currentManifold;
      private CollisionManifold3D*   _triManifolds;
      private Int32                 _currentContactIndex;
      private Boolean               _isMesh;
      private Boolean               _isInverse;

      internal ContactPointIterator3D(CollisionManifold3D* manifold, Boolean isInverse, Boolean isMesh, CollisionManifold3D* triManifolds)
      {
        _rootManifold = manifold;
        _currentManifold = manifold;
        _currentContactIndex = -1;
        _isInverse = isInverse;
        _isMesh = isMesh;
        _triManifolds = triManifolds;
        Assert.Check(_rootManifold != null);
        if (isMesh)
        {
          Assert.Check(_triManifolds != null);
          // An index of 0 in NextInMesh ends the chain, so a mesh root must point to at least one
          // triangle.
          Assert.Check(_rootManifold->NextInMesh != 0);
        }
      }

      /// <returns>Total number of contact points</returns>
      public Int32 Count
      {
          get
          {
            if (!_isMesh)
            {
              return _rootManifold->ContactPointsCount;
            }
            else
            {
              // Sums contacts across every triangle in the chain; the root manifold's own count is
              // not included for meshes.
              Int32 contactPointsCount = 0;
              var curTri = _triManifolds + _rootManifold->NextInMesh;
                contactPointsCount += curTri->ContactPointsCount;
                while (curTri->NextInMesh != 0)
                {
                  curTri = _triManifolds + curTri->NextInMesh;
                  contactPointsCount += curTri->ContactPointsCount;
                }

              return contactPointsCount;
            }
          }
      }

      /// <summary>
      /// Resets the iterator back to the beginning
      /// </summary>
      public void ResetIterator()
      {
        _currentManifold = _rootManifold;
        _currentContactIndex = -1;
      }

      /// <summary>
      /// Moves to the next contact point (world position); false once every point was returned.
      /// A mesh collision goes through the contact points of each triangle it touches.
      /// </summary>
      public Boolean Next(out FPVector3 contactPoint)
      {
        for (;;)
        {
          // the root manifold of a mesh collision has no points of its own
          if (_isMesh && _currentManifold == _rootManifold)
          {
            _currentManifold     = _triManifolds + _rootManifold->NextInMesh;
            _currentContactIndex = -1;
          }

          if (_currentContactIndex + 1 < _currentManifold->ContactPointsCount)
          {
            ++_currentContactIndex;
            contactPoint = CollisionManifold3D.GetContactPoint(_currentManifold, _currentContactIndex);
            return true;
          }

          if (_isMesh && _currentManifold->NextInMesh != 0)
          {
            _currentManifold     = _triManifolds + _currentManifold->NextInMesh;
            _currentContactIndex = -1;
            continue;
          }

          contactPoint = default;
          return false;
        }
      }
    }

    /// <summary>
    /// A struct for iterating over collisions with a mesh.
    /// Iterator does not support nesting.
    /// </summary>
    public struct TriangleCollisionIterator
    {
      private CollisionManifold3D*    _meshManifold;
      private CollisionManifold3D*    _triManifolds;
      private CollisionManifold3D*    _currentTri;
      private TriangleMesh           _sceneMesh;

      internal TriangleCollisionIterator(TriangleMesh sceneMesh, CollisionManifold3D* meshManifold, CollisionManifold3D* triManifolds)
      {
        _sceneMesh = sceneMesh;
        _meshManifold = meshManifold;
        _currentTri = meshManifold;
        _triManifolds = triManifolds;
        Assert.Check(_meshManifold != null);
        // The chain starts from the root, so the first Next moves to the first triangle rather
        // than skipping it.
        Assert.Check(_meshManifold->NextInMesh != 0);
        Assert.Check(_triManifolds != null);
      }

      /// <summary>
      /// Checks if another triangle collision exists and returns it
      /// </summary>
      /// <param name="current">The triangle collision</param>
      /// <returns>If there are any more collisions to enumerate</returns>
      public Boolean Next(out TriangleCollisionInfo current)
      {
        Assert.Check(_triManifolds != null);

        // Zero marks the end of the triangle chain; current is defaulted so callers must check the
        // return value.
        if (_currentTri->NextInMesh == 0)
        {
          current = default;
          return false;
        }

        _currentTri = _triManifolds + _currentTri->NextInMesh;
        current = new TriangleCollisionInfo(_sceneMesh, _currentTri);
        return true;
      }

      /// <summary>
      /// Resets the iterator back to the beginning.
      /// </summary>
      public void ResetIterator()
      {
        // Points back at the root, not at the first triangle, so the next call to Next yields the
        // first triangle again.
        _currentTri = _meshManifold;
      }

      /// <summary>
      /// Averages the normal from collisions with a mesh. This is useful for finding a contact normal along edges or points between triangles.
      /// </summary>
      public FPVector3 AverageNormal
      {
        get
        {
          Assert.Check(_triManifolds != null);

          // Reads the chain directly without touching _currentTri, so computing the average does
          // not disturb an iteration in progress.
          var tri = _triManifolds + _meshManifold->NextInMesh;
          var normal = tri->Normal;

          if (tri->NextInMesh != 0)
          {
            var count = 1;
            do
            {
              ++count;
              tri = _triManifolds + tri->NextInMesh;
              // Adds raw fixed-point values to skip per-component operator overhead; many
              // triangles with large normals could overflow the raw sum.
              normal.X.RawValue += tri->Normal.X.RawValue;
              normal.Y.RawValue += tri->Normal.Y.RawValue;
              normal.Z.RawValue += tri->Normal.Z.RawValue;
            }
            while (tri->NextInMesh != 0);

            // Integer division of raw values truncates toward zero. With three triangles whose raw
            // X values are 1, 1 and 2, the sum 4 divided by 3 gives 1. The result is not
            // renormalized.
            normal.X.RawValue /= count;
            normal.Y.RawValue /= count;
            normal.Z.RawValue /= count;
          }

          // Negated to match the non-inverse manifold convention used by ContactNormal.
          normal.X.RawValue = -normal.X.RawValue;
          normal.Y.RawValue = -normal.Y.RawValue;
          normal.Z.RawValue = -normal.Z.RawValue;
          return normal;
        }
      }

      /// <summary>
      /// Averages the penetration for collisions with a mesh.
      /// </summary>
      public FP AveragePenetration
      {
        get
        {
          Assert.Check(_triManifolds != null);

          var tri = _triManifolds + _meshManifold->NextInMesh;
          var pen = tri->Penetration;

          if (tri->NextInMesh != 0)
          {
            var count = 1;
            do
            {
              ++count;
              tri = _triManifolds + tri->NextInMesh;
              // Same raw-sum approach as AverageNormal; the average uses integer division, so it
              // truncates.
              pen.RawValue += tri->Penetration.RawValue;
            }
            while (tri->NextInMesh != 0);

            pen.RawValue /= count;
          }

          return pen;
        }
      }
    }

    /// <summary>
    /// Information about a triangle within a mesh collider
    /// </summary>
    public unsafe struct TriangleCollisionInfo
    {
      private CollisionManifold3D*   _triManifold;
      private TriangleMesh           _sceneMesh;

      /// <summary>
      /// Iterate over the contact points with this triangle.
      /// Contact points can only be iterated once per-frame. Use <see cref="ContactPointIterator3D.ResetIterator" /> to reset the iterator.
      /// </summary>
      public ContactPointIterator3D ContactPoints;

      internal TriangleCollisionInfo(TriangleMesh sceneMesh, CollisionManifold3D* triManifold)
      {
        _sceneMesh = sceneMesh;
        _triManifold = triManifold;
        // Each triangle manifold is treated as a plain, non-inverse, non-mesh manifold, so Count
        // returns its own ContactPointsCount.
        ContactPoints = new ContactPointIterator3D(triManifold, false, false, null);
        Assert.Check(_triManifold != null);
      }

      /// <summary>
      /// A flag that tells the physics engine if collision with just the triangle should be ignored.
      /// <para /> You can only change this value in a <see cref="CollisionSystem3D.OnCollision" /> event.
      /// </summary>
      public Boolean IgnoreCollision { get => _triManifold->Ignore; set => _triManifold->Ignore = value; }

      /// <summary>
      /// Gets the triangle that was collided with.
      /// </summary>
      public TriangleCCW* Triangle => _sceneMesh.GetTriangle(_triManifold->TriIndex);
      /// <summary>
      /// Normal of the collision contact(s). Normalized. For a <see cref="TriangleCollisionIterator" /> use the <see cref="TriangleCollisionIterator.AverageNormal" /> instead.
      /// </summary>
      public FPVector3 ContactNormal => -_triManifold->Normal;

      /// <summary>
      /// Penetration of the collision for just this contact point.
      /// </summary>
      public FP Penetration => _triManifold->Penetration;
    }
  }
}
