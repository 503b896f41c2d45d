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
    
    /// <summary>
    /// Returns only the lowest 64-bit word, so bits 64 through 255 are dropped.
    /// </summary>
    public static implicit operator Int64(Mask256 mask) {
      return mask.values[0];
    }

    /// <summary>
    /// Fills only the lowest word and zeroes the other three. A round trip through Int64 therefore
    /// keeps only the low bits.
    /// </summary>
    public static implicit operator Mask256(Int64 value) {
      return new Mask256(value, 0, 0, 0);
    }

    public override Boolean Equals(Object obj) {
      return obj is Mask256 mask && Equals(mask);
    }
  }
}
