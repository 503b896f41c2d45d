/*
 * Helpers called while materializing prototypes. They fit prototype data into fixed-size targets
 * and resolve map entity links. Problems are reported through Log, tagged with the source
 * prototype, and a best-effort result is produced instead of throwing.
 */
namespace Quantum
{
  using System;
  using System.Collections.Generic;
  using System.Runtime.CompilerServices;
  using Quantum.Collections;

  public static class PrototypeValidator
  {
    /// <summary>
    /// Returns the smaller of actual and expected length, treating a null array as length 0, and
    /// warns on any mismatch. Example: length 5 with 3 expected warns and returns 3; length 2 warns
    /// and returns 2.
    /// </summary>
    public static int CheckLength(Array array, int expectedLength, in PrototypeMaterializationContext context)
    {
      var length   = array?.Length ?? 0;
      var min      = length > expectedLength ? expectedLength : length;

      if (length != expectedLength)
      {
        Log.Warn($"Length mismatch: {length} (expected: {expectedLength}), using: {min} ({context.EntityPrototypeRef})");
      }

      return min;
    }

    public static void ComponentOverwritten(EntityRef entity, ComponentPrototype componentPrototype, in PrototypeMaterializationContext context)
    {
      Log.Error($"Entity {entity} already had a component that {componentPrototype?.GetType()} materialized, data was overwritten ({context.EntityPrototypeRef})");
    }

    public static void UnknownUnionField(string field, in PrototypeMaterializationContext context)
    {
      Log.Error($"Unknown union field: {field}, union not materialized ({context.EntityPrototypeRef})");
    }

    /// <summary>
    /// An invalid link yields a default EntityRef without logging; a valid link that can't be found
    /// logs an error and keeps whatever TryGetEntityRef output.
    /// </summary>
    public static void FindMapEntity(MapEntityId link, in PrototypeMaterializationContext context, out EntityRef result)
    {
      if (link.IsValid == false)
      {
        result = default;
        return;
      }

      if (context.TryGetEntityRef(link, out result) == false)
      {
        Log.Error($"Map entity not found: {link} ({context.EntityPrototypeRef})");
      }
    }

    /// <summary>
    /// Returns the reference unchanged; it only asserts that a valid reference names component type
    /// T.
    /// </summary>
    public static unsafe ComponentPrototypeRef ConvertTypedPrototypeReference<T>(ComponentPrototypeRef prototypeRef, in PrototypeMaterializationContext context) where T : unmanaged, IComponent
    {
      Assert.Check(prototypeRef.IsValid == false ||
                   prototypeRef.ComponentType.Is<T>(),
                   $"Invalid component ref ({0})", context.EntityPrototypeRef);
      return prototypeRef;
    }

    /// <summary>
    /// Compares the string's character count with how many characters fit in maxByteLength bytes.
    /// When fewer fit, it logs and builds the value from only the fitting characters; a null string
    /// counts as 0 characters.
    /// </summary>
    public static void AssignQStringUtf8<T>(string str, int maxByteLength, in PrototypeMaterializationContext context, out T qstr) where T : unmanaged, IQStringUtf8
    {
      var input     = str?.Length ?? 0;
      var available = QStringUtf8.GetFittingCharacterCount(str, maxByteLength);

      if (available < input) {
        Log.Error($"UTF-8 string max size of {maxByteLength} B exceeded. String will be trimmed. ({context.EntityPrototypeRef})");
      }

      QStringUtf8.ConstructNoByteCountCheck(str, available, maxByteLength, out qstr);
    }

    /// <summary>
    /// Same flow as the UTF-8 variant, with the fit computed by QString.
    /// </summary>
    public static void AssignQString<T>(string str, int maxByteLength, in PrototypeMaterializationContext context, out T qstr) where T : unmanaged, IQString
    {
      var input = str?.Length ?? 0;
      var available = QString.GetFittingCharacterCount(str, maxByteLength);

      if (available < input)
      {
        Log.Error($"UTF-8 string max size of {maxByteLength} B exceeded. String will be trimmed. ({context.EntityPrototypeRef})");
      }

      QString.ConstructNoByteCountCheck(str, available, maxByteLength, out qstr);
    }

    /// <summary>
    /// A duplicate key is logged rather than thrown.
    /// </summary>
    public static void AddToDictionary<K, V>(QDictionary<K, V> dict, K key, V value, in PrototypeMaterializationContext context) where K : unmanaged, IEquatable<K> where V : unmanaged
    {
      if (dict.TryAdd(key, value) == false)
      {
        Log.Error($"Key already added: {key} ({context.EntityPrototypeRef})");
      }
    }
    
    /// <summary>
    /// Enum-keyed counterpart of the overload above, with the same duplicate handling.
    /// </summary>
    public static void AddToDictionary<K, V>(QEnumDictionary<K, V> dict, K key, V value, in PrototypeMaterializationContext context) where K : unmanaged, Enum where V : unmanaged
    {
      if (dict.TryAdd(key, value) == false)
      {
        Log.Error($"Key already added: {key} ({context.EntityPrototypeRef})");
      }
    }
  }
}
