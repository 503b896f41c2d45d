/*
 * Turns a simulation frame into indented text so peers can compare state. Value-type data is read
 * straight from memory through a pointer plus per-field offsets, and managed objects are walked
 * with reflection. GetReflectStruct and GetReflectObject build a layout once per Type and cache
 * it: either a whole-value printer delegate, or a list of fields with their collection descriptors
 * and print conditions. AddPointerInternal and AddStructCollection walk that layout recursively
 * and follow heap Ptr handles through the frame set by Reset. The Line, Add and Scope methods
 * append to one shared StringBuilder, indenting two spaces per open scope; call Reset before
 * printing and read the result with ToString.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using Photon.Deterministic;
using Quantum.Core;
using Quantum.Collections;
using System;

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
    /// Nesting depth. Each ScopeBegin must be matched by a ScopeEnd, and AddPointerInternal opens
    /// and closes one scope around every struct it prints.
    /// </summary>
    private int _scope;
    /// <summary>
    /// Indent prefix rebuilt by UpdateScopeString. It is null after Reset, which
    /// StringBuilder.Append treats as nothing, so depth zero adds no indent.
    /// </summary>
    private string _scopeString;
    /// <summary>
    /// Frame whose heap resolves Ptr fields in AddStructCollection; it stays null until Reset is
    /// called.
    /// </summary>
    private FrameBase _frame;

    private readonly StringBuilder _sb;
    /// <summary>
    /// Open generic methods that GetReflectStruct closes over each struct type with
    /// MakeGenericMethod to build that type's printer delegate.
    /// </summary>
    private readonly MethodInfo _primitivePrinter;
    private readonly MethodInfo _customPrinter;
    /// <summary>
    /// Per-type caches, filled on first lookup and never cleared. A type's handling is therefore
    /// fixed by the value IsRawPrintEnabled had at that first lookup.
    /// </summary>
    private readonly Dictionary<Type, ReflectObjectType> _reflectObjectLookup;
    private readonly Dictionary<Type, ReflectStructType> _reflectStructLookup;
    /// <summary>
    /// Types matched by their simple Name, not their full name, that IsPrimitive treats as whole
    /// values even in raw mode.
    /// </summary>
    private readonly HashSet<string> _prettyPrintAlwaysTypes = new HashSet<string>(new [] { "EntityRef", "PlayerRef", "Button", "RNGSession" });
    /// <summary>
    /// Types printed as whole values only when raw mode is off. In raw mode, the ones not also in
    /// the always set are expanded field by field.
    /// </summary>
    private readonly HashSet<string> _prettyPrintTypes = new HashSet<string>(new [] { "FP", "FPVector2", "FPVector3", "FPQuaternion", "FPBounds2",
      "NullableFP", "NullableNonNegativeFP", "NullableFPVector2", "NullableFPVector3", "EntityRef", "PlayerRef", "Button", "RNGSession", "QBoolean" });

    /// <summary>
    /// Calls PrimitivePrinter for one concrete T, so that instantiation is referenced in compiled
    /// code. GetReflectStruct later builds the same instantiation at run time through
    /// MakeGenericMethod.
    /// </summary>
    public static unsafe void EnsurePrimitiveNotStripped<T>() where T : unmanaged {
      PrimitivePrinter<T>(null, null, null);
    }

    /// <summary>
    /// Covers every name in _prettyPrintTypes, plus the built-in primitives and a number of enum
    /// and AssetRef types that IsPrimitive also treats as whole values.
    /// </summary>
    public static void EnsureNotStripped() {
      EnsurePrimitiveNotStripped<bool>();
      EnsurePrimitiveNotStripped<QBoolean>();
      EnsurePrimitiveNotStripped<byte>();
      EnsurePrimitiveNotStripped<sbyte>();
      EnsurePrimitiveNotStripped<short>();
      EnsurePrimitiveNotStripped<ushort>();
      EnsurePrimitiveNotStripped<int>();
      EnsurePrimitiveNotStripped<uint>();
      EnsurePrimitiveNotStripped<long>();
      EnsurePrimitiveNotStripped<ulong>();
      EnsurePrimitiveNotStripped<nint>();
      EnsurePrimitiveNotStripped<nuint>();
      EnsurePrimitiveNotStripped<char>();
      EnsurePrimitiveNotStripped<double>();
      EnsurePrimitiveNotStripped<float>();
      EnsurePrimitiveNotStripped<FP>();
      EnsurePrimitiveNotStripped<FPVector2>();
      EnsurePrimitiveNotStripped<FPVector3>();
      EnsurePrimitiveNotStripped<FPQuaternion>();
      EnsurePrimitiveNotStripped<FPBounds2>();
      EnsurePrimitiveNotStripped<NullableFP>();
      EnsurePrimitiveNotStripped<NullableNonNegativeFP>();
      EnsurePrimitiveNotStripped<NullableFPVector2>();
      EnsurePrimitiveNotStripped<NullableFPVector3>();
      EnsurePrimitiveNotStripped<EntityRef>();
      EnsurePrimitiveNotStripped<PlayerRef>();
      EnsurePrimitiveNotStripped<Button>();
      EnsurePrimitiveNotStripped<RNGSession>();
      EnsurePrimitiveNotStripped<AssetRef>();
      EnsurePrimitiveNotStripped<Shape2DType>();
      EnsurePrimitiveNotStripped<Shape3DType>();
      EnsurePrimitiveNotStripped<Quantum.Physics2D.JointType>();
      EnsurePrimitiveNotStripped<Quantum.Physics3D.JointType3D>();
      EnsurePrimitiveNotStripped<EntityFlags>();
      EnsurePrimitiveNotStripped<PhysicsCommon.PhysicsBodyStatus>();
      EnsurePrimitiveNotStripped<QHashCollection.EntryState>();
      EnsurePrimitiveNotStripped<AssetRef<CharacterController2DConfig>>();
      EnsurePrimitiveNotStripped<AssetRef<CharacterController3DConfig>>();
      EnsurePrimitiveNotStripped<AssetRef<EntityPrototype>>();
      EnsurePrimitiveNotStripped<AssetRef<EntityView>>();
      EnsurePrimitiveNotStripped<AssetRef<Map>>();
      EnsurePrimitiveNotStripped<AssetRef<NavMesh>>();
      EnsurePrimitiveNotStripped<AssetRef<NavMeshAgentConfig>>();
      EnsurePrimitiveNotStripped<AssetRef<PhysicsMaterial>>();
      EnsurePrimitiveNotStripped<AssetRef<PolygonCollider>>();
      EnsurePrimitiveNotStripped<AssetRef<TerrainCollider>>();
    }

    public FrameBase Frame => _frame;

    /// <summary>
    /// When true, IsPrimitive stops treating FP, vector, nullable and QString types as whole
    /// values, so their raw fields are printed, and heap buffers also print their Ptr offset. Set
    /// it before a type is first printed, because layouts are cached.
    /// </summary>
    public bool IsRawPrintEnabled { get; set; }

    public FramePrinter() {
      // Capacity is reserved up front for a full-frame dump; Reset clears the text but keeps using
      // this builder.
      _sb = new StringBuilder(10 * 1024 * 1024);
      _reflectObjectLookup = new Dictionary<Type, ReflectObjectType>();
      _reflectStructLookup = new Dictionary<Type, ReflectStructType>();
      // Both printers are public static, so these name lookups with Static and Public binding
      // flags find them.
      _primitivePrinter = GetType().GetMethod(nameof(PrimitivePrinter), BindingFlags.Static | BindingFlags.Public);
      _customPrinter = GetType().GetMethod(nameof(CustomPrinter), BindingFlags.Static | BindingFlags.Public);

      Assert.Always(_primitivePrinter != null, _primitivePrinter);
    }

    /// <summary>
    /// Must run before printing: it binds the frame whose heap backs Ptr fields and discards
    /// earlier text and indent. The type caches survive, so one printer can be reused across
    /// frames.
    /// </summary>
    public void Reset(FrameBase frame) {
      _frame = frame;
      _sb.Clear();
      _scope = 0;
      _scopeString = null;
    }

    /// <summary>
    /// LineBegin, LineWrite and LineEnd build a single line in pieces. Only LineBegin adds the
    /// indent, LineWrite appends raw text with null shown as NULL, and LineEnd closes the line.
    /// </summary>
    public void LineBegin() {
      _sb.Append(_scopeString);
    }

    public void LineBegin(string text) {
      _sb.Append(_scopeString + text);
    }

    public void LineWrite(string text) {
      _sb.Append(text ?? "NULL");
    }

    public unsafe void LineWrite(char* c, int count) {
      _sb.Append(c, count);
    }

    public void LineWrite(object text) {
      LineWrite(text == null ? "NULL" : text.ToString());
    }

    public void LineEnd() {
      _sb.AppendLine();
    }

    /// <summary>
    /// Appends the text and then a line break, with no indent, to finish a line started by
    /// LineBegin.
    /// </summary>
    public void LineEnd(string text) {
      _sb.AppendLine(text);
    }

    /// <summary>
    /// Adds a blank line with no indent.
    /// </summary>
    public void AddLine() {
      _sb.AppendLine();
    }

    /// <summary>
    /// Adds a whole line at the current indent; a null line prints as NULL.
    /// </summary>
    public void AddLine(string line) {
      _sb.AppendLine(_scopeString + (line ?? "NULL"));
    }

    /// <summary>
    /// Same as AddLine(string), but copies count chars from raw memory.
    /// </summary>
    public unsafe void AddLine(char* c, int count) {
      _sb.Append(_scopeString);
      _sb.Append(c, count);
      _sb.AppendLine();
    }

    public void AddLine(object value) {
      AddLine(value == null ? "NULL" : value.ToString());
    }

    /// <summary>
    /// Formats with String.Format before indenting, e.g. AddLine("{0}: {1}", "x", 5) adds "x: 5" at
    /// the current depth.
    /// </summary>
    public void AddLine(string line, params object[] args) {
      AddLine(String.Format(line, args));
    }

    /// <summary>
    /// Appends text to the current line, without indentation or line break.
    /// </summary>
    public void AddText(string text) {
      _sb.Append(text ?? "NULL");
    }

    /// <summary>
    /// Appends each value to the current line, each one preceded by separator.
    /// </summary>
    public void Add(string separator, params object[] values) {
      // The separator also precedes the first value: separator ", " with values 1 and 2 appends ",
      // 1, 2".
      for (var i = 0; i < values.Length; ++i) {
        _sb.Append(separator);
        _sb.Append(values[i] == null ? "NULL" : values[i].ToString());
      }
    }

    /// <summary>
    /// Typed shortcut that forwards typeof(T), so the layout is looked up for the pointed-to type.
    /// </summary>
    public unsafe void AddPointer<T>(string name, T * ptr) where T : unmanaged {
      AddPointer(name, ptr, typeof(T));
    }

    /// <summary>
    /// Prints a "name:" heading, then the struct at ptr one level deeper.
    /// </summary>
    public unsafe void AddPointer(string name, void* ptr, Type type) {
      AddLine(name + ":");
      AddPointerInternal((byte*)ptr, type);
    }

    /// <summary>
    /// True when the type is printed field by field rather than through a whole-value printer.
    /// Calling it also builds and caches the type's layout.
    /// </summary>
    public bool IsComplexPointerType(Type type) {
      var info = GetReflectStruct(type);
      return info.Fields != null;
    }

    /// <summary>
    /// Recursive core. Each call indents one level, then either hands the whole value to the type's
    /// printer with an empty name or walks its fields. A nested struct without a printer gets a
    /// "name: " heading and recurses at ptr plus the field offset, so offsets add up along the
    /// path; a field with a printer prints on one line under its own name.
    /// </summary>
    private unsafe void AddPointerInternal(byte * ptr, Type type) {
      ScopeBegin();
      var rs = GetReflectStruct(type);
      if (rs.Printer != null) {
        rs.Printer("", ptr, this);
      } else {
        foreach (var rf in rs.Fields) {
          // PrintIf conditions read sibling fields of this same struct at ptr; a failing condition
          // hides the field entirely.
          if (rf.ShouldPrint(ptr) == false) continue;

          if (rf.Collection == null) {
            var rs2 = GetReflectStruct(rf.Type);
            if (rs2.Printer == null) {
              AddLine(rf.Name + ": ");
              AddPointerInternal(ptr + rf.Offset, rf.Type);
            }
            else {
              rs2.Printer(rf.Name, ptr + rf.Offset, this);
            }
          } else {
            // Collections get the parent struct pointer rather than the field address, because
            // buffer counts and capacities are read from sibling fields.
            AddStructCollection(ptr, rf);
          }
        }
      }
      ScopeEnd();
    }

    /// <summary>
    /// Reads the bytes at the field's offset as a Ptr. The assert limits this to Ptr and the three
    /// generic collection pointer types, which are all read the same way.
    /// </summary>
    private unsafe Ptr ResolvePtrField(byte* ptr, ReflectStructField rf)
    {
      Assert.Check(rf.Type == typeof(Ptr) || 
                   (rf.Type.IsGenericType && 
                    (rf.Type.GetGenericTypeDefinition() == typeof(QListPtr<>) ||
                     rf.Type.GetGenericTypeDefinition() == typeof(QHashSetPtr<>) ||
                     rf.Type.GetGenericTypeDefinition() == typeof(QDictionaryPtr<,>))));
      return *(Ptr*)(ptr + rf.Offset);
    }

    /// <summary>
    /// Widens a byte, sbyte, short, ushort, int or uint field, or an enum over one of them, to int.
    /// Any other type throws InvalidOperationException, which PrintConditional.ShouldPrint catches.
    /// </summary>
    private static unsafe int ReadPrimitiveFieldValue(byte* ptr, ReflectStructField rf) {
      var t = rf.Type.IsEnum ? rf.Type.GetEnumUnderlyingType() : rf.Type;
      if (t == typeof(byte)) {
        return ptr[rf.Offset];
      } else if (t == typeof(sbyte)) {
        return *(sbyte*)(ptr + rf.Offset);
      } else if (t == typeof(short)) {
        return *(short*)(ptr + rf.Offset);
      } else if (t == typeof(ushort)) {
        return *(ushort*)(ptr + rf.Offset);
      } else if (t == typeof(int)) {
        return *(int*)(ptr + rf.Offset);
      } else if (t == typeof(uint)) {
        return (int)*(uint*)(ptr + rf.Offset);
      } else {
        throw new InvalidOperationException();
      }
    }

    /// <summary>
    /// Prints one collection-typed field of the struct at p. Each branch below handles one
    /// descriptor kind chosen in GetReflectStructField, and only the branch matching rf.Collection
    /// runs.
    /// </summary>
    private unsafe void AddStructCollection(byte * p, ReflectStructField rf) {

      // One Ptr can hold several buffers laid out back to back. The chain follows Next in
      // ascending Order, and dataOffset tracks where the current buffer starts inside the
      // allocation.
      if (rf.Collection is ReflectStructBuffer rsb) {
        var ptr = ResolvePtrField(p, rf);
        int dataOffset = 0;
        for (var rfb = rsb; rfb != null; rfb = rfb.Next) { 
          // A null Ptr prints NULL for every buffer in the chain, and dataOffset is never
          // advanced.
          if (ptr == Ptr.Null) {
            AddLine((rfb.Label ?? rf.Name) + ": NULL");
          } else {
            AddLine((rfb.Label ?? rf.Name) + ": ");
            // Resolves through the frame given to Reset, so Reset must come first.
            byte* liveData = (byte*)this.Frame.Heap.Void(ptr) + dataOffset;

            if (IsRawPrintEnabled) {
              AddLine(string.Format("  [Ptr]: {0}", ptr.Offset));
            }

            // A fixed Count from the attribute takes precedence over the CountField value read
            // from the parent struct.
            var count = rfb.Count.HasValue ? rfb.Count.Value : ReadPrimitiveFieldValue(p, rfb.CountField);
            var size = MemoryLayoutVerifier.Platform.SizeOf(rfb.Type);

            var rs = GetReflectStruct(rfb.Type);
            if (rs.Printer == null) {
              // A single value from PtrAttribute prints directly under the heading; a buffer
              // prints each element as "[i]" at liveData + size * i.
              if (rfb.IsSingle) {
                AddPointerInternal(liveData, rfb.Type);
              } else {
                ScopeBegin();
                for (int i = 0; i < count; ++i) {
                  AddPointer(string.Format("[{0}]", i), liveData + size * i, rfb.Type);
                }
                ScopeEnd();
              }
            } else {
              if (rfb.IsSingle) {
                rs.Printer("", liveData, this);
              } else {
                ScopeBegin();
                for (int i = 0; i < count; ++i) {
                  rs.Printer(string.Format("[{0}]", i), liveData + size * i, this);
                }
                ScopeEnd();
              }
            }
            if (rfb.Next != null) {
              // The space reserved for this buffer decides where the next one starts: the fixed
              // Capacity, else the CapacityField value, else the element count. Example: a
              // capacity field of 4 with an 8-byte element moves the next buffer 32 bytes on, even
              // if only 2 elements are in use.
              var countInNext = rfb.Capacity ?? (rfb.CapacityField != null ? ReadPrimitiveFieldValue(p, rfb.CapacityField) : count);
              dataOffset += countInNext * size;
            }
          }
        }
      }

      if (rf.Collection is ReflectStructList rsl) {
        var ptr = ResolvePtrField(p, rf);
        if (ptr == Ptr.Null) {
          AddLine(rf.Name + ": NULL");
        } else {
          AddLine(rf.Name + ": ");
          // Lists, hash sets and dictionaries resolve the Ptr here and pass their element types to
          // the collection's own Print.
          QListInternal.Print(ptr, this, rsl.Type);
        }
      }

      if (rf.Collection is ReflectStructHashSet rshs) {
        var ptr = ResolvePtrField(p, rf);
        if (ptr == Ptr.Null) {
          AddLine(rf.Name + ": NULL");
        } else {
          AddLine(rf.Name + ": ");
          QHashCollection.Print(ptr, this, rshs.Type);
        }
      }

      if (rf.Collection is ReflectStructDictionary rsd) {
        var ptr = ResolvePtrField(p, rf);
        if (ptr == Ptr.Null) {
          AddLine(rf.Name + ": NULL");
        } else {
          AddLine(rf.Name + ": ");
          QDictionaryInternal.Print(ptr, this, rsd.KeyType, rsd.ValueType);
        }
      }

      // Fixed arrays and C# fixed buffers sit inline in the struct, so elements start at p plus
      // the field offset rather than on the heap; Length comes from the attribute.
      if (rf.Collection is ReflectFixedArray rfa) {
        AddLine(rf.Name + ": ");
        ScopeBegin();
        var liveData = p + rf.Offset;
        var size = MemoryLayoutVerifier.Platform.SizeOf(rfa.Type);
        var rs = GetReflectStruct(rfa.Type);
        if (rs.Printer == null) {
          for( int i = 0; i < rfa.Length; i++) {
            AddPointer(string.Format("[{0}]", i), liveData + (i * size), rfa.Type);
          }
        } else {
          for (int i = 0; i < rfa.Length; i++) {
            rs.Printer(string.Format("[{0}]", i), liveData + (i * size), this);
          }
        }
        ScopeEnd();
      }
      if (rf.Collection is ReflectFixedBuffer rfb2) {
        AddLine(rf.Name + ": ");
        ScopeBegin();
        var liveData = p + rf.Offset;
        var size = MemoryLayoutVerifier.Platform.SizeOf(rfb2.Type);
        var rs = GetReflectStruct(rfb2.Type);
        if (rs.Printer == null) {
          for (int i = 0; i < rfb2.Length; i++) {
            AddPointer(string.Format("[{0}]", i), liveData + (i * size), rfb2.Type);
          }
        } else {
          for (int i = 0; i < rfb2.Length; i++) {
            rs.Printer(string.Format("[{0}]", i), liveData + (i * size), this);
          }
        }
        ScopeEnd();
      }
    }

    /// <summary>
    /// Walks a managed object by reflection. A value whose type IsPrimitive accepts prints as
    /// "name: value" via ToString. Any other value gets a heading when name is not blank, then one
    /// line or subtree per instance field, excluding pointer fields. A field whose read throws
    /// prints as THREW EXCEPTION and the walk continues.
    /// </summary>
    public void AddObject(string name, object value) {
      var ro = GetReflectObject(value.GetType());
      if (ro == null) {
        AddLine(string.Format("{0}: {1}", name, value));
      } else {
        if (String.IsNullOrWhiteSpace(name) == false) {
          AddLine(name + ": ");
        }
        ScopeBegin();
        foreach (var field in ro.Fields) {
          try {
            AddObject(field.Name, field.GetValue(value));
          } catch (Exception) {
            AddLine(field.Name + ": THREW EXCEPTION");
          }
        }
        ScopeEnd();
      }
    }

    public void ScopeBegin() {
      _scope++;
      UpdateScopeString();
    }

    public void ScopeEnd() {
      _scope--;
      UpdateScopeString();
      // The check runs after the decrement, so an extra ScopeEnd fails the assert; a negative
      // depth gives an empty indent.
      Assert.Check(_scope >= 0);
    }

    public override string ToString() {
      return _sb.ToString();
    }

    private void UpdateScopeString() {
      if (_scope > 0) {
        // Two spaces per level, e.g. depth 3 gives six spaces.
        _scopeString = new string(' ', _scope * 2);
      } else {
        _scopeString = "";
      }
    }

    /// <summary>
    /// Copies the T at ptr and prints "name: " plus its ToString. With the empty name passed by
    /// AddPointerInternal, the line reads ": value".
    /// </summary>
    public static unsafe void PrimitivePrinter<T>(string name, void* ptr, FramePrinter printer) where T : unmanaged {
      var value = *(T*)ptr;
      printer.AddLine(name + ": " + value.ToString());
    }

    /// <summary>
    /// Copies the value at ptr and lets the type's IPrintable.Print write its own lines under name.
    /// </summary>
    public static unsafe void CustomPrinter<T>(string name, void* ptr, FramePrinter printer) where T : unmanaged, IPrintable {
      var value = *(T*)ptr;
      value.Print(name, printer);
    }

    /// <summary>
    /// Decides whether a type prints as one value via ToString instead of field by field.
    /// Primitives, enums and any type whose name starts with AssetRef always qualify. In raw mode
    /// only the always set is added. Otherwise the pretty set is added too, along with QString
    /// types that implement exactly one of the two QString interfaces.
    /// </summary>
    private bool IsPrimitive(Type t) {
      if (t.IsPrimitive) return true;
      if (t.IsEnum) return true;
      if (IsRawPrintEnabled == false) {
        if (_prettyPrintTypes.Contains(t.Name)) return true;
        if (t.Name.StartsWith("QString")) {
          if (t.FindInterfaces((type, _) => type == typeof(IQString) || type == typeof(IQStringUtf8), null).Length == 1) {
            return true;
          }
        }
      }
      else {
        if (_prettyPrintAlwaysTypes.Contains(t.Name)) return true;
      }
      if (t.Name.StartsWith("AssetRef")) return true;
      return false;
    }

    /// <summary>
    /// Returns null for primitive-like types, which tells AddObject to print them as a single
    /// value.
    /// </summary>
    private ReflectObjectType GetReflectObject(Type t) {
      if (IsPrimitive(t)) return null;

      if (_reflectObjectLookup.TryGetValue(t, out var info) == false) {
        info = new ReflectObjectType() {
          Fields = t.GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).Where(x => !x.FieldType.IsPointer).ToArray()
        };

        _reflectObjectLookup.Add(t, info);
      }

      return info;
    }

    /// <summary>
    /// Builds a layout once per value type. A type with an interface named IPrintable gets a
    /// CustomPrinter delegate; this is checked before the primitive test, so it wins even for
    /// primitive-like names. A primitive-like type gets a PrimitivePrinter delegate, and any other
    /// type gets one ReflectStructField per instance field. If making a delegate throws, the error
    /// is logged and the cached entry has neither Printer nor Fields.
    /// </summary>
    public ReflectStructType GetReflectStruct(Type t) {
      Assert.Check(t.IsPrimitive || t.IsEnum || t.IsValueType);

      if (_reflectStructLookup.TryGetValue(t, out var info) == false) {
        info = new ReflectStructType();
        if (t.GetInterface("IPrintable") != null) {
          try {
            info.Printer = (ReflectStructPrinter)Delegate.CreateDelegate(typeof(ReflectStructPrinter), _customPrinter.MakeGenericMethod(t));
          } catch (Exception exn) {
            Log.Exception(exn);
            Log.Error(t);
          }
        } else if (IsPrimitive(t)) {
          try {
            info.Printer = (ReflectStructPrinter)Delegate.CreateDelegate(typeof(ReflectStructPrinter), _primitivePrinter.MakeGenericMethod(t));
          } catch (Exception exn) {
            Log.Exception(exn);
            Log.Error(t);
          }
        } else {
          var fields = t.GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
          info.Fields = new ReflectStructField[fields.Length];
          for (int i = 0; i < fields.Length; ++i) {
            info.Fields[i] = GetReflectStructField(t, fields[i]);
          }
        }

        _reflectStructLookup.Add(t, info);
      }

      return info;
    }

    private ReflectStructField GetReflectStructField(Type type, FieldInfo field) {
      var rf = new ReflectStructField();
      rf.Type = field.FieldType;
      rf.Name = field.Name;
      // Byte offset of the field from the start of its struct; it is added to the struct pointer
      // when the field is read.
      rf.Offset = MemoryLayoutVerifier.Platform.FieldOffset(field);

      var innerType = field.FieldType;

      // Generic collection pointer types carry their element types as generic arguments, while a
      // plain Ptr takes its layout from PtrBuffer or Ptr attributes.
      if (rf.Type.IsGenericType) {
        var generaticTypeDefinitionType = rf.Type.GetGenericTypeDefinition();
        if (generaticTypeDefinitionType == typeof(QListPtr<>)) {
          rf.Collection = new ReflectStructList() {
            Type = innerType.GetGenericArguments()[0]
          };
        } else if (generaticTypeDefinitionType == typeof(QHashSetPtr<>)) {
          rf.Collection = new ReflectStructHashSet() {
            Type = innerType.GetGenericArguments()[0]
          };
        } else if (generaticTypeDefinitionType == typeof(QDictionaryPtr<,>)) {
          var args = innerType.GetGenericArguments();
          rf.Collection = new ReflectStructDictionary() {
            KeyType = args[0],
            ValueType = args[1]
          };
        }
      } else {
        if (rf.Type == typeof(Ptr)) {
          rf.Collection = GetReflectStructCollection(type, field);
        }
      }

      // Fields marked with FixedBufferAttribute get their descriptor from
      // GetReflectStructCollection, but only when no collection was found above.
      if (rf.Collection == null) {
        var attrBuffer = field.GetCustomAttributes(typeof(System.Runtime.CompilerServices.FixedBufferAttribute), false);
        if (attrBuffer.Length > 0) {
          rf.Collection = GetReflectStructCollection(type, field);
        }
      }

      // Each PrintIf names a sibling field of the same struct, and that field must exist; all
      // conditions must pass for the field to print.
      var attrConditions = field.GetCustomAttributes(typeof(PrintIfAttribute), false);
      if (attrConditions.Length > 0) {
        rf.PrintConditionals = new PrintConditional[attrConditions.Length];
        for (int i = 0; i < attrConditions.Length; ++i) {
          var attr = attrConditions[i] as PrintIfAttribute;
          rf.PrintConditionals[i] = new PrintConditional() {
            Field = GetReflectStructField(type, type.GetField(attr.Field, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)),
            Value = attr.Value,
            Compare = attr.Compare
          };
        }
      }

      return rf;
    }

    /// <summary>
    /// Picks the descriptor from the field's attributes in priority order: PtrBuffer chain, then
    /// Ptr, then FixedArray, then FixedBuffer. Returns null if none apply.
    /// </summary>
    private ReflectStructCollection GetReflectStructCollection(Type type, FieldInfo field) {
      var attrPtrBuffer = field.GetCustomAttributes(typeof(PtrBufferAttribute), false);
      if (attrPtrBuffer.Length >= 1) {
        if (attrPtrBuffer.Length > 1) {
          // Sorts by descending Order. Because each new node is prepended, the lowest Order ends
          // up at the head: Orders 0, 1 and 2 are visited as 2, 1, 0, which gives the chain 0,
          // then 1, then 2.
          Array.Sort(attrPtrBuffer, (a, b) => (b as PtrBufferAttribute).Order - (a as PtrBufferAttribute).Order);
        }

        ReflectStructBuffer rfc = null;

        foreach (var attr in attrPtrBuffer) {
          var attrPtrBuffer2 = attr as PtrBufferAttribute;

          rfc = new ReflectStructBuffer() {
            Next = rfc,
            Type = attrPtrBuffer2.Type,
            Label = attrPtrBuffer2.Label
          };

          if (attrPtrBuffer2.CountFieldName != null) {
            rfc.CountField = GetReflectStructField(type, type.GetField(attrPtrBuffer2.CountFieldName, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public));
          }

          // Count is copied only when positive. The count-field constructor's -1 therefore leaves
          // it null, and CountField is used instead.
          if (attrPtrBuffer2.Count > 0) {
            rfc.Count = attrPtrBuffer2.Count;
          }

          if (attrPtrBuffer2.CapacityFieldName != null) {
            rfc.CapacityField = GetReflectStructField(type, type.GetField(attrPtrBuffer2.CapacityFieldName, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public));
          }

          if (attrPtrBuffer2.Capacity > 0) {
            rfc.Capacity = attrPtrBuffer2.Capacity;
          }
        }

        Assert.Check(rfc != null);
        return rfc;
      }

      var attrPtr = field.GetCustomAttributes(typeof(PtrAttribute), false);
      if (attrPtr.Length == 1) {
        var attrPtr2 = attrPtr[0] as PtrAttribute;
        // A Ptr attribute becomes a one-element buffer flagged IsSingle, so it prints without an
        // index.
        var buffer = new ReflectStructBuffer();
        buffer.Type = attrPtr2.Type;
        buffer.IsSingle = true;
        buffer.Count = 1;
        return buffer;
      }

      var attrArray = field.GetCustomAttributes(typeof(FixedArrayAttribute), false);
      if (attrArray.Length == 1) {
        var attrFixedArray2 = attrArray[0] as FixedArrayAttribute;
        return new ReflectFixedArray() {
          Type = attrFixedArray2.Type,
          Length = attrFixedArray2.Length
        };
      }

      var attrBuffer = field.GetCustomAttributes(typeof(System.Runtime.CompilerServices.FixedBufferAttribute), false);
      if (attrBuffer.Length == 1) {
        var attrBuffer2 = attrBuffer[0] as System.Runtime.CompilerServices.FixedBufferAttribute;
        return new ReflectFixedBuffer() {
          Type = attrBuffer2.ElementType,
          Length = attrBuffer2.Length
        };
      }
      return null;
    }
  }
}
