namespace Quantum {
  using System;
  using System.Collections.Generic;

  /// <summary>
  /// Small helpers for managed arrays. Each returns a new array; null inputs give null.
  /// </summary>
  public static class ArrayUtils {
    /// <summary>
    /// Appends item by replacing array with a copy one element longer; a null array becomes a
    /// one-element array.
    /// </summary>
    public static void Add<T>(ref T[] array, T item) {
      if (array == null) {
        array = new T[] { item };
        return;
      }

      Array.Resize(ref array, array.Length + 1);
      array[array.Length - 1] = item;
    }

    /// <summary>
    /// Applies map to each element, in order, and returns the results as an array.
    /// </summary>
    public static TResult[] Map<T, TResult>(IList<T> list, Func<T, TResult> map) {
      if (list == null) {
        return null;
      }

      var result = new TResult[list.Count];
      for (var i = 0; i < result.Length; ++i) {
        result[i] = map(list[i]);
      }
      return result;
    }

    /// <summary>
    /// A shallow copy.
    /// </summary>
    public static T[] Clone<T>(T[] array) {
      if (array == null) {
        return null;
      }
      return (T[])array.Clone();
    }

    /// <summary>
    /// A copy of the first count elements.
    /// </summary>
    public static T[] Slice<T>(T[] array, int count) {
      if (array == null) {
        return null;
      }

      var result = new T[count];
      Array.Copy(array, 0, result, 0, count);
      return result;
    }
  }
}
