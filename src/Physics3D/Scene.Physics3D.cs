/*
 * Defines unmanaged, explicitly laid out structs the 3D physics code uses for simulation islands,
 * collision manifolds and raw 32-bit forms of fixed-point vectors, quaternions and 3x3 matrices.
 * Island3D holds two pointer buffers created from a Native.Allocator plus an intrusive singly
 * linked list of joint constraints chained through their NextInIslandAdr fields; Init must run
 * before the buffers are used, and Dispose releases them through an allocator. CollisionManifold3D
 * embeds a ManifoldData3D at offset 0, which stores the two entry indices into Scene3D and caches
 * IsDynamic and UsesCcd flags derived from those entries whenever SetEntries or UpdateCachedState
 * runs. The RawInt structs narrow each FP's Int64 raw value to Int32 with checked casts, logging
 * and rethrowing on overflow, and widen back without loss.
 */
namespace Quantum.Physics3D {
  using System;
  using System.Diagnostics;
  using System.Runtime.CompilerServices;
  using System.Runtime.InteropServices;
  using Photon.Deterministic;
  using Native = Photon.Deterministic.Native;

  /// <summary>
  /// A physics simulation island in the 3D physics solver.
  /// Islands are connected components in the constraint graph, meaning that each part of an island 
  /// can get to every other part by following bodies, joints, or contacts.
  /// </summary>
  [StructLayout(LayoutKind.Explicit)]
  internal unsafe struct Island3D {
    /// <summary>
    /// SIZE follows from the explicit offsets: four 4-byte fields fill bytes 0-15, the 8-byte joint
    /// head sits at 16, and the two pointer buffers start at 24 and 48, leaving 24 bytes for each
    /// up to 72.
    /// </summary>
    public const Int32 SIZE = 72;
    [FieldOffset(0)] public QBoolean Ignore;

    [FieldOffset(4)] public QBoolean VelocityConstraintsSolved;
    [FieldOffset(8)] public QBoolean PositionConstraintsSolved;
    /// <summary>
    /// Padding keeps JointConstraintHeadAdr at offset 16, a multiple of 8 for the Int64 that
    /// follows.
    /// </summary>
    [FieldOffset(12)] private Int32 _padding;

    /// <summary>
    /// Address of the first ConstraintData in this island's joint list, stored as an Int64; 0 marks
    /// an empty list, and each constraint links to the next through NextInIslandAdr.
    /// </summary>
    [FieldOffset(16)] public Int64 JointConstraintHeadAdr;
    [FieldOffset(24)] public PhysicsCommon.UnsafePointerBuffer<CollisionManifold3D> CollisionManifolds;
    [FieldOffset(48)] public PhysicsCommon.UnsafePointerBuffer<Entry3D> Entries;
    
    /// <summary>
    /// Allocates both buffers, by default with room for 1024 manifolds and 2048 entries;
    /// AssertInitialized checks in DEBUG builds that this has happened.
    /// </summary>
    public void Init(Native.Allocator allocator, Int32 initialManifoldCapacity = 1024, Int32 initialEntriesCapacity = 2048) {
      CollisionManifolds = new PhysicsCommon.UnsafePointerBuffer<CollisionManifold3D>(allocator, initialManifoldCapacity);
      Entries = new PhysicsCommon.UnsafePointerBuffer<Entry3D>(allocator, initialEntriesCapacity);
    }

    /// <summary>
    /// Returns the island to an empty state: flags cleared, joint list emptied by zeroing only the
    /// head (the constraints' own NextInIslandAdr links are left as they are), and Clear(true) then
    /// Reset() on both buffers, without growing them.
    /// </summary>
    public void ClearAndReset() {
      Ignore = default;
      VelocityConstraintsSolved = default;
      PositionConstraintsSolved = default;
      JointConstraintHeadAdr = 0;
      CollisionManifolds.Clear(true);
      CollisionManifolds.Reset();
      Entries.Clear(true);
      Entries.Reset();
    }

    /// <summary>
    /// Because of the Conditional attribute, calls to this method, including evaluation of their
    /// arguments, disappear from builds without DEBUG.
    /// </summary>
    [Conditional("DEBUG")]
    public void AssertInitialized() {
      CollisionManifolds.AssertBufferInitialized();
      Entries.AssertBufferInitialized();
    }

    /// <summary>
    /// Unlike ClearAndReset, this leaves the flags and the joint list head untouched and only
    /// resets the buffers and grows them to at least the requested capacities through the
    /// allocator.
    /// </summary>
    public void ResetAndEnsureCapacity(Native.Allocator allocator, Int32 manifoldsCapacity, Int32 entriesCapacity) {
      CollisionManifolds.Reset();
      CollisionManifolds.EnsureCapacity(allocator, manifoldsCapacity);
      Entries.Reset();
      Entries.EnsureCapacity(allocator, entriesCapacity);
    }

    /// <summary>
    /// Releases both buffers through the given allocator; joint constraints are only referenced by
    /// address and are not freed here.
    /// </summary>
    public void Dispose(Native.Allocator allocator) {
      CollisionManifolds.Dispose(allocator);
      Entries.Dispose(allocator);
    }

    /// <summary>
    /// Pushes the constraint onto the front of the list in constant time: adding C1 and then C2
    /// gives head C2, then C1, then 0. The constraint's address is stored raw, so it must not move
    /// while it is in the list.
    /// </summary>
    public void AddJointConstraint(ConstraintData* constraint) {
      constraint->NextInIslandAdr = JointConstraintHeadAdr;
      JointConstraintHeadAdr = (Int64)constraint;
    }

    /// <summary>
    /// Compiled only with DEBUG_PHYSICS: a linear scan that compares pointer values and fails the
    /// assertion when the manifold is not in the island's buffer.
    /// </summary>
    [Conditional("DEBUG_PHYSICS")]
    internal static void AssertIslandContainsManifold(Island3D* island, CollisionManifold3D* manifold) {
      // Assumes that the island is not yet being manipulated by the solver
      var manifolds = island->CollisionManifolds.GetBuffer(out var manifoldsCount);
      for (Int32 i = 0; i < manifoldsCount; i++) {
        var m = manifolds[i];
        if ((IntPtr)m == (IntPtr)manifold) {
          return;
        }
      }

      Assert.Fail();
    }
    
    [Conditional("DEBUG_PHYSICS")]
    internal static void AssertIslandContainsEntry(Island3D* island, Entry3D* entry) {
      // Assumes that the island is not yet being manipulated by the solver
      var entries = island->Entries.GetBuffer(out var entriesCount);
      for (Int32 i = 0; i < entriesCount; i++) {
        var e = entries[i];
        if ((IntPtr)e == (IntPtr)entry) {
          return;
        }
      }

      Assert.Fail();
    }

    /// <summary>
    /// Walks each buffer and checks that its first element never shows up again later in the
    /// iteration, which would mean the sequence loops back to its head.
    /// </summary>
    [Conditional("DEBUG_PHYSICS")]
    internal static void AssertNotCircular(Island3D* island) {
      var it = island->CollisionManifolds.GetIterator(assertIterate: false);
      if (it.MoveNext()) {
        var head = it.Current;
        while (it.MoveNext()) {
          Assert.Check(it.Current != head);
        }
      }

      var it2 = island->Entries.GetIterator(assertIterate: false);
      if (it2.MoveNext()) {
        var head = it2.Current;
        while (it2.MoveNext()) {
          Assert.Check(it2.Current != head);
        }
      }
    }
  }

  /// <summary>
  /// Container struct for three elements of a collision manifold.
  /// </summary>
  internal unsafe struct ManifoldInfo3D {
    /// <summary>
    /// Holds only pointers to a manifold and its two entries; the struct does not own or free what
    /// they point to.
    /// </summary>
    public ManifoldData3D* Manifold;
    public Entry3D* EntryA;
    public Entry3D* EntryB;

    public ManifoldInfo3D(ManifoldData3D* m, Entry3D* entryA, Entry3D* entryB) {
      Manifold = m;
      EntryA = entryA;
      EntryB = entryB;
    }
  }
  
  /// <summary>
  /// A struct with minimal information about a collision.
  /// </summary>
  [StructLayout(LayoutKind.Explicit)]
  internal unsafe struct ManifoldData3D {
    /// <summary>
    /// SIZE sums the offsets: flags and two indices in bytes 0-11, padding to 16, the 8-byte FP at
    /// 16, triangle and mesh link at 24 and 28, bucket and padding at 32 and 36, ending at 40.
    /// </summary>
    public const Int32 SIZE = 40;
    [FieldOffset(0)] private Flags _flags;
    [FieldOffset(4)] private Int32 _entryIdxA;
    [FieldOffset(8)] private Int32 _entryIdxB;
    /// <summary>
    /// Padding puts TimeOfImpact at offset 16 so the 8-byte FP lies on an 8-byte boundary.
    /// </summary>
    [FieldOffset(12)] private Int32 _padding1;

    [FieldOffset(16)] public FP TimeOfImpact;

    /// <summary>
    /// Triangle index given to SetEntries; it defaults to 0 when the caller passes none.
    /// </summary>
    [FieldOffset(24)] private Int32 _triIdx;
    [FieldOffset(28)] public Int32 NextInMesh;

    [FieldOffset(32)] public Int32 BucketIndex;
    [FieldOffset(36)] private Int32 _padding2;
    
    public Int32 EntryIndexA {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get => _entryIdxA;
    }

    public Int32 EntryIndexB {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get => _entryIdxB;
    }

    public Int32 TriIndex {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get => _triIdx;
    }

    public Boolean Ignore {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get => (_flags & Flags.Ignore) == Flags.Ignore;
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      set => _flags = value ? _flags | Flags.Ignore : _flags & ~Flags.Ignore;
    }
    
    /// <summary>
    /// The setter is private, so this flag changes only in UpdateCachedState, where it becomes true
    /// exactly when both entries report a valid Ref.
    /// </summary>
    public Boolean IsDynamic {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get => (_flags & Flags.IsDynamic) == Flags.IsDynamic;
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      private set => _flags = value ? _flags | Flags.IsDynamic : _flags & ~Flags.IsDynamic;
    }
    
    public Boolean IsTrigger {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get => (_flags & Flags.IsTrigger) == Flags.IsTrigger;
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      set => _flags = value ? _flags | Flags.IsTrigger : _flags & ~Flags.IsTrigger;
    }
    
    /// <summary>
    /// Also set only by UpdateCachedState: true when at least one of the two entries uses CCD.
    /// </summary>
    public Boolean UsesCcd {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get => (_flags & Flags.UsesCcd) == Flags.UsesCcd;
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      private set => _flags = value ? _flags | Flags.UsesCcd : _flags & ~Flags.UsesCcd;
    }

    /// <summary>
    /// One bit per boolean property, all packed into _flags; the setters OR a bit in or mask it out
    /// with its complement.
    /// </summary>
    [Flags]
    public enum Flags {
      Ignore = (1 << 0),
      IsDynamic = (1 << 1),
      IsTrigger = (1 << 2),
      UsesCcd = (1 << 3),
    }

    /// <summary>
    /// With updateCachedState false, IsDynamic and UsesCcd keep the values computed for the
    /// previous entries until UpdateCachedState is called.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void SetEntries(Scene3D* scene, Int32 entryIdxA, Int32 entryIdxB, Int32 triIdx = 0, Boolean updateCachedState = true) {
      _entryIdxA = entryIdxA;
      _entryIdxB = entryIdxB;
      _triIdx = triIdx;

      if (updateCachedState) {
        UpdateCachedState(scene);
        // The DEBUG-only cross-check recomputes the flags from the entries and asserts that they
        // match what was just cached.
        CheckCachedStateMatches(scene);
      }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void UpdateCachedState(Scene3D* scene) {
      // GetEntryUnchecked does no validity test, so both stored indices must refer to existing
      // entries; TryGetEntryA and TryGetEntryB are the checked forms.
      var entryA = scene->GetEntryUnchecked(_entryIdxA);
      var entryB = scene->GetEntryUnchecked(_entryIdxB);
      // Example: entry A with a valid Ref and entry B with an invalid one give IsDynamic false,
      // while UsesCcd is true if either entry uses CCD.
      IsDynamic = entryA->Ref.IsValid && entryB->Ref.IsValid;
      UsesCcd = entryA->UsesCcd || entryB->UsesCcd;
    }

    [Conditional("DEBUG")]
    public void CheckCachedStateMatches(Scene3D* scene) {
      var entryA = scene->GetEntryUnchecked(_entryIdxA);
      var entryB = scene->GetEntryUnchecked(_entryIdxB);
      Boolean isDynamic = entryA->Ref.IsValid && entryB->Ref.IsValid;
      Boolean usesCcd = entryA->UsesCcd || entryB->UsesCcd;
      
      Assert.Check(IsDynamic == isDynamic, "Expected 'IsDynamic' {0}: A={1}, B={2}", isDynamic, entryA->Ref, entryB->Ref);
      Assert.Check(UsesCcd == usesCcd, "Expected 'UsesCcs' {0}: A={1}, B={2}", usesCcd, entryA->UsesCcd, entryB->UsesCcd);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public Entry3D* GetEntryA(Scene3D* scene) {
      return scene->GetEntryUnchecked(_entryIdxA);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public Entry3D* GetEntryB(Scene3D* scene) {
      return scene->GetEntryUnchecked(_entryIdxB);
    }

    /// <summary>
    /// Yields true and the entry when the scene reports the index as valid; otherwise sets the
    /// output to null and returns false.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public Boolean TryGetEntryA(Scene3D* scene, out Entry3D* entryA) {
      if (scene->EntryIndexIsValid(_entryIdxA)) {
        entryA = scene->GetEntryUnchecked(_entryIdxA);
        return true;
      }

      entryA = default;
      return false;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public Boolean TryGetEntryB(Scene3D* scene, out Entry3D* entryB) {
      if (scene->EntryIndexIsValid(_entryIdxB)) {
        entryB = scene->GetEntryUnchecked(_entryIdxB);
        return true;
      }

      entryB = default;
      return false;
    }
  }

  /// <summary>
  /// Container struct for three elements of a collision manifold.
  /// </summary>
  internal unsafe struct CollisionManifoldInfo3D {
    /// <summary>
    /// Tri is null when the collision does not involve a mesh triangle, which changes how
    /// GetCollisionType packs its value.
    /// </summary>
    public CollisionManifold3D* Manifold;
    public Entry3D* EntryA;
    public Entry3D* EntryB;
    public TriangleCCW* Tri;
    
    /// <summary>
    /// Keeps the low byte of each shape type: without a triangle, A's type sits in bits 0-7 and B's
    /// in bits 16-23, so types 2 and 3 give 2 | (3 &lt;&lt; 16) = 196610. With a triangle, only A's
    /// type is used.
    /// </summary>
    public Int32 GetCollisionType => Tri == null
      ? (byte)(EntryA->Shape->_type) | ((byte)(EntryB->Shape->_type)) << 16
      : (byte)(EntryA->Shape->_type);

    public CollisionManifoldInfo3D(CollisionManifold3D* m, Entry3D* entryA, Entry3D* entryB, TriangleCCW* tri) {
      Manifold = m;
      EntryA = entryA;
      EntryB = entryB;
      Tri = tri;
    }

    /// <summary>
    /// Swaps the indices stored in the manifold and forces its cached flags to be recomputed, then
    /// swaps the container's pointers and toggles NormalInverted; the Normal vector itself is not
    /// negated here. Calling it twice restores the original order and flag.
    /// </summary>
    public void InvertEntries(Scene3D* scene) {
      (*Manifold).SetEntries(scene, (*Manifold).EntryIndexB, (*Manifold).EntryIndexA, (*Manifold).TriIndex, true);

      // And in the container struct
      var tmp = EntryA;
      EntryA = EntryB;
      EntryB = tmp;

      // Make sure to update the normal flipped state of the manifold
      (*Manifold).NormalInverted = !(*Manifold).NormalInverted;

      AssertManifoldInfo(scene);
    }

    /// <summary>
    /// In DEBUG builds, checks that all three pointers are set and that, wherever the manifold's
    /// stored index is valid, the entry it resolves to has the same Index as the container's
    /// pointer.
    /// </summary>
    [Conditional("DEBUG")]
    public void AssertManifoldInfo(Scene3D* scene) {
      Assert.Check(Manifold != null);
      Assert.Check(EntryA != null);
      Assert.Check(EntryB != null);
      Assert.Check(!Manifold->TryGetEntryA(scene, out var entryA) || entryA->Index == EntryA->Index, Manifold->EntryIndexA, EntryA->Index);
      Assert.Check(!Manifold->TryGetEntryB(scene, out var entryB) || entryB->Index == EntryB->Index, Manifold->EntryIndexB, EntryB->Index);
    }
  }

  [StructLayout(LayoutKind.Explicit)]
  internal unsafe struct CollisionManifold3D {
    public const Int32 MAX_CONTACT_POINTS = 4;
    /// <summary>
    /// SIZE 208 traced from the offsets: ManifoldData3D fills 0-39, four Int32 fields 40-55, four
    /// FPs 56-87, Normal 88-111, and 96 bytes of contact points 112-207.
    /// </summary>
    public const Int32 SIZE = 208;
    internal const Int32 MANIFOLD_DATA_OFFSET = 0;
    /// <summary>
    /// Placed at offset 0, so the first 40 bytes of a manifold share their layout with
    /// ManifoldData3D, and the property wrappers below forward to it.
    /// </summary>
    [FieldOffset(0)] private ManifoldData3D _m;
    private const Int32 FIRST_INT_OFFSET = ManifoldData3D.SIZE + MANIFOLD_DATA_OFFSET;
    [FieldOffset(FIRST_INT_OFFSET)] private Flags _flags;
    [FieldOffset(FIRST_INT_OFFSET + 4)] private Int32 _contactPointsCount;
    [FieldOffset(FIRST_INT_OFFSET + 8)] private Int32 _constraintDataIdx;
    [FieldOffset(FIRST_INT_OFFSET + 12)] private Int32 _padding;
    private const Int32 FIRST_FP_OFFSET = FIRST_INT_OFFSET + 16;
    [FieldOffset(FIRST_FP_OFFSET)] public FP Penetration;
    [FieldOffset(FIRST_FP_OFFSET + 8)] public FP CombinedRestitution;
    [FieldOffset(FIRST_FP_OFFSET + 16)] public FP CombinedStaticFriction;
    [FieldOffset(FIRST_FP_OFFSET + 24)] public FP CombinedDynamicFriction;
    private const Int32 FIRST_VECTOR3_OFFSET = FIRST_FP_OFFSET + 32;
    [FieldOffset(FIRST_VECTOR3_OFFSET)] public FPVector3 Normal;
    private const Int32 CONTACT_POINTS_OFFSET = FIRST_VECTOR3_OFFSET + 3 * 8;
    /// <summary>
    /// Each contact point takes 24 bytes, one FPVector3 of three 8-byte FPs, so four points need 96
    /// bytes.
    /// </summary>
    private const Int32 CONTACT_POINTS_SIZE = 24 * MAX_CONTACT_POINTS;
    [FieldOffset(CONTACT_POINTS_OFFSET)] internal fixed Byte _contactPoints[CONTACT_POINTS_SIZE];
    
    public Int32 EntryIndexA {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get => _m.EntryIndexA;
    }

    public Int32 EntryIndexB {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get => _m.EntryIndexB;
    }

    public Int32 BucketIndex {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get => _m.BucketIndex;
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      set => _m.BucketIndex = value;
    }

    public Int32 TriIndex {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get => _m.TriIndex;
    }

    public Int32 NextInMesh {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get => _m.NextInMesh;
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      set => _m.NextInMesh = value;
    }

    public Boolean Ignore {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get => _m.Ignore;
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      set => _m.Ignore = value;
    }

    public Boolean IsDynamic {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get => _m.IsDynamic;
    }

    public Boolean UsesCcd {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get => _m.UsesCcd;
    }

    public FP TimeOfImpact {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get => _m.TimeOfImpact;
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      set => _m.TimeOfImpact = value;
    }

    /// <summary>
    /// Solved and NormalInverted live in this struct's own _flags, separate from the flag bits kept
    /// inside _m.
    /// </summary>
    public Boolean Solved {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get => (_flags & Flags.Solved) == Flags.Solved;
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      set => _flags = value ? _flags | Flags.Solved : _flags & ~Flags.Solved;
    }

    public Boolean NormalInverted {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get => (_flags & Flags.NormalInverted) == Flags.NormalInverted;
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      set => _flags = value ? _flags | Flags.NormalInverted : _flags & ~Flags.NormalInverted;
    }

    public Int32 ContactPointsCount {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get => _contactPointsCount;
    }

    public Int32 ConstraintDataIndex {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get => _constraintDataIdx;
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      set => _constraintDataIdx = value;
    }

    [Flags]
    public enum Flags {
      Solved = (1 << 0),
      NormalInverted = (1 << 1),
    }

    /// <summary>
    /// Contact point <paramref name="index"/> (in [0, ContactPointsCount)) of the manifold.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static FPVector3 GetContactPoint(CollisionManifold3D* m, Int32 index) {
      Assert.Check(index >= 0 && index < m->_contactPointsCount, index, m->_contactPointsCount);
      // Reads the fixed byte block as an array of FPVector3 and returns the element at the given
      // index.
      return ((FPVector3*)m->_contactPoints)[index];
    }

    /// <summary>
    /// Mean of the manifold's contact points; the zero vector for a manifold without points.
    /// </summary>
    public static FPVector3 GetAverageContactPoint(CollisionManifold3D* m) {
      // A count of zero or below returns the zero vector rather than dividing by zero.
      var count = m->_contactPointsCount;
      if (count <= 0) {
        return default;
      }

      var points = (FPVector3*)m->_contactPoints;
      FPVector3 sum = default;
      for (Int32 i = 0; i < count; ++i) {
        // Sums and divides raw fixed-point values per axis. Integer division truncates toward
        // zero, so raw X values 3 and 4 average to 7 / 2 = 3.
        sum.X.RawValue += points[i].X.RawValue;
        sum.Y.RawValue += points[i].Y.RawValue;
        sum.Z.RawValue += points[i].Z.RawValue;
      }

      sum.X.RawValue /= count;
      sum.Y.RawValue /= count;
      sum.Z.RawValue /= count;
      return sum;
    }

    /// <summary>
    /// Takes the normal (flipped when the result says so), penetration and contact points (at most
    /// MAX_CONTACT_POINTS) of a narrow check result.
    /// </summary>
    public static void SetContacts(CollisionManifold3D* m, CollisionResultInfo3D* result) {
      // The stored normal is negated when the result's InvertNormal is set, so the manifold always
      // holds the normal in its own orientation.
      m->Normal      = result->InvertNormal ? -result->Normal : result->Normal;
      m->Penetration = result->Penetration;

      // Points past MAX_CONTACT_POINTS are dropped: a result with 6 points keeps its first 4.
      var count  = Math.Min(result->ContactPointsCount, MAX_CONTACT_POINTS);
      var points = CollisionResultInfo3D.ContactPoints(result);
      for (Int32 i = 0; i < count; ++i) {
        ((FPVector3*)m->_contactPoints)[i] = points[i];
      }
      // The count is written after the copy; slots past it may still hold points from an earlier
      // call but are never read through GetContactPoint or the average.
      m->_contactPointsCount = count;
    }

    /// <summary>
    /// Forwards to the embedded data; unlike ManifoldData3D.SetEntries, the triangle index must be
    /// passed here.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void SetEntries(Scene3D* scene, Int32 entryIdxA, Int32 entryIdxB, Int32 triIdx, Boolean updateCachedState = true) {
      _m.SetEntries(scene, entryIdxA, entryIdxB, triIdx, updateCachedState);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void UpdateCachedState(Scene3D* scene) {
      _m.UpdateCachedState(scene);
    }

    [Conditional("DEBUG")]
    public void CheckCachedStateMatches(Scene3D* scene) {
      _m.CheckCachedStateMatches(scene);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public Entry3D* GetEntryA(Scene3D* scene) {
      return _m.GetEntryA(scene);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public Entry3D* GetEntryB(Scene3D* scene) {
      return _m.GetEntryB(scene);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public Boolean TryGetEntryA(Scene3D* scene, out Entry3D* entryA) {
      return _m.TryGetEntryA(scene, out entryA);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public Boolean TryGetEntryB(Scene3D* scene, out Entry3D* entryB) {
      return _m.TryGetEntryB(scene, out entryB);
    }
  }

  /// <summary>
  /// A 12-byte form of FPVector3 with three Int32 raw values instead of three Int64 ones, usable
  /// only while every raw value fits in 32 bits.
  /// </summary>
  [StructLayout(LayoutKind.Explicit)]
  internal struct FPVector3RawInt {
    public const int SIZE = 4 + 4 + 4;
    public const int ALIGNMENT = 4;

    [FieldOffset(0)] public int RawIntX;
    [FieldOffset(4)] public int RawIntY;
    [FieldOffset(8)] public int RawIntZ;

    /// <summary>
    /// The same call reads or writes depending on the write flag and returns the value, so readers
    /// receive the deserialized fields; X, Y and Z must be handled in the same order both ways.
    /// </summary>
    public static FPVector3RawInt Serialize(ByteStream stream, bool write, FPVector3RawInt value) {
      value.RawIntX = stream.Serialize(write, value.RawIntX);
      value.RawIntY = stream.Serialize(write, value.RawIntY);
      value.RawIntZ = stream.Serialize(write, value.RawIntZ);
      return value;
    }

    /// <summary>
    /// Combines the three raw values with the 17/31 multiply-add scheme; unchecked lets the
    /// arithmetic wrap instead of throwing.
    /// </summary>
    public override int GetHashCode() {
      unchecked {
        int hash = 17;
        hash = hash * 31 + RawIntX;
        hash = hash * 31 + RawIntY;
        hash = hash * 31 + RawIntZ;
        return hash;
      }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static implicit operator FPVector3(FPVector3RawInt raw) {
      FPVector3 fp = new FPVector3();
      fp.X.RawValue = raw.RawIntX;
      fp.Y.RawValue = raw.RawIntY;
      fp.Z.RawValue = raw.RawIntZ;
      return fp;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static implicit operator FPVector3RawInt(FPVector3 fp) {
      // Each checked cast throws when a raw value lies outside the Int32 range, for example a raw
      // value of 2^31; the handler logs all three raw values and rethrows with throw; so the
      // original exception and stack trace reach the caller.
      try {
        return new FPVector3RawInt {
          RawIntX = checked((int)fp.X.RawValue),
          RawIntY = checked((int)fp.Y.RawValue),
          RawIntZ = checked((int)fp.Z.RawValue),
        };
      } catch (OverflowException) {
        Log.Error("An overflow occurred while casting the raw Int64 value of an FP into an Int32. The FP number is out of the [UseableMin, UseableMax] range."
                  + $"X Raw: {fp.X.RawValue}, Y Raw: {fp.Y.RawValue}, Z Raw: {fp.Z.RawValue}.");
        throw;
      }
    }
  }

  [StructLayout(LayoutKind.Explicit)]
  internal struct FPQuaternionRawInt {
    public const int SIZE = 4 + 4 + 4 + 4;

    [FieldOffset(0)] public int RawIntX;
    [FieldOffset(4)] public int RawIntY;
    [FieldOffset(8)] public int RawIntZ;
    [FieldOffset(12)] public int RawIntW;

    /// <summary>
    /// Same 17/31 combination as the vector form, extended to the W component.
    /// </summary>
    public override int GetHashCode() {
      unchecked {
        int hash = 17;
        hash = hash * 31 + RawIntX;
        hash = hash * 31 + RawIntY;
        hash = hash * 31 + RawIntZ;
        hash = hash * 31 + RawIntW;
        return hash;
      }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static implicit operator FPQuaternion(FPQuaternionRawInt raw) {
      FPQuaternion fp = new FPQuaternion();
      fp.X.RawValue = raw.RawIntX;
      fp.Y.RawValue = raw.RawIntY;
      fp.Z.RawValue = raw.RawIntZ;
      fp.W.RawValue = raw.RawIntW;
      return fp;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static implicit operator FPQuaternionRawInt(FPQuaternion fp) {
      // Same narrowing as the vector conversion: any component out of Int32 range is logged with
      // all four raw values and the exception is rethrown.
      try {
        return new FPQuaternionRawInt {
          RawIntX = checked((int)fp.X.RawValue),
          RawIntY = checked((int)fp.Y.RawValue),
          RawIntZ = checked((int)fp.Z.RawValue),
          RawIntW = checked((int)fp.W.RawValue),
        };
      } catch (OverflowException) {
        Log.Error("An overflow occurred while casting the raw Int64 value of an FP into an Int32. The FP number is out of the [UseableMin, UseableMax] range."
                  + $"X Raw: {fp.X.RawValue}, Y Raw: {fp.Y.RawValue}, Z Raw: {fp.Z.RawValue}, W Raw: {fp.W.RawValue}.");
        throw;
      }
    }
  }

  /// <summary>
  /// SIZE is 4 + 36 = 40: the nine Int32 fields start at offset 4, so bytes 0-3 carry no field and
  /// the last element ends at 36 + 4 = 40.
  /// </summary>
  [StructLayout(LayoutKind.Explicit)]
  internal struct FPMatrix3x3RawInt {
    public const int SIZE = 4 + 4 * 3 * 3;

    [FieldOffset(4 * 1)] public int M00;
    [FieldOffset(4 * 2)] public int M01;
    [FieldOffset(4 * 3)] public int M02;
    [FieldOffset(4 * 4)] public int M10;
    [FieldOffset(4 * 5)] public int M11;
    [FieldOffset(4 * 6)] public int M12;
    [FieldOffset(4 * 7)] public int M20;
    [FieldOffset(4 * 8)] public int M21;
    [FieldOffset(4 * 9)] public int M22;

    /// <summary>
    /// Unlike the vector and quaternion forms this conversion is explicit, and its error log
    /// carries no raw values; overflow on any of the nine elements rethrows.
    /// </summary>
    public static explicit operator FPMatrix3x3RawInt(FPMatrix3x3 m) {
      try {
        return new FPMatrix3x3RawInt {
          M00 = checked((int)m.M00.RawValue),
          M01 = checked((int)m.M01.RawValue),
          M02 = checked((int)m.M02.RawValue),
          M10 = checked((int)m.M10.RawValue),
          M11 = checked((int)m.M11.RawValue),
          M12 = checked((int)m.M12.RawValue),
          M20 = checked((int)m.M20.RawValue),
          M21 = checked((int)m.M21.RawValue),
          M22 = checked((int)m.M22.RawValue),
        };
      } catch (OverflowException) {
        Log.Error("An overflow occurred while casting the raw Int64 value of an FP into an Int32. The FP number is out of the [UseableMin, UseableMax] range.");
        throw;
      }
    }

    /// <summary>
    /// Widens all nine raw values back into a new matrix, row by row.
    /// </summary>
    public static explicit operator FPMatrix3x3(FPMatrix3x3RawInt raw) {
      FPMatrix3x3 m = new FPMatrix3x3();

      m.M00.RawValue = raw.M00;
      m.M01.RawValue = raw.M01;
      m.M02.RawValue = raw.M02;
      m.M10.RawValue = raw.M10;
      m.M11.RawValue = raw.M11;
      m.M12.RawValue = raw.M12;
      m.M20.RawValue = raw.M20;
      m.M21.RawValue = raw.M21;
      m.M22.RawValue = raw.M22;

      return m;
    }
  }
}
