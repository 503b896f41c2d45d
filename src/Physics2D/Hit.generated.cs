/*
 * Describes one physics query or contact result in a fixed 72-byte explicit layout, where some
 * storage is reused depending on the kind of hit. A non-negative static collider index marks a hit
 * on a map static collider identified by map guid and index; a negative one marks a hit on an
 * entity, optionally on a sub-shape of a compound. The accessors branch on that index to resolve
 * the shape, physics entry or static collider data from a frame, with Try variants that report
 * failure instead of indexing directly.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Photon.Deterministic;
using Quantum.Core;

namespace Quantum.Physics2D {
  [StructLayout(LayoutKind.Explicit)]
  public struct Hit {
    public const Int32 SIZE = 72;
    [FieldOffset(0)] //ushort is 2
    ushort _isTrigger;
    [Obsolete("Use GetShape instead, to retrieve the shape's UserTag.")]
    [FieldOffset(2)] //ushort is 2
    public ushort ShapeUserTag;
    [FieldOffset(4)] //int is 4
    internal Int32 _staticColliderIndex;
    const Int32 PenetrationOffset = 8;
    /// <summary>
    /// Shares its bytes with CastDistanceNormalized: overlap queries fill penetration, casts fill
    /// the normalized distance, and reading the other field yields the same raw bits.
    /// </summary>
    [FieldOffset(8)][FieldOverlap(8)] //FP is 8
    public FP OverlapPenetration;
    [FieldOffset(8)][FieldOverlap(8)] //FP is 8
    public FP CastDistanceNormalized;
    const Int32 EntityOffset = 16;
    /// <summary>
    /// Overlaps _mapGuid, so only one is meaningful at a time; _staticColliderIndex decides which,
    /// and writing the guid for a static hit overwrites the entity bytes.
    /// </summary>
    [FieldOffset(16)][FieldOverlap(16)] //EntityRef is 4
    internal EntityRef _entity;
    [FieldOffset(16)][FieldOverlap(16)] //AssetGuid is 16
    internal AssetGuid _mapGuid;
    /// <summary>
    /// Filled by HitCollection.Sort with the squared distance to the sort point and used as its
    /// sort key.
    /// </summary>
    [FieldOffset(24)] //long is 8
    internal Int64 sqrDistance;
    const Int32 FirstVector2 = 32;
    [FieldOffset(32)] //FPVector2 is 16
    public FPVector2 Point;
    [FieldOffset(48)] //FPVector2 is 16
    public FPVector2 Normal;
    const Int32 SecondInfo = 64;
    [FieldOffset(64)] //int is 4
    Int32 _offsetInCompound;
    [FieldOffset(68)] //int is 4
    Int32 _padding;
    public Boolean IsDynamic {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get => IsStatic == false;
    }
    /// <summary>
    /// A zero-initialized hit has index 0 and so reads as static until SetHitEntity stores -1.
    /// </summary>
    public Boolean IsStatic {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get => _staticColliderIndex >= 0;
    }
    public Int32 StaticColliderIndex {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get {
        return _staticColliderIndex;
      }
    }
    public Quantum.AssetRef<Map> StaticColliderMapRef {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get {
        // Entity hits return a default ref rather than reading the overlapping entity bytes as a
        // guid.
        if (_staticColliderIndex < 0) { return default; }
        return new Quantum.AssetRef<Map> {Id = _mapGuid};
      }
    }
    public Boolean IsTrigger {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get => _isTrigger == 1;
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      set => _isTrigger = (ushort)(value ? 1 : 0);
    }
    internal Int32 OffsetInCompound {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get => _offsetInCompound;
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      set => _offsetInCompound = value;
    }
    public EntityRef Entity {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get => _staticColliderIndex >= 0 ? default(EntityRef) : _entity;
    }
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public unsafe Shape2D* GetShape(FrameBase f) {
      return GetPhysicsEntry(f)->Shape;
    }
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public unsafe Boolean TryGetShape(FrameBase f, out Shape2D* shape) {
      if (TryGetPhysicsEntry(f, out var entry)) {
        shape = entry->Shape;
        return true;
      }

      shape = default;
      return false;
    }
    /// <summary>
    /// Chooses the lookup by hit kind: static hits by map guid and index, entity hits with a
    /// positive compound offset by that offset into the compound, and offset 0 as the entity's own
    /// shape.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal unsafe Entry2D* GetPhysicsEntry(FrameBase f) {
      if (IsStatic) {
        return f.Physics2D.GetStaticEntry(_mapGuid, _staticColliderIndex);
      }
      if (OffsetInCompound > 0) {
        return f.Physics2D.GetDynamicCompoundEntry(_entity, OffsetInCompound);
      }
      return f.Physics2D.GetDynamicEntry(_entity);
    }
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal unsafe Boolean TryGetPhysicsEntry(FrameBase f, out Entry2D* entry) {
      if (IsStatic) {
        return f.Physics2D.TryGetStaticEntry(_mapGuid, _staticColliderIndex, out entry);
      }
      if (OffsetInCompound > 0) {
        return f.Physics2D.TryGetDynamicCompoundEntry(_entity, OffsetInCompound, out entry);
      }
      return f.Physics2D.TryGetDynamicEntry(_entity, out entry);
    }
    /// <summary>
    /// The negative index is what IsStatic, Entity and the entry lookups test to treat the hit as
    /// dynamic.
    /// </summary>
    public void SetHitEntity(EntityRef entity) {
      _entity              = entity;
      _staticColliderIndex = -1;
    }
    public void SetHitStaticCollider(Int32 staticColliderIndex, Quantum.AssetRef<Map> mapRef) {
      _staticColliderIndex = staticColliderIndex;
      _mapGuid             = mapRef.Id;
    }
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public Boolean TryGetStaticCollider(FrameBase f, out MapStaticCollider2D collider) {
      return TryGetStaticCollider((FrameThreadSafe)f, out collider);
    }
    public Boolean TryGetStaticCollider(FrameThreadSafe f, out MapStaticCollider2D collider) {
      // Returns false for entity hits, when the map asset is not found, or when the index is past
      // the map's static colliders.
      if (_staticColliderIndex < 0 || f.TryFindAsset<Quantum.Map>(_mapGuid, out var mapAsset) == false || _staticColliderIndex >= mapAsset.StaticColliders2D.Length) {
        collider = default;
        return false;
      }

      collider = mapAsset.StaticColliders2D[_staticColliderIndex];
      return true;
    }
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public Boolean TryGetStaticData(FrameBase f, out StaticColliderData data) {
      return TryGetStaticData((FrameThreadSafe)f, out data);
    }
    public Boolean TryGetStaticData(FrameThreadSafe f, out StaticColliderData data) {
      if (_staticColliderIndex < 0 || f.TryFindAsset<Quantum.Map>(_mapGuid, out var mapAsset) == false || _staticColliderIndex >= mapAsset.StaticColliders2D.Length) {
        data = default;
        return false;
      }

      data = mapAsset.StaticColliders2D[_staticColliderIndex].StaticData;
      return true;
    }
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public ref MapStaticCollider2D GetStaticCollider(FrameBase f) {
      return ref GetStaticCollider((FrameThreadSafe)f);
    }
    /// <summary>
    /// Unlike the Try variant this performs no kind or range check, and it returns a ref into the
    /// map asset's collider array, so writes through it change the collider stored in the map.
    /// </summary>
    public ref MapStaticCollider2D GetStaticCollider(FrameThreadSafe f) {
      return ref f.FindAsset<Quantum.Map>(_mapGuid).StaticColliders2D[_staticColliderIndex];
    }
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public ref StaticColliderData GetStaticData(FrameBase f) {
      return ref GetStaticData((FrameThreadSafe)f);
    }
    public ref StaticColliderData GetStaticData(FrameThreadSafe f) {
      return ref f.FindAsset<Quantum.Map>(_mapGuid).StaticColliders2D[_staticColliderIndex].StaticData;
    }
    /// <summary>
    /// Folds fields with the 17/31 multiply-add under unchecked so overflow wraps; because of the
    /// overlaps, OverlapPenetration also covers CastDistanceNormalized and _entity shares its bytes
    /// with the map guid.
    /// </summary>
    public override Int32 GetHashCode() {
      unchecked {
        var hash = 17;
        hash = hash * 31 + _isTrigger.GetHashCode();
        hash = hash * 31 + ShapeUserTag.GetHashCode();
        hash = hash * 31 + _staticColliderIndex.GetHashCode();
        hash = hash * 31 + OverlapPenetration.GetHashCode();
        hash = hash * 31 + _entity.GetHashCode();
        hash = hash * 31 + sqrDistance.GetHashCode();
        hash = hash * 31 + Point.GetHashCode();
        hash = hash * 31 + Normal.GetHashCode();
        hash = hash * 31 + _offsetInCompound.GetHashCode();
        return hash;
      }
    }
  }
}
