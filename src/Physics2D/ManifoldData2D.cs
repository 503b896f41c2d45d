/*
 * Header of a manifold: a flag word, two scene entry indexes and a time of impact. IsDynamic and
 * UsesCcd are cached from the two entries by UpdateCachedState. CheckCachedStateMatches recomputes
 * them in DEBUG builds and asserts that the cache is current, and SetEntries runs both by default.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Photon.Deterministic;

namespace Quantum.Physics2D {
	using static PhysicsCommon;
	
	[StructLayout(LayoutKind.Explicit)]
	unsafe struct ManifoldData2D {
		/// <summary>
		/// Four Int32 slots followed by one FP. The slot at offset 12 has no field, so TimeOfImpact
		/// lands at 16.
		/// </summary>
		public const Int32 SIZE = SIZEOF_INT + 2 * SIZEOF_INT + SIZEOF_INT + SIZEOF_FP;

		[Flags]
		public enum Flags {
			Ignore = 1 << 0,
			IsDynamic = 1 << 1,
			IsTrigger = 1 << 2,
			UsesCcd = 1 << 3,
		}

		[FieldOffset(0)] private Flags _flags;
		[FieldOffset(4)] private Int32 _entryIdxA;
		[FieldOffset(8)] private Int32 _entryIdxB;
		
		[FieldOffset(16)] public FP TimeOfImpact;

		public Int32 EntryIndexA { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => _entryIdxA; }
		public Int32 EntryIndexB { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => _entryIdxB; }
		
		
		// Flags
		public Boolean Ignore { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => (_flags & Flags.Ignore) == Flags.Ignore; [MethodImpl(MethodImplOptions.AggressiveInlining)] set => _flags = (Flags)(value ? (Int32)_flags | 1 : (Int32)_flags & ~1); }
		/// <summary>
		/// The private setter means only UpdateCachedState writes this flag, so its value always
		/// comes from the entries.
		/// </summary>
		public Boolean IsDynamic { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => (_flags & Flags.IsDynamic) == Flags.IsDynamic; [MethodImpl(MethodImplOptions.AggressiveInlining)] private set => _flags = (Flags)(value ? (Int32)_flags | 2 : (Int32)_flags & ~2); }
		/// <summary>
		/// Unlike IsDynamic and UsesCcd, this flag has a public setter and is not touched by
		/// UpdateCachedState.
		/// </summary>
		public Boolean IsTrigger { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => (_flags & Flags.IsTrigger) == Flags.IsTrigger; [MethodImpl(MethodImplOptions.AggressiveInlining)] set => _flags = (Flags)(value ? (Int32)_flags | 4 : (Int32)_flags & ~4); }
		/// <summary>
		/// Private setter; only UpdateCachedState writes this flag.
		/// </summary>
		public Boolean UsesCcd { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => (_flags & Flags.UsesCcd) == Flags.UsesCcd; [MethodImpl(MethodImplOptions.AggressiveInlining)] private set => _flags = (Flags)(value ? (Int32)_flags | 8 : (Int32)_flags & ~8); }

		// Note: we store entry indexes and resolve the addresses on method calls instead to ensure that addresses are
		//       always obtained from the current scene. We cannot always guarantee that the addresses will be adjusted
		//       after operation that move memory (e.g. NativeDictionary<> inside scene Resize() that'll change scene
		//       addr)
		
		
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public void SetEntries(Scene2D* scene, Int32 entryIdxA, Int32 entryIdxB, Boolean updateCachedState = true) {
			_entryIdxA = entryIdxA;
			_entryIdxB = entryIdxB;
			// With updateCachedState false, the cached flags keep the values computed for the
			// previous entries until UpdateCachedState is called.
			if (updateCachedState) {
				UpdateCachedState(scene);
				CheckCachedStateMatches(scene);
			}
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public void UpdateCachedState(Scene2D* scene) {
			var eA = scene->GetEntryUnchecked(_entryIdxA);
			var eB = scene->GetEntryUnchecked(_entryIdxB);
			// The pair is dynamic only when both Refs are valid, so a pair where one entry has an
			// invalid Ref gives false. CCD is used when either entry uses it.
			IsDynamic = eA->Ref.IsValid && eB->Ref.IsValid;
			UsesCcd = eA->UsesCcd || eB->UsesCcd;
		}

		[System.Diagnostics.Conditional("DEBUG")]
		public void CheckCachedStateMatches(Scene2D* scene) {
			var eA = scene->GetEntryUnchecked(_entryIdxA);
			var eB = scene->GetEntryUnchecked(_entryIdxB);
			// Recomputes both values with the same formulas instead of reading the cache, so any
			// drift makes the checks below fail.
			var isDynamic = eA->Ref.IsValid && eB->Ref.IsValid;
			var usesCcd = eA->UsesCcd || eB->UsesCcd;
			Assert.Check(IsDynamic == isDynamic, "Expected 'IsDynamic' {0}: A={1}, B={2}", isDynamic, eA->Ref, eB->Ref);
			Assert.Check(UsesCcd == usesCcd, "Expected 'UsesCcs' {0}: A={1}, B={2}", usesCcd, eA->UsesCcd, eB->UsesCcd);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public Entry2D* GetEntryA(Scene2D* scene) {
			// Performs no validity check on the index; TryGetEntryA covers indexes that may be
			// invalid.
			return scene->GetEntryUnchecked(_entryIdxA);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public Entry2D* GetEntryB(Scene2D* scene) {
			return scene->GetEntryUnchecked(_entryIdxB);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public Boolean TryGetEntryA(Scene2D* scene, out Entry2D* entryA) {
			// On an invalid index it returns false and sets the out pointer to null rather than
			// resolving it.
			if (scene->EntryIndexIsValid(_entryIdxA)) {
				entryA = scene->GetEntryUnchecked(_entryIdxA);
				return true;
			} else {
				entryA = null;
				return false;
			}
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public Boolean TryGetEntryB(Scene2D* scene, out Entry2D* entryB) {
			if (scene->EntryIndexIsValid(_entryIdxB)) {
				entryB = scene->GetEntryUnchecked(_entryIdxB);
				return true;
			} else {
				entryB = null;
				return false;
			}
		}
	}
}
