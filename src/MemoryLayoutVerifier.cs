/*
 * Checks that registered value types have the expected sizes and explicit field offsets. A
 * verifier is built over an IPlatform that reports sizes and offsets. Verify then takes the
 * registry's type-to-size map, keeps it for field size lookups, and checks every type's total size
 * before walking each type's fields. Field offsets are read from [FieldOffset], sorted, compared
 * with the platform's offsets and scanned for overlaps, and fields that are not fixed buffers are
 * checked recursively. Each failure is thrown inside a check and collected as a message, so one
 * bad type does not stop the rest.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Quantum.Collections;
using Quantum.Core;

namespace Quantum {
  public partial class MemoryLayoutVerifier {
    /// <summary>
    /// Every size and offset the verifier compares against comes through here; when
    /// CanResolveEnumSize is false, enum sizes come from the underlying integer type instead of
    /// SizeOf.
    /// </summary>
    public interface IPlatform {
      bool CanResolveEnumSize { get; }
      int FieldOffset(FieldInfo field);
      int SizeOf(Type type);
    }
  }

  public partial class MemoryLayoutVerifier {

    /// <summary>
    /// Answers through Marshal, so sizes and offsets are those of the marshaled layout in the
    /// running process, and enums are always sized from their underlying type.
    /// </summary>
    public class DefaultPlatform : MemoryLayoutVerifier.IPlatform {
      public bool CanResolveEnumSize => false;
      public int FieldOffset(FieldInfo field) {
        return Marshal.OffsetOf(field.DeclaringType, field.Name).ToInt32();
      }

      public int SizeOf(Type type) {
        return Marshal.SizeOf(type);
      }
    }
  }

  public partial class MemoryLayoutVerifier {
    /// <summary>
    /// The layout facts FramePrinter reads field offsets from. A host running on a platform with
    /// another layout replaces it; the default reports the layout of the running process.
    /// </summary>
    public static MemoryLayoutVerifier.IPlatform Platform = new DefaultPlatform();
    /// <summary>
    /// The integer primitives accepted in verified types, mapped to their byte sizes; any other
    /// primitive, such as bool, char or float, is rejected.
    /// </summary>
    Dictionary<Type, int> _validPrimitives;
    /// <summary>
    /// Set by Verify and read by GetFieldSize, so field sizes can only be resolved during a Verify
    /// call.
    /// </summary>
    ReadOnlyDictionary<Type, int> _typeRegistryTypes;
    MemoryLayoutVerifier.IPlatform _platform;

    public MemoryLayoutVerifier(MemoryLayoutVerifier.IPlatform platform) {
      _platform = platform;
      Log.Debug("Verifying Memory Integrity Using: " + platform.GetType().Name);

      _validPrimitives = new Dictionary<Type, int>();
      _validPrimitives.Add(typeof(byte), sizeof(byte));
      _validPrimitives.Add(typeof(sbyte), sizeof(sbyte));

      _validPrimitives.Add(typeof(short), sizeof(short));
      _validPrimitives.Add(typeof(ushort), sizeof(ushort));

      _validPrimitives.Add(typeof(int), sizeof(int));
      _validPrimitives.Add(typeof(uint), sizeof(uint));

      _validPrimitives.Add(typeof(long), sizeof(long));
      _validPrimitives.Add(typeof(ulong), sizeof(ulong));

    }

    /// <summary>
    /// Returns one message per failed check, and an empty list when everything passes. All sizes
    /// are checked before any layout. A type whose layout check throws is abandoned at that point,
    /// including its remaining nested fields.
    /// </summary>
    public List<string> Verify(ReadOnlyDictionary<Type, int> types) {
      _typeRegistryTypes = types;
      var result = new List<string>();
      foreach (var kvp in types) {
        try {
          VerifyTypeSize(kvp.Key, kvp.Value);
        } catch (Exception e) {
          result.Add(e.Message);
        }
      }

      foreach (var kvp in types) {
        try {
          VerifyTypeLayout(kvp.Key);
        } catch (Exception e) {
          result.Add(e.Message);
        }
      }
      return result;
    }


    /// <summary>
    /// For an enum on a platform that cannot size enums, the underlying type's size is used, so an
    /// enum over ushort must be registered as 2. Other types compare SizeOf with the registered
    /// size.
    /// </summary>
    void VerifyTypeSize(Type type, int expected) {

      if (type.IsEnum && !_platform.CanResolveEnumSize) {
        var a = GetPrimitiveSize(type.GetEnumUnderlyingType());
        if (a != expected) {
          throw new Exception(string.Format("{0} (expected: {1}, actual: {2})", type.Name, expected, a));
        }
        return;
      }

      int size = _platform.SizeOf(type);
      if (size != expected) {
        throw new Exception(string.Format("{0} (expected: {1}, actual: {2})", type.Name, expected, size));
      }
    }

    void VerifyTypeLayout(Type type) {
      // Only value types pass; a class in the registry, or a class-typed field reached by
      // recursion, fails here.
      if (type.IsValueType == false) {
        throw new Exception(string.Format("{0} is not a value type", type));
      } 

      if (type.IsEnum) {
        return;
      }

      if (type.IsPrimitive) {
        if (_validPrimitives.ContainsKey(type) == false) {
          ThrowNonSupportedPrimitive(type);
        }
        return;
      }

      // Gathers every instance field, public or private, with its attribute offset, resolved size,
      // overlap value, fixed-buffer flag and platform offset. It then sorts them by attribute
      // offset so overlaps can be found by comparing neighbours. A field without [FieldOffset], or
      // one whose size cannot be resolved, throws here and ends this type's check.
      var fields = type.GetFields(BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance)
                       .Select(x => new FieldData(x, GetFieldOffset(x), GetFieldSize(x), GetFieldOverlap(x), IsFixedBuffer(x), _platform.FieldOffset(x)))
                       .OrderBy(x => x.OffsetAttribute)
                       .ToArray();
      {
        // check for explicit field offset overlaps

        int max = 0;
        for (int i = 0; i < fields.Length; ++i) {
          var f = fields[i];
          if (f.OffsetAttribute != f.OffsetPlatform) {
            throw new Exception(string.Format("{0} offset attribute ({1}) did not match platforms reported offset ({2})", f, f.OffsetAttribute, f.OffsetPlatform));
          }

          // max is the end of the furthest-reaching field so far. With A at 0 of size 4 and B at 4
          // of size 8, max becomes 12, so a field at 8 starts inside B. Such a field passes only
          // if it and the directly preceding field both carry [FieldOverlap] with the same value,
          // and a passing overlap leaves max unchanged.
          if (f.OffsetAttribute < max) {
            var prev = fields[i - 1];
            if (f.AllowFieldOverlap && prev.AllowFieldOverlap && f.FieldOverlap == prev.FieldOverlap) {
              continue;
            }
            throw new Exception(string.Format("{0} overlaps previous field {1} on type {2}", f, prev, type));
          }
          max = Math.Max(max, f.OffsetAttribute + f.Size);
        }
      }

      // check nested value types
      for (int i = 0; i < fields.Length; ++i) {
        if (fields[i].IsFixedBuffer) {
          // fixed buffer
          continue;
        }
        // Recursion stops at enums and primitives; a nested struct field is checked by the same
        // rules.
        VerifyTypeLayout(fields[i].Field.FieldType);
      }
    }

    /// <summary>
    /// Resolves sizes in a fixed order: integer primitives first. Next come generic wrapper types,
    /// sized as their registered non-generic counterpart, then the registry, then enums by
    /// underlying type. Last are fixed buffers, sized as length times element size, so 16 int
    /// elements give 64. A wrapper whose counterpart is not registered throws from the dictionary
    /// lookup.
    /// </summary>
    int GetFieldSize(FieldInfo field) {
      var type = field.FieldType;

      if (type.IsPrimitive) {
        return GetPrimitiveSize(type);
      }

      if (type.IsGenericType) {
        var genericType = type.GetGenericTypeDefinition();

        if (genericType == typeof(AssetRef<>)) {
          return _typeRegistryTypes[typeof(AssetRef)];
        }

        if (genericType == typeof(QListPtr<>) ||
            genericType == typeof(QDictionaryPtr<,>) ||
            genericType == typeof(QHashSetPtr<>)) {
          return _typeRegistryTypes[typeof(Quantum.Ptr)];
        }

        if (genericType == typeof(PhysicsCommon.UnsafeBuffer<>) ||
            genericType == typeof(PhysicsCommon.UnsafePointerBuffer<>)) {
          return _typeRegistryTypes[typeof(PhysicsCommon.UnsafeBuffer)];
        }
      }

      int size;
      if (_typeRegistryTypes.TryGetValue(type, out size)) {
        return size;
      }

      if (type.IsEnum) {
        return GetPrimitiveSize(type.GetEnumUnderlyingType());
      }

      var attributes = field.GetCustomAttributes(typeof(FixedBufferAttribute), false);

      if (attributes.Length == 1) {
        var attr = (FixedBufferAttribute)attributes[0];
        return attr.Length * GetPrimitiveSize(attr.ElementType);
      }

      throw new Exception(string.Format("{0} could not resolve size", type));
    }

    int GetPrimitiveSize(Type type) {
      int size;
      if (_validPrimitives.TryGetValue(type, out size)) {
        return size;
      }
      ThrowNonSupportedPrimitive(type);
      return Int32.MaxValue;
    }


    public static bool IsFixedBuffer(FieldInfo field) {
      return field.GetCustomAttributes(typeof(FixedBufferAttribute), false).Length == 1;
    }

    /// <summary>
    /// The named fields of the listed generic wrappers count as offset 0 without an attribute.
    /// Every other field needs exactly one [FieldOffset], or the thrown message names Type.Field.
    /// </summary>
    public static int GetFieldOffset(FieldInfo field) {
      if (field.DeclaringType?.IsGenericType == true) {
        if (field.Name == nameof(AssetRef.Id) &&
          field.DeclaringType.GetGenericTypeDefinition() == typeof(AssetRef<>)) {
          return 0;
        }
        if (field.Name == "Ptr") {
          var genericDef = field.DeclaringType.GetGenericTypeDefinition();
          if (genericDef == typeof(QListPtr<>) ||
              genericDef == typeof(QDictionaryPtr<,>) ||
              genericDef == typeof(QHashSetPtr<>)) {
            return 0;
          }
        }

        if (field.Name == "_buffer") {
          var genericDef = field.DeclaringType.GetGenericTypeDefinition();
          if (genericDef == typeof(PhysicsCommon.UnsafeBuffer<>)) {
            return 0;
          }
        }

        if (field.Name == "_buffer") {
          var genericDef = field.DeclaringType.GetGenericTypeDefinition();
          if (genericDef == typeof(PhysicsCommon.UnsafePointerBuffer<>)) {
            return 0;
          }
        }
      }


      var attributes = field.GetCustomAttributes(typeof(FieldOffsetAttribute), false);
      if (attributes.Length == 1) {
        return (attributes[0] as FieldOffsetAttribute).Value;
      }

      throw new Exception(field.DeclaringType.Name + "." + field.Name + " does not have [FieldOffset] attribute");
    }

    /// <summary>
    /// Null when the field has no [FieldOverlap]; VerifyTypeLayout allows overlap only between
    /// sorted neighbours with equal values.
    /// </summary>
    public static int? GetFieldOverlap(FieldInfo field) {
      var attributes = field.GetCustomAttributes(typeof(FieldOverlapAttribute), false);
      if (attributes.Length == 1) {
        return (attributes[0] as FieldOverlapAttribute).Offset;
      }
      return null;
    }

    static void ThrowNonSupportedPrimitive(Type type) {
      throw new Exception(string.Format("{0} is not a supported primitive type", type));
    }

    class FieldData {
      readonly int? _overlap;
      public readonly FieldInfo Field;
      public readonly int OffsetAttribute;
      public readonly int OffsetPlatform;
      public readonly int Size;
      public readonly bool IsFixedBuffer;

      /// <summary>
      /// Throws when no overlap value is set, so it is read only after AllowFieldOverlap is true.
      /// </summary>
      public int FieldOverlap => _overlap.Value;
      public bool AllowFieldOverlap => _overlap.HasValue;

      public FieldData(FieldInfo field, int offsetAttribute, int size, int? overlap, bool isFixed, int offsetPlatform) {
        Field = field;
        Size = size;
        OffsetAttribute = offsetAttribute;
        OffsetPlatform = offsetPlatform;
        IsFixedBuffer = isFixed;
        _overlap = overlap;
      }

      public override string ToString() {
        return Field.DeclaringType.Name + "." + Field.Name;
      }
    }
  }
}
