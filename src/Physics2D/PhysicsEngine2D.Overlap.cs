namespace Quantum.Physics2D {
  using System;
  using System.Runtime.CompilerServices;

  public unsafe partial class PhysicsEngine2D {
    /// <summary>
    /// Releases a collection from <see cref="AllocatePersistentHitCollection"/>: first its hits
    /// buffer, then the collection itself.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    void FreePersistentHitCollection(HitCollection* collection) {
      Assert.Check(collection != null);
      collection->Free(_context.Allocator);
      _context.Allocator.Free(collection);
    }

    /// <summary>
    /// Computes detailed overlap information (normal, penetration and contact point) between the
    /// shape at the given transform and the collider of a hit, and adds it to hits.
    /// </summary>
    /// <returns>True if the shapes overlap.</returns>
    bool CheckOverlap(FrameThreadSafe frame, HitCollection* hits, Shape2D* shape, Transform2D* transform, Hit* hit) {
      return Scene2D.CheckOverlap(frame, _scene, hits, shape, transform, hit);
    }
  }
}
