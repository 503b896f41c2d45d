/*
 * Gives a typed, index-checked view of unmanaged T elements over a raw byte buffer it does not
 * own. Identity, hashing and equality depend only on the buffer address.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using Photon.Deterministic;

namespace Quantum
{
	public readonly unsafe struct FixedArray<T> : IEquatable<FixedArray<T>> where T : unmanaged
	{
		public readonly byte* Buffer;
		public readonly int   Stride;
		public readonly int   Length;

		public FixedArray(byte* buffer, int stride, int length)
		{
			// The element address is computed as Buffer + Stride * index, so the stride must match
			// the size of T exactly.
			Assert.Check(sizeof(T) == stride);
			Buffer = buffer;
			Stride = stride;
			Length = length;
		}
		
		[SuppressMessage("ReSharper", "InconsistentNaming")]
		public T* GetPointer(int index) {
			if (Buffer == null) {
				throw new NullReferenceException();
			}

			// The unsigned cast also rejects negative indices, because -1 becomes a very large
			// value.
			if ((uint)index >= (uint)Length) {
				throw new IndexOutOfRangeException();
			}
			return (T*)(Buffer + Stride * index);
		}

		[SuppressMessage("ReSharper", "InconsistentNaming")]
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		internal T* GetPointerNoChecks(int index)
		{
			// Has no null or range check, so the caller must already know that index is below
			// Length.
			return (T*) (Buffer + Stride * index);
		}

		public override int GetHashCode()
		{
			// Hashes the address, not the contents, which fits equality by address.
			return Buffer == null ? 0 : ((IntPtr) Buffer).GetHashCode();
		}

		public bool Equals(FixedArray<T> other) {
			// Two views of the same buffer compare equal even when their Length or contents
			// differ.
			return Buffer == other.Buffer;
		}

		public override bool Equals(object obj) {
			return obj is FixedArray<T> other && Buffer == other.Buffer;
		}

		public static bool operator ==(FixedArray<T> a, FixedArray<T> b) {
			return a.Buffer == b.Buffer;
		}

		public static bool operator !=(FixedArray<T> a, FixedArray<T> b) {
			return a.Buffer != b.Buffer;
		}

		public static void Serialize(FixedArray<T> array, FrameSerializer serializer, FrameSerializer.Delegate itemSerializer)
		{
			// Hands each element to itemSerializer in index order, through the checked GetPointer.
			for (int i = 0; i < array.Length; ++i)
			{
				itemSerializer(array.GetPointer(i), serializer);
			}
		}
	}
}
