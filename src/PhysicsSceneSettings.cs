using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using UnityEngine;

namespace Quantum {
  using Photon.Deterministic;

  /// <summary>
  /// The layout is fixed byte by byte up to SIZE (288). Any field change must keep every later
  /// FieldOffset and SIZE consistent.
  /// </summary>
  [StructLayout(LayoutKind.Explicit)]
  public unsafe struct PhysicsSceneSettings {
    /// <summary>
    /// Flags set on the scene, backing property for AllowSleeping.
    /// </summary>
    [FieldOffset(0)]
    internal PhysicsSceneSettingsFlags _flags;

    [FieldOffset(1)]
    private PhysicsCommon.ConstraintsSolverType _solverType;

    /// <summary>
    /// Sets what physics engine implementation to use (C# or native)
    /// </summary>
    [FieldOffset(2)]
    public PhysicsCommon.PhysicsNativeLib PhysicsNativeLib;

    /// <summary>
    /// Occupies byte 3, so the bytes ahead of the ushort fields at offset 4 are all accounted for.
    /// </summary>
    [FieldOffset(3)]
    private byte _padding;

    [FieldOffset(4)]
    public ushort SolverIterations;

    [FieldOffset(6)]
    public ushort PositionSolverIterations;

    /// <summary>
    /// Mirrors the Layers offset of 8, so keep the two in step.
    /// </summary>
    private const int LAYER_START = 8;
    public const int LAYER_COUNT = 32;

    /// <summary>
    /// 32 Int32 entries take 128 bytes, offsets 8 through 135.
    /// </summary>
    [FieldOffset(8)]
    public fixed Int32 Layers[LAYER_COUNT];

    /// <summary>
    /// 8 + 32 * 4 = 136 is the first byte after Layers. Changing LAYER_COUNT shifts every FP and
    /// vector field after it.
    /// </summary>
    private const int FIRST_FP = 8 + LAYER_COUNT * 4;

    /// <summary>
    /// The collision penetration allowance.
    /// </summary>
    [FieldOffset(FIRST_FP)]
    public FP PenetrationAllowance;

    /// <summary>
    /// The collision penetration correction.
    /// </summary>
    [FieldOffset(FIRST_FP + 8)] 
    public FP PenetrationCorrection;

    /// <summary>
    /// Threshold at which the integration of linear velocity is suppressed (meters per second).
    /// </summary>
    [FieldOffset(FIRST_FP + 16)]
    public FP MinLinearIntegration;

    /// <summary>
    /// Threshold at which the integration of angular velocity is suppressed (radians per second).
    /// </summary>
    [FieldOffset(FIRST_FP + 24)] 
    public FP MinAngularIntegration;

    /// <summary>
    /// Minimum allowed inverse mass of contacting bodies when doing expensive type of collision resolution (typical values 2-32).
    /// </summary>
    [FieldOffset(FIRST_FP + 32)]
    public FP MinContactInverseMass;

    /// <summary>
    /// How much time does it take before a body is eligible to be put to sleep.
    /// </summary>
    [FieldOffset(FIRST_FP + 40)] 
    public FP SleepTimeSec;

    /// <summary>
    /// Linear motion threshold where under which a body is considered still.
    /// </summary>
    [FieldOffset(FIRST_FP + 48)]
    public FP LinearSleepTolerance;

    /// <summary>
    /// Angular motion threshold where under which a body is considered still.
    /// </summary>
    [FieldOffset(FIRST_FP + 56)]
    public FP AngularSleepToleranceInRad;

    /// <summary>
    /// Eight FP fields of 8 bytes each follow FIRST_FP, so 136 + 64 = 200.
    /// </summary>
    private const int FIRST_VECTOR = FIRST_FP + 64;

    /// <summary>
    /// World gravity.
    /// </summary>
    [FieldOffset(FIRST_VECTOR)] 
    public FPVector3 Gravity;

    /// <summary>
    /// Placed directly after Gravity. It must end at or before offset 248, where CCDSettings
    /// begins.
    /// </summary>
    [FieldOffset(FIRST_VECTOR + FPVector3.SIZE)]
    public GJKSettings GJKSettings;

    /// <summary>
    /// This offset is a literal rather than derived. If anything before it grows, update it and
    /// SIZE by hand.
    /// </summary>
    [FieldOffset(248)]
    public CCDSettings CCDSettings;

    /// <summary>
    /// With CCDSettings at 248, this leaves 40 bytes for it.
    /// </summary>
    public const int SIZE = 288;

    /// <summary>
    /// True if bodies are allowed to sleep. This increases performance.
    /// </summary>
    public Boolean AllowSleeping {
      // Each flag property tests one bit. The setter ORs the bit in or masks it out with its
      // complement, so other flags in _flags are left untouched.
      get => (_flags & PhysicsSceneSettingsFlags.AllowSleeping) ==  PhysicsSceneSettingsFlags.AllowSleeping;
      set {
        if (value) {
          _flags = _flags | PhysicsSceneSettingsFlags.AllowSleeping;
        } else {
          _flags = _flags & ~PhysicsSceneSettingsFlags.AllowSleeping;
        }
      }
    }

    /// <summary>
    /// Same pattern as AllowSleeping, backed by bit 1.
    /// </summary>
    public Boolean UseVerticalTransform {
      get => (_flags & PhysicsSceneSettingsFlags.UseVerticalTransform) ==  PhysicsSceneSettingsFlags.UseVerticalTransform;
      set {
        if (value) {
          _flags = _flags | PhysicsSceneSettingsFlags.UseVerticalTransform;
        } else {
          _flags = _flags & ~PhysicsSceneSettingsFlags.UseVerticalTransform;
        }
      }
    }

    /// <summary>
    /// Same pattern, backed by bit 2.
    /// </summary>
    public Boolean UseAngularVelocity {
      get => (_flags & PhysicsSceneSettingsFlags.UseAngularVelocity) ==  PhysicsSceneSettingsFlags.UseAngularVelocity;
      set {
        if (value) {
          _flags = _flags | PhysicsSceneSettingsFlags.UseAngularVelocity;
        } else {
          _flags = _flags & ~PhysicsSceneSettingsFlags.UseAngularVelocity;
        }
      }
    }

    /// <summary>
    /// Same pattern, backed by bit 3.
    /// </summary>
    public Boolean UseJoints {
      get => (_flags & PhysicsSceneSettingsFlags.UseJoints) ==  PhysicsSceneSettingsFlags.UseJoints;
      set {
        if (value) {
          _flags = _flags | PhysicsSceneSettingsFlags.UseJoints;
        } else {
          _flags = _flags & ~PhysicsSceneSettingsFlags.UseJoints;
        }
      }
    }

    public PhysicsCommon.ConstraintsSolverType SolverType {
      // we don't want this to be directly set to SolverIterations, as they could be used independently (eg. PGS with x iterations)
      get => _solverType;
      set => _solverType = value;
    }

    /// <summary>
    /// Static separate version of the <see cref="UseNativeTasks(DeterministicPlatformInfo)"/>. 
    /// </summary>
    /// <param name="physicsNativeLib">What type of physics implementation to use.</param>
    /// <param name="platformInfo">Platform information passed in.</param>
    /// <returns>True if support for offloading native code execution from generated C# code is available.</returns>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal static Boolean UseNativeTasks(PhysicsCommon.PhysicsNativeLib physicsNativeLib, DeterministicPlatformInfo platformInfo) {
      // Every branch returns false, so native tasks are never reported active for any library or
      // platform.
      switch (physicsNativeLib) {
        case PhysicsCommon.PhysicsNativeLib.Auto: {
          return false;
        }
        default: {
          return false;
        }
      }
    }

    /// <summary>
    /// Returns true if native execution tasks are supported and active.
    /// Based on the platform information passed in, which is fed from generated code on startup.
    /// </summary>
    /// <param name="platformInfo">The platform information, passed in from generated code.</param>
    /// <returns>True if we've activated support for offloading native code execution from generated C# code.</returns>
    internal Boolean UseNativeTasks(DeterministicPlatformInfo platformInfo) =>
      UseNativeTasks(PhysicsNativeLib, platformInfo);

    /// <summary>
    /// Settings that are stored on the <see cref="PhysicsSceneSettings"/>.
    /// </summary>
    [Flags]
    internal enum PhysicsSceneSettingsFlags : byte {
      /// <summary>
      /// True if bodies are allowed to sleep. This increases performance.
      /// </summary>
      AllowSleeping = 1 << 0,
      /// <summary>
      /// The enum is byte-backed and stored at offset 0, so at most eight flags fit.
      /// </summary>
      UseVerticalTransform = 1 << 1,
      UseAngularVelocity = 1 << 2,
      UseJoints = 1 << 3,
    }
  }
}
