/*
 * Stores a position together with the sine and cosine of a rotation. Init computes both in one
 * call to FPMath.SinCosRaw, writing straight into the raw values.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Photon.Deterministic;

namespace Quantum.Physics2D {
	using static PhysicsCommon;

	[StructLayout(LayoutKind.Explicit)]
	unsafe struct NarrowData2D {
		public const int SIZE = SIZEOF_FPVECTOR2 + 2 * SIZEOF_FP;

		[FieldOffset(0)] public FPVector2 Position;
		[FieldOffset(SIZEOF_FPVECTOR2+0)] public FP RotSin;
		[FieldOffset(SIZEOF_FPVECTOR2+SIZEOF_FP)] public FP RotCos;

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public void Init(FPVector2* pos, FP rot) {
			Position = *pos;
			FPMath.SinCosRaw(rot, out RotSin.RawValue, out RotCos.RawValue);
		}
	}
}
