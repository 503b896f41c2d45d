using Photon.Deterministic;
using System.Runtime.CompilerServices;

namespace Quantum {
  using Physics2D;

  /// <summary> Contains information about a collision. Use this when implementing callbacks into the 2D simulation.</summary>
  public unsafe struct ExitInfo2D {
    private Map _map;
    private int _staticIndex;

    /// <summary>The <see cref="EntityRef"/> of this entry.</summary>
    public EntityRef Entity { get; }

    /// <summary>The <see cref="EntityRef"/> of the other entry or `EntityRef.None` when `IsStatic == true`.</summary>
    public EntityRef Other { get; }

    /// <summary>Returns `true` when the `Other` is a static collider.</summary>
    public bool IsStatic => _staticIndex >= 0;

    /// <summary>Returns the <see cref="StaticColliderData"/> for `Map` configured in the Unity editor or `default` when `IsStatic == false`.</summary>
    public StaticColliderData StaticData => (_staticIndex >= 0) ? _map.StaticColliders2D[_staticIndex].StaticData : default;

    /// <summary>
    /// This constructor is for exits from a static collider. Other is None and the index selects
    /// the map's static collider.
    /// </summary>
    internal ExitInfo2D(Map map, EntityRef entity, int staticIndex) {
      this._map = map;
      this.Entity = entity;
      this.Other = EntityRef.None;
      this._staticIndex = staticIndex;
    }

    internal ExitInfo2D(Map map, EntityRef entity, EntityRef other) {
      this._map = map;
      this.Entity = entity;
      this.Other = other;
      // A -1 index marks a contact between two entities, so IsStatic is false.
      this._staticIndex = -1;
    }
  }

  /// <summary> Contains all information available for a collision.</summary>
  public unsafe struct CollisionInfo2D {
    private Map _map;
    private bool _isStatic;
    /// <summary>
    /// When _isInverse is set, the callback's entity is entry B. Every getter swaps A and B to
    /// match.
    /// </summary>
    private bool _isInverse;
    private CollisionManifold2D* _manifold;
    private Entry2D* _entryA;
    private Entry2D* _entryB;

    /// <summary><see cref="ContactPointIterator2D"/> to iterate over the <see cref="ContactPoint"/>s.</summary>
    public ContactPointIterator2D ContactPoints;

    /// <summary>Create the <see cref="CollisionInfo2D"/> and initializes the <see cref="ContactPointIterator2D"/>.</summary>
    internal CollisionInfo2D(CollisionManifold2D* manifold, Entry2D* entryA, Entry2D* entryB, Map map, bool isStatic, bool isInverse) {
      // The entries passed in have to be the ones the manifold refers to. Otherwise the swapped
      // getters would report the wrong entities.
      Assert.Check(entryA->Index == manifold->EntryIndexA, entryA->Index, manifold->EntryIndexA);
      Assert.Check(entryB->Index == manifold->EntryIndexB, entryB->Index, manifold->EntryIndexB);

      _map = map;
      _manifold = manifold;
      _entryA = entryA;
      _entryB = entryB;
      _isStatic = isStatic;
      _isInverse = isInverse;
      ContactPoints = new ContactPointIterator2D(manifold, isInverse);
    }

    /// <summary>Get or set if this <see cref="CollisionInfo2D"/> should be ignored by the physics simulation.</summary>
    /// <remarks>Set to true to ignore this <see cref="CollisionInfo2D"/> and the simulation will act as if no contact occured.</remarks>
    public bool IgnoreCollision { get => _manifold->Ignore; set => _manifold->Ignore = value; }

    /// <summary> The normalized contact normal of the collision.</summary>
    public FPVector2 ContactNormal {
      get {
        // The stored normal is negated unless inverted, so the normal is always seen from Entity's
        // side.
        return _isInverse ? _manifold->Normal : -_manifold->Normal;
      }
    }

    /// <summary> How deep the shape penetrated into the other `Entity`</summary>
    public FP Penetration {
      get { return _manifold->Penetration; }
    }

    /// <summary>`true` when the `Other` for this <see cref="CollisionInfo2D"/> is a <see cref="Map"/> static collider.</summary>
    public bool IsStatic {
      get {
        return _isStatic;
      }
    }

    /// <summary>The <see cref="EntityRef"/> of this entry.</summary>
    public EntityRef Entity {
      get {
        return _isInverse ? _entryB->Ref : _entryA->Ref;
      }
    }

    /// <summary><see cref="Shape2D.UserTag"/> for the shape with <see cref="Entity"/>.</summary>
    public ushort EntityShapeUserTag {
      get {
        return _isInverse ? _entryB->Shape->UserTag : _entryA->Shape->UserTag;
      }
    }

    /// <summary>The <see cref="EntityRef"/> of the 'other' entry or `EntityRef.None` when `IsStatic == true`.</summary>
    public EntityRef Other {
      get {
        // Static contacts have no entity on the other side.
        if (_isStatic) { return EntityRef.None; }
        return _isInverse ? _entryA->Ref : _entryB->Ref;
      }
    }

    /// <summary><see cref="Shape2D.UserTag"/> for the shape with <see cref="Other"/>.</summary>
    public ushort OtherShapeUserTag {
      get {
        if (_isStatic) { return default; }
        return _isInverse ? _entryA->Shape->UserTag : _entryB->Shape->UserTag;
      }
    }

    /// <summary>
    /// StaticColliderData belonging to the Static Collider that this <see cref="CollisionInfo2D"/> is interacting with.
    /// </summary>
    /// <remarks>
    /// Use <see cref="IsStatic"/> to determine if this is a Static Collider interaction. If not, this property will return `default`.
    /// As opposed to <see cref="MapData.GetStaticCollider2D(int)"/>, this property is a direct reference to internal simulation memory.
    /// </remarks>
    public StaticColliderData StaticData {
      get {
        // Picks whichever entry is not dynamic. If both are dynamic, there is no static data.
        if (_entryA->IsDynamic == false) {
          return _map.StaticColliders2D[_entryA->StaticColliderIndex].StaticData;
        } else if (_entryB->IsDynamic == false) {
          return _map.StaticColliders2D[_entryB->StaticColliderIndex].StaticData;
        } else {
          return default;
        }
      }
    }

    /// <summary>
    /// An iterator for a <see cref="CollisionInfo2D"/> returned through <see cref="CallbackCollisionStay2D"/> or <see cref="CallbackCollisionEnter2D"/>
    /// that can be used to iterate over all contacts.
    /// </summary>
    public struct ContactPointIterator2D {
      private CollisionManifold2D* _manifold;
      private int _currentIndex;
      private bool _isInverse;

      internal ContactPointIterator2D(CollisionManifold2D* manifold, bool isInverse) {
        _manifold = manifold;
        // Starts before the first point, so it has to be advanced before a point is read.
        _currentIndex = -1;
        _isInverse = isInverse;
      }

      /// <summary>Amount of contact points in this Contacts.</summary>
      public int Count {
        get {
          Assert.Check(_manifold != null);
          return _manifold->ContactPointsCount;
        }
      }

      /// <summary>Returns the average contact point.</summary>
      public FPVector2 Average {
        get {
          Assert.Check(_manifold != null);
          return CollisionManifold2D.GetAverageContactPoint(_manifold);
        }
      }

      /// <summary>Resets the iterator.</summary>
      public void ResetIterator() {
        this._currentIndex = -1;
      }
    }
  }
}
