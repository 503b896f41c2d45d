/*
 * Declares the attributes that describe how struct fields are printed, and the descriptor classes
 * FramePrinter builds from them. GetReflectStructField and GetReflectStructCollection read the
 * PtrBuffer, Ptr, FixedArray and PrintIf attributes on fields. They turn them into
 * ReflectStructField, collection descriptor and PrintConditional objects, which are cached inside
 * ReflectStructType. The print walk then asks each field's ShouldPrint and dispatches on its
 * Collection descriptor.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Photon.Deterministic;
using Quantum.Core;
using Quantum.Collections;
using UnityEngine;

namespace Quantum {
  /// <summary>
  /// Provides a way to deeply print a full domain of the simulation from an FrameBase object.
  /// It will read all the collections and print all the values using reflection. The printed output
  /// can be used to verify and compare the simulation state between different peers running the same game.
  /// 
  /// Usage:
  /// <code>
  ///   var f = game.Frames.Current;
  ///   var inspector = new FramePrinter();
  ///   inspector.Reset(f);
  ///   inspector.AddFrameValues(FramePrinter.FrameDomain.Dynamic | FramePrinter.FrameDomain.Physics3D);
  ///   Debug.Log(inspector.ToString());
  ///   </code>
  ///   
  /// To only print a subset of the frame choose the Domain. Available subsets are:
  /// <code>
  ///   public enum FrameDomain {
  ///     Prototype = 1,
  ///     Core      = 2,
  ///     Dynamic   = 4,
  ///     Static    = 8,
  ///     Physics2D = 16,
  ///     Physics3D = 32,
  ///     NavMesh   = 64,
  ///     Allocator = 128,
  ///     All = Prototype | Core | Static | Dynamic | Physics2D | Physics3D | NavMesh | Allocator
  ///   }
  ///   </code>
  /// </summary>
  public partial class FramePrinter {
    /// <summary>
    /// Marked no longer functional. GetReflectStructField takes collection element types from the
    /// generic arguments of QListPtr, QHashSetPtr and QDictionaryPtr instead.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field, Inherited = false, AllowMultiple = false)]
    [Obsolete("No longer functional")]
    [LastSupportedVersion("3.0")]
    public class PtrQListAttribute : Attribute {
      public Type Type { get; }
      public PtrQListAttribute(Type type) {
        this.Type = type;
      }
    }

    [AttributeUsage(AttributeTargets.Field, Inherited = false, AllowMultiple = false)]
    [Obsolete("No longer functional")]
    [LastSupportedVersion("3.0")]
    public class PtrQHashSetAttribute : Attribute {
      public Type Type { get; }
      public PtrQHashSetAttribute(Type type) {
        this.Type = type;
      }
    }

    [AttributeUsage(AttributeTargets.Field, Inherited = false, AllowMultiple = false)]
    [Obsolete("No longer functional")]
    [LastSupportedVersion("3.0")]
    public class PtrQDictionaryAttribute : Attribute {
      public Type KeyType { get; }
      public Type ValueType { get; }
      public PtrQDictionaryAttribute(Type keyType, Type valueType) {
        this.KeyType = keyType;
        this.ValueType = valueType;
      }
    }

    /// <summary>
    /// Several of these may sit on one Ptr field, each describing one buffer in the same
    /// allocation. Order sets the chain position (lowest first), Label replaces the field name in
    /// the heading, and Capacity or CapacityFieldName sizes the gap before the next buffer.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field, Inherited = false, AllowMultiple = true)]
    public class PtrBufferAttribute : Attribute {
      public Type Type { get; }
      public string CountFieldName { get; }
      public int Count { get; }
      public string CapacityFieldName { get; set; }
      public int Capacity { get; set; }
      public string Label { get; set; }
      public int Order { get; set; }

      /// <summary>
      /// The count is read from the named sibling field at print time; Count is set to -1 to mark
      /// it unused.
      /// </summary>
      public PtrBufferAttribute(Type type, string countFieldName) {
        this.Type = type;
        this.CountFieldName = countFieldName;
        this.Count = -1;
      }

      /// <summary>
      /// Fixed element count; GetReflectStructCollection keeps it only when it is above zero.
      /// </summary>
      public PtrBufferAttribute(Type type, int fixedCount) {
        this.Type = type;
        this.CountFieldName = null;
        this.Count = fixedCount;
      }
    }

    /// <summary>
    /// Marks a Ptr field that points to exactly one struct of Type.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field, Inherited = false, AllowMultiple = false)]
    public class PtrAttribute : Attribute {
      public Type Type { get; }
      public PtrAttribute(Type type) {
        this.Type = type;
      }
    }

    /// <summary>
    /// An inline array of Length elements of Type, starting at the field's own offset.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field, Inherited = false, AllowMultiple = false)]
    public class FixedArrayAttribute : Attribute {
      public Type Type { get; }
      public int Length { get; }
      public FixedArrayAttribute(Type type, int length) {
        this.Type = type;
        this.Length = length;
      }
    }

    /// <summary>
    /// Hides a field unless the named sibling integer or enum field compares to Value as given. For
    /// example, Less with Value 3 prints when the field holds 2. Several attributes on one field
    /// must all pass.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field, Inherited = false, AllowMultiple = true)]
    public class PrintIfAttribute : Attribute {
      public enum CompareOperator { Equal, NotEqual, Less, LessOrEqual, GreaterOrEqual, Greater }
      public string Field { get; }
      public int Value { get; }
      public CompareOperator Compare { get; }
      public PrintIfAttribute(string fieldName, object value, CompareOperator compare = CompareOperator.Equal) {
        this.Field = fieldName;
        // Accepts any integer or enum constant, e.g. a Shape3DType or a long.
        this.Value = Convert.ToInt32(value);
        this.Compare = compare;
      }
    }

    /// <summary>
    /// Signature shared by PrimitivePrinter and CustomPrinter, so GetReflectStruct can bind either
    /// one to the same delegate type.
    /// </summary>
    public unsafe delegate void ReflectStructPrinter(string name, void* ptr, FramePrinter printer);

    public abstract class ReflectStructCollection { }

    /// <summary>
    /// One node in a chain of buffers sharing one Ptr. Count or CountField gives the number of
    /// elements printed, and Capacity or CapacityField gives the space before Next.
    /// </summary>
    public class ReflectStructBuffer : ReflectStructCollection {
      public Type Type;
      public ReflectStructField CountField;
      public int? Count = null;
      public bool IsSingle;
      public ReflectStructField CapacityField;
      public int? Capacity = null;
      public string Label;
      public ReflectStructBuffer Next;
    }

    public class ReflectStructList : ReflectStructCollection {
      public Type Type;
    }

    public class ReflectStructHashSet : ReflectStructCollection {
      public Type Type;
    }

    public class ReflectStructDictionary : ReflectStructCollection {
      public Type KeyType;
      public Type ValueType;
    }

    public class ReflectFixedArray : ReflectStructCollection {
      public Type Type;
      public int Length;
    }

    public class ReflectFixedBuffer : ReflectStructCollection {
      public Type Type;
      public int Length;
    }

    public class PrintConditional {
      public ReflectStructField Field;
      public int Value;
      public PrintIfAttribute.CompareOperator Compare;

      /// <summary>
      /// Reads the condition field from the same struct pointer as the field being printed and
      /// compares it with Value.
      /// </summary>
      public unsafe bool ShouldPrint(byte* ptr) {
        int fieldValue;
        try {
          fieldValue = FramePrinter.ReadPrimitiveFieldValue(ptr, Field);
        } catch {
          // it's always safer to always print the type if
          // condition field can't be accessed
          return true;
        }

        switch (Compare) {
          case PrintIfAttribute.CompareOperator.Equal: return fieldValue.Equals(Value);
          case PrintIfAttribute.CompareOperator.NotEqual: return !fieldValue.Equals(Value);
          case PrintIfAttribute.CompareOperator.Less: return fieldValue < Value;
          case PrintIfAttribute.CompareOperator.LessOrEqual: return fieldValue <= Value;
          case PrintIfAttribute.CompareOperator.GreaterOrEqual: return fieldValue >= Value;
          case PrintIfAttribute.CompareOperator.Greater: return fieldValue > Value;
        }

        // An operator value not listed above prints the field.
        return true;
      }
    }

    public class ReflectStructField {
      public int                 Offset;
      public Type                Type;
      public string              Name;
      public PrintConditional[]  PrintConditionals;
      public ReflectStructCollection Collection;

      /// <summary>
      /// Null PrintConditionals means the field always prints; otherwise the first failing
      /// condition hides it.
      /// </summary>
      public unsafe bool ShouldPrint(byte* ptr) {
        if (PrintConditionals == null) {
          return true;
        }

        foreach (var conditional in PrintConditionals) {
          if (!conditional.ShouldPrint(ptr)) {
            return false;
          }
        }

        return true;
      }
    }

    /// <summary>
    /// GetReflectStruct sets at most one of these: Printer for whole-value types, Fields for types
    /// walked field by field.
    /// </summary>
    public class ReflectStructType {
      public ReflectStructField[] Fields;
      public ReflectStructPrinter Printer;
    }

    /// <summary>
    /// Field list that AddObject walks for managed objects, with pointer-typed fields removed.
    /// </summary>
    private class ReflectObjectType {
      public FieldInfo[] Fields;
    }

    /// <summary>
    /// Implemented by value types that print themselves. GetReflectStruct finds it by interface
    /// name and calls Print through CustomPrinter.
    /// </summary>
    public interface IPrintable {
      void Print(string name, FramePrinter printer);
    }
  }
}
