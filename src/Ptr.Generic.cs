using System;
using System.Runtime.CompilerServices;

namespace Quantum {

  /// <summary>
  /// A pointer to data of type <typeparamref name="T"/>.
  /// </summary>
  public struct Ptr<T> : IEquatable<Ptr<T>> where T : unmanaged {
    /// <summary>
    /// The offset is untyped; T only tags the pointer and has no effect on equality or hashing.
    /// </summary>
    public Int32 Offset;

    public static Ptr<T> Null {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get => default;
    }

    public Boolean Equals(Ptr<T> other) {
      return Offset == other.Offset;
    }

    public override Boolean Equals(Object obj) {
      return (obj is Ptr<T> ptr) && Equals(ptr);
    }

    public override Int32 GetHashCode() {
      return Offset;
    }

    public override String ToString() {
      // Prints the offset plus the type name, for example <128:Transform2D>.
      return String.Format("<{0}:{1}>", Offset, typeof(T).Name);
    }

    /// <summary>
    /// Automatically converted to true if offset is different from 0.
    /// </summary>
    public static implicit operator Boolean(Ptr<T> a) {
      // Offset 0 means null, so Ptr<T>.Null converts to false.
      return a.Offset != 0;
    }

    public static Boolean operator ==(Ptr<T> a, Ptr<T> b) {
      return a.Offset == b.Offset;
    }

    public static Boolean operator !=(Ptr<T> a, Ptr<T> b) {
      return a.Offset != b.Offset;
    }
  }
}
