/*
 * A 1096-byte explicit layout holding scratch state: an owned end-point sort buffer with its
 * capacity, radix and box pointers stored as Int64 addresses, eleven ActiveEntryList slots, and
 * single instances of an entry, transform, collider, collision manifold and simplex data.
 * EnsureTempEndPointsCapacity and Free are the only members that allocate or release memory, and
 * both touch only the end-point buffer. With capacity 0 and a null pointer, the first call with a
 * positive capacity allocates.
 */
using System;
using System.Runtime.InteropServices;
using Photon.Deterministic;
using Native = Photon.Deterministic.Native;

namespace Quantum.Physics2D {
	using static PhysicsCommon;
	
	[StructLayout(LayoutKind.Explicit)]
	unsafe struct Tls {
		public const Int32 SIZE = 1096;
		
		/// <summary>
		/// Traced: OFFSET_ADDR 8 plus three 8-byte addresses gives 32. The eleven 32-byte lists
		/// then put the entry data at 32 + 352 = 384.
		/// </summary>
		private const Int32 OFFSET_ENTRY_LISTS = OFFSET_ADDR + 3 * 8;
		private const Int32 OFFSET_ENTRY_DATA = OFFSET_ENTRY_LISTS + 11 * 32;
		private const Int32 OFFSET_TRANSFORM_DATA = 624;
		private const Int32 OFFSET_COLLIDER_DATA = 656;
		private const Int32 OFFSET_MANIFOLD_DATA = 744;
		/// <summary>
		/// This offset follows CollisionManifold2D.SIZE, so growing that struct moves the simplex
		/// data, which must end by 1032 or it overlaps SimplexPointers.
		/// </summary>
		private const Int32 OFFSET_SIMPLEX_DATA = OFFSET_MANIFOLD_DATA + CollisionManifold2D.SIZE;
		private const Int32 OFFSET_SIMPLEX_DATA_PTR = 1032;
		private const Int32 OFFSET_BOX_VERTICES = 1080;
		/// <summary>
		/// 1080 + 8 = 1088, and this 8-byte field ends at 1096, which is SIZE.
		/// </summary>
		private const Int32 OFFSET_BOX_NORMAL = OFFSET_BOX_VERTICES + 8;

		[FieldOffset(0)] private Int32 _endPointsSortTempCapacity;
		[FieldOffset(4)] private Int32 _padding;
		
		private const Int32 OFFSET_ADDR = 8;
		[FieldOffset(OFFSET_ADDR+0)]  private Int64 _endPointsSortTempAddr;
		[FieldOffset(OFFSET_ADDR+8)]  private Int64 _radixPrefAddr;
		[FieldOffset(OFFSET_ADDR+16)] private Int64 _radixCountAddr;
		
		/// <summary>
		/// Each of the eleven lists is placed 32 bytes after the previous one, so an
		/// ActiveEntryList must fit in 32 bytes.
		/// </summary>
		[FieldOffset(OFFSET_ENTRY_LISTS+0)]   public ActiveEntryList QueryAll;
		[FieldOffset(OFFSET_ENTRY_LISTS+1*32)]   public ActiveEntryList QueryDynamic;
		[FieldOffset(OFFSET_ENTRY_LISTS+2*32)]   public ActiveEntryList QueryKinematic;
		[FieldOffset(OFFSET_ENTRY_LISTS+3*32)]   public ActiveEntryList QueryKinematicTrigger;
		[FieldOffset(OFFSET_ENTRY_LISTS+4*32)]   public ActiveEntryList QueryStatic;
		[FieldOffset(OFFSET_ENTRY_LISTS+5*32)]   public ActiveEntryList QueryStaticTrigger;
		[FieldOffset(OFFSET_ENTRY_LISTS+6*32)]   public ActiveEntryList Dynamic;
		[FieldOffset(OFFSET_ENTRY_LISTS+7*32)]   public ActiveEntryList Kinematic;
		[FieldOffset(OFFSET_ENTRY_LISTS+8*32)]   public ActiveEntryList KinematicTrigger;
		[FieldOffset(OFFSET_ENTRY_LISTS+9*32)]   public ActiveEntryList Static;
		[FieldOffset(OFFSET_ENTRY_LISTS+10*32)]  public ActiveEntryList StaticTrigger;
		
		[FieldOffset(OFFSET_ENTRY_DATA)]  public Entry2D Entry;
		[FieldOffset(OFFSET_TRANSFORM_DATA)]  public Transform2D Transform;
		[FieldOffset(OFFSET_COLLIDER_DATA)]  public PhysicsCollider2D Collider;
		[FieldOffset(OFFSET_MANIFOLD_DATA)]  public CollisionManifold2D CollisionManifold;
		
		[FieldOffset(OFFSET_SIMPLEX_DATA)]  public Gjk2D.SimplexData2D SimplexData;
		[FieldOffset(OFFSET_SIMPLEX_DATA_PTR)]  public Gjk2D.SimplexDataPointers2D SimplexPointers;
		
		[FieldOffset(OFFSET_BOX_VERTICES)] private Int64 _boxVertices;
		[FieldOffset(OFFSET_BOX_NORMAL)] private Int64 _boxNormals;
		
		public Int32 EndPointsSortTempCapacity { [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)] get => _endPointsSortTempCapacity; }
		/// <summary>
		/// The pointer is kept as an Int64 and cast on access. Its setter is private, so only
		/// EnsureTempEndPointsCapacity and Free change it.
		/// </summary>
		public Radix.EndPoint* EndPointsSortTemp { [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)] get => (Radix.EndPoint*)_endPointsSortTempAddr; [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)] private set => _endPointsSortTempAddr = (Int64)value; }
		public FPVector2* BoxVertices { [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)] get => (FPVector2*)_boxVertices; [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)] set => _boxVertices = (Int64)value; }
		public FPVector2* BoxNormals { [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)] get => (FPVector2*)_boxNormals; [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)] set => _boxNormals = (Int64)value; }
		public Int32* RadixPref { [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)] get => (Int32*)_radixPrefAddr; [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)] set => _radixPrefAddr = (Int64)value; }
		public Int32* RadixCount { [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)] get => (Int32*)_radixCountAddr; [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)] set => _radixCountAddr = (Int64)value; }

		/// <summary>
		/// The buffer only grows. With capacity 100, a request for 64 does nothing, while a request
		/// for 200 frees the old block and allocates 200 cleared elements without copying the old
		/// contents.
		/// </summary>
		public void EnsureTempEndPointsCapacity(Native.Allocator allocator, Int32 capacity) {
			if (_endPointsSortTempCapacity < capacity) {
				if (EndPointsSortTemp != null) {
					allocator.Free(EndPointsSortTemp);
				}

				_endPointsSortTempCapacity = capacity;
				EndPointsSortTemp = (Radix.EndPoint*)allocator.AllocAndClear(sizeof(Radix.EndPoint) * capacity);
			}
		}

		/// <summary>
		/// Releases only the end-point buffer; the radix and box pointers are not freed here.
		/// Resetting the capacity to 0 makes the next EnsureTempEndPointsCapacity allocate again.
		/// </summary>
		public void Free(Native.Allocator allocator) {
			if (EndPointsSortTemp != null) {
				allocator.Free(EndPointsSortTemp);
				EndPointsSortTemp = null;
			}

			_endPointsSortTempCapacity = 0;
		}
	}
}
