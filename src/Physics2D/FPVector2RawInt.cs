/*
 * Holds a 2D vector as two 32-bit raw fixed-point values in 8 bytes; the implicit conversion
 * widens each into an FP RawValue.
 */
using Photon.Deterministic;
using System.Runtime.InteropServices;

namespace Quantum.Physics2D {
	[StructLayout(LayoutKind.Explicit)]
	unsafe struct FPVector2RawInt {
		public const int SIZE = 8;
		
		[FieldOffset(0)] public int XRawInt;
		[FieldOffset(4)] public int YRawInt;
		
		public static implicit operator FPVector2(FPVector2RawInt rawIntVector) {
			return new FPVector2 {
				X = { RawValue = rawIntVector.XRawInt },
				Y = { RawValue = rawIntVector.YRawInt }
			};
		}
	}
}
