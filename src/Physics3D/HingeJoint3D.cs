/*
 * Parameters of a hinge: anchors, connected entity, optional angle limits and an optional motor.
 * The constructor fills limits and motor from nullable inputs, then calls SetAxis. SetAxis reads
 * the entities' Transform3D components to store the axis in the joint's local space and in the
 * connected entity's space (or world space without one), and records a reference relative
 * rotation. Axis and reference rotation are kept as 32-bit raw values and rebuilt into FP types by
 * the Axis and RelativeRotationReference properties. CreateJoint wraps the struct in a Joint3D
 * tagged HingeJoint.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Photon.Deterministic;
using Quantum.Core;
using static Quantum.Physics3D.Joint3D;

namespace Quantum.Physics3D
{
  /// <summary>
  /// Hinge joint rotation only around one axis (like a door hinge).
  /// </summary>
  [StructLayout(LayoutKind.Explicit)]
  public unsafe struct HingeJoint3D
  {
    /// <summary>
    /// The 136 bytes add up as two 24-byte vectors (48), an 8-byte entity reference (56), two int
    /// flags (64), four FP values (96), two 12-byte raw axes (120) and a 16-byte raw quaternion
    /// (136). The FieldOffset values follow the same running sum.
    /// </summary>
    public const int SIZE = 8 + 128;

    [FieldOffset(0)]
    public FPVector3 Anchor;
    [FieldOffset(0 + FPVector3.SIZE)]
    public FPVector3 ConnectedAnchor;
    [FieldOffset(0 + FPVector3.SIZE * 2)]
    public EntityRef ConnectedEntity;
    /// <summary>
    /// Stored as int; the properties write 1 or 0 and treat only 1 as true.
    /// </summary>
    [FieldOffset(0 + FPVector3.SIZE * 2 + 8)]
    internal int _useAngleLimits;
    [FieldOffset(0 + FPVector3.SIZE * 2 + 8 + 4)]
    internal int _useMotor;
    [FieldOffset(0 + FPVector3.SIZE * 2 + 8 + 4 * 2)]
    public FP LowerLimitRad;
    [FieldOffset(0 + FPVector3.SIZE * 2 + 8 + 4 * 2 + 8)]
    public FP UpperLimitRad;
    [FieldOffset(0 + FPVector3.SIZE * 2 + 8 + 4 * 2 + 8 * 2)]
    public FP MotorSpeed;
    [FieldOffset(0 + FPVector3.SIZE * 2 + 8 + 4 * 2 + 8 * 3)]
    public FP MaxMotorTorque;
    [FieldOffset(0 + FPVector3.SIZE * 2 + 8 + 4 * 2 + 8 * 3 + 8)]
    internal FPVector3RawInt _jointAxisLocalRawInt;
    [FieldOffset(0 + FPVector3.SIZE * 2 + 8 + 4 * 2 + 8 * 3 + 8 + 4 * 3)]
    internal FPVector3RawInt _connectedAxisRawInt;
    [FieldOffset(0 + FPVector3.SIZE * 2 + 8 + 4 * 2 + 8 * 3 + 8 + 4 * 6)]
    internal FPQuaternionRawInt _relRotRefInv;

    public bool UseAngleLimits
    {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get { return _useAngleLimits == 1; }
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      set { _useAngleLimits = value ? 1 : 0; }
    }

    public bool UseMotor
    {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get { return _useMotor == 1; }
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      set { _useMotor = value ? 1 : 0; }
    }

    public FPVector3 Axis
    {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get
      {
        FPVector3 v = default;
        // Each stored 32-bit raw component is widened back into an FP raw value, with no scaling.
        v.X.RawValue = _jointAxisLocalRawInt.RawIntX;
        v.Y.RawValue = _jointAxisLocalRawInt.RawIntY;
        v.Z.RawValue = _jointAxisLocalRawInt.RawIntZ;
        return v;
      }
    }
    public FPQuaternion RelativeRotationReference
    {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get
      {
        FPQuaternion r = default;
        r.X.RawValue = _relRotRefInv.RawIntX;
        r.Y.RawValue = _relRotRefInv.RawIntY;
        r.Z.RawValue = _relRotRefInv.RawIntZ;
        r.W.RawValue = _relRotRefInv.RawIntW;

        // The field holds the inverse of the reference, so the getter inverts it back.
        return FPQuaternion.Inverse(r);
      }
      set
      {
        // The value is normalized before inverting, so reading it back gives the normalized
        // rotation, up to rounding, rather than the exact value assigned.
        FPQuaternion refInv = FPQuaternion.Normalize(value).Inverted;
        _relRotRefInv.RawIntX = (int)refInv.X.RawValue;
        _relRotRefInv.RawIntY = (int)refInv.Y.RawValue;
        _relRotRefInv.RawIntZ = (int)refInv.Z.RawValue;
        _relRotRefInv.RawIntW = (int)refInv.W.RawValue;
      }
    }

    public HingeJoint3D(FrameBase f,
                        EntityRef jointEntity,
                        FPVector3 axis, NullableFP lowerLimitRad, NullableFP upperLimitRad,
                        NullableFP motorSpeed, NullableFP maxMotorTorque,
                        EntityRef connectedEntity,
                        FPVector3 anchor, FPVector3 connectedAnchor)
    {
      Anchor = anchor;
      ConnectedAnchor = connectedAnchor;
      ConnectedEntity = connectedEntity;
      // Giving either limit enables both. A missing lower limit becomes FP.UseableMin and a
      // missing upper one FP.UseableMax, so an upper limit of 1 alone yields the range UseableMin
      // to 1.
      if (lowerLimitRad.HasValue || upperLimitRad.HasValue)
      {
        _useAngleLimits = 1;
        LowerLimitRad = lowerLimitRad.ValueOrDefault(FP.UseableMin);
        UpperLimitRad = upperLimitRad.ValueOrDefault(FP.UseableMax);
      }
      else
      {
        _useAngleLimits = 0;
        LowerLimitRad = default;
        UpperLimitRad = default;
      }

      // Either motor value enables the motor. A missing speed becomes zero and a missing torque
      // FP.UseableMax.
      if (motorSpeed.HasValue || maxMotorTorque.HasValue)
      {
        _useMotor = 1;
        MotorSpeed = motorSpeed.ValueOrDefault(default);
        MaxMotorTorque = maxMotorTorque.ValueOrDefault(FP.UseableMax);
      }
      else
      {
        _useMotor = 0;
        MotorSpeed = default;
        MaxMotorTorque = default;
      }

      // A struct constructor must assign every field before calling an instance method such as
      // SetAxis. SetAxis then overwrites these with resetRelRotRef set to true.
      _jointAxisLocalRawInt = default;
      _connectedAxisRawInt = default;
      _relRotRefInv = default;
      SetAxis(f, jointEntity, axis, true);
    }

    public static Joint3D CreateJoint(FrameBase frame,
                                      EntityRef entityA,
                                      FPVector3 axis, NullableFP lowerAngle, NullableFP upperAngle,
                                      NullableFP motorSpeed, NullableFP maxMotorTorque,
                                      EntityRef entityB = default,
                                      FPVector3 localAnchorA = default, FPVector3 localAnchorB = default)
    {
      return new Joint3D
      {
        _type = JointType3D.HingeJoint,
        HingeJoint = new HingeJoint3D(frame, entityA, axis,
                                      lowerAngle, upperAngle,
                                      motorSpeed, maxMotorTorque,
                                      entityB, localAnchorA, localAnchorB)
      };
    }

    /// <summary>
    /// The normalized axis is stored in joint-local space, then rotated into world space by the
    /// joint entity's transform and, if the connected entity has a Transform3D, on into that
    /// entity's local space; that result becomes the connected axis. The reference is the connected
    /// rotation times the inverse joint rotation, or only the inverse joint rotation without a
    /// connected transform, and is written only when resetRelRotRef is true.
    /// </summary>
    public void SetAxis(FrameBase f, EntityRef jointEntity, FPVector3 axis, bool resetRelRotRef = false)
    {
      FP mag;
      axis = FPVector3.Normalize(axis, out mag);
      // A zero-length axis cannot be normalized, so FPVector3.Right is used instead.
      if (mag.RawValue == 0)
        axis = FPVector3.Right;
      _jointAxisLocalRawInt.RawIntX = (int)axis.X.RawValue;
      _jointAxisLocalRawInt.RawIntY = (int)axis.Y.RawValue;
      _jointAxisLocalRawInt.RawIntZ = (int)axis.Z.RawValue;
      if (f.Unsafe.TryGetPointer(jointEntity, out Transform3D* jointTransform))
      {
        FPQuaternion refInv = jointTransform->Rotation.Inverted;
        //- calculate world up axis for initial pose
        axis = jointTransform->TransformDirection(axis);
        if (f.Unsafe.TryGetPointer(ConnectedEntity, out Transform3D* connectedTransform))
        {
          axis = connectedTransform->InverseTransformDirection(axis);
          //- calculate relative Rotation
          refInv = (connectedTransform->Rotation * refInv).Normalized;
        }
        if (resetRelRotRef)
        {
          RelativeRotationReference = refInv;
        }
      }
      else
      {
        // If execution continues past this check, the connected axis is the local axis and the
        // reference rotation is left unchanged.
        Assert.Check(false, "Joint Entity {0} must have a Transform3D component.", jointEntity);
      }
      // Renormalized so the stored connected axis is unit length after the fixed-point transforms.
      axis = axis.Normalized;
      _connectedAxisRawInt.RawIntX = (int)axis.X.RawValue;
      _connectedAxisRawInt.RawIntY = (int)axis.Y.RawValue;
      _connectedAxisRawInt.RawIntZ = (int)axis.Z.RawValue;
    }

    public override int GetHashCode()
    {
      // Combines every field, raw ints included, as hash * 31 + field starting from 17; unchecked
      // lets the multiplication wrap instead of throwing.
      unchecked
      {
        var hashCode = 17;
        hashCode = hashCode * 31 + Anchor.GetHashCode();
        hashCode = hashCode * 31 + ConnectedAnchor.GetHashCode();
        hashCode = hashCode * 31 + ConnectedEntity.GetHashCode();
        hashCode = hashCode * 31 + _useAngleLimits.GetHashCode();
        hashCode = hashCode * 31 + _useMotor.GetHashCode();
        hashCode = hashCode * 31 + LowerLimitRad.GetHashCode();
        hashCode = hashCode * 31 + UpperLimitRad.GetHashCode();
        hashCode = hashCode * 31 + MotorSpeed.GetHashCode();
        hashCode = hashCode * 31 + MaxMotorTorque.GetHashCode();
        hashCode = hashCode * 31 + _jointAxisLocalRawInt.GetHashCode();
        hashCode = hashCode * 31 + _connectedAxisRawInt.GetHashCode();
        hashCode = hashCode * 31 + _relRotRefInv.GetHashCode();
        return hashCode;
      }
    }
  }
}
