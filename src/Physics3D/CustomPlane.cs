/*
 * Defines two fixed-layout value types for deterministic 3D geometry: a plane given by a normal
 * plus either a distance or a point, and a line stored as start and end points.
 */
namespace Quantum.Physics3D {
		using Photon.Deterministic;
		using System;
		using System.Runtime.CompilerServices;
		using System.Runtime.InteropServices;

		[StructLayout(LayoutKind.Explicit)]
		internal struct CustomPlane {
			/// <summary>
			/// This is the last offset, 32, plus the 24 bytes that the FPVector3 layout implies;
			/// any change to a field offset must update it.
			/// </summary>
			public const Int32 SIZE = 56;
			
			[FieldOffset(0)]
			public FP distance;
			[FieldOffset(8)]
			public FPVector3 normal;
			[FieldOffset(32)]
			public FPVector3 pointOnPlane;
			
			/// <summary>
			/// Sets pointOnPlane to zero, so this plane is described only by its normal and
			/// distance.
			/// </summary>
			public CustomPlane(ref FPVector3 normal, FP distance) {
				this.normal  = normal;
				this.distance = distance;
				this.pointOnPlane = FPVector3.Zero;
			}
			
			/// <summary>
			/// Sets distance to zero; the plane is described by its normal and pointOnPlane
			/// instead.
			/// </summary>
			public CustomPlane(ref FPVector3 normal, ref FPVector3 pointOnPlane) {
				this.normal  = normal;
				this.pointOnPlane = pointOnPlane;
				this.distance = FP._0;
			}
		}

		[StructLayout(LayoutKind.Explicit)]
		internal struct CustomLine {
			public const Int32 SIZE = 48;
			[FieldOffset(0)]
			public FPVector3 start;
			[FieldOffset(24)]
			public FPVector3 end;

			public CustomLine(ref FPVector3 start, ref FPVector3 end) {
				this.start = start;
				this.end = end;
			}
		}
	}
