/*
 * Holds a 256-bit mask as four Int64 words in a fixed buffer, compared and hashed word by word.
 */
using System;
using Photon.Deterministic;
using UnityEngine;

namespace Quantum {
  /// <summary>
  /// A 256-bit mask stored as four 64-bit values.
  /// </summary>
  [Serializable]
  public unsafe partial struct Mask256 : IEquatable<Mask256> {
    [SerializeField] fixed Int64 values[4];

    public Mask256(Int64 v0, Int64 v1, Int64 v2, Int64 v3) {
      values[0] = v0;
      values[1] = v1;
      values[2] = v2;
      values[3] = v3;
    }

    public Boolean Equals(Mask256 other) {
      return values[0] == other.values[0] && values[1] == other.values[1] && values[2] == other.values[2] && values[3] == other.values[3];
    }

    public override Int32 GetHashCode() {
      return HashCode.Combine(values[0], values[1], values[2], values[3]);
    }
    
    /// <summary>
    /// Keeps only word 0, so bits 64-255 are lost: new Mask256(1, 2, 0, 0) converts to 1.
    /// </summary>
    public static implicit operator Int64(Mask256 mask) {
      return mask.values[0];
    }

    /// <summary>
    /// Fills words 1-3 with zero, so a round trip through Int64 preserves just the low 64 bits.
    /// </summary>
    public static implicit operator Mask256(Int64 value) {
      return new Mask256(value, 0, 0, 0);
    }

    public override Boolean Equals(Object obj) {
      return obj is Mask256 mask && Equals(mask);
    }
  }
}
