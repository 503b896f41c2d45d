/*
 * Bundles a manifold pointer with its two already-resolved Entry2D pointers so they can be passed
 * together. CollisionManifoldInfo2D can also swap which entry is A and which is B, keeping the
 * stored indexes, the cached pointers and the NormalInverted flag consistent.
 */
using System;
using System.Runtime.CompilerServices;

namespace Quantum.Physics2D {
	unsafe struct ManifoldInfo2D {
		public ManifoldData2D* Manifold;
		public Entry2D* EntryA;
		public Entry2D* EntryB;

		public ManifoldInfo2D(ManifoldData2D* m, Entry2D* entryA, Entry2D* entryB) {
			Manifold = m;
			EntryA   = entryA;
			EntryB   = entryB;
		}
	}

	unsafe struct CollisionManifoldInfo2D {
		public CollisionManifold2D* Manifold;
		public Entry2D*             EntryA;
		public Entry2D*             EntryB;

		public CollisionManifoldInfo2D(CollisionManifold2D* m, Entry2D* entryA, Entry2D* entryB) {
			Manifold = m;
			EntryA   = entryA;
			EntryB   = entryB;
		}

		public void InvertEntries(Scene2D* scene) {
			// SetEntries recomputes the cached flags, but both are symmetric in A and B, so they
			// keep their values.
			Manifold->SetEntries(scene, Manifold->EntryIndexB, Manifold->EntryIndexA);
			
			var t = EntryA;
			EntryA = EntryB;
			EntryB = t;
			
			// Toggled rather than set, so two calls to InvertEntries restore the original state.
			Manifold->NormalInverted = !Manifold->NormalInverted;

			AssertManifoldInfo(scene);
		}
		
		[System.Diagnostics.Conditional("DEBUG")]
		public void AssertManifoldInfo(Scene2D* scene) {
			Assert.Check(Manifold != null);
			Assert.Check(EntryA != null);
			Assert.Check(EntryB != null);
			// Passes when the index cannot be resolved; otherwise the cached pointer must refer to
			// the entry with the same index.
			Assert.Check(!Manifold->TryGetEntryA(scene, out var entryA) || entryA->Index == EntryA->Index, Manifold->EntryIndexA, EntryA->Index);
			Assert.Check(!Manifold->TryGetEntryB(scene, out var entryB) || entryB->Index == EntryB->Index, Manifold->EntryIndexB, EntryB->Index);
		}
	}
}
