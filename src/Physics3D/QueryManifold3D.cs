namespace Quantum.Physics3D {
  using System;
  using System.Runtime.InteropServices;

  /// <summary>
  /// One broad-phase candidate of a query in a bucket. The candidates of a query in a bucket form
  /// a singly linked list through NextInBucket (indices into the bucket's QueryManifoldsBuffer,
  /// where index 0 is reserved and ends the list).
  /// </summary>
  [StructLayout(LayoutKind.Explicit, Size = QueryManifold3D.SIZE)]
  internal struct QueryManifold3D {
    public const Int32 SIZE = 12;

    /// <summary>
    /// Index of the candidate entry in the scene entries.
    /// </summary>
    [FieldOffset(0)] public Int32 Entry;
    [FieldOffset(4)] public Int32 NextInBucket;
    /// <summary>
    /// Index of the candidate triangle of the scene mesh when Entry is the mesh entry, otherwise -1.
    /// </summary>
    [FieldOffset(8)] public Int32 TriIndex;
  }
}
