/*
 * Two bit sets that pack bits into 64-bit words. BitSetRef reads and writes through a pointer to
 * memory it does not own, with a bit count given at construction, while BitSet1024 keeps 1024 bits
 * inline in sixteen ulongs, so copying that struct copies its bits. Both map bit i to word i >> 6
 * and to position i & 63 inside that word.
 */
using Quantum;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using static Photon.Deterministic.Native;

namespace Quantum {
	/// <summary>
	/// Unit struct with mutable data.
	/// Bits are not bound checked.
	/// Size is variable thus BitSet must not be copied.
	/// </summary>
	public readonly unsafe struct BitSetRef {
		/// <summary>
		/// Points at caller-owned memory of at least (BitsSize + 63) / 64 words, and every copy of
		/// this struct writes to that same memory.
		/// </summary>
		public readonly ulong* Bits;
		public readonly int    BitsSize;

		public BitSetRef(ulong* bits, int bitsSize) {
			Bits     = bits;
			BitsSize = bitsSize;
		}

		public int Length => BitsSize;

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public void Set(int bit) {
			Assert.Check(bit >= 0 && bit < BitsSize);
			// Example: bit 70 goes to word 70 >> 6 = 1, with mask 1 << (70 & 63) = 1 << 6.
			Bits[bit >> 6] |= (1ul << (bit & 63));
		}


		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public void Clear(int bit) {
			Assert.Check(bit >= 0 && bit < BitsSize);
			Bits[bit >> 6] &= ~(1ul << (bit & 63));
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public void ClearAll() {
			// Rounds the bit count up to whole words and passes a byte count, so BitsSize 100
			// gives 2 words and 16 bytes.
			Utils.Clear(Bits, ((BitsSize + 63) >> 6) * sizeof(ulong));
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public bool IsSet(int bit) {
			// Unlike Set and Clear there is no assert here, so the caller must keep bit within
			// 0..BitsSize-1.
			return (Bits[bit >> 6] & (1ul << (bit & 63))) != 0ul;
		}
	}

	/// <summary>
	/// Unit struct with mutable data.
	/// Bits are not bound checked.
	/// Size is fixed, BitSet may be copied.
	/// </summary>
	[StructLayout(LayoutKind.Explicit)]
	public unsafe struct BitSet1024 {
		/// <summary>
		/// SIZE counts bytes (16 words of 8 bytes) and is used for clearing and hashing, while
		/// BitsSize counts bits.
		/// </summary>
		public const int SIZE = 8 * 16;
		public const int ALIGNMENT = 8;

		[FieldOffset(0)]
		public fixed ulong Bits[16];

		public const int BitsSize = 16 * 64;

		public int Length => BitsSize;

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public void Set(int bit) {
			Assert.Check(bit >= 0 && bit < BitsSize);
			fixed (ulong* bits = Bits) {
				bits[bit >> 6] |= (1ul << (bit & 63));
			}
		}
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public void Clear(int bit) {
			Assert.Check(bit >= 0 && bit < BitsSize);
			fixed (ulong* bits = Bits) {
				bits[bit >> 6] &= ~(1ul << (bit & 63));
			}
		}
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public void ClearAll() {
			fixed (ulong* bits = Bits) {
				Utils.Clear(bits, SIZE);
			}
		}
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public bool IsSet(int bit) {
			fixed (ulong* bits = Bits) {
				return (bits[bit >> 6] & (1ul << (bit & 63))) != 0ul;
			}
		}

		public override int GetHashCode() {
			unchecked {
				var hash = 37;
				fixed (ulong* bits = Bits) {
					// SIZE >> 3 turns 128 bytes back into the count of 16 words that is hashed.
					hash = hash * 31 + HashCodeUtils.GetArrayHashCode(bits, SIZE >> 3);
				}

				return hash;
			}
		}
	}
}
