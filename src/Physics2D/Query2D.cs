/*
 * A fixed 168-byte layout describing one query. The first 24 bytes hold the type, options, flags,
 * layer mask, entry index and compound link. Three 8-byte fields follow, and QueryParameters2D
 * starts at 48. The helper properties read or set single bits of Options and Flags.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Quantum.Physics2D {
	using static PhysicsCommon;

	[StructLayout(LayoutKind.Explicit)]
	unsafe struct Query2D {
		public const Int32 SIZE = 168;

		// offsets
		private const Int32 OFFSET_4_BYTE = 2 * 2 + 4;
		private const Int32 OFFSET_8_BYTE = OFFSET_4_BYTE + 4 * 4;

		// fields
		[FieldOffset(0)] public QueryType Type;
		[FieldOffset(0 + 2)] public QueryOptions Options;
		[FieldOffset(0 + 2 * 2)] public QueryFlags Flags;
		[FieldOffset(0 + 2 * 2 + 4)] public Int32 LayerMask;

		[FieldOffset(0 + 2 * 2 + 4 + 4 + 0)] private Int32 _padding;

		[FieldOffset(0 + 2 * 2 + 4 + 4 + 4)] public Int32 EntryIndex;
		[FieldOffset(0 + 2 * 2 + 4 + 4 + 4 + 4)] public Int32 NextInCompound;

		// note: pointers should be last to align nicely
		[FieldOffset(OFFSET_8_BYTE + 0)] public PhysicsQueryRef HitCollectionRef;
		[FieldOffset(OFFSET_8_BYTE + 8)] public Int64 VHeightRaw;
		[FieldOffset(OFFSET_8_BYTE + 16)] public Int64 VPositionRaw;

		internal const Int32 OFFSET_PARAMETERS = OFFSET_8_BYTE + 3 * 8;
		[FieldOffset(OFFSET_PARAMETERS)] public QueryParameters2D Parameters;


		#region Helper properties

		public Boolean DetectOverlapsAtCastOrigin { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => (Options & QueryOptions.DetectOverlapsAtCastOrigin) == (QueryOptions.DetectOverlapsAtCastOrigin); }
		
		/// <summary>
		/// The setter writes the literal bit 2 while the getter tests QueryFlags.FirstHitOnly, so
		/// the two agree only while that member has the value 2.
		/// </summary>
		public Boolean FirstHitOnly { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => (Flags & QueryFlags.FirstHitOnly) == (QueryFlags.FirstHitOnly); [MethodImpl(MethodImplOptions.AggressiveInlining)] set => Flags = (QueryFlags)(value ? (Int32)Flags | 2 : (Int32)Flags & ~2); }

		/// <summary>
		/// Same pattern with the literal bit 1, which must equal QueryFlags.PartOfCompound.
		/// </summary>
		public Boolean IsPartOfCompound { [MethodImpl(MethodImplOptions.AggressiveInlining)] get => (Flags & QueryFlags.PartOfCompound) == (QueryFlags.PartOfCompound); [MethodImpl(MethodImplOptions.AggressiveInlining)] set => Flags = (QueryFlags)(value ? (Int32)Flags | 1 : (Int32)Flags & ~1); }

		#endregion
	}
}
