namespace Quantum {
  /// <summary>
  /// Creates tuples with the element types inferred.
  /// </summary>
  public static class QTuple {
    public static QTuple<T0, T1, T2> Create<T0, T1, T2>(T0 item0, T1 item1, T2 item2) {
      return new QTuple<T0, T1, T2>(item0, item1, item2);
    }
  }

  /// <summary>
  /// A pair of values.
  /// </summary>
  public struct QTuple<T0, T1> {
    public T0 Item0;
    public T1 Item1;

    public QTuple(T0 item0, T1 item1) {
      Item0 = item0;
      Item1 = item1;
    }
  }

  /// <summary>
  /// A triple of values.
  /// </summary>
  public struct QTuple<T0, T1, T2> {
    public T0 Item0;
    public T1 Item1;
    public T2 Item2;

    public QTuple(T0 item0, T1 item1, T2 item2) {
      Item0 = item0;
      Item1 = item1;
      Item2 = item2;
    }
  }
}
