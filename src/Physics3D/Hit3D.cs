/*
 * Describes one query or contact hit as a fixed 88-byte record: the point, the normal, a
 * penetration or cast distance, and what was hit. It also stores a sort key that HitCollection3D
 * fills in. Whether the hit is a static map collider or a dynamic entity is decided only by the
 * sign of _staticColliderIndex, and that sign also tells whether the shared slot at offset 16
 * holds a map GUID or an entity. The lookup helpers follow that choice to the map's collider array
 * or to the frame's physics entries, going through the compound entry when OffsetInCompound is
 * positive.
 */
namespace Quantum.Physics3D
{
  using System.Runtime.CompilerServices;
  using System.Runtime.InteropServices;
  using Photon.Deterministic;
  using Quantum.Core;

  /// <summary>
  /// Two pairs of fields share storage, so only one field of each pair holds a meaningful value for
  /// a given hit.
  /// </summary>
  [StructLayout(LayoutKind.Explicit)]
  public struct Hit3D
  {
    public const int SIZE = 88;

    /// <summary>
    /// Stores 1 for a trigger and 0 otherwise, and it is written only through the IsTrigger setter.
    /// </summary>
    [FieldOffset(0)]
    private ushort _isTrigger;

    [FieldOffset(2)]
    [System.Obsolete("Use GetShape instead, to retrieve the shape's UserTag.")]
    public ushort ShapeUserTag;

    /// <summary>
    /// A value of 0 or more marks a static collider, and -1 (set by SetHitEntity) marks an entity.
    /// A zeroed Hit3D therefore reads as static collider 0 until SetHitEntity is called.
    /// </summary>
    [FieldOffset(4)]
    internal int _staticColliderIndex;

    private const int PenetrationOffset = 8;

    /// <summary>
    /// One FP slot serves two uses: the penetration depth for overlap hits and the normalized
    /// distance for cast hits. Writing one of them overwrites the other.
    /// </summary>
    [FieldOffset(PenetrationOffset)]
    [FieldOverlap(PenetrationOffset)]
    public FP OverlapPenetration;

    [FieldOffset(PenetrationOffset)]
    [FieldOverlap(PenetrationOffset)]
    public FP CastDistanceNormalized;

    private const int EntityOffset = 16;

    /// <summary>
    /// Holds either the entity or the map GUID, depending on _staticColliderIndex.
    /// SetHitStaticCollider writes the GUID over the entity bytes.
    /// </summary>
    [FieldOffset(EntityOffset)]
    [FieldOverlap(EntityOffset)]
    internal EntityRef _entity;

    [FieldOffset(EntityOffset)]
    [FieldOverlap(EntityOffset)]
    internal AssetGuid _mapGuid;

    /// <summary>
    /// Filled by HitCollection3D.Sort as the raw fixed-point squared distance to the sort point,
    /// and used only as the sort key.
    /// </summary>
    [FieldOffset(24)]
    internal long sqrDistance; // used for sorting

    private const int FirstVector3 = 32;

    [FieldOffset(FirstVector3)]
    public FPVector3 Point;
    [FieldOffset(56)]
    public FPVector3 Normal;

    private const int SecondInfo = 80;

    [FieldOffset(SecondInfo)]
    private int _offsetInCompound;

    /// <summary>
    /// Stored plus one, so zeroed memory reads back through TriangleIndex as -1. Setting
    /// TriangleIndex to 5 stores 6.
    /// </summary>
    [FieldOffset(84)]
    private int _triangleIndex;

    public bool IsDynamic
    {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get => !IsStatic;
    }

    /// <summary>
    /// True if the hit is a static collider
    /// </summary>
    public bool IsStatic
    {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get => _staticColliderIndex >= 0;
    }
    /// <summary>
    /// Index of the StaticCollider3D in its Map.StaticColliders3D array, if the hit object is a static collider.
    /// </summary>
    public int StaticColliderIndex
    {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get => _staticColliderIndex;
    }
    /// <summary>
    /// Map reference of the StaticCollider3D, if the hit object is a static collider (<see cref="StaticColliderIndex"/>).
    /// </summary>
    public AssetRef<Map> StaticColliderMapRef
    {
      // Returns a default reference for entity hits, so the entity bytes in the shared slot are
      // never read as a GUID.
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get => _staticColliderIndex < 0 ? default : new AssetRef<Map>() { Id = _mapGuid };
    }
    public bool IsTrigger
    {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get => _isTrigger == 1;
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      set => _isTrigger = value ? (ushort)1 : (ushort)0;
    }
    internal int OffsetInCompound
    {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get => _offsetInCompound;
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      set => _offsetInCompound = value;
    }

    public int TriangleIndex
    {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get => _triangleIndex - 1;
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      set => _triangleIndex = value + 1;
    }

    /// <summary>
    /// Returns default for static hits for the same reason: the shared slot then holds the map
    /// GUID, not an entity.
    /// </summary>
    public EntityRef Entity
    {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get => _staticColliderIndex >= 0 ? default : _entity;
    }

    /// <summary>
    /// Reads the shape straight through GetPhysicsEntry with no failure check, whereas TryGetShape
    /// returns false and a null shape when the entry lookup fails.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public unsafe Shape3D* GetShape(FrameBase f)
    {
      var entry = GetPhysicsEntry(f);
      return entry->Shape;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public unsafe bool TryGetShape(FrameBase f, out Shape3D* shape)
    {
      if (TryGetPhysicsEntry(f, out Entry3D* entry))
      {
        shape = entry->Shape;
        return true;
      }
      shape = null;
      return false;
    }

    /// <summary>
    /// Picks the lookup route in a fixed order: the static entry by map GUID and index first, then
    /// the compound child entry when OffsetInCompound is positive, and otherwise the entity's own
    /// dynamic entry.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal unsafe Entry3D* GetPhysicsEntry(FrameBase f)
    {
      if (IsStatic)
      {
        return f.Physics3D.GetStaticEntry(_mapGuid, _staticColliderIndex);
      }
      else if (OffsetInCompound > 0)
      {
        return f.Physics3D.GetDynamicCompoundEntry(_entity, OffsetInCompound);
      }
      return f.Physics3D.GetDynamicEntry(_entity);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal unsafe bool TryGetPhysicsEntry(FrameBase f, out Entry3D* entry)
    {
      if (IsStatic)
      {
        return f.Physics3D.TryGetStaticEntry(_mapGuid, _staticColliderIndex, out entry);
      }
      else if (OffsetInCompound > 0)
      {
        return f.Physics3D.TryGetDynamicCompoundEntry(_entity, OffsetInCompound, out entry);
      }
      return f.Physics3D.TryGetDynamicEntry(_entity, out entry);
    }

    /// <summary>
    /// Setting the index to -1 switches the hit to entity mode, which IsStatic, Entity and the
    /// lookups all follow.
    /// </summary>
    public void SetHitEntity(EntityRef entity)
    {
      _entity = entity;
      _staticColliderIndex = -1;
    }

    /// <summary>
    /// The map GUID overwrites any stored entity, since the two share storage.
    /// </summary>
    public void SetHitStaticCollider(int staticColliderIndex, AssetRef<Map> mapRef)
    {
      _staticColliderIndex = staticColliderIndex;
      _mapGuid = mapRef.Id;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public bool TryGetStaticCollider(FrameBase f, out MapStaticCollider3D collider) => TryGetStaticCollider((FrameThreadSafe)f, out collider);
    /// <summary>
    /// Succeeds only when the index is not negative, the map asset is found and the index is within
    /// StaticColliders3D. The collider is returned by value.
    /// </summary>
    public bool TryGetStaticCollider(FrameThreadSafe f, out MapStaticCollider3D collider)
    {
      if (!(_staticColliderIndex >= 0 && f.TryFindAsset(_mapGuid, out Map map) && _staticColliderIndex < map.StaticColliders3D.Length))
      {
        collider = default;
        return false;
      }
      collider = map.StaticColliders3D[_staticColliderIndex];
      return true;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public bool TryGetStaticData(FrameBase f, out StaticColliderData data) => TryGetStaticData((FrameThreadSafe)f, out data);
    public bool TryGetStaticData(FrameThreadSafe f, out StaticColliderData data)
    {
      if (!(_staticColliderIndex >= 0 && f.TryFindAsset(_mapGuid, out Map map) && _staticColliderIndex < map.StaticColliders3D.Length))
      {
        data = default;
        return false;
      }
      data = map.StaticColliders3D[_staticColliderIndex].StaticData;
      return true;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public ref MapStaticCollider3D GetStaticCollider(FrameBase f) => ref GetStaticCollider((FrameThreadSafe)f);
    /// <summary>
    /// Returns a reference into the map's StaticColliders3D array with no index or asset check, so
    /// writes through it change that array element.
    /// </summary>
    public ref MapStaticCollider3D GetStaticCollider(FrameThreadSafe f)
    {
      var map = f.FindAsset<Map>(_mapGuid);
      return ref map.StaticColliders3D[_staticColliderIndex];
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public ref StaticColliderData GetStaticData(FrameBase f) => ref GetStaticData((FrameThreadSafe)f);
    public ref StaticColliderData GetStaticData(FrameThreadSafe f)
    {
      var map = f.FindAsset<Map>(_mapGuid);
      return ref map.StaticColliders3D[_staticColliderIndex].StaticData;
    }

    /// <summary>
    /// Uses the usual seed-17, multiply-by-31 mix. Because fields overlap, OverlapPenetration also
    /// covers CastDistanceNormalized, and _entity covers the bytes shared with _mapGuid.
    /// </summary>
    public override int GetHashCode()
    {
      unchecked
      {
        var hashCode = 17;
        hashCode = hashCode * 31 + _isTrigger.GetHashCode();
        hashCode = hashCode * 31 + ShapeUserTag.GetHashCode();
        hashCode = hashCode * 31 + _staticColliderIndex.GetHashCode();
        hashCode = hashCode * 31 + OverlapPenetration.GetHashCode();
        hashCode = hashCode * 31 + _entity.GetHashCode();
        hashCode = hashCode * 31 + sqrDistance.GetHashCode();
        hashCode = hashCode * 31 + Point.GetHashCode();
        hashCode = hashCode * 31 + Normal.GetHashCode();
        hashCode = hashCode * 31 + _offsetInCompound.GetHashCode();
        hashCode = hashCode * 31 + _triangleIndex.GetHashCode();
        return hashCode;
      }
    }
  }
}
