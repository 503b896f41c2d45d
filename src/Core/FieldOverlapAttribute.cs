namespace Quantum.Core {
  using System;

  /// <summary>
  /// Marks a field of an explicit-layout union that deliberately shares its memory with the other
  /// fields carrying the same offset; the memory layout check accepts such overlaps.
  /// </summary>
  [AttributeUsage(AttributeTargets.Field, AllowMultiple = false)]
  public sealed class FieldOverlapAttribute : Attribute {
    public int Offset { get; }

    public FieldOverlapAttribute(int offset) {
      Offset = offset;
    }
  }
}
