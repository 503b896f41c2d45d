/*
 * Groups pointers to collision manifolds and scene entries into one island, along with the head of
 * a linked list of joint constraints chained through ConstraintData.NextInIslandAdr. Init
 * allocates both buffers. ClearAndReset or ResetAndEnsureCapacity prepare them for reuse, and
 * Dispose frees them with the same kind of allocator. The DEBUG_PHYSICS checks scan the buffers
 * linearly and are compiled out in other builds.
 */
using System;
using System.Runtime.InteropServices;
using Photon.Deterministic;
using Native = Photon.Deterministic.Native;

namespace Quantum.Physics2D {
	using static PhysicsCommon;
	
	[StructLayout(LayoutKind.Explicit)]
	unsafe struct Island2D {
		/// <summary>
		/// Entries starts at 48 and each buffer spans the 24 bytes between consecutive buffer
		/// offsets, so the layout ends at 72.
		/// </summary>
		public const Int32 SIZE = 72;

		[FieldOffset(0)] public QBoolean Ignore;
		[FieldOffset(4)] public QBoolean VelocityConstraintsSolved;
		[FieldOffset(8)] public QBoolean PositionConstraintsSolved;

		/// <summary>
		/// This Int32 slot at 12 keeps JointConstraintHeadAdr at offset 16, a multiple of 8.
		/// </summary>
		[FieldOffset(12)] private Int32 _padding;

		/// <summary>
		/// Holds the address of the most recently added joint constraint, or 0 after ClearAndReset.
		/// </summary>
		[FieldOffset(16)] public Int64 JointConstraintHeadAdr;

		[FieldOffset(24)] public UnsafePointerBuffer<CollisionManifold2D> CollisionManifolds;
		[FieldOffset(48)] public UnsafePointerBuffer<Entry2D> Entries;

		public void Init(Native.Allocator allocator, Int32 initialManifoldCapacity = 1024, Int32 initialEntriesCapacity = 2048) {
			CollisionManifolds = new UnsafePointerBuffer<CollisionManifold2D>(allocator, initialManifoldCapacity);
			Entries = new UnsafePointerBuffer<Entry2D>(allocator, initialEntriesCapacity);
		}

		public void ClearAndReset() {
			Ignore = default;
			VelocityConstraintsSolved = default;
			PositionConstraintsSolved = default;
			JointConstraintHeadAdr = default;
			CollisionManifolds.Clear(true);
			CollisionManifolds.Reset();
			Entries.Clear(true);
			Entries.Reset();
		}

		[System.Diagnostics.Conditional( "DEBUG" )]
		public void AssertInitialized() {
			CollisionManifolds.AssertBufferInitialized();
			Entries.AssertBufferInitialized();
		}

		/// <summary>
		/// Each buffer is reset before its capacity is ensured. Unlike ClearAndReset, this leaves
		/// the flags and the joint list head as they were.
		/// </summary>
		public void ResetAndEnsureCapacity(Native.Allocator allocator, Int32 manifoldsCapacity, Int32 entriesCapacity) {
			CollisionManifolds.Reset();
			CollisionManifolds.EnsureCapacity(allocator, manifoldsCapacity);
			Entries.Reset();
			Entries.EnsureCapacity(allocator, entriesCapacity);
		}

		public void Dispose(Native.Allocator allocator) {
			CollisionManifolds.Dispose(allocator);
			Entries.Dispose(allocator);
		}

		/// <summary>
		/// Prepends to the list: adding c1 and then c2 to an empty island gives head c2, c2 linking
		/// to c1, and c1 linking to 0. Iteration therefore runs in reverse insertion order.
		/// </summary>
		public void AddJointConstraint(ConstraintData* constraint) {
			constraint->NextInIslandAdr = JointConstraintHeadAdr;
			JointConstraintHeadAdr = (Int64)constraint;
		}

		[System.Diagnostics.Conditional("DEBUG_PHYSICS")]
		internal static void AssertIslandContainsManifold(Island2D* island, CollisionManifold2D* manifold) {
			// Linear search over the stored pointers; it returns on the first match and fails the
			// assertion if none matches.
			var manifolds = island->CollisionManifolds.GetBuffer(out var count);
			for (Int32 i = 0; i < count; i++) {
				var adr = manifolds + i;
				if (*adr==manifold) {
					return;
				}
			}
			Assert.Fail();
		}
		
		[System.Diagnostics.Conditional("DEBUG_PHYSICS")]
		internal static void AssertIslandContainsEntry(Island2D* island, Entry2D* entry) {
			var entries = island->Entries.GetBuffer(out var count);
			for (Int32 i = 0; i < count; i++) {
				var adr = entries + i;
				if (*adr==entry) {
					return;
				}
			}
			Assert.Fail();
		}
		
		[System.Diagnostics.Conditional("DEBUG_PHYSICS")]
		internal static void AssertNotCircular(Island2D* island) {
			// Basic circular check: this should catch finding the same address twice (can fail when iterators are invalid)
			
			var manifoldIt = island->CollisionManifolds.GetIterator();
			// Each later element is compared only with the first one, so only a repeat of the
			// first address is detected.
			IntPtr firstManifoldAdr;
			if (manifoldIt.MoveNext()) {
				firstManifoldAdr = manifoldIt.Current;
				while (manifoldIt.MoveNext()) {
					Assert.Check(manifoldIt.Current != firstManifoldAdr);
				}
			}
			
			var entryIt = island->Entries.GetIterator();
			if (entryIt.MoveNext()) {
				var firstEntryIdx = entryIt.Current;
				while (entryIt.MoveNext()) {
					Assert.Check(entryIt.Current != firstEntryIdx);
				}
			}
		}
	}
}
