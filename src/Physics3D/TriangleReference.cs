// ReSharper disable once CheckNamespace

namespace Quantum.Physics3D
{
  using System.Runtime.InteropServices;
  using System.Runtime.CompilerServices;

  [StructLayout(LayoutKind.Explicit)]
  public struct TriangleReference : System.IEquatable<TriangleReference> {

    /// <summary>
    /// Matches the explicit layout: two 4-byte ints at offsets 0 and 4 give 8 bytes.
    /// </summary>
    public const int SIZE      = 8;
    public const int ALIGNMENT = 4;

    /// <summary>
    /// Holds the index plus one, so a default (all-zero) reference reads as invalid; constructing
    /// with index 0 stores 1.
    /// </summary>
    [FieldOffset(0)]
    private int _index;
    [FieldOffset(4)]
    private int _many;


    public int Index {
      // Undoes the offset; a default reference yields -1.
      get { return _index - 1; }
    }

    public bool IsValid {
      get { return _index > 0; }
    }

    public bool IsMany {
      get { return _many == 1; }
    }

    public TriangleReference(int index, bool isMany) {
      // An index of -1 stores 0, which IsValid then reports as invalid.
      _index = index + 1;
      _many   = isMany ? 1 : 0;
    }

    public bool Equals(TriangleReference other) {
      return _index == other._index && _many == other._many;
    }

    public override bool Equals(object obj) {
      return obj is TriangleReference && Equals((TriangleReference)obj);
    }

    public override int GetHashCode() {
      // Mixes the stored, offset index with the flag; Equals and both operators compare the same
      // two fields.
      return _index * 397 ^ _many;
    }


    public static bool operator ==(TriangleReference a, TriangleReference b) {
      return a._index == b._index && a._many == b._many;
    }

    public static bool operator !=(TriangleReference a, TriangleReference b) {
      return a._index != b._index || a._many != b._many;
    }
  }
}
