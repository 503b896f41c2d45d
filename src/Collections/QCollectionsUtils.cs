/*
 * Supplies hash table sizes from a fixed ascending table, kept once as Int32 and once as UInt32
 * with the same values, and registers the byte sizes of the collection structs with a type
 * registry. Every lookup scans the table linearly, and asking for a size past the last entry
 * throws InvalidOperationException.
 */
namespace Quantum.Collections {
  using System;
  using Quantum.Allocator;

  public static class QCollectionsUtils {
    private static readonly Int32[] _primeTableInt  = { 3, 7, 17, 29, 53, 97, 193, 389, 769, 1543, 3079, 6151, 12289, 24593, 49157, 98317, 196613, 393241, 786433, 1572869, 3145739, 6291469, 12582917, 25165843, 50331653, 100663319, 201326611, 402653189, 805306457, 1610612741 };
    private static readonly UInt32[] _primeTableUInt = { 3, 7, 17, 29, 53, 97, 193, 389, 769, 1543, 3079, 6151, 12289, 24593, 49157, 98317, 196613, 393241, 786433, 1572869, 3145739, 6291469, 12582917, 25165843, 50331653, 100663319, 201326611, 402653189, 805306457, 1610612741 };

    /// <summary>
    /// Tests membership in the table, not primality, so any value that is not listed, such as 5,
    /// returns false.
    /// </summary>
    public static Boolean IsPrimeFromList(UInt32 value) {
      for (Int32 i = 0; i < _primeTableUInt.Length; ++i) {
        if (_primeTableUInt[i] == value) {
          return true;
        }
      }

      return false;
    }

    public static Boolean IsPrimeFromList(Int32 value) {
      for (Int32 i = 0; i < _primeTableInt.Length; ++i) {
        if (_primeTableInt[i] == value) {
          return true;
        }
      }

      return false;
    }

    /// <summary>
    /// Returns the first entry strictly greater than value; for example, 17 gives 29 and any
    /// negative value gives 3, while 1610612741 or more throws.
    /// </summary>
    public static Int32 GetNextPrime(this Int32 value) {
      for (Int32 i = 0; i < _primeTableInt.Length; ++i) {
        if (_primeTableInt[i] > value) {
          return _primeTableInt[i];
        }
      }

      throw new InvalidOperationException(String.Format("HashCollection can't get larger than {0}", _primeTableInt[_primeTableInt.Length - 1]));
    }

    /// <summary>
    /// Runs the same search over the UInt32 table, where no negative input exists, so 0 gives 3.
    /// </summary>
    public static UInt32 GetNextPrime(UInt32 value) {
      for (Int32 i = 0; i < _primeTableUInt.Length; ++i) {
        if (_primeTableUInt[i] > value) {
          return _primeTableUInt[i];
        }
      }

      throw new InvalidOperationException(String.Format("HashCollection can't get larger than {0}", _primeTableUInt[_primeTableUInt.Length - 1]));
    }

    /// <summary>
    /// Unlike GetNextPrime, an exact match is returned as is, so 17 gives 17 and 18 gives 29.
    /// </summary>
    public static Int32 GetNextPrimeGreaterThanOrEqual(Int32 value) {
      for (Int32 i = 0; i < _primeTableInt.Length; ++i) {
        if (_primeTableInt[i] >= value) {
          return _primeTableInt[i];
        }
      }

      throw new InvalidOperationException(String.Format("HashCollection can't get larger than {0}", _primeTableInt[_primeTableInt.Length - 1]));
    }

    public static UInt32 GetNextPrimeGreaterThanOrEqual(UInt32 value) {
      for (Int32 i = 0; i < _primeTableUInt.Length; ++i) {
        if (_primeTableUInt[i] >= value) {
          return _primeTableUInt[i];
        }
      }

      throw new InvalidOperationException(String.Format("HashCollection can't get larger than {0}", _primeTableUInt[_primeTableUInt.Length - 1]));
    }

    internal static void RegisterTypes(TypeRegistry typeRegistry) {
      typeRegistry.Register(typeof(PhysicsSceneSettings), PhysicsSceneSettings.SIZE);

      // Dynamic collections
      typeRegistry.Register(typeof(QListInternal), QListInternal.SIZE);
      typeRegistry.Register(typeof(QBuffer), QBuffer.SIZE);
      typeRegistry.Register(typeof(QDictionaryInternal), QDictionaryInternal.SIZE);
      typeRegistry.Register(typeof(QHashCollection), QHashCollection.SIZE);
      // The literal 12 for Entry matches the size asserted in
      // QDictionaryInternal.CalculateStrides.
      typeRegistry.Register(typeof(QHashCollection.Entry), 12);
      typeRegistry.Register(typeof(QHashCollection.EntryState), 4);
    }

    /// <summary>
    /// Reinterprets the bytes at ptr as a T and prints its ToString as one line, so ptr must point
    /// at a valid T.
    /// </summary>
    unsafe public static void PrintSimple<T>(void* ptr, FramePrinter printer) where T : unmanaged {
      var entry = (T*)ptr;
      var str   = (*entry).ToString();
      printer.AddLine(str);
    }
  }
}
