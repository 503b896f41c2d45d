/*
 * Declares two four-byte integer wrappers, for layer masks and layer values, that convert
 * implicitly to and from int. It also declares MailboxSet8, a one-byte-per-slot visited marker in
 * allocator memory that lets repeated searches skip entries already seen without clearing the
 * buffer each time.
 */
using Photon.Deterministic;

namespace Quantum {
  using System;
  using System.Runtime.CompilerServices;
  using System.Runtime.InteropServices;
  using Quantum.Core;
  using Physics3D;
  using Physics2D;


  /// <summary>
  /// Although LayerMask in the Unity API is a instance, this [Serializable] struct provides a way to 
  /// Serializable LayerMask in the Quantum Frame.
  /// You can assign and compare directly to Unions LayerMase and other System.Int32.
  /// </summary>
  [Serializable]
  [StructLayout(LayoutKind.Explicit)]
  public struct LayerMask {
    public const int SIZE = 4;
    [FieldOffset(0)] public int BitMask;

    public static implicit operator int(LayerMask mask) {
      return mask.BitMask;
    }

    public static implicit operator LayerMask(int mask) {
      LayerMask layer;
      layer.BitMask = mask;
      return layer;
    }

    /// <summary>
    /// For BitMask 1 this gives 17 * 31 + 1 = 528.
    /// </summary>
    public override int GetHashCode() {
      int hash = 17;
      hash = hash * 31 + BitMask.GetHashCode();
      return hash;
    }
  }

  [Serializable]
  [StructLayout(LayoutKind.Explicit)]
  public struct LayerValue {
    public const int SIZE = 4;
    [FieldOffset(0)]
    public int Layer;

    public static implicit operator int(LayerValue value) {
      return value.Layer;
    }

    public static implicit operator LayerValue(int value) {
      LayerValue layer;
      layer.Layer = value;
      return layer;
    }

    public override int GetHashCode() {
      int hash = 17;
      hash = hash * 31 + Layer.GetHashCode();
      return hash;
    }
  }

  /// <summary>
  /// Call StartSearch before each search: with the initial key 0, every cleared slot already
  /// matches, so ShouldCheck would return false. Changing the capacity frees and reallocates a
  /// zeroed buffer and leaves the key as it is.
  /// </summary>
  public class MailboxSet8 {
    private byte _key;
    private unsafe byte* _set;
    private int _capacity;

    public unsafe MailboxSet8(int capacity, Photon.Deterministic.Native.Allocator allocator) {
      _capacity = capacity;
      _set = (byte*)allocator.AllocAndClear(_capacity);
      _key = 0;
    }

    public unsafe void Dispose(Photon.Deterministic.Native.Allocator allocator) {
      if (_set != null) {
        var ptr = _set;
        _set = null;
        allocator.Free(ptr);
      }
    }

    public int Capacity => _capacity;

    public unsafe void SetCapacity(int capacity, Photon.Deterministic.Native.Allocator allocator) {
      if (_capacity != capacity) {
        if (_set != null) {
          allocator.Free(_set);
        }
        _capacity = capacity;
        _set = (byte*)allocator.AllocAndClear(_capacity);
      }
    }

    public unsafe void StartSearch() {
      // Each slot holds the key of the last search that visited it. After key 255 the buffer is
      // zeroed and counting restarts at 1, since 0 is the cleared value, which gives 255 searches
      // per clear.
      if (_key == 255) {
        Photon.Deterministic.Native.Utils.Clear(_set, _capacity);
        _key = 1;
      } else {
        ++_key;
      }
    }

    public bool AlreadyChecked(int index) {
      return !ShouldCheck(index);
    }

    public unsafe bool ShouldCheck(int index) {
      Assert.Check(index >= 0 && index < _capacity);

      // The first visit in the current search stamps the slot and returns true; repeat visits
      // return false.
      if (_set[index] != _key) {
        _set[index] = _key;
        return true;
      }
      return false;
    }
  }
}
