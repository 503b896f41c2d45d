/*
 * Keeps an enum value atomically by storing its bits in a volatile int and reinterpreting them
 * with pointer casts. Reads use Volatile.Read, and every write or swap uses Interlocked, so each
 * operation sees a single whole value.
 */
namespace Quantum.Task {
  using System;
  using System.Threading;

  /// <summary>
  /// The unmanaged and Enum constraints are what allow the pointer reinterpretation between T and
  /// int.
  /// </summary>
  public struct AtomicEnum<T> where T : unmanaged, Enum {
    private volatile int _value;

    public unsafe AtomicEnum(T value) {
      _value = *(int*)&value;
      Volatile.Write(ref _value, *(int*)&value);
    }

    public unsafe T Value {
      get {
        var value = Volatile.Read(ref _value);
        return *(T*)&value;
      }
      // The setter uses Interlocked.Exchange and discards the previous value.
      set => Interlocked.Exchange(ref _value, *(int*)&value);
    }

    public unsafe T Exchange(T value) {
      var result = Interlocked.Exchange(ref _value, *(int*)&value);
      return *(T*)&result;
    }

    /// <summary>
    /// Returns the value held before the call; `value` is stored only if that previous value
    /// equalled `assumed`.
    /// </summary>
    public unsafe T CompareExchange(T value, T assumed) {
      var result = Interlocked.CompareExchange(
        ref _value,
        *(int*)&value,
        *(int*)&assumed);
      return *(T*)&result;
    }

    public unsafe bool TryCompareExchange(T value, T assumed) {
      var result = Interlocked.CompareExchange(
        ref _value,
        *(int*)&value,
        *(int*)&assumed);
      // The swap happened exactly when the previous value equals `assumed`.
      return result == *(int*)&assumed;
    }
  }
}
