namespace Quantum {
  using System;
  using Photon.Deterministic;

  /// <summary>
  /// Set operations of the region mask. Bit n of the mask stands for region n: block n / 64, bit
  /// n % 64. The layout and the ByteStream serializer are in NavMesh.Elements.cs.
  /// </summary>
  public unsafe partial struct NavMeshRegionMask {

    public NavMeshRegionMask(UInt64 block0, UInt64 block1) {
      this = default;
      _regions[0] = block0;
      _regions[1] = block1;
    }

    /// <summary>
    /// True when at least one region bit is set. A triangle or border without any region belongs
    /// to no toggleable region.
    /// </summary>
    public Boolean HasValidRegions {
      get {
        for (var i = 0; i < BLOCK_COUNT; ++i) {
          if (_regions[i] != 0) {
            return true;
          }
        }

        return false;
      }
    }

    /// <summary>
    /// Sets the bit of the region, e.g. region 70 sets bit 6 of the second block.
    /// </summary>
    public void Add(Int32 region) {
      Assert.Check(region >= 0 && region < MAX_REGIONS, "Region {0} is out of range [0, {1})", region, MAX_REGIONS);
      _regions[region / BITS_PER_BLOCK] |= 1UL << (region % BITS_PER_BLOCK);
    }

    /// <summary>
    /// The regions set in both masks: an agent walks only where its own mask and the frame mask
    /// both allow it.
    /// </summary>
    public static NavMeshRegionMask operator &(NavMeshRegionMask a, NavMeshRegionMask b) {
      var result = default(NavMeshRegionMask);
      for (var i = 0; i < BLOCK_COUNT; ++i) {
        result._regions[i] = a._regions[i] & b._regions[i];
      }

      return result;
    }

    /// <summary>
    /// True when every region of this mask is also set in other, so an empty mask is a subset of
    /// any mask. Used to skip triangles that lie in a region the query mask has switched off.
    /// </summary>
    public Boolean IsSubset(NavMeshRegionMask other) {
      for (var i = 0; i < BLOCK_COUNT; ++i) {
        if ((_regions[i] & other._regions[i]) != _regions[i]) {
          return false;
        }
      }

      return true;
    }

    public Boolean Equals(NavMeshRegionMask other) {
      for (var i = 0; i < BLOCK_COUNT; ++i) {
        if (_regions[i] != other._regions[i]) {
          return false;
        }
      }

      return true;
    }

    /// <summary>
    /// Built from the block values only, so equal masks hash alike on every peer.
    /// </summary>
    public override Int32 GetHashCode() {
      unchecked {
        var hashCode = 17;
        for (var i = 0; i < BLOCK_COUNT; ++i) {
          hashCode = hashCode * 31 + _regions[i].GetHashCode();
        }

        return hashCode;
      }
    }

    /// <summary>
    /// Frame serializer: the blocks in index order.
    /// </summary>
    public static void Serialize(void* ptr, FrameSerializer serializer) {
      var p = (NavMeshRegionMask*)ptr;
      for (var i = 0; i < BLOCK_COUNT; ++i) {
        serializer.Stream.Serialize(ref p->_regions[i]);
      }
    }
  }
}
