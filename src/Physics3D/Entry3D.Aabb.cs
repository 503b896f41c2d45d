namespace Quantum.Physics3D {
  using Photon.Deterministic;

  internal unsafe partial struct Entry3D {
    /// <summary>
    /// Computes the AABB of the entry from its narrow data (which must be up to date). With a
    /// non-zero <paramref name="deltaTime"/> the AABB of a simulated body also covers the path its
    /// linear velocity takes over that time, for continuous collision detection.
    /// </summary>
    public static void ComputeAabb(Entry3D* entry, FP deltaTime) {
      ComputeEntryAabb(entry->Shape, &entry->Narrow, &entry->AABB);

      if (deltaTime.RawValue == 0 || entry->HasDynamicBody == false) {
        return;
      }

      var velocity = entry->Body3D->Velocity;
      var dx = (int)(velocity.X.RawValue * deltaTime.RawValue + (1L << (FRACTIONAL_BITS - 1)) >> FRACTIONAL_BITS);
      var dy = (int)(velocity.Y.RawValue * deltaTime.RawValue + (1L << (FRACTIONAL_BITS - 1)) >> FRACTIONAL_BITS);
      var dz = (int)(velocity.Z.RawValue * deltaTime.RawValue + (1L << (FRACTIONAL_BITS - 1)) >> FRACTIONAL_BITS);

      if (dx < 0) entry->AABB.MinX += dx; else entry->AABB.MaxX += dx;
      if (dy < 0) entry->AABB.MinY += dy; else entry->AABB.MaxY += dy;
      if (dz < 0) entry->AABB.MinZ += dz; else entry->AABB.MaxZ += dz;
    }
  }
}
