namespace Quantum {
  using System;
  using System.Text;
  using Photon.Deterministic;

  /// <summary>
  /// Runtime checks of the simulation. A failed check throws an <see cref="AssertException"/> whose
  /// message is built from the extra arguments: when the first one is a string and more follow, it
  /// is a <see cref="string.Format(string, object[])"/> format for them; otherwise all of them are
  /// joined with ", ". Nothing is formatted while the condition holds.
  /// <para>Check and Always behave the same; Check marks the checks that guard internal invariants,
  /// Always the ones that guard user input.</para>
  /// </summary>
  public static class Assert {
    public static void Check(bool condition) {
      if (!condition) {
        Fail();
      }
    }

    public static void Check<T0>(bool condition, T0 arg0) {
      if (!condition) {
        Throw(BuildMessage(arg0, Array.Empty<object>()));
      }
    }

    public static void Check<T0, T1>(bool condition, T0 arg0, T1 arg1) {
      if (!condition) {
        Throw(BuildMessage(arg0, new object[] { arg1 }));
      }
    }

    public static void Check<T0, T1, T2>(bool condition, T0 arg0, T1 arg1, T2 arg2) {
      if (!condition) {
        Throw(BuildMessage(arg0, new object[] { arg1, arg2 }));
      }
    }

    public static void Check<T0, T1, T2, T3>(bool condition, T0 arg0, T1 arg1, T2 arg2, T3 arg3) {
      if (!condition) {
        Throw(BuildMessage(arg0, new object[] { arg1, arg2, arg3 }));
      }
    }

    public static void Always<T0>(bool condition, T0 arg0) {
      if (!condition) {
        Throw(BuildMessage(arg0, Array.Empty<object>()));
      }
    }

    public static void Always<T0, T1>(bool condition, T0 arg0, T1 arg1) {
      if (!condition) {
        Throw(BuildMessage(arg0, new object[] { arg1 }));
      }
    }

    public static void Always<T0, T1, T2>(bool condition, T0 arg0, T1 arg1, T2 arg2) {
      if (!condition) {
        Throw(BuildMessage(arg0, new object[] { arg1, arg2 }));
      }
    }

    public static void Always<T0, T1, T2, T3>(bool condition, T0 arg0, T1 arg1, T2 arg2, T3 arg3) {
      if (!condition) {
        Throw(BuildMessage(arg0, new object[] { arg1, arg2, arg3 }));
      }
    }

    public static void Fail() {
      Throw("Assertion failed");
    }

    public static void Fail(string message) {
      Throw(message ?? "Assertion failed");
    }

    static void Throw(string message) {
      throw new AssertException(message);
    }

    /// <summary>
    /// A string followed by more arguments is a format; a format that does not match its
    /// arguments falls back to joining, so a broken message never hides the failed check.
    /// </summary>
    static string BuildMessage(object first, object[] rest) {
      if (first is string format && rest.Length > 0) {
        try {
          return string.Format(format, rest);
        } catch (FormatException) {
        }
      }

      var sb = new StringBuilder();
      sb.Append(first?.ToString() ?? "null");
      for (var i = 0; i < rest.Length; ++i) {
        sb.Append(", ");
        sb.Append(rest[i]?.ToString() ?? "null");
      }
      return sb.ToString();
    }
  }
}
