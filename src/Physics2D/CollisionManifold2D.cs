/*
 * Stores one contact between two scene entries in a fixed byte layout: a ManifoldData2D header at
 * offset 0, then flags, contact count and constraint index, four FP contact values, the normal,
 * and a raw byte area for the contact points. Entry and cached-state members forward to the
 * header, so entries are always resolved by index through the Scene2D passed in. Contact points
 * are appended with AddContactPoint and then read back by index or averaged with
 * GetAverageContactPoint.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Photon.Deterministic;

namespace Quantum.Physics2D {
	using static PhysicsCommon;

	[StructLayout(LayoutKind.Explicit)]
	unsafe struct CollisionManifold2D {
		public const Int32 MAX_CONTACT_POINTS = 2;

		/// <summary>
		/// SIZE is the sum of the regions laid out below and equals CONTACT_POINTS_OFFSET +
		/// CONTACT_POINTS_SIZE, so any new field needs both an offset here and a matching term in
		/// this sum.
		/// </summary>
		public const Int32 SIZE = ManifoldData2D.SIZE + 2 * SIZEOF_INT + 2 * SIZEOF_INT + 4 * SIZEOF_FP + SIZEOF_FPVECTOR2 +
		                          CONTACT_POINTS_SIZE;

		internal const Int32 MANIFOLD_DATA_OFFSET = 0;
		private const Int32 FIRST_INT_OFFSET = ManifoldData2D.SIZE;
		/// <summary>
		/// The Int32 region after the header holds four slots (flags, contact count, constraint
		/// index and _padding), which is why two pairs of SIZEOF_INT are skipped before the FP
		/// values begin.
		/// </summary>
		private const Int32 FIRST_FP_OFFSET = FIRST_INT_OFFSET + 2 * SIZEOF_INT + 2 * SIZEOF_INT;
		private const Int32 FIRST_VECTOR2_OFFSET = FIRST_FP_OFFSET + 4 * SIZEOF_FP;
		private const Int32 CONTACT_POINTS_OFFSET = FIRST_VECTOR2_OFFSET + SIZEOF_FPVECTOR2;
		/// <summary>
		/// This must stay at least MAX_CONTACT_POINTS times the size of an FPVector2, because
		/// AddContactPoint and GetContactPoint index these bytes as an FPVector2 array.
		/// </summary>
		private const Int32 CONTACT_POINTS_SIZE = 32;

		[Flags]
		public enum Flags {
			Solved = 1 << 0,
			NormalInverted = 1 << 1,
		}

		/// <summary>
		/// Placing the header at offset 0 means the address of a CollisionManifold2D is also the
		/// address of its ManifoldData2D.
		/// </summary>
		[FieldOffset(MANIFOLD_DATA_OFFSET)] private ManifoldData2D _m;

		[FieldOffset(FIRST_INT_OFFSET)] private Flags _flags;
		/// <summary>
		/// Private, so within this struct only AddContactPoint changes it, raising it by one per
		/// call.
		/// </summary>
		[FieldOffset(FIRST_INT_OFFSET + 4)] private Int32 _contactPointsCount;
		[FieldOffset(FIRST_INT_OFFSET + 8)] private Int32 _constraintDataIdx;
		[FieldOffset(FIRST_INT_OFFSET + 12)] private Int32 _padding;

		[FieldOffset(FIRST_FP_OFFSET)] public FP Penetration;
		[FieldOffset(FIRST_FP_OFFSET + SIZEOF_FP)] public FP CombinedRestitution;
		[FieldOffset(FIRST_FP_OFFSET + 2 * SIZEOF_FP)] public FP CombinedStaticFriction;
		[FieldOffset(FIRST_FP_OFFSET + 3 * SIZEOF_FP)] public FP CombinedDynamicFriction;

		[FieldOffset(FIRST_VECTOR2_OFFSET)] public FPVector2 Normal;

		[FieldOffset(CONTACT_POINTS_OFFSET)] internal fixed Byte _contactPoints[CONTACT_POINTS_SIZE];

		public Int32 EntryIndexA { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => _m.EntryIndexA; }
		public Int32 EntryIndexB { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => _m.EntryIndexB; }

		// Manifold data
		public Boolean Ignore { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => _m.Ignore; [MethodImpl(MethodImplOptions.AggressiveInlining)] set => _m.Ignore = value; }
		public Boolean IsDynamic { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => _m.IsDynamic; }
		public Boolean UsesCcd { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => _m.UsesCcd; }
		public FP TimeOfImpact { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => _m.TimeOfImpact; [MethodImpl(MethodImplOptions.AggressiveInlining)] set => _m.TimeOfImpact = value; }

		// Flags
		public Boolean Solved { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => (_flags & Flags.Solved) == Flags.Solved; [MethodImpl(MethodImplOptions.AggressiveInlining)] set => _flags = (Flags)(value ? (Int32)_flags | 1 : (Int32)_flags & ~1); }
		/// <summary>
		/// Bit 2 matches Flags.NormalInverted. CollisionManifoldInfo2D.InvertEntries toggles it
		/// when it swaps the entry indexes, and it leaves Normal as stored.
		/// </summary>
		public Boolean NormalInverted { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => (_flags & Flags.NormalInverted) == Flags.NormalInverted; [MethodImpl(MethodImplOptions.AggressiveInlining)] set => _flags = (Flags)(value ? (Int32)_flags | 2 : (Int32)_flags & ~2); }

		public Int32 ContactPointsCount { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => _contactPointsCount; }
		public Int32 ConstraintDataIndex { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => _constraintDataIdx; [MethodImpl(MethodImplOptions.AggressiveInlining)] set => _constraintDataIdx = value; }
		
		/// <summary>
		/// With updateCachedState true, the header recomputes IsDynamic and UsesCcd from the new
		/// pair of entries.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public void SetEntries(Scene2D* scene, Int32 entryIdxA, Int32 entryIdxB, Boolean updateCachedState = true) {
			_m.SetEntries(scene, entryIdxA, entryIdxB, updateCachedState);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public void UpdateCachedState(Scene2D* scene) {
			_m.UpdateCachedState(scene);
		}

		/// <summary>
		/// Because of Conditional("DEBUG"), calls to this method are removed when DEBUG is not
		/// defined.
		/// </summary>
		[System.Diagnostics.Conditional("DEBUG")]
		public void CheckCachedStateMatches(Scene2D* scene) {
			_m.CheckCachedStateMatches(scene);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public Entry2D* GetEntryA(Scene2D* scene) {
			return _m.GetEntryA(scene);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public Entry2D* GetEntryB(Scene2D* scene) {
			return _m.GetEntryB(scene);
		}

		/// <summary>
		/// Returns false with a null pointer when the scene reports the index as invalid; GetEntryA
		/// resolves the index without that check.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public Boolean TryGetEntryA(Scene2D* scene, out Entry2D* entryA) {
			return _m.TryGetEntryA(scene, out entryA);
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public Boolean TryGetEntryB(Scene2D* scene, out Entry2D* entryB) {
			return _m.TryGetEntryB(scene, out entryB);
		}

		// Contact points: the raw bytes hold up to MAX_CONTACT_POINTS FPVector2 values.

		/// <summary>
		/// Appends a contact point. A manifold holds at most MAX_CONTACT_POINTS.
		/// </summary>
		public static void AddContactPoint(CollisionManifold2D* m, ref FPVector2 point) {
			// The current count is used as the slot index and is then post-incremented, so the
			// first point lands in slot 0 and the count becomes 1.
			Assert.Check(m->_contactPointsCount < MAX_CONTACT_POINTS, m->_contactPointsCount);
			((FPVector2*)m->_contactPoints)[m->_contactPointsCount++] = point;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static FPVector2 GetContactPoint(CollisionManifold2D* m, Int32 index) {
			// Casting both values to UInt32 folds the negative case into one comparison: index -1
			// becomes 4294967295, which fails against any count.
			Assert.Check((UInt32)index < (UInt32)m->_contactPointsCount, index, m->_contactPointsCount);
			return ((FPVector2*)m->_contactPoints)[index];
		}

		/// <summary>
		/// The mean of the contact points, or zero when the manifold has none.
		/// </summary>
		public static FPVector2 GetAverageContactPoint(CollisionManifold2D* m) {
			Int32 count = m->_contactPointsCount;
			if (count == 0) {
				return FPVector2.Zero;
			}

			// The sum starts from point 0 and adds the remaining points. Working on RawValue keeps
			// the whole mean in raw fixed-point units.
			FPVector2 sum = GetContactPoint(m, 0);
			for (Int32 i = 1; i < count; i++) {
				FPVector2 p = GetContactPoint(m, i);
				sum.X.RawValue += p.X.RawValue;
				sum.Y.RawValue += p.Y.RawValue;
			}

			// Integer division truncates toward zero in raw units: raw X values 3 and 4 sum to 7,
			// and 7 / 2 gives 3.
			sum.X.RawValue /= count;
			sum.Y.RawValue /= count;
			return sum;
		}
	}
}
