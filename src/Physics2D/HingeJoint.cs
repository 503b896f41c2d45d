/*
 * Holds a hinge joint's anchors, connected entity, optional angle limits and optional motor in an
 * explicit 80-byte layout, and wraps it in a Joint tagged as a hinge; the constructor turns each
 * option on or off by which of its nullable arguments have values.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Photon.Deterministic;

namespace Quantum.Physics2D {

  [StructLayout(LayoutKind.Explicit)]
  public struct HingeJoint {
    /// <summary>
    /// FPVector2 fields take 16 bytes and FP fields 8, so this must equal the last offset, 72, plus
    /// 8.
    /// </summary>
    public const Int32 SIZE = 80;
    
    [FieldOffset(0)]  public FPVector2 Anchor;
    [FieldOffset(16)] public FPVector2 ConnectedAnchor;
    [FieldOffset(32)] public EntityRef ConnectedEntity;
    
    /// <summary>
    /// The flags are Int32 to keep the explicit layout; the properties read 1 as true and any other
    /// value as false.
    /// </summary>
    [FieldOffset(40)] internal Int32 _useAngleLimits;
    [FieldOffset(44)] internal Int32 _useMotor;
    
    [FieldOffset(48)] public FP LowerLimitRad;
    [FieldOffset(56)] public FP UpperLimitRad;

    [FieldOffset(64)] public FP MotorSpeed;
    [FieldOffset(72)] public FP MaxMotorTorque;
    
    public Boolean UseAngleLimits {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get => _useAngleLimits == 1;
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      set => _useAngleLimits = value ? 1 : 0;
    }
    
    public Boolean UseMotor {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get => _useMotor == 1;
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      set => _useMotor = value ? 1 : 0;
    }

    public HingeJoint(NullableFP lowerLimitRad, NullableFP upperLimitRad, NullableFP motorSpeed, NullableFP maxMotorTorque,
                      EntityRef connectedEntity, FPVector2 anchor, FPVector2 connectedAnchor) {
      Anchor          = anchor;
      ConnectedAnchor = connectedAnchor;
      ConnectedEntity = connectedEntity;
      
      // Limits are on if either bound is given, and a missing bound becomes FP.UseableMin or
      // FP.UseableMax. Example: lower null and upper 1.5 give the range UseableMin to 1.5.
      if (lowerLimitRad.HasValue || upperLimitRad.HasValue) {
        _useAngleLimits = 1;
        LowerLimitRad    = lowerLimitRad.ValueOrDefault (FP.UseableMin);
        UpperLimitRad    = upperLimitRad.ValueOrDefault (FP.UseableMax);
      } else {
        _useAngleLimits = 0;
        // Unused options are zeroed, so joints with the same settings hash the same.
        LowerLimitRad    = default;
        UpperLimitRad    = default;
      }
      
      // The motor is on if either value is given; a missing speed becomes zero and a missing
      // torque FP.UseableMax.
      if (motorSpeed.HasValue || maxMotorTorque.HasValue) {
        _useMotor = 1;
        MotorSpeed = motorSpeed.ValueOrDefault (default);
        MaxMotorTorque = maxMotorTorque.ValueOrDefault (FP.UseableMax);
      } else {
        _useMotor      = 0;
        MotorSpeed     = default;
        MaxMotorTorque = default;
      }
    }
    
    public static Joint CreateJoint(
      NullableFP lowerLimitRad, NullableFP upperLimitRad, NullableFP motorSpeed, NullableFP maxMotorTorque,
      EntityRef connectedEntity = default, FPVector2 anchor = default, FPVector2 connectedAnchor = default) {
      return new Joint {
        _type = JointType.HingeJoint,
        HingeJoint = new HingeJoint(lowerLimitRad, upperLimitRad, motorSpeed, maxMotorTorque, connectedEntity,
                                    anchor, connectedAnchor)
      };
    }
    
    public override int GetHashCode() {
      unchecked {
        // Folds every field in with multiply-by-31; unchecked lets the products wrap instead of
        // throwing even in a checked build.
        var hashCode = 17;
        hashCode = (hashCode * 31) + Anchor.GetHashCode();
        hashCode = (hashCode * 31) + ConnectedAnchor.GetHashCode();
        hashCode = (hashCode * 31) + ConnectedEntity.GetHashCode();
        hashCode = (hashCode * 31) + _useAngleLimits.GetHashCode();
        hashCode = (hashCode * 31) + _useMotor.GetHashCode();
        hashCode = (hashCode * 31) + LowerLimitRad.GetHashCode();
        hashCode = (hashCode * 31) + UpperLimitRad.GetHashCode();
        hashCode = (hashCode * 31) + MotorSpeed.GetHashCode();
        hashCode = (hashCode * 31) + MaxMotorTorque.GetHashCode();
        return hashCode;
      }
    }
  }
}
