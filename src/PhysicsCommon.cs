/*
 * Provides the pieces shared by the fixed-point 2D and 3D physics steps: type registration, a
 * native allocator hook, the serialized configuration, material and spring helpers, a union-find
 * that groups bodies into islands, native-memory containers and per-job parameter blocks. The
 * containers take memory from a Photon.Deterministic.Native.Allocator or an IFrameHeap and keep
 * addresses as 64-bit longs. Every struct therefore has a fixed explicit layout, and its byte size
 * is the SIZE constant that RegisterInternalTypes passes to the TypeRegistry. A container is sized
 * with a ResetAndEnsure or EnsureCapacity call before entries are added, and is released with Free
 * or Dispose. Task-data structs bundle those addresses with an index range that is set before each
 * job runs.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using Photon.Deterministic;
using static Photon.Deterministic.Native;
using Quantum.Allocator;
using Quantum.Core;

namespace Quantum {

  public static unsafe class PhysicsCommon {
    /// <summary>
    /// Library name used by the DllImport below. The platform resolves and loads the library on the
    /// first call to set_system_allocator_vtable, not when this class is loaded.
    /// </summary>
    internal const string CORIUM_DLL_NAME = "Quantum.Corium.Windows.x64.Debug";

    // Byte sizes used by the explicit layouts of the 2D physics structs (FP is a 64-bit raw value).
    internal const int SIZEOF_INT       = 4;
    internal const int SIZEOF_FP        = 8;
    internal const int SIZEOF_FPVECTOR2 = 2 * SIZEOF_FP;

    // Native Bindings ---------------------------------------------------------------------------

    [DllImport(CORIUM_DLL_NAME, CallingConvention = CallingConvention.Cdecl)]
    static extern void set_system_allocator_vtable(AllocatorVTable vtable);

    // Internal API -------------------------------------------------------------------------------

    internal static void RegisterInternalTypes(TypeRegistry typeRegistry) {

      // Registers each physics struct with its byte size. The size is either a literal or the
      // type's SIZE constant, so a literal and the explicit layout of its type must be changed
      // together. The three enum checks run only in DEBUG builds. They confirm the integer base
      // types that fixed layouts depend on; for example, CollisionCallbackInfo keeps its Flags in
      // a 4-byte slot at offset 0.
      Utils.AssertEnumUnderlyingType(typeof(CollisionCallbackInfo.Flags), typeof(int));
      Utils.AssertEnumUnderlyingType(typeof(QueryType), typeof(short));
      Utils.AssertEnumUnderlyingType(typeof(QueryOptions), typeof(short));
      
      // General Simulation Structures
      typeRegistry.Register(typeof(EntityFlags),                     4);
      // PhysicsBodyStatus is declared with a byte base, which matches the size of 1 registered
      // here.
      typeRegistry.Register(typeof(PhysicsBodyStatus),               1);
      typeRegistry.Register(typeof(CollisionCallbackInfo),           CollisionCallbackInfo.SIZE);
      
      // Config
      typeRegistry.Register(typeof(GJKSettings),                     24);
      typeRegistry.Register(typeof(CCDSettings),                     40);

      // Unsafe Data Structure Backing Types
      typeRegistry.Register(typeof(UnsafeBuffer),                    UnsafeBuffer.SIZE);

      // General
      typeRegistry.Register(typeof(MapPhysicsData),                  MapPhysicsData.SIZE);
      typeRegistry.Register(typeof(BucketEndPointData),              BucketEndPointData.SIZE);
      typeRegistry.Register(typeof(ActiveEntry),                     ActiveEntry.SIZE);
      typeRegistry.Register(typeof(ActiveEntryList),                 ActiveEntryList.SIZE);
      typeRegistry.Register(typeof(StabbingList),                    StabbingList.SIZE);
      
      // Physics Scene
      typeRegistry.Register(typeof(PhysicsEngineState),              16);

      // Static Collider
      typeRegistry.Register(typeof(StaticCollidersState),            StaticCollidersState.SIZE);
      typeRegistry.Register(typeof(StaticCollidersState.Resolved),   StaticCollidersState.Resolved.SIZE);

      // Physics Bodies
      typeRegistry.Register(typeof(PhysicsMaterialData),             32);

      // Queries
      typeRegistry.Register(typeof(PhysicsQueryRef),                 8);

      // Pipeline Jobs
      typeRegistry.Register(typeof(TaskDataBroadPhaseEntryPreStep),  TaskDataBroadPhaseEntryPreStep.SIZE);
      typeRegistry.Register(typeof(TaskDataBroadPhaseQueryPreStep),  TaskDataBroadPhaseQueryPreStep.SIZE);
      typeRegistry.Register(typeof(TaskDataBroadPhase),              TaskDataBroadPhase.SIZE);
      typeRegistry.Register(typeof(TaskDataIntegrateForcesFirstHalf),TaskDataIntegrateForcesFirstHalf.SIZE);
      typeRegistry.Register(typeof(TaskDataIntegrateVelocity),       TaskDataIntegrateVelocity.SIZE);
      
      typeRegistry.Register(typeof(TaskDataBuildIslands),            TaskDataBuildIslands.SIZE);
      
      // Joints 
      typeRegistry.Register(typeof(TaskDataCollisionSolverInit),             TaskDataCollisionSolverInit.SIZE);
      typeRegistry.Register(typeof(TaskDataCollisionSolverCompute),          TaskDataCollisionSolverCompute.SIZE);
      typeRegistry.Register(typeof(TaskDataCollisionSolverAggregateMesh),    TaskDataCollisionSolverAggregateMesh.SIZE);
      typeRegistry.Register(typeof(TaskDataCollisionAggregateContacts),      TaskDataCollisionAggregateContacts.SIZE);
      typeRegistry.Register(typeof(TaskDataCollisionSolverCacheManifolds),   TaskDataCollisionSolverCacheManifolds.SIZE);
      typeRegistry.Register(typeof(TaskDataVelocitySolverAggregate),         TaskDataVelocitySolverAggregate.SIZE);
      typeRegistry.Register(typeof(TaskDataVelocitySolverApply),             TaskDataVelocitySolverApply.SIZE);
      typeRegistry.Register(typeof(TaskDataVelocitySolver),                  TaskDataVelocitySolver.SIZE);
      typeRegistry.Register(typeof(TaskDataNarrowPhase),                     TaskDataNarrowPhase.SIZE);
      typeRegistry.Register(typeof(TaskDataPostCallbacksUpdateManifolds),    TaskDataPostCallbacksUpdateManifolds.SIZE);
    }

    /// <summary>
    /// Converts the managed allocator table into its marshalled form and passes it to the native
    /// library's set_system_allocator_vtable entry point through a cdecl P/Invoke. The managed
    /// table itself is not stored by this class.
    /// </summary>
    internal static void BindCoriumAllocatorToQuantumAllocator(AllocatorVTableManaged vtable) {
      set_system_allocator_vtable(vtable.Marshal());
    }

    /// <summary>
    /// Serialized physics settings edited in the Unity inspector. The attributes only control how
    /// the fields are displayed. Each field initializer is the value a new instance starts with,
    /// and the class has no logic of its own.
    /// </summary>
    [Serializable]
    public class Config {
      /// <summary>
      /// Starting values for the Default...Capacity fields at the end of this class. They are kept
      /// as constants so that other code can refer to the same numbers without an instance.
      /// </summary>
      internal const int DEFAULT_ENTRIES_CAPACITY      = 2048;
      internal const int DEFAULT_STATICS_CAPACITY      = 1024;
      internal const int DEFAULT_QUERIES_CAPACITY      = 1024;
      internal const int DEFAULT_QUERY_ITEMS_CAPACITY  = 1024;
      internal const int DEFAULT_HITCOLLECTION_ITEMS_CAPACITY = 32;
      internal const int DEFAULT_BUCKETS_CAPACITY      = 16;
      internal const int DEFAULT_ISLANDS_CAPACITY      = 512;
      internal const int DEFAULT_MANIFOLDS_CAPACITY    = 1024;
      internal const int DEFAULT_JOINTS_CAPACITY       = 128;

      [UnityEngine.Header("Default Assets")]
      [InlineHelp]
      public AssetRef<PhysicsMaterial>             DefaultPhysicsMaterial;
      [InlineHelp]
      public AssetRef<CharacterController2DConfig> DefaultCharacterController2D;
      [InlineHelp]
      public AssetRef<CharacterController3DConfig> DefaultCharacterController3D;
      
      /// <summary>
      /// Layers is shown read-only in the inspector. The editor buttons on LayerMatrix name their
      /// handler methods by string, so those strings must stay in step with the method names if the
      /// methods are renamed.
      /// </summary>
      [ReadOnly]
      [UnityEngine.Header("Layers")]
      [InlineHelp]
      public string[] Layers;
      [InlineHelp]
      [FieldEditorButton("Import Layers From Unity (2D)", "ImportLayersFromUnity2D")]
      [FieldEditorButton("Import Layers From Unity (3D)", "ImportLayersFromUnity3D")]
      [LayerMatrix]
      public int[] LayerMatrix;

      /// <summary>
      /// Default gravity is the down vector scaled by 10 in fixed point.
      /// </summary>
      [InlineHelp]
      public FPVector3                 Gravity = FPVector3.Down * (FP)10;
      [InlineHelp]
      public ConstraintsSolverType     SolverType = ConstraintsSolverType.HybridJacobiGaussSeidel;
      
      /// <summary>
      /// Hidden in the inspector, and Disabled by default. PhysicsNativeLib defines only Disabled
      /// and Auto.
      /// </summary>
      [UnityEngine.HideInInspector]
      [InlineHelp]
      public PhysicsNativeLib UsePhysicsNativeLib = PhysicsNativeLib.Disabled;
      [InlineHelp]
      public int                            SolverIterations = 4;
      [InlineHelp]
      public int                            PositionSolverIterations = 2;
      [InlineHelp]
      public bool                           UseJoints = true;
      [InlineHelp]
      public bool                           UseAngularVelocity = true;
      [InlineHelp]
      public bool                           UseVerticalTransform = true;
      [InlineHelp]
      public FP                             PenetrationAllowance = FP._0_01;
      [InlineHelp]
      public FP                             PenetrationCorrection = FP._0_50;
      [InlineHelp]
      public FP                             MinLinearIntegration = FP._0;
      [InlineHelp]
      public FP                             MinAngularIntegration = FP._0;
      [InlineHelp]
      public FP                             MinContactInverseMass = FP.EN4 * FP._5;

      [InlineHelp]
      [UnityEngine.Header("GJK Config")]
      public int                            SimplexMinBitShift = 0;

      [InlineHelp]
      public int                            SimplexMaxBitShift = 2;
      [InlineHelp]
      public int                            ShapeCastMaxIterations = 16;
      [InlineHelp]
      public FP                             ShapeCastHardTolerance = FP.EN3;
      [InlineHelp]
      public FP                             ShapeCastSoftTolerance = FP._0_05;

      [UnityEngine.Header("Sleeping Config")]
      [InlineHelp]
      public bool AllowSleeping          = false;
      [InlineHelp]
      public FP   SleepTimeSec           = FP._0_50;
      [InlineHelp]
      public FP   LinearSleepTolerance   = FP._0_02;
      /// <summary>
      /// Two degrees converted to radians, because this field holds its tolerance in radians.
      /// </summary>
      [InlineHelp]
      public FP   AngularSleepToleranceInRad = FP._2 * FP.Deg2Rad;

      [InlineHelp]
      [UnityEngine.Header("Continuous Collision Detection (CCD)")]
      public bool AllowCCD               = false;
      [InlineHelp]
      public FP   CCDLinearVelocityThreshold = FP._3;
      [InlineHelp]
      public FP   CCDAngularVelocityThreshold = FP._3;
      [InlineHelp]
      public FP   CCDDistanceTolerance       = FP.EN3;
      [InlineHelp]
      public int  MaxTimeOfImpactIterations  = 16;
      [InlineHelp]
      public int  MaxRootFindingIterations   = 32;

      /// <summary>
      /// Initial container capacities, shown under short display names. Each starts from the
      /// matching DEFAULT_ constant above.
      /// </summary>
      [UnityEngine.Header("Default Capacities")]
      [DisplayName("Entries")]
      public int  DefaultEntriesCapacity      = DEFAULT_ENTRIES_CAPACITY;
      [DisplayName("Statics")]
      public int  DefaultStaticsCapacity      = DEFAULT_STATICS_CAPACITY;
      [DisplayName("Queries")]
      public int  DefaultQueriesCapacity      = DEFAULT_QUERIES_CAPACITY;
      [DisplayName("Query Items")]
      public int  DefaultQueryItemsCapacity   = DEFAULT_QUERY_ITEMS_CAPACITY;
      [DisplayName("Hit Collection Items")]
      public int  DefaultHitCollectionItemsCapacity = DEFAULT_HITCOLLECTION_ITEMS_CAPACITY;
      [DisplayName("Buckets")]
      public int  DefaultBucketsCapacity      = DEFAULT_BUCKETS_CAPACITY;
      [DisplayName("Islands")]
      public int  DefaultIslandsCapacity      = DEFAULT_ISLANDS_CAPACITY;
      [DisplayName("Manifolds")]
      public int  DefaultManifoldsCapacity    = DEFAULT_MANIFOLDS_CAPACITY;
      [DisplayName("Joints")]
      public int  DefaultJointsCapacity       = DEFAULT_JOINTS_CAPACITY;
    }

    // ---------------------------------------------------------------------------------------------

    internal static class Utils {
      
      /// <summary>
      /// Because this method is marked Conditional("DEBUG"), every call to it, together with the
      /// evaluation of its arguments, is removed from non-DEBUG builds. Both checks go through
      /// Assert.Check: the type must be an enum, and its base type must equal the expected one.
      /// </summary>
      [System.Diagnostics.Conditional("DEBUG")]
      public static void AssertEnumUnderlyingType(Type enumType, Type underlyingType) {
        Assert.Check(enumType.IsEnum, "Expected '{0}' to be an Enum type.", enumType.FullName);
        Assert.Check(enumType.GetEnumUnderlyingType() == underlyingType, "Expected '{0}' underlying enum type to be '{1}', but was '{2}'", enumType.FullName, underlyingType.FullName, enumType.GetEnumUnderlyingType().FullName);
      }

      /// <summary>
      /// Rounds up to the next power of two by smearing the highest set bit of value-1 into every
      /// lower bit and then adding one. For example, 5 becomes 4 after the decrement, the shifts
      /// turn it into 7, and the result is 8. An input of 8 stays 8, and 1 returns 1. Zero and
      /// negative inputs return 0. Inputs above 2^30 wrap to a negative result.
      /// </summary>
      public static int GetNextPowerOfTwo(int value) {
        value--;
        value |= value >> 1;
        value |= value >> 2;
        value |= value >> 4;
        value |= value >> 8;
        value |= value >> 16;
        return (value + 1);
      }
    }

    // ---------------------------------------------------------------------------------------------
    // Shared by the 2D and 3D steps

    /// <summary>
    /// Combines a value of two materials. When their combine functions differ, Max wins over
    /// Multiply, over Min, over Average.
    /// </summary>
    internal static FP CombineMaterial(FP a, FP b, PhysicsCombineFunction functionA, PhysicsCombineFunction functionB) {
      // The function with the higher priority wins, and on a tie functionA is used, which is the
      // same when both are equal. For example, friction 0.4 with Min and 0.6 with Average gives
      // Min, so the result is 0.4. Multiply against Max gives Max, so the result is 0.6. Any
      // function not listed in the switch averages the two values.
      var function = GetCombinePriority(functionA) >= GetCombinePriority(functionB) ? functionA : functionB;
      switch (function) {
        case PhysicsCombineFunction.Max:      return FPMath.Max(a, b);
        case PhysicsCombineFunction.Min:      return FPMath.Min(a, b);
        case PhysicsCombineFunction.Multiply: return a * b;
        default:                              return (a + b) / 2;
      }
    }

    /// <summary>
    /// Ranks the combine functions as Max 3, Multiply 2, Min 1, and 0 for everything else, which
    /// includes Average. Only the relative order matters to CombineMaterial.
    /// </summary>
    private static int GetCombinePriority(PhysicsCombineFunction function) {
      switch (function) {
        case PhysicsCombineFunction.Max:      return 3;
        case PhysicsCombineFunction.Multiply: return 2;
        case PhysicsCombineFunction.Min:      return 1;
        default:                              return 0;
      }
    }

    /// <summary>
    /// Converts an oscillation frequency (Hz) and a damping ratio into spring stiffness and damping
    /// coefficients for the effective mass of two bodies: stiffness = m * w^2 and
    /// damping = 2 * m * dampingRatio * w, with w = 2 * Pi * frequency. A zero mass (no movable
    /// body) counts as infinitely heavy, so the other mass alone is used; with two zero masses both
    /// results are zero.
    /// </summary>
    internal static void ComputeSpringStiffness(FP frequency, FP dampingRatio, FP massA, FP massB, out FP stiffness, out FP damping) {
      // Worked example: with frequency 1, dampingRatio 0.5 and both masses 2, the reduced mass is
      // 2*2/4 = 1 and omega is about 6.283. Stiffness is then about 39.48 and damping about 6.283.
      // A mass counts as present only when it is strictly positive, so a massA of 0 with a massB
      // of 3 uses 3.
      FP mass;
      if (massA > FP._0 && massB > FP._0) {
        mass = massA * massB / (massA + massB);
      } else if (massA > FP._0) {
        mass = massA;
      } else {
        mass = massB;
      }

      FP omega = FP.PiTimes2 * frequency;
      stiffness = mass * omega * omega;
      damping   = FP._2 * mass * dampingRatio * omega;
    }

    /// <summary>
    /// The root of a node in a union-find forest of island nodes (parents[root] == root).
    /// </summary>
    internal static int FindIslandRoot(int* parents, int node) {
      // Uses path halving: each step points the node at its grandparent before moving on, which
      // shortens later searches. For example, with parents [0,0,1,2], finding the root of 3
      // rewrites parents[3] to 1 and then parents[1] to 0, returns 0, and leaves [0,0,1,1]. The
      // array is written to during the search, so concurrent callers on the same array would race.
      while (parents[node] != node) {
        parents[node] = parents[parents[node]];
        node = parents[node];
      }
      return node;
    }

    /// <summary>
    /// Joins the islands of two nodes; a negative node (no simulated body) joins nothing.
    /// </summary>
    internal static void UniteIslandNodes(int* parents, int a, int b) {
      // A negative index marks a side with no simulated body. Such a side adds no link, so the
      // other node keeps its current island.
      if (a < 0 || b < 0) {
        return;
      }

      // Both nodes are reduced to their roots first. Linking roots rather than the nodes
      // themselves keeps every tree a single forest. For example, uniting nodes whose roots are 3
      // and 1 sets parents[3] = 1.
      a = FindIslandRoot(parents, a);
      b = FindIslandRoot(parents, b);
      if (a == b) {
        return;
      }

      // the lower node is the root, so the result does not depend on the order of the unions
      if (a < b) {
        parents[b] = a;
      } else {
        parents[a] = b;
      }
    }

    // ---------------------------------------------------------------------------------------------

    [StructLayout(LayoutKind.Explicit)]
    internal struct ActiveEntryList
    {
      /// <summary>
      /// Dense array of ActiveEntry values in Entries[0..Count), paired with IndexLookup, which
      /// maps an entry's Index to its current position so that an entry can be removed by Index in
      /// constant time. Positions [0, CountUnsorted) are treated as unsorted and the rest as
      /// sorted, so Count - CountUnsorted is the sorted count that
      /// StabbingList.AssertSortedEntriesCount sums. Both buffers come from the allocator passed
      /// in, and this struct owns them until Free. Four ints come first, then two 8-byte addresses,
      /// for 32 bytes in total.
      /// </summary>
      public const int SIZE = 8 * sizeof(int);

      [FieldOffset(0)]
      public int Capacity;
      [FieldOffset(sizeof(int) * 1)]
      public int Count;
      [FieldOffset(sizeof(int) * 2)]
      public int CountUnsorted;
      /// <summary>
      /// Padding word that places the two addresses at offset 16, on an 8-byte boundary.
      /// </summary>
      [FieldOffset(sizeof(int) * 3)]
      private int _padding;

      /// <summary>
      /// Addresses are stored as long so that the field is 8 bytes wide whatever the pointer size;
      /// the accessors below cast them to and from typed pointers.
      /// </summary>
      [FieldOffset(sizeof(int) * 4)]
      private long _entriesAddr;
      [FieldOffset(sizeof(int) * 4 + sizeof(long))]
      private long _indexLookupAddr;

      // Pointer Accessors

      public ActiveEntry* Entries {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => (ActiveEntry*)_entriesAddr;
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        set => _entriesAddr = (long)value;
      }

      private int* IndexLookup {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => (int*)_indexLookupAddr;
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        set => _indexLookupAddr = (long)value;
      }

      /// <summary>
      /// DEBUG-only consistency check. Both counts must lie within [0, Capacity], and the unsorted
      /// prefix can never be longer than Count.
      /// </summary>
      [System.Diagnostics.Conditional("DEBUG")]
      public void AssertCountInRange() {
        Assert.Check(Count >= 0);
        Assert.Check(Count <= Capacity);
        Assert.Check(CountUnsorted >= 0);
        Assert.Check(CountUnsorted <= Capacity);
        Assert.Check(CountUnsorted <= Count);
      }

      /// <summary>
      /// Each buffer is freed only when its address is non-zero, and the address is then zeroed. A
      /// second Free therefore only resets the counts again. Capacity returns to 0, so the next
      /// ResetAndEnsureCapacity reallocates.
      /// </summary>
      public void Free(Photon.Deterministic.Native.Allocator allocator) {
        if (_entriesAddr != 0) {
          allocator.Free((void*)_entriesAddr);
          _entriesAddr = 0;
        }
        if (_indexLookupAddr != 0) {
          allocator.Free((void*)_indexLookupAddr);
          _indexLookupAddr = 0;
        }
        Count = 0;
        CountUnsorted = 0;
        Capacity = 0;
      }

      /// <summary>
      /// entryIndex is the entry's Index, not its position. The last live entry is moved into the
      /// hole, and its lookup slot is redirected to that position. The removed Index's own lookup
      /// slot keeps its old value. Removing the entry that already sits at the last position moves
      /// nothing.
      /// </summary>
      public void Remove(int entryIndex) {
        Assert.Check(Count > 0);
        Assert.Check(Count <= Capacity);
        Assert.Check(entryIndex >= 0);
        Assert.Check(entryIndex < Capacity);

        Count--;

        var entries = Entries;
        var indexLk = IndexLookup;
        // Position of the removed entry in the dense array.
        var indexIn = indexLk[entryIndex];

        if (indexIn < Count) {
          var swap = entries[Count];
          entries[indexIn] = swap;
          indexLk[swap.Index] = indexIn;
        }

        // The unsorted prefix grows to cover the slot that just received the moved entry, and is
        // capped at the new Count. For example, with Count 5 and CountUnsorted 2, removing
        // position 3 moves entry 4 into slot 3 and gives min(4, 4) = 4. When the hole lies inside
        // the prefix, the prefix length is kept but is capped at Count.
        CountUnsorted = (indexIn >= CountUnsorted) ? System.Math.Min(indexIn + 1, Count) : System.Math.Min(CountUnsorted, Count);
      }

      /// <summary>
      /// Appends without growing. The caller must have reserved room, and entry.Index must be below
      /// Capacity because it indexes IndexLookup. With sorted left false, every entry counts as
      /// unsorted afterwards. With sorted true, the new tail entry is counted as sorted and
      /// CountUnsorted stays unchanged.
      /// </summary>
      public void Add(ActiveEntry entry, bool sorted = false) {
        Assert.Check(Count < Capacity);
        Assert.Check(entry.Index < Capacity);

        Entries[Count] = entry;
        IndexLookup[entry.Index] = Count;

        Count++;

        if (sorted == false) {
          CountUnsorted = Count;
        }
      }

      public void CopyFrom(Photon.Deterministic.Native.Allocator allocator, ActiveEntryList* from)
      {
        // Only the first Count entries are copied. When the source is empty no allocation happens,
        // so this list may keep its old buffers while its counts become zero.
        if (from->Count > 0) {
          // Sizes this list from the source capacity so that every Index the source can hold fits
          // in the lookup. The existing content is discarded, and a larger existing buffer is
          // kept.
          ResetAndEnsureCapacity(allocator, from->Capacity);
          Photon.Deterministic.Native.Utils.Copy(Entries, from->Entries, sizeof(ActiveEntry) * from->Count);
          // IndexLookup is indexed by entry Index, not by position, so the whole source capacity
          // is copied to cover every Index.
          Photon.Deterministic.Native.Utils.Copy(IndexLookup, from->IndexLookup, sizeof(int) * from->Capacity);
        }
        // Counts are taken from the source even when nothing was copied. An empty source therefore
        // leaves this list empty.
        Count = from->Count;
        CountUnsorted = from->CountUnsorted;
      }

      /// <summary>
      /// Reallocates only when the list is too small or either buffer is missing. A reallocation
      /// frees both old buffers without copying, rounds the capacity up to a power of two (a
      /// request of 100 gives 128), and zero-fills both new buffers. Otherwise the old memory is
      /// reused as it is, and only the counts are reset.
      /// </summary>
      public void ResetAndEnsureCapacity(Photon.Deterministic.Native.Allocator allocator, int capacity) {
        if (Capacity < capacity || _entriesAddr == 0 || _indexLookupAddr == 0) {
          if (Entries != (ActiveEntry*)0u) {
            allocator.Free(Entries);
            Entries = (ActiveEntry*)0u;
          }

          if (IndexLookup != (int*)0u) {
            allocator.Free(IndexLookup);
            IndexLookup = (int*)0u;
          }

          Capacity = Utils.GetNextPowerOfTwo(capacity);
          Assert.Check(Capacity >= capacity);
          IndexLookup = (int*)allocator.AllocAndClear(sizeof(int) * Capacity);
          Entries = (ActiveEntry*)allocator.AllocAndClear(sizeof(ActiveEntry) * Capacity);
        }

        // The counts are cleared on both paths. Stale entries beyond Count stay in memory but are
        // never read as live.
        ResetCount();
      }

      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public void ResetCount() {
        Count = 0;
        CountUnsorted = 0;
      }
    }

    /// <summary>
    /// A set of ActiveEntryList buffers, each tagged with a stabbing number held in the parallel
    /// StabbingNumbers array. Lists are claimed in order with GetNextEntryList, and Stab maps a
    /// point to the claimed list whose number is the greatest one not above that point. Capacity
    /// counts allocated lists, and Count counts the lists claimed since the last reset. Four ints
    /// come first, then two 8-byte addresses, for 32 bytes in total.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    internal struct StabbingList {

      public const int SIZE = 8 * sizeof(int);

      [FieldOffset(0)]
      public int  Capacity;
      [FieldOffset(sizeof(int) * 1)]
      public int  Count;
      [FieldOffset(sizeof(int) * 2)]
      public int  EntriesCount;
      [FieldOffset(sizeof(int) * 3)]
      public int  EntriesPerList;

      [FieldOffset(sizeof(int) * 4)]
      private long _listsAddr;
      [FieldOffset(sizeof(int) * 4 + sizeof(long))]
      private long _stabbingNumbersAddr;

      // Pointer Accessors

      public ActiveEntryList* Lists {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => (ActiveEntryList*)_listsAddr;
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        set => _listsAddr = (long)value;
      }

      public int* StabbingNumbers {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => (int*)_stabbingNumbersAddr;
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        set => _stabbingNumbersAddr = (long)value;
      }

      /// <summary>
      /// Releases every inner list up to Capacity, not just the claimed ones, because each
      /// allocated slot may own buffers. The list array and the numbers array are released after
      /// that. All four counters return to 0.
      /// </summary>
      public void Free(Photon.Deterministic.Native.Allocator allocator) {
        if (_listsAddr != 0) {
          var lists = Lists;
          for (int i = 0; i < Capacity; i++) {
            lists[i].Free(allocator);
          }
          allocator.Free(lists);
          _listsAddr = 0;
        }
        if (_stabbingNumbersAddr != 0) {
          allocator.Free(StabbingNumbers);
          _stabbingNumbersAddr = 0;
        }
        Capacity = 0;
        Count = 0;
        EntriesCount = 0;
        EntriesPerList = 0;
      }

      /// <summary>
      /// Makes room for at least listsCapacity lists, each able to hold entries with an Index below
      /// entriesCapacity, and empties them all. The list array is only reallocated when it is too
      /// small or missing; the inner lists regrow on their own. No list is claimed afterwards.
      /// </summary>
      public void ResetAndEnsureCapacity(Photon.Deterministic.Native.Allocator allocator, int listsCapacity, int entriesCapacity) {
        Assert.Check(listsCapacity > 0);

        if (Capacity < listsCapacity || _listsAddr == 0 || _stabbingNumbersAddr == 0) {
          // Free also releases the buffers of every inner list before the arrays are reallocated
          // larger. The zero-filled new arrays start with empty lists, and those lists allocate on
          // the ResetAndEnsureCapacity calls below.
          Free(allocator);

          Capacity        = listsCapacity;
          Lists           = (ActiveEntryList*)allocator.AllocAndClear(sizeof(ActiveEntryList) * Capacity);
          StabbingNumbers = (int*)allocator.AllocAndClear(sizeof(int) * Capacity);
        }

        var lists = Lists;
        // Every allocated list is reset, including lists that were not claimed last time, so that
        // each one can hold entries with an Index below entriesCapacity.
        for (int i = 0; i < Capacity; ++i) {
          lists[i].ResetAndEnsureCapacity(allocator, entriesCapacity);
        }

        Photon.Deterministic.Native.Utils.Clear(StabbingNumbers, sizeof(int) * Capacity);

        Count          = 0;
        EntriesCount   = 0;
        EntriesPerList = entriesCapacity;
      }

      [System.Diagnostics.Conditional("DEBUG")]
      public void AssertCountInRange() {
        Assert.Check(Count >= 0);
        Assert.Check(Count <= Capacity);
        var lists = Lists;
        for (int i = 0; i < Count; ++i) {
          lists[i].AssertCountInRange();
        }
      }

      [System.Diagnostics.Conditional("DEBUG")]
      public void AssertSortedEntriesCount(int targetCount) {
        int sortedCount = 0;
        var lists = Lists;
        for (int i = 0; i < Count; ++i) {
          sortedCount += lists[i].Count - lists[i].CountUnsorted;
        }
        Assert.Check(sortedCount == targetCount);
      }

      /// <summary>
      /// Claims the next unused list and records its stabbing number. Stab's binary search assumes
      /// the numbers were claimed in ascending order. The returned list was emptied by the last
      /// ResetAndEnsureCapacity.
      /// </summary>
      public ActiveEntryList* GetNextEntryList(int stabbingNumber) {
        Assert.Check(Count < Capacity);
        StabbingNumbers[Count] = stabbingNumber;
        return (Lists + (Count++));
      }

      /// <summary>
      /// Requires at least one claimed list and a first stabbing number not above the point, as the
      /// result &gt;= 0 assertion demands. For example, with numbers [0, 10, 20] and point 15:
      /// start 0, end 2, mid 1; 15 is not below 10, so start becomes 2 and the loop stops. Because
      /// 15 &lt; 20, the result is 1, the list whose number is 10.
      /// </summary>
      public int Stab(int stabbingPoint) {
        Assert.Check(stabbingPoint >= 0);
        Assert.Check(Count > 0);

        int start = 0;
        int end = Count - 1;
        var stabNums = StabbingNumbers;

        // Binary search.
        while (start < end) {
          var mid = (start + end) / 2;
          if (stabbingPoint < stabNums[mid]) {
            end = mid - 1;
          } else {
            start = mid + 1;
          }
        }

        // The search can stop one slot past the answer, so it steps back by one when the point
        // lies below that slot's number. The assertions that follow then check the bracket
        // stabNums[result] <= point < stabNums[result + 1].
        var result = (stabbingPoint < stabNums[start])
                   ? start - 1
                   : start;
        
        Assert.Check(result >= 0);
        Assert.Check(result < Count);
        Assert.Check(stabNums[result] <= stabbingPoint);
        if (result < Count - 1) {
          Assert.Check(stabNums[result + 1] > stabbingPoint);
        }
         
        return result;
      }
    }

    /// <summary>
    /// Holds two arrays of Radix.EndPoint pairs, one for entries rebuilt on each reset and one for
    /// static entries, with each entry stored as a min and max pair. Capacities are counted in
    /// endpoints, so N entries need a capacity of 2N. Counts are kept in entries, and the getters
    /// double them. Four ints come first, then two addresses from offset 16, for 32 bytes in total.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    internal struct BucketEndPointData {

      public const int SIZE = 8 * sizeof(int);

      [FieldOffset(0)]
      private int _entriesCount;
      [FieldOffset(4)]
      private int _endPointsCapacity;
      [FieldOffset(8)]
      private int _staticEntriesCount;
      [FieldOffset(12)]
      private int _staticEndPointsCapacity;
      /// <summary>
      /// The 8-byte addresses start after the four ints.
      /// </summary>
      private const int OFFSET_INT64  = 16;

      [FieldOffset(OFFSET_INT64 + 0)]
      private long _endPointsAddr;
      [FieldOffset(OFFSET_INT64 + 8)]
      private long _staticEndPointsAddr;

      public int EntriesCount {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => _entriesCount;
      }
      public int StaticEntriesCount {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => _staticEntriesCount;
      }

      /// <summary>
      /// Returns the number of endpoints, not entries. For example, 3 inserted entries give a count
      /// of 6.
      /// </summary>
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public Radix.EndPoint* GetEndPoints(out int count) {
        count = _entriesCount * 2;
        return (Radix.EndPoint*)_endPointsAddr;
      }
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public Radix.EndPoint* GetStaticEndPoints(out int count) {
        count = _staticEntriesCount * 2;
        return (Radix.EndPoint*)_staticEndPointsAddr;
      }

      /// <summary>
      /// Reallocates only when the array is too small or missing. Old content is not copied, and
      /// the new memory is zero-filled. The entry count is reset in every case, so existing
      /// endpoints are dropped logically. The same rules hold for the static array in the next
      /// method.
      /// </summary>
      public void ResetAndEnsureEndPointsCapacity(Photon.Deterministic.Native.Allocator allocator, int capacity) {
        if (_endPointsCapacity < capacity || _endPointsAddr == 0) {
          if (_endPointsAddr != 0) {
            allocator.Free(((void*)_endPointsAddr));
          }
          _endPointsCapacity = capacity;
          _endPointsAddr = (long)allocator.AllocAndClear(sizeof(Radix.EndPoint) * _endPointsCapacity);
        }

        _entriesCount = 0;
      }

      public void ResetAndEnsureStaticEndPointsCapacity(Photon.Deterministic.Native.Allocator allocator, int capacity) {
        if (_staticEndPointsCapacity < capacity || _staticEndPointsAddr == 0) {
          if (_staticEndPointsAddr != 0) {
            allocator.Free(((void*)_staticEndPointsAddr));
          }
          _staticEndPointsCapacity = capacity;
          _staticEndPointsAddr = (long)allocator.AllocAndClear(sizeof(Radix.EndPoint) * _staticEndPointsCapacity);
        }

        _staticEntriesCount = 0;
      }

      /// <summary>
      /// Interlocked.Increment reserves a distinct pair of slots for each call, so several threads
      /// can insert into the same bucket at once. For example, the third insertion gets counter 3
      /// and writes slots 4 and 5. Capacity is only checked by the debug assertions.
      /// </summary>
      public void InsertEndPoints(Radix.EndPoint min, Radix.EndPoint max) {
        var atomCounter = System.Threading.Interlocked.Increment(ref _entriesCount);
        var newEntryIndex = (atomCounter - 1) * 2;
        var endPoints = (Radix.EndPoint*)_endPointsAddr;
        
        Assert.Check(_endPointsAddr != 0);
        Assert.Check(newEntryIndex < _endPointsCapacity);
        Assert.Check(newEntryIndex + 1 < _endPointsCapacity);
        
        endPoints[newEntryIndex] = min;
        endPoints[newEntryIndex + 1] = max;
      }

      /// <summary>
      /// Uses a plain increment, unlike InsertEndPoints, so calls must not overlap. The slot
      /// arithmetic is the same: the nth static entry fills slots 2n-2 and 2n-1.
      /// </summary>
      public void InsertStaticEndPoints(Radix.EndPoint min, Radix.EndPoint max) {
        _staticEntriesCount  += 1;
        var newEntryIndex     = (_staticEntriesCount - 1) * 2;
        var endPoints         = (Radix.EndPoint*)_staticEndPointsAddr;

        Assert.Check(_staticEndPointsAddr != 0);
        Assert.Check(newEntryIndex < _staticEndPointsCapacity);
        Assert.Check(newEntryIndex + 1 < _staticEndPointsCapacity);

        endPoints[newEntryIndex] = min;
        endPoints[newEntryIndex + 1] = max;
      }

      /// <summary>
      /// Releases both arrays and zeroes every count and capacity, so the next ResetAndEnsure call
      /// allocates again.
      /// </summary>
      public void Free(Photon.Deterministic.Native.Allocator allocator) {
        if (_endPointsAddr != 0) {
          allocator.Free((void*)_endPointsAddr);
          _endPointsAddr = 0;
        }
        _entriesCount = 0;
        _endPointsCapacity = 0;

        if (_staticEndPointsAddr != 0) {
          allocator.Free((void*)_staticEndPointsAddr);
          _staticEndPointsAddr = 0;
        }
        _staticEntriesCount = 0;
        _staticEndPointsCapacity = 0;
      }
    }

    /// <summary>
    /// 16-byte record used with collision callbacks: flags at offset 0, a static collider index at
    /// offset 4, and at offset 8 either a map GUID or an entity. MapGuid and Entity share the same
    /// bytes, so writing one overwrites the other.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    internal struct CollisionCallbackInfo
    {
      public const int SIZE = 16;

      [FieldOffset(0)]
      private Flags _flags;
      [FieldOffset(sizeof(int) * 1)]
      public int StaticColliderIndex;
      /// <summary>
      /// Both fields are placed at offset 8. FieldOverlap marks the overlap as deliberate.
      /// </summary>
      [FieldOffset(sizeof(int) * 2)]
      [FieldOverlap(sizeof(int) * 2)]
      public AssetGuid MapGuid;
      [FieldOffset(sizeof(int) * 2)]
      [FieldOverlap(sizeof(int) * 2)]
      public EntityRef Entity;

      public bool IsActive {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => (_flags & Flags.IsActive) == Flags.IsActive;
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        set => _flags = value ? _flags | Flags.IsActive : _flags & ~Flags.IsActive;
      }

      public bool IsStatic {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => (_flags & Flags.IsStatic) == Flags.IsStatic;
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        set => _flags = value ? _flags | Flags.IsStatic : _flags & ~Flags.IsStatic;
      }

      /// <summary>
      /// True only when both the IsStatic and IsTrigger bits are set. Setting it to false clears
      /// both bits, so IsStatic also becomes false.
      /// </summary>
      public bool IsStaticTrigger {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => (_flags & Flags.IsStaticTrigger) == Flags.IsStaticTrigger;
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        set => _flags = value ? _flags | Flags.IsStaticTrigger : _flags & ~Flags.IsStaticTrigger;
      }

      /// <summary>
      /// Bit flags stored in an int-based enum. IsStaticTrigger is a combination of two bits, not a
      /// separate bit.
      /// </summary>
      [Flags]
      public enum Flags
      {
        IsActive        = 1 << 0,
        IsStatic        = 1 << 1,
        IsTrigger       = 1 << 2,
        IsStaticTrigger = IsStatic | IsTrigger,
      }
    }

    /// <summary>
    /// Read-only bucketing geometry of a map, kept in raw fixed-point units. Points are placed into
    /// BucketCount equal slices along the bucketing axis, after an offset that shifts the world's
    /// centre to the middle of the range. QBoolean flags sit at offsets 0 and 4, ints at 8 and 12,
    /// and raw longs from 16; CurrentMap follows the padding word at offset 48.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    internal readonly struct MapPhysicsData {

      public const int SIZE = 4 * sizeof(int) + 5 * sizeof(long);

      [FieldOffset(0)]
      public readonly QBoolean BucketOnX;
      [FieldOffset(4)]
      public readonly QBoolean SortOnX;

      private const int INT32_OFFSET = 8;

      [FieldOffset(INT32_OFFSET + 0)]
      public readonly int BucketCount;
      [FieldOffset(INT32_OFFSET + 4)]
      public readonly int BucketSubdivisions;

      private const int INT64_OFFSET = 16;

      [FieldOffset(INT64_OFFSET + 0)]
      public readonly long WorldSizeRaw;
      [FieldOffset(INT64_OFFSET + 8)]
      public readonly long WorldOffsetRaw;
      [FieldOffset(INT64_OFFSET + 16)]
      public readonly long BucketsSizeRaw;
      [FieldOffset(INT64_OFFSET + 24)]
      private readonly long _padding;

      [FieldOffset(32 + 2 * sizeof(long))]
      public readonly AssetRef<Map> CurrentMap;

      /// <summary>
      /// A zero WorldSizeRaw counts as invalid. default(MapPhysicsData) skips the constructors and
      /// therefore reports false, while both constructors below set a positive size whenever the
      /// map's world size is positive.
      /// </summary>
      public bool IsValid {
        get => WorldSizeRaw > 0;
      }

      /// <summary>
      /// Fallback layout with a single bucket spanning two units of world. Every point within one
      /// unit of the origin falls into bucket 0.
      /// </summary>
      public MapPhysicsData() {
        CurrentMap = default;
        BucketCount          = 1;
        BucketSubdivisions   = 1;
        WorldSizeRaw         = 2 * (long)FP._1.RawValue;
        WorldOffsetRaw       = WorldSizeRaw / 2;
        BucketsSizeRaw       = WorldSizeRaw;
        BucketOnX            = (QBoolean)true;
        SortOnX              = (QBoolean)false;
        _padding             = 0;
      }

      /// <summary>
      /// Builds the geometry from a map asset. Subdivisions are clamped to at least 1, and the
      /// sorting and bucketing axes are read from the map's enums.
      /// </summary>
      public MapPhysicsData(Map map) {
        Assert.Check(AssetObjectUtils.IsNotNull(map));

        CurrentMap = map;
        BucketCount = map.BucketsCount;
        BucketSubdivisions = System.Math.Max(1, map.BucketsSubdivisions);
        // Scales the map's integer world size by 65536 into the raw units that the offset and
        // bucket arithmetic use.
        WorldSizeRaw = map.WorldSize * 65536;
        WorldOffsetRaw = WorldSizeRaw / 2;
        // Integer division: a map with a BucketsCount of 0 throws DivideByZeroException here.
        BucketsSizeRaw = WorldSizeRaw / BucketCount;

        BucketOnX = (map.BucketingAxis == BucketAxis.X);
        SortOnX = (map.SortingAxis == SortAxis.X);
        _padding = 0;
      }

      /// <summary>
      /// Example with WorldSize 100 and 10 buckets: the raw size is 6553600, the offset is 3276800
      /// and the bucket size is 655360. X = 0 gives 3276800 / 655360 = 5. X = -50 gives bucket 0. X
      /// = +50 gives 10, one past the last bucket, because the result is not clamped here.
      /// </summary>
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public int GetBucketForPoint(FPVector2* point) {
        return (int)(BucketOnX ? (WorldOffsetRaw + point->X.RawValue) / BucketsSizeRaw : (WorldOffsetRaw + point->Y.RawValue) / BucketsSizeRaw);
      }

      /// <summary>
      /// Same arithmetic for 3D, except that the non-X axis is Z rather than Y.
      /// </summary>
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public int GetBucketForPoint(FPVector3* point) {
        return (int)(BucketOnX ? (WorldOffsetRaw + point->X.RawValue) / BucketsSizeRaw : (WorldOffsetRaw + point->Z.RawValue) / BucketsSizeRaw);
      }
    }

    /// <summary>
    /// Byte-sized axis choice that MapPhysicsData compares against when choosing between X and the
    /// other coordinate.
    /// </summary>
    public enum BucketAxis : byte {
      X = 0,
      Y = 1,
    }

    [Serializable]
    public enum ConstraintsSolverType : byte {
      HybridJacobiGaussSeidel = 1,
      LegacyGaussSeidel = 2,
    }

    /// <summary>
    /// Values are separate bits, so Active and Asleep can be combined or tested with masks.
    /// </summary>
    internal enum PhysicsBodyStatus : byte {
      None        = 0,
      Active      = 1 << 0,
      Asleep      = 1 << 1,
    }

    [Serializable]
    public enum PhysicsNativeLib: byte {
        Disabled,
        Auto
    }

    /// <summary>
    /// Combinable bit flags with an int base.
    /// </summary>
    [Flags]
    internal enum QueryFlags : int {
      PartOfCompound = 1 << 0,
      FirstHitOnly   = 1 << 1,
    }

    /// <summary>
    /// Its short base is asserted in RegisterInternalTypes, because struct layouts depend on it.
    /// </summary>
    internal enum QueryType : short {
      ShapeOverlap = 1,
      ShapeCast    = 2,
      Linecast     = 3,
    }

    /// <summary>
    /// Defines a static collider state mutation mode.
    /// </summary>
    public enum StaticColliderMutableMode {
      /// <summary>
      /// No state mutation allowed.
      /// </summary>
      Immutable        = 0,
      /// <summary>
      /// The static collider is toggleable and its initial state is active, unless overriden.
      /// </summary>
      ToggleableStartOn  = 1,
      /// <summary>
      /// The static collider is toggleable and its initial state is disabled, unless overriden.
      /// </summary>
      ToggleableStartOff = 2,
    }

    /// <summary>
    /// Defines the space partition spatial sort axis.
    /// </summary>
    public enum SortAxis : byte {
      /// <summary>
      /// Use the X axis to sort the space regions for spatial optimizations.
      /// </summary>
      X = 0,
      /// <summary>
      /// Use the Y axis to sort the space regions for spatial optimizations.
      /// </summary>
      Y = 1,
    }

    /// <summary>
    /// Per-map bitset of disabled static colliders in frame-heap memory, with 64 colliders per
    /// ulong word. A set bit means disabled, so a zero-filled buffer means every collider is
    /// enabled. Two ushorts (collider count, word capacity) come first, then the heap Ptr at offset
    /// 4 and the tracked map at offset 8, for 16 bytes in total.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    public struct StaticCollidersState {

      public const int SIZE = 2 * sizeof(int) + 1 * sizeof(long);

      /// <summary>
      /// Bits in a ulong: 8 bytes times 8 bits, which is 64.
      /// </summary>
      private const int STATIC_COLLIDERS_PER_WORD = sizeof(ulong) * 8;

      [FieldOffset(0)]
      private ushort _disabledStateCollidersCount;
      [FieldOffset(sizeof(short) * 1)]
      private ushort _disabledStateWordCapacity;

      /// <summary>
      /// Tells the frame printer to read _disabledStateWordCapacity ulong words from this Ptr.
      /// </summary>
      [FramePrinter.PtrBuffer(typeof(ulong), nameof(_disabledStateWordCapacity))]
      [FieldOffset(sizeof(int) * 1)]
      private Ptr    _disabledState;

      [FieldOffset(8)]
      private AssetRef<Map> _trackedMap;

      private int _disabledStateWordCount {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => GetWordCount(_disabledStateCollidersCount);
      }

      public AssetRef<Map> TrackedMap {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => _trackedMap;
      }

      public int StaticCollidersCount {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => _disabledStateCollidersCount;
      }

      public int StaticCollidersCapacity {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => _disabledStateWordCapacity * STATIC_COLLIDERS_PER_WORD;
      }

      /// <summary>
      /// Ceiling division by 64. For example, 130 colliders need (130 + 63) / 64 = 3 words, and 0
      /// colliders need 0 words.
      /// </summary>
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      private static int GetWordCount(int collidersCount) {
        return (collidersCount + (STATIC_COLLIDERS_PER_WORD - 1)) / STATIC_COLLIDERS_PER_WORD;
      }

      /// <summary>
      /// Marks every collider enabled for the given map. With 130 colliders, 3 words are needed, so
      /// a buffer smaller than that is freed and replaced by a zero-filled block of 4 words, which
      /// gives StaticCollidersCapacity 256. A big enough buffer is zeroed across its full capacity
      /// instead.
      /// </summary>
      public void ResetAndEnsureStaticColliderCapacity(IFrameHeap heap, AssetRef<Map> map, int staticCollidersCount) {
        Assert.Check(staticCollidersCount >= 0, "Static collider count cannot be negative: {0}", staticCollidersCount);

        var wordCount = GetWordCount(staticCollidersCount);
        if (wordCount > _disabledStateWordCapacity) {
          if (_disabledState != Ptr.Null) {
            heap.Free(_disabledState);
            _disabledState = Ptr.Null;
          }

          // The word capacity is rounded to a power of two and kept in a ushort field, as is the
          // collider count set below.
          _disabledStateWordCapacity = (ushort)Utils.GetNextPowerOfTwo(wordCount);
          _disabledState = heap.AllocateAndClearPtr(sizeof(ulong) * _disabledStateWordCapacity);
        }
        else if (_disabledStateWordCapacity > 0) {
          // This runs only when a buffer already exists. With a capacity of 0 and a count that
          // needs no words, nothing is allocated or cleared.
          Photon.Deterministic.Native.Utils.Clear(heap.Void(_disabledState), sizeof(ulong) * _disabledStateWordCapacity);
        }

        _trackedMap = map;
        _disabledStateCollidersCount = (ushort)staticCollidersCount;
      }

      /// <summary>
      /// An Offset of 0 means no buffer has been allocated. The default Resolved that is returned
      /// then has a count of 0, so every checked lookup on it throws.
      /// </summary>
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public Resolved GetResolvedStaticColliderState(IFrameHeap heap) {
        if (_disabledState.Offset != 0) {
          return new Resolved(heap.Void<ulong>(_disabledState), _disabledStateCollidersCount);
        }
        else {
          return default;
        }
      }

      /// <summary>
      /// The uint cast turns negative indices into large values, so one comparison rejects both
      /// ends. The exception message names the tracked map.
      /// </summary>
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public bool IsStaticColliderEnabled(IFrameHeap heap, int staticColliderIndex) {
        if ((uint)staticColliderIndex >= _disabledStateCollidersCount) {
          throw new IndexOutOfRangeException($"Static Collider Index '{staticColliderIndex}' is out of the valid range for tracked map [{_trackedMap.ToString()}]: [0, {_disabledStateCollidersCount})");
        }

        return Resolved.IsStaticColliderEnabledUnchecked(heap.Void<ulong>(_disabledState), staticColliderIndex);
      }

      public void SetStaticColliderEnabled(IFrameHeap heap, int staticColliderIndex, bool enabled) {
        if ((uint)staticColliderIndex >= _disabledStateCollidersCount) {
          throw new IndexOutOfRangeException($"Static Collider Index '{staticColliderIndex}' is out of the valid range for tracked map [{_trackedMap.ToString()}]: [0, {_disabledStateCollidersCount})");
        }

        Resolved.SetStaticColliderEnabledUnchecked(heap.Void<ulong>(_disabledState), staticColliderIndex, enabled);
      }

      /// <summary>
      /// Frees the buffer and forgets the map and counts, so the next
      /// ResetAndEnsureStaticColliderCapacity allocates anew.
      /// </summary>
      public void Free(IFrameHeap heap) {
        if (_disabledState != Ptr.Null) {
          heap.Free(_disabledState);
          _disabledState = Ptr.Null;
        }

        _disabledStateWordCapacity = 0;
        _disabledStateCollidersCount = 0;
        _trackedMap = default;
      }

      /// <summary>
      /// Writes the counts and then the bits of the used words, 64 bits per row, in nested printer
      /// scopes. Nothing is printed for the bits when no words are in use.
      /// </summary>
      public static void Print(StaticCollidersState* state, FramePrinter printer) {
        printer.ScopeBegin();
        {

          printer.AddLine("Static Colliders State:");
          printer.ScopeBegin();
          {
            printer.AddLine("Colliders Count: " + state->_disabledStateCollidersCount.ToString());
            printer.AddLine("Word Capacity: " + state->_disabledStateWordCapacity.ToString());

            printer.AddLine("Disabled State:");
            printer.ScopeBegin();
            {
              var wordCount = GetWordCount(state->_disabledStateCollidersCount);
              if (wordCount > 0) {
                UnmanagedUtils.PrintBytesBits((byte*)printer.Frame.Heap.Void<ulong>(state->_disabledState), wordCount * STATIC_COLLIDERS_PER_WORD, STATIC_COLLIDERS_PER_WORD, printer);
              }
            }
            printer.ScopeEnd();
          }
          printer.ScopeEnd();
        }
        printer.ScopeEnd();
      }

      /// <summary>
      /// Snapshot of the bitset's raw address and collider count, usable without the heap. It does
      /// not follow a later ResetAndEnsureStaticColliderCapacity that reallocates, because that
      /// call frees the old block. Its layout is an int count, padding, then the address at offset
      /// 8, for 16 bytes in total.
      /// </summary>
      [StructLayout(LayoutKind.Explicit)]
      public readonly struct Resolved {
        public const int SIZE = sizeof(int) + sizeof(int) + sizeof(long);

        [FieldOffset(0)]
        private readonly int _disabledStateCollidersCount;
        [FieldOffset(4)]
        private readonly int _padding;
        [FieldOffset(8)]
        private readonly long _disabledStateAddr;

        internal Resolved(ulong* state, int collidersCount) {
          _disabledStateCollidersCount = collidersCount;
          _disabledStateAddr = (long)state;
          _padding = 0;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public bool IsStaticColliderEnabled(int staticColliderIndex) {
          if ((uint)staticColliderIndex >= _disabledStateCollidersCount) {
            throw new IndexOutOfRangeException($"Static Collider Index '{staticColliderIndex}' is out of the valid range for tracked map: [0, {_disabledStateCollidersCount})");
          }

          return IsStaticColliderEnabledUnchecked((ulong*)_disabledStateAddr, staticColliderIndex);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void SetStaticColliderEnabled(int staticColliderIndex, bool enabled) {
          if ((uint)staticColliderIndex >= _disabledStateCollidersCount) {
            throw new IndexOutOfRangeException($"Static Collider Index '{staticColliderIndex}' is out of the valid range for tracked map: [0, {_disabledStateCollidersCount})");
          }
          
          SetStaticColliderEnabledUnchecked((ulong*)_disabledStateAddr, staticColliderIndex, enabled);
        }

        /// <summary>
        /// Finds the word and bit of an index. For example, index 70 lands in word 1 at bit 6. The
        /// collider counts as enabled when that bit is clear. No bounds check is done, so callers
        /// check the index first.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal static bool IsStaticColliderEnabledUnchecked(ulong* buffer, int staticColliderIndex) {
          var bucket = buffer + staticColliderIndex / STATIC_COLLIDERS_PER_WORD;
          var subBucketBit = 1ul << (staticColliderIndex % STATIC_COLLIDERS_PER_WORD);
          return (*bucket & subBucketBit) == 0ul;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal static void SetStaticColliderEnabledUnchecked(ulong* buffer, int staticColliderIndex, bool enabled) {
          var bucket = buffer + staticColliderIndex / STATIC_COLLIDERS_PER_WORD;
          var subBucketBit = 1ul << (staticColliderIndex % STATIC_COLLIDERS_PER_WORD);

          // Enabling clears the bit and disabling sets it; the other 63 colliders in the same word
          // are untouched.
          if (enabled) {
            *bucket = *bucket & ~subBucketBit;
          } else {
            *bucket = *bucket | subBucketBit;
          }
        }

      }
    }

    /// <summary>
    /// Growable native array of fixed-stride elements: _count live elements and _capacity slots of
    /// _stride bytes each at _bufferAddr. Growth rounds up to a power of two, copies the old slots
    /// and zero-fills the rest. Removal either shifts later elements down or moves the last element
    /// into the hole. Three ints and padding come first, then the address at offset 16, for 24
    /// bytes in total.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    internal struct UnsafeBuffer {

      public const int SIZE = 4 * sizeof(int) + 1 * sizeof(long);
      
      [FieldOffset(0)]
      internal int _count;
      [FieldOffset(sizeof(int) * 1)]
      internal int _capacity;
      [FieldOffset(sizeof(int) * 2)]
      internal int _stride;
      [FieldOffset(sizeof(int) * 3)]
      private int _padding; // Void
      
      private const int BYTE_8_START_OFFSET = 16;

      [FieldOffset(BYTE_8_START_OFFSET)]
      private long _bufferAddr;

      /// <summary>
      /// The setter may shrink or grow the logical count within capacity. It neither clears nor
      /// allocates memory.
      /// </summary>
      public int Count {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => _count;
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal set {
          Assert.Check((uint)value <= _capacity, value, _capacity);
          _count = value;
        }
      }

      public int Capacity {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => _capacity;
      }

      public int Stride {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => _stride;
      }

      /// <summary>
      /// Delegates with a stride of 0, which the checked constructor rejects, so parameterless
      /// construction always throws. default(UnsafeBuffer) skips constructors and has stride 0.
      /// </summary>
      public UnsafeBuffer() : this(0, null) { }

      public UnsafeBuffer(int stride, Photon.Deterministic.Native.Allocator allocator = null, int capacity = 0) {
        _padding = 0;
        if (stride <= 0) {
          throw new ArgumentException($"{nameof(UnsafeBuffer)} must be initialized with a stride greater than zero, but value is: {stride}.");
        }

        _stride = stride;
        _count = 0;
        _capacity = 0;
        _bufferAddr = 0;

        // Memory is allocated up front only when both an allocator and a positive capacity are
        // given; otherwise the first EnsureCapacity allocates.
        if (allocator != null && capacity > 0) {
          EnsureCapacity(allocator, capacity);
        }
      }

      [System.Diagnostics.Conditional("DEBUG")]
      public void AssertStrideOfType<T>() where T : unmanaged {
        Assert.Check(_stride == sizeof(T), _stride, sizeof(T), typeof(T).FullName);
      }

      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public readonly void* GetBuffer() {
        return (void*)_bufferAddr;
      }

      /// <summary>
      /// Grows to fit one more element if needed, then reserves it. The returned pointer holds
      /// zeros only if that slot was never written, because Reset does not clear memory.
      /// </summary>
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public void* GetNextEntry(Photon.Deterministic.Native.Allocator allocator, out int index) {
        Assert.Check(_count <= _capacity, "Count '{0}' exceeds capacity '{1}'.", _count, _capacity);
        EnsureCapacity(allocator, _count + 1);
        return GetNextEntryUnchecked(out index);
      }

      /// <summary>
      /// Reserves the next slot without growing, so the caller must already have ensured capacity.
      /// The address is buffer + index * stride; for example, with stride 16, index 3 is at byte
      /// 48.
      /// </summary>
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public void* GetNextEntryUnchecked(out int index) {
        Assert.Check(_count <= _capacity, "Count '{0}' exceeds capacity '{1}'.", _count, _capacity);
        var newEntryIndex = _count++;
        index = newEntryIndex;
        return (void*)((byte*)_bufferAddr + newEntryIndex * _stride);
      }

      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public Iterator<T> GetIterator<T>(bool reverseOrder = false) where T : unmanaged {
        AssertStrideOfType<T>();
        return new Iterator<T>(this, reverseOrder);
      }

      /// <summary>
      /// Drops all elements logically but leaves their bytes in place; Clear does the opposite.
      /// </summary>
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public void Reset() {
        _count = 0;
      }

      /// <summary>
      /// Zeroes bytes but keeps Count: only the live elements when countOnly is true, otherwise the
      /// whole capacity. An unallocated buffer is left alone.
      /// </summary>
      public void Clear(bool countOnly = false) {
        if (_bufferAddr != 0) {
          Assert.Check(_capacity > 0, _capacity);
          Assert.Check(_count <= _capacity, _count, _capacity);
          Photon.Deterministic.Native.Utils.Clear((void*)_bufferAddr, (countOnly ? _count : _capacity) * _stride);
        }
        else {
          Assert.Check(_capacity == 0, _capacity);
        }
      }

      /// <summary>
      /// Grows only when the request exceeds capacity. For example, stride 16 and a request of 5
      /// from capacity 2 allocate 8 slots (128 bytes), copy the old 32 bytes and free the old
      /// block. Pointers taken before growth then refer to freed memory. The returned pointer is
      /// the current buffer in either case.
      /// </summary>
      public void* EnsureCapacity(Photon.Deterministic.Native.Allocator allocator, int capacity) {
        if (_capacity < (uint)capacity) {
          var prevCapacity = _capacity;
          var prevAddr = (byte*)_bufferAddr;
          _capacity = Utils.GetNextPowerOfTwo(capacity);
          _bufferAddr = (long)allocator.AllocAndClear(_stride * _capacity);
          Photon.Deterministic.Native.Utils.Copy((void*)_bufferAddr, prevAddr, _stride * prevCapacity);
          if (prevAddr != (void*)0u)
          {
            allocator.Free(prevAddr);
          }
        }

        Assert.Check(_capacity >= capacity);
        return (void*)_bufferAddr;
      }

      /// <summary>
      /// Throws on a missing buffer or an index outside [0, Count), then removes the element while
      /// keeping order.
      /// </summary>
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public void RemoveAt(int index) {
        if (_bufferAddr == 0) {
          throw new NullReferenceException();
        }
        if ((uint)index >= _count) {
          throw new ArgumentOutOfRangeException();
        }

        RemoveAtUnchecked(index);
      }

      /// <summary>
      /// Shifts the later elements down by one slot and zeroes the vacated last slot. For example,
      /// [A,B,C,D] with index 1 becomes [A,C,D], and the old slot 3 is cleared. This costs time in
      /// proportion to the elements after the index.
      /// </summary>
      internal void RemoveAtUnchecked(int index) {
        var buffer = (byte*)_bufferAddr;

        // Decrement the count.
        _count -= 1;

        // If the index is not the last element we need to move stuff around.
        if (index < _count) {

          // dst = buffer[index * stride + 0 ... buffer[index * stride + stride - 1]
          var dst = index * _stride;

          // src = buffer[index * stride + stride ... buffer[index * stride + stride + stride - 1]
          var src = dst + _stride;

          // count = remaining elements * stride
          var elementsCount = (_count - index);

          // buffer[index + 0 ... buffer[index + stride - 1] = memmove(buffer[index + stride ... buffer[index + stride + stride - 1], stride * (count - index))
          Photon.Deterministic.Native.Utils.Move(buffer + dst, buffer + src, elementsCount * _stride);
        }

        // buffer[count + 0 ... buffer[count + stride - 1] = memclear(stride)
        Photon.Deterministic.Native.Utils.Clear(buffer + _count * _stride, _stride);
      }

      /// <summary>
      /// Constant-time removal that does not keep order: the last element is moved into the hole.
      /// For example, [A,B,C,D] with index 1 becomes [A,D,C]. The same checks as RemoveAt apply.
      /// </summary>
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public void RemoveAtUnordered(int index) {
        if (_bufferAddr == 0) {
          throw new NullReferenceException();
        }
        if ((uint)index >= _count) {
          throw new ArgumentOutOfRangeException();
        }

        RemoveAtUnorderedUnchecked(index);
      }

      internal void RemoveAtUnorderedUnchecked(int index)
      {
        var buffer = (byte*)_bufferAddr;
        
        // Decrement the count.
        _count -= 1;

        // If the index is not the last element we need to move stuff around.
        if (index < _count) {
          // Move last element to index.
          // buffer[index + 0 ... buffer[index+ stride - 1] = memmove(buffer[count * stride + 0 ... buffer[count * stride + stride - 1], stride)
          Photon.Deterministic.Native.Utils.Move(buffer + index * _stride, buffer + _count * _stride, _stride);
        }

        // Clear the index at count.
        // buffer[count + 0 ... buffer[count+ stride - 1] = memclear(stride)
        Photon.Deterministic.Native.Utils.Clear(buffer + _count * _stride, _stride);
      }

      /// <summary>
      /// Also zeroes the stride, so the typed wrappers report IsInitialized false afterwards, and
      /// any later use needs a new buffer.
      /// </summary>
      public void Dispose(Photon.Deterministic.Native.Allocator allocator) {
        if (_bufferAddr != 0) {
          allocator.Free((void*)_bufferAddr);
        }

        _bufferAddr = 0;
        _count = 0;
        _capacity = 0;
        _stride = 0;
      }

      /// <summary>
      /// Holds a copy of the UnsafeBuffer, so Count is fixed when the iterator is created. Elements
      /// are read through the copied address, so a reallocation after that leaves the iterator
      /// reading freed memory. Forward iteration starts at -1 and reverse iteration starts at
      /// Count; MoveNext steps first and then checks the bounds.
      /// </summary>
      public struct Iterator<T> : System.Collections.Generic.IEnumerator<T> where T : unmanaged {
        private readonly UnsafeBuffer _buffer;
        private int _curIndex;
        private readonly sbyte _inc;
        
        internal Iterator(UnsafeBuffer buffer, bool reverseOrder)
        {
          buffer.AssertStrideOfType<T>();
          _buffer = buffer;
          if (reverseOrder)
          {
            _inc = -1;
            _curIndex = buffer._count;
          }
          else
          {
            _inc = 1;
            _curIndex = -1;
          }
        }

        /// <summary>
        /// For a count of 3 in reverse, it yields indices 2, 1 and 0, and the fourth call returns
        /// false at -1. An empty buffer returns false on the first call in either direction.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public bool MoveNext() {
          _curIndex += _inc;
          return _curIndex >= 0 && _curIndex < _buffer._count;
        }

        public void Reset()
        {
          if (_inc == 1)
          {
            _curIndex = -1;
          }
          else
          {
            _curIndex = _buffer._count;
          }
        }

        /// <summary>
        /// The element pointer uses T-sized steps, which matches the byte stride only because the
        /// constructor asserted that the stride equals sizeof(T).
        /// </summary>
        public T* CurrentUnsafe
        {
          [MethodImpl(MethodImplOptions.AggressiveInlining)]
          get => (T*)_buffer._bufferAddr + _curIndex;
        }

        public T Current
        {
          [MethodImpl(MethodImplOptions.AggressiveInlining)]
          get => *CurrentUnsafe;
        }

        public int CurrentIndex
        {
          [MethodImpl(MethodImplOptions.AggressiveInlining)]
          get => _curIndex;
        }

        object System.Collections.IEnumerator.Current => Current;

        public void Dispose() { }
      }
    }

    /// <summary>
    /// Typed view over an UnsafeBuffer whose stride is sizeof(T). It adds typed pointers and DEBUG
    /// stride checks, and forwards all storage work. It has the same 24-byte size, since it holds
    /// only the inner buffer.
    /// </summary>
    internal struct UnsafeBuffer<T> where T : unmanaged {

      public const int SIZE = UnsafeBuffer.SIZE;

      internal UnsafeBuffer _buffer;

      public int Count {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => _buffer._count;
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal set => _buffer.Count = value;
      }

      public int Capacity {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => _buffer._capacity;
      }

      public int Stride {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => _buffer._stride;
      }

      public UnsafeBuffer(Photon.Deterministic.Native.Allocator allocator = null, int capacity = 0) {
        _buffer = new UnsafeBuffer(sizeof(T), allocator, capacity);
      }

      [System.Diagnostics.Conditional("DEBUG")]
      public void AssertBufferInitialized() {
        Assert.Check(_buffer._stride == sizeof(T), _buffer._stride, sizeof(T), typeof(T).FullName);
      }

      /// <summary>
      /// A default-constructed or disposed buffer has stride 0, so this returns false until the
      /// constructor has run.
      /// </summary>
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public bool IsInitialized() {
        return _buffer._stride == sizeof(T);
      }

      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public T* GetBuffer() {
        AssertBufferInitialized();
        return (T*)_buffer.GetBuffer();
      }

      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public T* GetBuffer(out int count) {
        AssertBufferInitialized();
        count = _buffer._count;
        return (T*)_buffer.GetBuffer();
      }

      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public T* GetNextEntry(Photon.Deterministic.Native.Allocator allocator, out int index) {
        AssertBufferInitialized();
        return (T*)_buffer.GetNextEntry(allocator, out index);
      }

      /// <summary>
      /// Appends without growing; the capacity assertion after the write catches overruns in DEBUG
      /// builds only.
      /// </summary>
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public void AddUnchecked(T entry) {
        AssertBufferInitialized();
        *(T*)_buffer.GetNextEntryUnchecked(out _) = entry;
        Assert.Check(_buffer._count <= _buffer._capacity, "Count '{0}' exceeds capacity '{1}'.", _buffer._count, _buffer._capacity);
      }

      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public void Add(Photon.Deterministic.Native.Allocator allocator, T entry) {
        AssertBufferInitialized();
        *(T*)_buffer.GetNextEntry(allocator, out _) = entry;
      }

      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public UnsafeBuffer.Iterator<T> GetIterator(bool reverseOrder = false) {

        return _buffer.GetIterator<T>(reverseOrder);
      }

      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public void Reset() {
        _buffer.Reset();
      }

      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public void Clear(bool countOnly = false) {
        _buffer.Clear(countOnly);
      }

      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public T* EnsureCapacity(Photon.Deterministic.Native.Allocator allocator, int capacity) {
        AssertBufferInitialized();
        return (T*)_buffer.EnsureCapacity(allocator, capacity);
      }

      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public void RemoveAt(int index) {
        _buffer.RemoveAt(index);
      }

      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      internal void RemoveAtUnchecked(int index) {
        _buffer.RemoveAtUnchecked(index);
      }

      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public void RemoveAtUnordered(int index) {
        _buffer.RemoveAtUnordered(index);
      }

      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      internal void RemoveAtUnorderedUnchecked(int index) {
        _buffer.RemoveAtUnorderedUnchecked(index);
      }
      
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public void Dispose(Photon.Deterministic.Native.Allocator allocator) {
        _buffer.Dispose(allocator);
      }
    }

    // ---

    internal struct UnsafePointerBuffer<T> where T : unmanaged
    {
      /// <summary>
      /// Buffer of pointers to T, each stored as a pointer-sized nint slot in an UnsafeBuffer. The
      /// buffer does not own the pointed-to values: Dispose frees only the slot array.
      /// </summary>
      public const int SIZE = UnsafeBuffer.SIZE;

      internal UnsafeBuffer _buffer;

      public int Count
      {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => _buffer._count;
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal set => _buffer.Count = value;
      }

      public int Capacity
      {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => _buffer._capacity;
      }

      public int Stride
      {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => _buffer._stride;
      }

      public UnsafePointerBuffer(Photon.Deterministic.Native.Allocator allocator = null, int capacity = 0) {
        _buffer = new UnsafeBuffer(sizeof(nint), allocator, capacity);
      }

      [System.Diagnostics.Conditional("DEBUG")]
      public void AssertBufferInitialized()
      {
        Assert.Check(_buffer._stride == sizeof(nint), _buffer._stride, sizeof(nint), typeof(T).FullName);
      }

      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public bool IsInitialized()
      {
        return _buffer._stride == sizeof(nint);
      }

      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public T** GetBuffer()
      {
        AssertBufferInitialized();
        return (T**)_buffer.GetBuffer();
      }

      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public T** GetBuffer(out int count)
      {
        AssertBufferInitialized();
        count = _buffer._count;
        return (T**)_buffer.GetBuffer();
      }

      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public T** GetNextEntry(Photon.Deterministic.Native.Allocator allocator, out int index)
      {
        AssertBufferInitialized();
        return (T**)_buffer.GetNextEntry(allocator, out index);
      }

      /// <summary>
      /// Stores the address itself, so the pointee must stay valid for as long as the entry is
      /// read.
      /// </summary>
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public void Add(Photon.Deterministic.Native.Allocator allocator, T* entry)
      {
        AssertBufferInitialized();
        *(nint*)_buffer.GetNextEntry(allocator, out _) = (nint)entry;
      }

      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public void AddUnchecked(T* entry)
      {
        AssertBufferInitialized();
        *(nint*)_buffer.GetNextEntryUnchecked(out _) = (nint)entry;
        Assert.Check(_buffer._count <= _buffer._capacity, "Count '{0}' exceeds capacity '{1}'.", _buffer._count, _buffer._capacity);
      }

      /// <summary>
      /// With assertIterate false the buffer is not checked for being initialised first (used by
      /// debug helpers that walk buffers of any state).
      /// </summary>
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public Iterator GetIterator(bool reverseOrder = false, bool assertIterate = true)
      {
        if (assertIterate) {
          AssertBufferInitialized();
        }
        return new Iterator(_buffer, reverseOrder);
      }

      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public void Reset()
      {
        _buffer.Reset();
      }

      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public void Clear(bool countOnly = false)
      {
        _buffer.Clear(countOnly);
      }

      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public T** EnsureCapacity(Photon.Deterministic.Native.Allocator allocator, int capacity)
      {
        AssertBufferInitialized();
        return (T**)_buffer.EnsureCapacity(allocator, capacity);
      }

      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public void RemoveAt(int index)
      {
        _buffer.RemoveAt(index);
      }

      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      internal void RemoveAtUnchecked(int index)
      {
        _buffer.RemoveAtUnchecked(index);
      }

      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public void RemoveAtUnordered(int index)
      {
        _buffer.RemoveAtUnordered(index);
      }

      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      internal void RemoveAtUnorderedUnchecked(int index)
      {
        _buffer.RemoveAtUnorderedUnchecked(index);
      }

      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public void Dispose(Photon.Deterministic.Native.Allocator allocator)
      {
        _buffer.Dispose(allocator);
      }

      /// <summary>
      /// Same snapshot-and-step rules as UnsafeBuffer.Iterator, but it yields each stored address
      /// as an nint. CurrentUnsafe returns the slot that holds the address.
      /// </summary>
      public struct Iterator : System.Collections.Generic.IEnumerator<nint>
      {
        private readonly UnsafeBuffer _buffer;
        private int _curIndex;
        private readonly sbyte _inc;

        internal Iterator(UnsafeBuffer buffer, bool reverseOrder)
        {
          buffer.AssertStrideOfType<nint>();
          _buffer = buffer;
          if (reverseOrder)
          {
            _inc = -1;
            _curIndex = buffer._count;
          }
          else
          {
            _inc = 1;
            _curIndex = -1;
          }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public bool MoveNext()
        {
          _curIndex += _inc;
          return _curIndex >= 0 && _curIndex < _buffer._count;
        }

        public void Reset()
        {
          if (_inc == 1)
          {
            _curIndex = -1;
          }
          else
          {
            _curIndex = _buffer._count;
          }
        }

        public T** CurrentUnsafe
        {
          [MethodImpl(MethodImplOptions.AggressiveInlining)]
          get => (T**)_buffer.GetBuffer() + _curIndex;
        }

        /// <summary>
        /// Reads the pointer-sized value stored in the current slot and returns it as an nint.
        /// </summary>
        public nint Current
        {
          [MethodImpl(MethodImplOptions.AggressiveInlining)]
          get => (System.IntPtr)(void*)(*(nint*)CurrentUnsafe);
        }

        public int CurrentIndex
        {
          [MethodImpl(MethodImplOptions.AggressiveInlining)]
          get => _curIndex;
        }

        object System.Collections.IEnumerator.Current => Current;

        public void Dispose() { }
      }
    }

    // Jobs Task Data --------------------------------------------------------------------------

    [StructLayout(LayoutKind.Explicit)]
    internal struct TaskDataBroadPhase {

      /// <summary>
      /// Parameter block for a broad-phase job: scene settings, map geometry, thread-local storage,
      /// static collider state, entries, queries and buckets, together with the bucket range
      /// [start, end) the job covers. Each task-data struct in this section follows the same
      /// scheme: public Create overloads for 2D and 3D funnel into one private constructor taking
      /// void*, addresses are kept as longs, and a setter narrows the range per job. Nothing in the
      /// struct records whether 2D or 3D data was passed.
      /// </summary>
      public const int SIZE = 4 * sizeof(int) + 8 * sizeof(long);

      private const int OFFSET_START_8BYTE = 16;

      [FieldOffset(0)]
      private int _bucketIndexStartInc;
      [FieldOffset(4)]
      private int _bucketIndexEndExc;
      [FieldOffset(sizeof(int) * 2)]
      private readonly int _queriesCount;
      [FieldOffset(sizeof(int) * 3)]
      private readonly int _padding;

      [FieldOffset(OFFSET_START_8BYTE + sizeof(long) * 0)]
      private readonly long _queriesAddr;
      [FieldOffset(OFFSET_START_8BYTE + sizeof(long) * 1)]
      private readonly long _entriesAddr;
      [FieldOffset(OFFSET_START_8BYTE + sizeof(long) * 2)]
      private readonly long _mapPhysicsDataAddr;
      [FieldOffset(OFFSET_START_8BYTE + sizeof(long) * 3)]
      private readonly long _physicsSceneSettingsAddr;
      [FieldOffset(OFFSET_START_8BYTE + sizeof(long) * 4)]
      private readonly long _bucketsAddr;
      [FieldOffset(OFFSET_START_8BYTE + sizeof(long) * 5)]
      private readonly long _tlsAddr;
      [FieldOffset(OFFSET_START_8BYTE + sizeof(long) * 6)]
      private readonly long _queriesPerBucketManifoldsAddr;
      [FieldOffset(OFFSET_START_8BYTE + sizeof(long) * 7)]
      private readonly long _staticCollidersStateResolvedAddr;
      
      // Create

      public static TaskDataBroadPhase Create(PhysicsSceneSettings* physicsSceneSettings, MapPhysicsData* mapPhysicsData, Physics2D.Tls* threadLocalStorage, StaticCollidersState.Resolved* staticCollidersState, Physics2D.Entry2D* entries, Physics2D.Query2D* queries, int queriesCount, int* queriesPerBucketManifolds, Physics2D.Bucket* buckets, int bucketsStartInc = 0, int bucketsEndExc = 0) {
        return new TaskDataBroadPhase(physicsSceneSettings, mapPhysicsData, threadLocalStorage, staticCollidersState, entries, queries, queriesCount, queriesPerBucketManifolds, buckets, bucketsStartInc, bucketsEndExc);
      }

      public static TaskDataBroadPhase Create(PhysicsSceneSettings* physicsSceneSettings, MapPhysicsData* mapPhysicsData, Physics3D.Tls* threadLocalStorage, StaticCollidersState.Resolved* staticCollidersState, Physics3D.Entry3D* entries, Physics3D.Query3D* queries, int queriesCount, int* queriesPerBucketManifolds, Physics3D.Bucket3D* buckets, int bucketsStartInc = 0, int bucketsEndExc = 0) {
        return new TaskDataBroadPhase(physicsSceneSettings, mapPhysicsData, threadLocalStorage, staticCollidersState, entries, queries, queriesCount, queriesPerBucketManifolds, buckets, bucketsStartInc, bucketsEndExc);
      }

      /// <summary>
      /// The pointer parameters are untyped, so the Create overloads alone decide which kinds of
      /// pointer may be stored.
      /// </summary>
      private TaskDataBroadPhase(PhysicsSceneSettings* physicsSceneSettings, MapPhysicsData* mapPhysicsData, void* threadLocalStorage, StaticCollidersState.Resolved* staticCollidersState, void* entries, void* queries, int queriesCount, int* queriesPerBucketManifolds, void* buckets, int bucketsStartInc = 0, int bucketsEndExc = 0) {
        _physicsSceneSettingsAddr         = (long)physicsSceneSettings;
        _mapPhysicsDataAddr               = (long)mapPhysicsData;
        _tlsAddr                          = (long)threadLocalStorage;
        _staticCollidersStateResolvedAddr = (long)staticCollidersState;
        _entriesAddr                      = (long)entries;
        _queriesAddr                      = (long)queries;
        _queriesCount                     = queriesCount;
        _queriesPerBucketManifoldsAddr    = (long)queriesPerBucketManifolds;
        _bucketsAddr                      = (long)buckets;
        _bucketIndexStartInc              = bucketsStartInc;
        _bucketIndexEndExc                = bucketsEndExc;
        _padding                          = 0;
      }

      /// <summary>
      /// Both ends are stored as given; the range is half-open, so equal values mean no buckets.
      /// </summary>
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public void SetBucketsRange(int bucketStartInclusive, int bucketEndExclusive) {
        _bucketIndexStartInc = bucketStartInclusive;
        _bucketIndexEndExc = bucketEndExclusive;
      }
    }

    /// <summary>
    /// Parameter block for the per-entry step before broad phase. It holds the entries, the map
    /// geometry, the bucket buffer and the time step, and its entry range starts empty until
    /// SetDynamicEntriesRange is called. Two ints and an FP come first, then addresses from offset
    /// 16, for 40 bytes in total.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    internal struct TaskDataBroadPhaseEntryPreStep {

      public const int SIZE = 2 * sizeof(int) + 4 * sizeof(long);

      [FieldOffset(0)]
      private int _dynamicEntriesStartInclusive;
      [FieldOffset(sizeof(int) * 1)]
      private int _dynamicEntriesEndExclusive;
      /// <summary>
      /// The FP sits at offset 8, after the two range ints, and takes a full 8 bytes.
      /// </summary>
      [FieldOffset(sizeof(int) * 2)]
      private readonly FP _deltaTime;

      [FieldOffset(16)]
      private readonly long _dynamicEntriesAddr;
      [FieldOffset(24)]
      private readonly long _mapPhysicsDataAddr;
      [FieldOffset(32)]
      private readonly long _bucketsBufferAddr;

      public static TaskDataBroadPhaseEntryPreStep Create(Physics2D.Entry2D* dynamicEntries, MapPhysicsData* mapPhysicsData, UnsafeBuffer<Physics2D.Bucket>* bucketsBuffer, ref FP deltaTime) {
        return new TaskDataBroadPhaseEntryPreStep(ref deltaTime, mapPhysicsData, bucketsBuffer, dynamicEntries);
      }

      public static TaskDataBroadPhaseEntryPreStep Create(Physics3D.Entry3D* dynamicEntries, MapPhysicsData* mapPhysicsData, UnsafeBuffer<Physics3D.Bucket3D>* bucketsBuffer, ref FP deltaTime) {
        return new TaskDataBroadPhaseEntryPreStep(ref deltaTime, mapPhysicsData, bucketsBuffer, dynamicEntries);
      }

      private TaskDataBroadPhaseEntryPreStep(ref FP deltaTime, MapPhysicsData* mapPhysicsData, void* buckets, void* dynamicEntries) {
        _dynamicEntriesAddr = (long)dynamicEntries;
        _mapPhysicsDataAddr = (long)mapPhysicsData;
        _bucketsBufferAddr = (long)buckets;
        _deltaTime = deltaTime;
        _dynamicEntriesStartInclusive = 0;
        _dynamicEntriesEndExclusive = 0;
      }

      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public void SetDynamicEntriesRange(int startInclusive, int endExclusive) {
        _dynamicEntriesStartInclusive = startInclusive;
        _dynamicEntriesEndExclusive = endExclusive;
      }
    }

    /// <summary>
    /// Parameter block for preparing queries before broad phase. Its query range starts empty and
    /// is set per job with SetQueriesRange. The addresses follow the two ints directly at offset 8,
    /// for 40 bytes in total.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    internal struct TaskDataBroadPhaseQueryPreStep {

      public const int SIZE = 2 * sizeof(int) + 4 * sizeof(long);
      
      [FieldOffset(0)]
      private int _queriesStartInclusive;
      [FieldOffset(4)]
      private int _queriesEndExclusive;
      [FieldOffset(8)]
      private readonly long _entriesAddr;
      [FieldOffset(16)]
      private readonly long _mapPhysicsDataAddr;
      [FieldOffset(24)]
      private readonly long _queriesAddr;
      [FieldOffset(32)]
      private readonly long _bucketsBufferAddr;
      
      public static TaskDataBroadPhaseQueryPreStep Create(Physics2D.Query2D* queries, Physics2D.Entry2D* entries, MapPhysicsData* mapPhysicsData, UnsafeBuffer<Physics2D.Bucket>* bucketsBuffer) {
        return new TaskDataBroadPhaseQueryPreStep(queries, entries, mapPhysicsData, bucketsBuffer);
      }

      public static TaskDataBroadPhaseQueryPreStep Create(Physics3D.Query3D* queries, Physics3D.Entry3D* entries, MapPhysicsData* mapPhysicsData, UnsafeBuffer<Physics3D.Bucket3D>* bucketsBuffer) {
        return new TaskDataBroadPhaseQueryPreStep(queries, entries, mapPhysicsData, bucketsBuffer);
      }

      private TaskDataBroadPhaseQueryPreStep(void* queries, void* entries, MapPhysicsData* mapPhysicsData, void* bucketsBuffer) {
        _queriesAddr = (long)queries;
        _entriesAddr = (long)entries;
        _mapPhysicsDataAddr = (long)mapPhysicsData;
        _bucketsBufferAddr = (long)bucketsBuffer;
        _queriesStartInclusive = 0;
        _queriesEndExclusive = 0;
      }

      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public void SetQueriesRange(int startInclusive, int endExclusive) {
        _queriesStartInclusive = startInclusive;
        _queriesEndExclusive = endExclusive;
      }
    }

    /// <summary>
    /// Parameter block for the first half of force integration. It holds all entries, the dynamic
    /// entries, the settings and the time step. The entry range can be given at creation or later;
    /// the FP sits last, at offset 32.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    internal struct TaskDataIntegrateForcesFirstHalf {

      public const int SIZE = 2 * sizeof(int) + 4 * sizeof(long);

      [FieldOffset(0)]
      private int _dynamicEntriesStartInclusive;
      [FieldOffset(4)]
      private int _dynamicEntriesEndExclusive;
      [FieldOffset(8)]
      private readonly long _entriesAddr;
      [FieldOffset(16)]
      private readonly long _dynamicEntriesAddr;
      [FieldOffset(24)]
      private readonly long _physicsSceneSettingsAddr;
      [FieldOffset(32)]
      private readonly FP _deltaTime;

      public static TaskDataIntegrateForcesFirstHalf Create(ref FP deltaTime, PhysicsSceneSettings* physicsSettings, Physics2D.Entry2D* entries, Physics2D.Entry2D* dynamicEntries, int dynamicEntriesStartInc = 0, int dynamicEntriesEndExc = 0) {
        return new TaskDataIntegrateForcesFirstHalf(ref deltaTime, physicsSettings, entries, dynamicEntries, dynamicEntriesStartInc, dynamicEntriesEndExc);
      }

      public static TaskDataIntegrateForcesFirstHalf Create(ref FP deltaTime, PhysicsSceneSettings* physicsSettings, Physics3D.Entry3D* entries, Physics3D.Entry3D* dynamicEntries, int dynamicEntriesStartInc = 0, int dynamicEntriesEndExc = 0) {
        return new TaskDataIntegrateForcesFirstHalf(ref deltaTime, physicsSettings, entries, dynamicEntries, dynamicEntriesStartInc, dynamicEntriesEndExc);
      }

      private TaskDataIntegrateForcesFirstHalf(ref FP deltaTime, PhysicsSceneSettings* physicsSettings, void* entries, void* dynamicEntries, int dynamicEntriesStartInc = 0, int dynamicEntriesEndExc = 0) {
        _entriesAddr = (long)entries;
        _dynamicEntriesAddr = (long)dynamicEntries;
        _physicsSceneSettingsAddr = (long)physicsSettings;
        _deltaTime = deltaTime;
        _dynamicEntriesStartInclusive = dynamicEntriesStartInc;
        _dynamicEntriesEndExclusive = dynamicEntriesEndExc;
      }

      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public void SetDynamicEntriesRange(int startInclusive, int endExclusive) {
        _dynamicEntriesStartInclusive = startInclusive;
        _dynamicEntriesEndExclusive = endExclusive;
      }
    }

    /// <summary>
    /// Parameter block for velocity integration over a range of dynamic entries. The FP time step
    /// sits at offset 8, before the two addresses.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    internal struct TaskDataIntegrateVelocity {

      public const int SIZE = 2 * sizeof(int) + 3 * sizeof(long);

      [FieldOffset(0)]
      private int _dynamicEntriesStartInclusive;
      [FieldOffset(4)]
      private int _dynamicEntriesEndExclusive;
      [FieldOffset(8)]
      private readonly FP _deltaTime;
      [FieldOffset(16)]
      private readonly long _dynamicEntriesAddr;
      [FieldOffset(24)]
      private readonly long _physicsSceneSettingsAddr;

      public static TaskDataIntegrateVelocity Create(ref FP deltaTime, PhysicsSceneSettings* physicsSettings, Physics2D.Entry2D* dynamicEntries, int dynamicEntriesStartInc = 0, int dynamicEntriesEndExc = 0) {
        return new TaskDataIntegrateVelocity(ref deltaTime, physicsSettings, dynamicEntries, dynamicEntriesStartInc, dynamicEntriesEndExc);
      }

      public static TaskDataIntegrateVelocity Create(ref FP deltaTime, PhysicsSceneSettings* physicsSettings, Physics3D.Entry3D* dynamicEntries, int dynamicEntriesStartInc = 0, int dynamicEntriesEndExc = 0) {
        return new TaskDataIntegrateVelocity(ref deltaTime, physicsSettings, dynamicEntries, dynamicEntriesStartInc, dynamicEntriesEndExc);
      }

      private TaskDataIntegrateVelocity(ref FP deltaTime, PhysicsSceneSettings* physicsSettings, void* dynamicEntries, int dynamicEntriesStartInc = 0, int dynamicEntriesEndExc = 0) {
        _dynamicEntriesAddr = (long)dynamicEntries;
        _physicsSceneSettingsAddr = (long)physicsSettings;
        _deltaTime = deltaTime;
        _dynamicEntriesStartInclusive = dynamicEntriesStartInc;
        _dynamicEntriesEndExclusive = dynamicEntriesEndExc;
      }

      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public void SetDynamicEntriesRange(int startInclusive, int endExclusive) {
        _dynamicEntriesStartInclusive = startInclusive;
        _dynamicEntriesEndExclusive = endExclusive;
      }
    }

    /// <summary>
    /// Parameter block for building islands over all buckets at once: it takes a bucket count
    /// rather than a range. It writes into the solver-entry pointer buffer and the island buffer
    /// whose addresses it carries.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    internal struct TaskDataBuildIslands {

      public const int SIZE = 2 * sizeof(int) + 4 * sizeof(long);
      
      [FieldOffset(0)]
      private int _bucketCount;
      [FieldOffset(4)]
      private int _padding;

      private const int OFFSET_START_8_BYTE_ALIGN = 8;
      
      [FieldOffset(OFFSET_START_8_BYTE_ALIGN + 0 * sizeof(long))]
      private long _entriesAddr;
      [FieldOffset(OFFSET_START_8_BYTE_ALIGN + 1 * sizeof(long))]
      private long _bucketsAddr;
      [FieldOffset(OFFSET_START_8_BYTE_ALIGN + 2 * sizeof(long))]
      private long _solverEntriesBufferAddr;
      [FieldOffset(OFFSET_START_8_BYTE_ALIGN + 3 * sizeof(long))]
      private long _islandsBufferAddr;
      
      public static TaskDataBuildIslands Create(Physics2D.Entry2D* entries, UnsafePointerBuffer<Physics2D.Entry2D>* solverEntriesBuffer, UnsafeBuffer<Physics2D.Island2D>* islandsBuffer, Physics2D.Bucket* buckets, int bucketCount) {
        return new TaskDataBuildIslands(entries, solverEntriesBuffer, islandsBuffer, buckets, bucketCount);
      }

      public static TaskDataBuildIslands Create(Physics3D.Entry3D* entries, UnsafePointerBuffer<Physics3D.Entry3D>* solverEntriesBuffer, UnsafeBuffer<Physics3D.Island3D>* islandsBuffer, Physics3D.Bucket3D* buckets, int bucketCount) {
        return new TaskDataBuildIslands(entries, solverEntriesBuffer, islandsBuffer, buckets, bucketCount);
      }

      private TaskDataBuildIslands(void* entries, void* solverEntriesBuffer, void* islandsBuffer, void* buckets, int bucketCount) {
        _entriesAddr = (long)entries;
        _solverEntriesBufferAddr = (long)solverEntriesBuffer;
        _islandsBufferAddr = (long)islandsBuffer;
        _bucketsAddr = (long)buckets;
        _bucketCount = bucketCount;
        _padding = 0;
      }
    }

    /// <summary>
    /// Parameter block for initialising the collision solver over a manifold range. The setter
    /// stores each end through a 16-bit cast into its 32-bit slot.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    internal struct TaskDataCollisionSolverInit {

      public const int SIZE = 2 * sizeof(int) + 4 * sizeof(long);

      [FieldOffset(0)]
      private uint _collisionSolverManifoldIndexStartInc;
      [FieldOffset(4)]
      private uint _collisionSolverManifoldIndexEndExc;

      private const int OFFSET_START_32_BYTE_ALIGN = 8;

      [FieldOffset(OFFSET_START_32_BYTE_ALIGN + 0 * sizeof(long))]
      private readonly long _entriesAddr;
      [FieldOffset(OFFSET_START_32_BYTE_ALIGN + 1 * sizeof(long))]
      private readonly long _collisionSolverManifoldsBufferAddr;
      [FieldOffset(OFFSET_START_32_BYTE_ALIGN + 2 * sizeof(long))]
      private readonly long _constraintsBufferAddr;
      [FieldOffset(OFFSET_START_32_BYTE_ALIGN + 3 * sizeof(long))]
      private readonly long _physicsSceneSettingsAddr;

      public static TaskDataCollisionSolverInit Create(PhysicsSceneSettings* physicsSceneSettings, Physics2D.Entry2D* entries, UnsafePointerBuffer<Physics2D.CollisionManifold2D>* solverManifoldsBuffer, UnsafeBuffer<Physics2D.ConstraintData>* constraintsBuffer) {
        return new TaskDataCollisionSolverInit(physicsSceneSettings, entries, solverManifoldsBuffer, constraintsBuffer);
      }

      public static TaskDataCollisionSolverInit Create(PhysicsSceneSettings* physicsSceneSettings, Physics3D.Entry3D* entries, UnsafePointerBuffer<Physics3D.CollisionManifold3D>* solverManifoldsBuffer, UnsafeBuffer<Physics3D.ConstraintData>* constraintsBuffer) {
        return new TaskDataCollisionSolverInit(physicsSceneSettings, entries, solverManifoldsBuffer, constraintsBuffer);
      }

      private TaskDataCollisionSolverInit(void* physicsSceneSettings, void* entries, void* solverManifoldsBuffer, void* constraintsBuffer) {
        _collisionSolverManifoldIndexStartInc = 0;
        _collisionSolverManifoldIndexEndExc = 0;
        _entriesAddr = (long)entries;
        _collisionSolverManifoldsBufferAddr = (long)solverManifoldsBuffer;
        _constraintsBufferAddr = (long)constraintsBuffer;
        _physicsSceneSettingsAddr = (long)physicsSceneSettings;
      }

      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public void SetSolverManifoldsRange(int startInclusive, int endExclusive) {
        _collisionSolverManifoldIndexStartInc = (ushort)startInclusive;
        _collisionSolverManifoldIndexEndExc = (ushort)endExclusive;
      }
    }

    /// <summary>
    /// Parameter block for the collision solver compute step. The time step is passed and stored as
    /// a raw long rather than as an FP.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    internal struct TaskDataCollisionSolverCompute {

      public const int SIZE = 2 * sizeof(int) + 5 * sizeof(long);

      [FieldOffset(0)]
      private int _collisionSolverManifoldIndexStartInc;
      [FieldOffset(4)]
      private int _collisionSolverManifoldIndexEndExc;
      
      private const int OFFSET_START_32_BYTE_ALIGN = 8;
      
      [FieldOffset(OFFSET_START_32_BYTE_ALIGN + 0 * sizeof(long))]
      private long _deltaTime;
      [FieldOffset(OFFSET_START_32_BYTE_ALIGN + 1 * sizeof(long))]
      private readonly long _physicsSceneSettingsAddr;
      [FieldOffset(OFFSET_START_32_BYTE_ALIGN + 2 * sizeof(long))]
      private readonly long _entriesAddr;
      [FieldOffset(OFFSET_START_32_BYTE_ALIGN + 3 * sizeof(long))]
      private readonly long _collisionSolverManifoldsBufferAddr;
      [FieldOffset(OFFSET_START_32_BYTE_ALIGN + 4 * sizeof(long))]
      private readonly long _constraintsBufferAddr;

      public static TaskDataCollisionSolverCompute Create(Physics2D.Entry2D* entries, UnsafePointerBuffer<Physics2D.CollisionManifold2D>* solverManifoldsBuffer, UnsafeBuffer<Physics2D.ConstraintData>* constraintsBuffer, PhysicsSceneSettings* physicsSceneSettings, long deltaTime) {
        return new TaskDataCollisionSolverCompute(entries, solverManifoldsBuffer, constraintsBuffer, physicsSceneSettings, deltaTime);
      }

      public static TaskDataCollisionSolverCompute Create(Physics3D.Entry3D* entries, UnsafePointerBuffer<Physics3D.CollisionManifold3D>* solverManifoldsBuffer, UnsafeBuffer<Physics3D.ConstraintData>* constraintsBuffer, PhysicsSceneSettings* physicsSceneSettings, long deltaTime) {
        return new TaskDataCollisionSolverCompute(entries, solverManifoldsBuffer, constraintsBuffer, physicsSceneSettings, deltaTime);
      }

      private TaskDataCollisionSolverCompute(void* entries, void* solverManifoldsBuffer, void* constraintsBuffer, PhysicsSceneSettings* physicsSceneSettings, long deltaTime) {
        _collisionSolverManifoldIndexStartInc = 0;
        _collisionSolverManifoldIndexEndExc = 0;

        _deltaTime = deltaTime;
        _physicsSceneSettingsAddr = (long)physicsSceneSettings;
        _entriesAddr = (long)entries;
        _collisionSolverManifoldsBufferAddr = (long)solverManifoldsBuffer;
        _constraintsBufferAddr = (long)constraintsBuffer;
      }

      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public void SetSolverManifoldsRange(int startInclusive, int endExclusive) {
        _collisionSolverManifoldIndexStartInc = startInclusive;
        _collisionSolverManifoldIndexEndExc = endExclusive;
      }
    }

    /// <summary>
    /// 3D-only parameter block, since its single Create takes 3D types. It works on one bucket at a
    /// time through SetBucketIndex.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    internal struct TaskDataCollisionSolverAggregateMesh {

      public const int SIZE = 2 * sizeof(int) + 4 * sizeof(long);

      [FieldOffset(0)]
      private int _bucketStartInc;
      [FieldOffset(4)]
      private int _bucketEndExc;

      private const int OFFSET_START_32_BYTE_ALIGN = 8;

      [FieldOffset(OFFSET_START_32_BYTE_ALIGN + 0 * sizeof(long))]
      private readonly long _bucketsAddr;
      [FieldOffset(OFFSET_START_32_BYTE_ALIGN + 1 * sizeof(long))]
      private readonly long _physicsSceneSettingsAddr;
      [FieldOffset(OFFSET_START_32_BYTE_ALIGN + 2 * sizeof(long))]
      private readonly long _collisionSolverManifoldsBufferAddr;
      [FieldOffset(OFFSET_START_32_BYTE_ALIGN + 3 * sizeof(long))]
      private readonly long _collisionSolverDataBufferAddr;

      public static TaskDataCollisionSolverAggregateMesh Create(Physics3D.Bucket3D* bucketsAddr, UnsafePointerBuffer<Physics3D.CollisionManifold3D>* collisionSolverManifoldsBufferAddr, UnsafeBuffer<Physics3D.ConstraintData>* collisionSolverDataBufferAddr, PhysicsSceneSettings* physicsSettings) {
        return new TaskDataCollisionSolverAggregateMesh(bucketsAddr, collisionSolverManifoldsBufferAddr, collisionSolverDataBufferAddr, physicsSettings);
      }

      private TaskDataCollisionSolverAggregateMesh(void* bucketsAddr, void* collisionSolverManifoldsBufferAddr, void* collisionSolverDataBufferAddr, PhysicsSceneSettings* physicsSettings) {
        _bucketStartInc = 0;
        _bucketEndExc = 0;

        _bucketsAddr = (long)bucketsAddr;
        _collisionSolverManifoldsBufferAddr = (long)collisionSolverManifoldsBufferAddr;
        _collisionSolverDataBufferAddr = (long)collisionSolverDataBufferAddr;
        _physicsSceneSettingsAddr = (long)physicsSettings;
      }

      /// <summary>
      /// Sets the half-open range [index, index + 1), which selects exactly one bucket.
      /// </summary>
      public void SetBucketIndex(int index) {
        _bucketStartInc = index;
        _bucketEndExc = index + 1;
      }
    }

    /// <summary>
    /// 3D-only parameter block for aggregating contacts over a manifold range, with no entries
    /// address.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    internal struct TaskDataCollisionAggregateContacts {

      public const int SIZE = 2 * sizeof(int) + 3 * sizeof(long);

      [FieldOffset(0)]
      private int _collisionSolverManifoldIndexStartInc;
      [FieldOffset(4)]
      private int _collisionSolverManifoldIndexEndExc;

      private const int OFFSET_START_32_BYTE_ALIGN = 8;

      [FieldOffset(OFFSET_START_32_BYTE_ALIGN + 0 * sizeof(long))]
      private readonly long _physicsSceneSettingsAddr;
      [FieldOffset(OFFSET_START_32_BYTE_ALIGN + 1 * sizeof(long))]
      private readonly long _collisionSolverManifoldsBufferAddr;
      [FieldOffset(OFFSET_START_32_BYTE_ALIGN + 2 * sizeof(long))]
      private readonly long _constraintsBufferAddr;

      public static TaskDataCollisionAggregateContacts Create(UnsafePointerBuffer<Physics3D.CollisionManifold3D>* solverManifoldsBuffer, UnsafeBuffer<Physics3D.ConstraintData>* constraintsBuffer, PhysicsSceneSettings* physicsSceneSettings) {
        return new TaskDataCollisionAggregateContacts(solverManifoldsBuffer, constraintsBuffer, physicsSceneSettings);
      }

      private TaskDataCollisionAggregateContacts(void* solverManifoldsBuffer, void* constraintsBuffer, PhysicsSceneSettings* physicsSceneSettings) {
        _collisionSolverManifoldIndexStartInc = 0;
        _collisionSolverManifoldIndexEndExc = 0;

        _physicsSceneSettingsAddr = (long)physicsSceneSettings;
        _collisionSolverManifoldsBufferAddr = (long)solverManifoldsBuffer;
        _constraintsBufferAddr = (long)constraintsBuffer;
      }

      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public void SetSolverManifoldsRange(int startInclusive, int endExclusive) {
        _collisionSolverManifoldIndexStartInc = startInclusive;
        _collisionSolverManifoldIndexEndExc = endExclusive;
      }
    }

    /// <summary>
    /// Parameter block for caching manifolds across all buckets at once, given a count rather than
    /// a range.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    internal struct TaskDataCollisionSolverCacheManifolds {

      public const int SIZE = 2 * sizeof(int) + 4 * sizeof(long);

      [FieldOffset(0)]
      private int _bucketCount;
      [FieldOffset(4)]
      private int _padding; // Void

      private const int OFFSET_START_32_BYTE_ALIGN = 8;

      [FieldOffset(OFFSET_START_32_BYTE_ALIGN + 0 * sizeof(long))]
      private readonly long _bucketsAddr;
      [FieldOffset(OFFSET_START_32_BYTE_ALIGN + 1 * sizeof(long))]
      private readonly long _physicsSceneSettingsAddr;
      [FieldOffset(OFFSET_START_32_BYTE_ALIGN + 2 * sizeof(long))]
      private readonly long _collisionSolverManifoldsBufferAddr;
      [FieldOffset(OFFSET_START_32_BYTE_ALIGN + 3 * sizeof(long))]
      private readonly long _collisionSolverDataBufferAddr;

      public static TaskDataCollisionSolverCacheManifolds Create(int bucketCount, Physics2D.Bucket* bucketsAddr, UnsafePointerBuffer<Physics2D.CollisionManifold2D>* collisionSolverManifoldsBufferAddr, UnsafeBuffer<Physics2D.ConstraintData>* collisionSolverDataBufferAddr, PhysicsSceneSettings* physicsSettings) {
        return new TaskDataCollisionSolverCacheManifolds(bucketCount, bucketsAddr, collisionSolverManifoldsBufferAddr, collisionSolverDataBufferAddr, physicsSettings);
      }

      public static TaskDataCollisionSolverCacheManifolds Create(int bucketCount, Physics3D.Bucket3D* bucketsAddr, UnsafePointerBuffer<Physics3D.CollisionManifold3D>* collisionSolverManifoldsBufferAddr, UnsafeBuffer<Physics3D.ConstraintData>* collisionSolverDataBufferAddr, PhysicsSceneSettings* physicsSettings) {
        return new TaskDataCollisionSolverCacheManifolds(bucketCount, bucketsAddr, collisionSolverManifoldsBufferAddr, collisionSolverDataBufferAddr, physicsSettings);
      }

      private TaskDataCollisionSolverCacheManifolds(int bucketCount, void* bucketsAddr, void* collisionSolverManifoldsBufferAddr, void* collisionSolverDataBufferAddr, PhysicsSceneSettings* physicsSettings) {
        _bucketCount = bucketCount;
        _padding = 0; // Void

        _bucketsAddr = (long)bucketsAddr;
        _collisionSolverManifoldsBufferAddr = (long)collisionSolverManifoldsBufferAddr;
        _collisionSolverDataBufferAddr = (long)collisionSolverDataBufferAddr;
        _physicsSceneSettingsAddr = (long)physicsSettings;
      }
    }

    /// <summary>
    /// Parameter block for aggregating velocity-solver data one island at a time. The island range
    /// is held in two ushorts, so island indices must fit in 16 bits. Padding places the addresses
    /// at offset 8.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    internal struct TaskDataVelocitySolverAggregate {

      public const int SIZE = 2 * sizeof(short) + 1 * sizeof(int) + 3 * sizeof(long);

      [FieldOffset(0)]
      private ushort _islandIndexStartInc;
      [FieldOffset(sizeof(short) * 1)]
      private ushort _islandIndexEndExc;
      [FieldOffset(sizeof(short) * 2)]
      private uint _padding;
      
      private const int OFFSET_START_8_BYTE_ALIGN = 8;
      
      [FieldOffset(OFFSET_START_8_BYTE_ALIGN + 0 * sizeof(long))]
      private readonly long _entriesAddr;
      [FieldOffset(OFFSET_START_8_BYTE_ALIGN + 1 * sizeof(long))]
      private readonly long _constraintsBufferAddr;
      [FieldOffset(OFFSET_START_8_BYTE_ALIGN + 2 * sizeof(long))]
      private readonly long _islandsBufferAddr;

      public static TaskDataVelocitySolverAggregate Create(Physics2D.Entry2D* entries, UnsafeBuffer<Physics2D.ConstraintData>* constraintsBuffer, UnsafeBuffer<Physics2D.Island2D>* islandsBuffer) {
        return new TaskDataVelocitySolverAggregate(entries, constraintsBuffer, islandsBuffer);
      }

      public static TaskDataVelocitySolverAggregate Create(Physics3D.Entry3D* entries, UnsafeBuffer<Physics3D.ConstraintData>* constraintsBuffer, UnsafeBuffer<Physics3D.Island3D>* islandsBuffer) {
        return new TaskDataVelocitySolverAggregate(entries, constraintsBuffer, islandsBuffer);
      }

      private TaskDataVelocitySolverAggregate(void* entries, void* constraintsBuffer, void* islandsBuffer) {
        _padding = 0;
        _islandIndexStartInc = 0;
        _islandIndexEndExc = 0;
        
        _entriesAddr = (long)entries;
        _constraintsBufferAddr = (long)constraintsBuffer;
        _islandsBufferAddr = (long)islandsBuffer;
      }

      /// <summary>
      /// Selects the single island [islandIdx, islandIdx + 1).
      /// </summary>
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public void SetIslandIndex(int islandIdx) {
        _islandIndexStartInc = (ushort)islandIdx;
        _islandIndexEndExc = (ushort)(islandIdx + 1);
      }
    }

    /// <summary>
    /// Parameter block for applying solver results. It holds the array of entry pointers, not the
    /// entries themselves, and an index range into that array that SetIndexRange stores as unsigned
    /// values.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    internal struct TaskDataVelocitySolverApply {

      public const int SIZE = 2 * sizeof(int) + 2 * sizeof(long);

      [FieldOffset(0)]
      private uint _solverEntriesStartInc;
      [FieldOffset(4)]
      private uint _solverEntriesEndExc;
      
      private const int OFFSET_START_8_BYTE_ALIGN = 8;
      
      [FieldOffset(OFFSET_START_8_BYTE_ALIGN + 0 * sizeof(long))]
      private readonly long _entriesAddr;
      [FieldOffset(OFFSET_START_8_BYTE_ALIGN + 1 * sizeof(long))]
      private readonly long _physicsSceneSettingsAddr;

      public static TaskDataVelocitySolverApply Create(Physics2D.Entry2D** solverEntries, PhysicsSceneSettings* physicsSettings) {
        return new TaskDataVelocitySolverApply(solverEntries, physicsSettings);
      }

      public static TaskDataVelocitySolverApply Create(Physics3D.Entry3D** solverEntries, PhysicsSceneSettings* physicsSettings) {
        return new TaskDataVelocitySolverApply(solverEntries, physicsSettings);
      }

      private TaskDataVelocitySolverApply(void* solverEntries, PhysicsSceneSettings* physicsSettings) {
        _solverEntriesStartInc = 0;
        _solverEntriesEndExc = 0;
        
        _entriesAddr = (long)solverEntries;
        _physicsSceneSettingsAddr = (long)physicsSettings;
      }

      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public void SetIndexRange(int solverEntriesStartInc, int solverEntriesEndExc) {
        _solverEntriesStartInc = (uint)solverEntriesStartInc;
        _solverEntriesEndExc = (uint)solverEntriesEndExc;
      }
    }

    /// <summary>
    /// Parameter block for the velocity solver. It carries both a manifold range and an island
    /// range in four ushorts, which fill the first 8 bytes, followed by the time step and six
    /// addresses. Both ranges start empty.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    internal struct TaskDataVelocitySolver {

      public const int SIZE = 4 * sizeof(short) + 7 * sizeof(long);

      [FieldOffset(0)]
      private ushort _collisionSolverManifoldIndexStartInc;
      [FieldOffset(sizeof(short) * 1)]
      private ushort _collisionSolverManifoldIndexEndExc;
      [FieldOffset(sizeof(short) * 2)]
      private ushort _islandIndexStartInc;
      [FieldOffset(sizeof(short) * 3)]
      private ushort _islandIndexEndExc;
      
      private const int OFFSET_START_8_BYTE_ALIGN = 8;
      
      [FieldOffset(OFFSET_START_8_BYTE_ALIGN + 0 * sizeof(long))]
      private readonly FP _deltaTime;
      [FieldOffset(OFFSET_START_8_BYTE_ALIGN + 1 * sizeof(long))]
      private readonly long _entriesAddr;
      [FieldOffset(OFFSET_START_8_BYTE_ALIGN + 2 * sizeof(long))]
      private readonly long _bucketsAddr;
      [FieldOffset(OFFSET_START_8_BYTE_ALIGN + 3 * sizeof(long))]
      private readonly long _collisionSolverManifoldsBufferAddr;
      [FieldOffset(OFFSET_START_8_BYTE_ALIGN + 4 * sizeof(long))]
      private readonly long _constraintsBufferAddr;
      [FieldOffset(OFFSET_START_8_BYTE_ALIGN + 5 * sizeof(long))]
      private readonly long _islandsBufferAddr;
      [FieldOffset(OFFSET_START_8_BYTE_ALIGN + 6 * sizeof(long))]
      private readonly long _physicsSceneSettingsAddr;

      public static TaskDataVelocitySolver Create(Physics2D.Entry2D* entries, Physics2D.Bucket* buckets, UnsafePointerBuffer<Physics2D.CollisionManifold2D>* solverManifoldsBuffer, UnsafeBuffer<Physics2D.ConstraintData>* constraintsBuffer, UnsafeBuffer<Physics2D.Island2D>* islandsBuffer, PhysicsSceneSettings* physicsSettings, FP deltaTime) {
        return new TaskDataVelocitySolver(entries, buckets, solverManifoldsBuffer, constraintsBuffer, islandsBuffer, physicsSettings, deltaTime);
      }

      public static TaskDataVelocitySolver Create(Physics3D.Entry3D* entries, Physics3D.Bucket3D* buckets, UnsafePointerBuffer<Physics3D.CollisionManifold3D>* solverManifoldsBuffer, UnsafeBuffer<Physics3D.ConstraintData>* constraintsBuffer, UnsafeBuffer<Physics3D.Island3D>* islandsBuffer, PhysicsSceneSettings* physicsSettings, FP deltaTime) {
        return new TaskDataVelocitySolver(entries, buckets, solverManifoldsBuffer, constraintsBuffer, islandsBuffer, physicsSettings, deltaTime);
      }

      private TaskDataVelocitySolver(void* entries, void* buckets, void* solverManifoldsBuffer, void* constraintsBuffer, void* islandsBuffer, PhysicsSceneSettings* physicsSettings, FP deltaTime) {
        _collisionSolverManifoldIndexStartInc = 0;
        _collisionSolverManifoldIndexEndExc = 0;
        _islandIndexStartInc = 0;
        _islandIndexEndExc = 0;
        
        _deltaTime = deltaTime;
        _entriesAddr = (long)entries;
        _bucketsAddr = (long)buckets;
        _collisionSolverManifoldsBufferAddr = (long)solverManifoldsBuffer;
        _constraintsBufferAddr = (long)constraintsBuffer;
        _islandsBufferAddr = (long)islandsBuffer;
        _physicsSceneSettingsAddr = (long)physicsSettings;
      }

      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public void SetSolverManifoldsRange(int startInclusive, int endExclusive) {
        _collisionSolverManifoldIndexStartInc = (ushort)startInclusive;
        _collisionSolverManifoldIndexEndExc = (ushort)endExclusive;
      }

      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public void SetIslandIndex(int islandIdx) {
        _islandIndexStartInc = (ushort)islandIdx;
        _islandIndexEndExc = (ushort)(islandIdx + 1);
      }
    }

    /// <summary>
    /// Parameter block for narrow phase over a bucket range. It holds the entries, thread-local
    /// storage, buckets, time step and settings; the FP sits between the addresses at offset 32.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    internal struct TaskDataNarrowPhase {

      public const int SIZE = 2 * sizeof(int) +   
                              4 * sizeof(long) +
                              1 * sizeof(long);

      [FieldOffset(0)]
      private int _bucketIndexStartInc;
      [FieldOffset(4)]
      private int _bucketIndexEndExc;
      
      private const int OFFSET_START_8_BYTE_ALIGN = 8;

      [FieldOffset(OFFSET_START_8_BYTE_ALIGN + 0 * sizeof(long))]
      private readonly long _bucketsAddr;
      [FieldOffset(OFFSET_START_8_BYTE_ALIGN + 1 * sizeof(long))]
      private readonly long _entriesAddr;
      [FieldOffset(OFFSET_START_8_BYTE_ALIGN + 2 * sizeof(long))]
      private readonly long _tlsAddr;
      [FieldOffset(OFFSET_START_8_BYTE_ALIGN + 3 * sizeof(long))]
      private readonly FP _deltaTime;
      [FieldOffset(OFFSET_START_8_BYTE_ALIGN + 4 * sizeof(long))]
      private readonly long _physicsSceneSettingsAddr;

      public static TaskDataNarrowPhase Create(Physics2D.Entry2D* entries, Physics2D.Tls* tls, Physics2D.Bucket* buckets, FP deltaTime, PhysicsSceneSettings* settings, int bucketIndexStartInc = 0, int bucketIndexEndExc = 0) {
        return new TaskDataNarrowPhase(entries, tls, buckets, deltaTime, settings, bucketIndexStartInc, bucketIndexEndExc);
      }

      public static TaskDataNarrowPhase Create(Physics3D.Entry3D* entries, Physics3D.Tls* tls, Physics3D.Bucket3D* buckets, FP deltaTime, PhysicsSceneSettings* settings, int bucketIndexStartInc = 0, int bucketIndexEndExc = 0) {
        return new TaskDataNarrowPhase(entries, tls, buckets, deltaTime, settings, bucketIndexStartInc, bucketIndexEndExc);
      }

      private TaskDataNarrowPhase(void* entries, void* tls, void* buckets, FP deltaTime, void* settings, int bucketIndexStartInc = 0, int bucketIndexEndExc = 0) {
        _entriesAddr = (long)entries;
        _tlsAddr = (long)tls;
        _bucketsAddr = (long)buckets;
        _deltaTime = deltaTime;
        _physicsSceneSettingsAddr = (long)settings;
        _bucketIndexStartInc = bucketIndexStartInc;
        _bucketIndexEndExc = bucketIndexEndExc;
      }

      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public void SetBucketRange(int bucketIndexStartInc, int bucketIndexEndExc) {
        _bucketIndexStartInc = bucketIndexStartInc;
        _bucketIndexEndExc = bucketIndexEndExc;
      }
    }

    /// <summary>
    /// Parameter block for penetration correction over an island range. The setters pass the
    /// indices through a 16-bit cast before storing them in the int fields.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    internal struct TaskDataPenetrationCorrection {

      public const int SIZE = 2 * sizeof(int) +
                              3 * sizeof(long);

      [FieldOffset(0)]
      private int _islandIndexStartInc;
      [FieldOffset(4)]
      private int _islandIndexEndExc;
      
      private const int OFFSET_START_32_BYTE_ALIGN = 8;

      [FieldOffset(OFFSET_START_32_BYTE_ALIGN + 0 * sizeof(long))]
      private readonly long _entriesAddr;
      [FieldOffset(OFFSET_START_32_BYTE_ALIGN + 1 * sizeof(long))]
      private readonly long _islandsBufferAddr;
      [FieldOffset(OFFSET_START_32_BYTE_ALIGN + 2 * sizeof(long))]
      private readonly long _physicsSceneSettingsAddr;

      public static TaskDataPenetrationCorrection Create(Physics2D.Entry2D* entries, UnsafeBuffer<Physics2D.Island2D>* islandsBuffer, PhysicsSceneSettings* physicsSettings) {
        return new TaskDataPenetrationCorrection(entries, islandsBuffer, physicsSettings);
      }

      public static TaskDataPenetrationCorrection Create(Physics3D.Entry3D* entries, UnsafeBuffer<Physics3D.Island3D>* islandsBuffer, PhysicsSceneSettings* physicsSettings) {
        return new TaskDataPenetrationCorrection(entries, islandsBuffer, physicsSettings);
      }

      private TaskDataPenetrationCorrection(void* entries, void* islandsBuffer, PhysicsSceneSettings* physicsSettings) {
        _islandIndexStartInc = 0;
        _islandIndexEndExc = 0;
        _entriesAddr = (long)entries;
        _islandsBufferAddr = (long)islandsBuffer;
        _physicsSceneSettingsAddr = (long)physicsSettings;
      }

      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public void SetIslandIndexRange(int startInclusive, int endExclusive) {
        _islandIndexStartInc = (ushort)startInclusive;
        _islandIndexEndExc = (ushort)endExclusive;
      }

      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public void SetIslandIndex(int islandIdx) {
        _islandIndexStartInc = (ushort)islandIdx;
        _islandIndexEndExc = (ushort)(islandIdx + 1);
      }
    }

    /// <summary>
    /// Parameter block for updating manifolds after callbacks. It records whether callbacks ran,
    /// and works on one bucket or a range of buckets. The QBoolean takes the first 4 bytes, so the
    /// range ints sit at offsets 4 and 8.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    internal struct TaskDataPostCallbacksUpdateManifolds {

      public const int SIZE = 2 * sizeof(int) + 1 * sizeof(int) + 1 * sizeof(int) + 2 * sizeof(long);

      [FieldOffset(0)]
      private QBoolean _callbacksWereCalled;
      [FieldOffset(sizeof(int) * 1)]
      private int _bucketIndexStartInc;
      [FieldOffset(sizeof(int) * 2)]
      private int _bucketIndexEndExc;
      [FieldOffset(sizeof(int) * 3)]
      private int _padding;
      
      private const int OFFSET_START_8_BYTE_ALIGN = 16;
      
      [FieldOffset(OFFSET_START_8_BYTE_ALIGN+ 0 * sizeof(long))]
      private readonly long _bucketsAddr;
      [FieldOffset(OFFSET_START_8_BYTE_ALIGN+ 1 * sizeof(long))]
      private readonly long _entriesAddr;

      public static TaskDataPostCallbacksUpdateManifolds Create(bool callbacksWereCalled, Physics2D.Entry2D* entries, Physics2D.Bucket* buckets, int bucketIndexStartInc = 0, int bucketIndexEndExc = 0) {
        return new TaskDataPostCallbacksUpdateManifolds(callbacksWereCalled, entries, buckets, bucketIndexStartInc, bucketIndexEndExc);
      }

      public static TaskDataPostCallbacksUpdateManifolds Create(bool callbacksWereCalled, Physics3D.Entry3D* entries, Physics3D.Bucket3D* buckets, int bucketIndexStartInc = 0, int bucketIndexEndExc = 0) {
        return new TaskDataPostCallbacksUpdateManifolds(callbacksWereCalled, entries, buckets, bucketIndexStartInc, bucketIndexEndExc);
      }

      private TaskDataPostCallbacksUpdateManifolds(bool callbacksWereCalled, void* entries, void* buckets, int bucketIndexStartInc = 0, int bucketIndexEndExc = 0) {
        _padding = 0;
        _callbacksWereCalled = callbacksWereCalled;
        _entriesAddr = (long)entries;
        _bucketsAddr = (long)buckets;
        _bucketIndexStartInc = bucketIndexStartInc;
        _bucketIndexEndExc = bucketIndexEndExc;
      }

      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public void SetBucket(int bucketIndex) {
        _bucketIndexStartInc = bucketIndex;
        _bucketIndexEndExc = bucketIndex + 1;
      }

      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public void SetBucketRange(int bucketIndexStartInc, int bucketIndexEndExc) {
        _bucketIndexStartInc = bucketIndexStartInc;
        _bucketIndexEndExc = bucketIndexEndExc;
      }
    }

    /// <summary>
    /// Parameter block for per-entry sleep detection over a range of dynamic entries. The FP time
    /// step is last, at offset 24.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    internal struct TaskDataSleepDetection {

      public const int SIZE = 2 * sizeof(int) + 3 * sizeof(long);

      [FieldOffset(0)]
      private int _dynamicEntriesStartInclusive;
      [FieldOffset(4)]
      private int _dynamicEntriesEndExclusive;
      
      [FieldOffset(8)]
      private readonly long _dynamicEntriesAddr;
      [FieldOffset(16)]
      private readonly long _physicsSceneSettingsAddr;
      [FieldOffset(24)]
      private readonly FP _deltaTime;

      public static TaskDataSleepDetection Create(ref FP deltaTime, PhysicsSceneSettings* physicsSettings, Physics2D.Entry2D* dynamicEntries, int dynamicEntriesStartInc = 0, int dynamicEntriesEndExc = 0) {
        return new TaskDataSleepDetection(ref deltaTime, physicsSettings, dynamicEntries, dynamicEntriesStartInc, dynamicEntriesEndExc);
      }

      public static TaskDataSleepDetection Create(ref FP deltaTime, PhysicsSceneSettings* physicsSettings, Physics3D.Entry3D* dynamicEntries, int dynamicEntriesStartInc = 0, int dynamicEntriesEndExc = 0) {
        return new TaskDataSleepDetection(ref deltaTime, physicsSettings, dynamicEntries, dynamicEntriesStartInc, dynamicEntriesEndExc);
      }

      private TaskDataSleepDetection(ref FP deltaTime, PhysicsSceneSettings* physicsSettings, void* dynamicEntries, int dynamicEntriesStartInc = 0, int dynamicEntriesEndExc = 0) {
        _dynamicEntriesAddr = (long)dynamicEntries;
        _physicsSceneSettingsAddr = (long)physicsSettings;
        _deltaTime = deltaTime;
        _dynamicEntriesStartInclusive = dynamicEntriesStartInc;
        _dynamicEntriesEndExclusive = dynamicEntriesEndExc;
      }

      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public void SetDynamicEntriesRange(int startInclusive, int endExclusive) {
        _dynamicEntriesStartInclusive = startInclusive;
        _dynamicEntriesEndExclusive = endExclusive;
      }
    }

    /// <summary>
    /// Parameter block for island-level sleep detection. SetIslandIndex selects one island as
    /// [index, index + 1).
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    internal struct TaskDataSleepDetectionIsland {

      public const int SIZE = 2 * sizeof(int) + 2 * sizeof(long);

      [FieldOffset(0)]
      private int _indexStartInclusive;
      [FieldOffset(4)]
      private int _indexEndExclusive;

      [FieldOffset(8)]
      private readonly long _islandsBufferAddr;
      [FieldOffset(16)]
      private readonly long _physicsSceneSettingsAddr;

      public static TaskDataSleepDetectionIsland Create(PhysicsSceneSettings* physicsSettings, UnsafeBuffer<Physics2D.Island2D>* islandsBufferAddr, int indexStartInclusive = 0, int indexEndExclusive = 0) {
        return new TaskDataSleepDetectionIsland(physicsSettings, islandsBufferAddr, indexStartInclusive, indexEndExclusive);
      }

      public static TaskDataSleepDetectionIsland Create(PhysicsSceneSettings* physicsSettings, UnsafeBuffer<Physics3D.Island3D>* islandsBufferAddr, int indexStartInclusive = 0, int indexEndExclusive = 0) {
        return new TaskDataSleepDetectionIsland(physicsSettings, islandsBufferAddr, indexStartInclusive, indexEndExclusive);
      }

      private TaskDataSleepDetectionIsland(PhysicsSceneSettings* physicsSettings, void* islandsBufferAddr, int indexStartInclusive = 0, int indexEndExclusive = 0) {
        _islandsBufferAddr = (long)islandsBufferAddr;
        _physicsSceneSettingsAddr = (long)physicsSettings;
        _indexStartInclusive = indexStartInclusive;
        _indexEndExclusive = indexEndExclusive;
      }

      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      public void SetIslandIndex(int indexStartInclusive) {
        _indexStartInclusive = indexStartInclusive;
        _indexEndExclusive = indexStartInclusive + 1;
      }
    }

    /// <summary>
    /// 12-byte element of ActiveEntryList, with three ints at offsets 0, 4 and 8. Index is the key
    /// that IndexLookup uses, so it must be below the owning list's Capacity.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    internal struct ActiveEntry {
      public const int SIZE = sizeof(int) * 3;
      [FieldOffset(0)]
      public int Index;
      [FieldOffset(4)]
      public int Min;
      [FieldOffset(8)]
      public int Max;
    }
  }
}
