using System;
using Photon.Deterministic;
using Quantum.Core;
using Quantum.Physics2D;
namespace Quantum {
  using System.Runtime.InteropServices;
  /// <summary>
  /// Character controller 2D component.
  /// </summary>
  [StructLayout(LayoutKind.Explicit)]
  public unsafe partial struct CharacterController2D : IComponent {
    /// <summary>
    /// Component Size
    /// </summary>
    public const Int32 SIZE = 48;
    /// <summary>
    /// Explicit layout fixes the component at 48 bytes. Bools are stored as bytes and read as true
    /// only when equal to 1.
    /// </summary>
    [FieldOffset(0)]
    private Byte _grounded;
    [FieldOffset(1)]
    private Byte _jumped;
    [FieldOffset(2)]
    private Int16 _padding1;
    [FieldOffset(4)]
    private Int32 _padding2;
    [FieldOffset(8)]
    [FieldOverlap(8)]
    private Int64 _padding3;
    /// <summary>
    /// BroadPhaseQuery shares offset 8 with _padding3, so the 8-byte slot is fully defined.
    /// </summary>
    [FieldOffset(8)]
    [FieldOverlap(8)]
    public PhysicsQueryRef BroadPhaseQuery;
    [FieldOffset(16)]
    private AssetRef<CharacterController2DConfig> _config;
    [FieldOffset(24)]
    public FP MaxSpeed;
    [FieldOffset(32)]
    public FPVector2 Velocity;
    /// <summary>
    /// AssetRef of the character controller configuration.
    /// </summary>
    public AssetRef<CharacterController2DConfig> Config { get {
      return _config;
    } }
    /// <summary>
    /// Indicates if the character is on the ground.
    /// </summary>
    public Boolean Grounded { get {
      return _grounded == 1;
    } set {
      _grounded = value ? (Byte)1 : (Byte)0;
    } }
    /// <summary>
    /// Indicates if the character is jumping.
    /// </summary>
    public Boolean Jumped { get {
      return _jumped == 1;
    } set {
      _jumped = value ? (Byte)1 : (Byte)0;
    } }
    
    ///<summary>
    /// BroadPhaseQuery obsolete field. Use BroadPhaseQuery instead.
    ///</summary>
    [Obsolete("Use BroadPhaseQuery instead.")]
    public Int32 BroadPhaseQueryIndex {
      // Kept for compatibility; it only forwards the query's Index.
      [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
      get {
        return BroadPhaseQuery.Index;
      }
    }
  }
}
