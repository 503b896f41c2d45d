/*
 * Non-generic entry point that serializes every element of a FixedArray in index order through a
 * per-item delegate.
 */
using System.Runtime.CompilerServices;

namespace Quantum
{
	public static class FixedArray
	{
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static unsafe void Serialize<T>(FixedArray<T> array, FrameSerializer serializer, FrameSerializer.Delegate itemSerializer) where T : unmanaged
		{
			for (int i = 0; i < array.Length; ++i)
			{
				itemSerializer(array.GetPointer(i), serializer);
			}
		}
	}
}
