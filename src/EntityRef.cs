using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Quantum.Core;

namespace Quantum {
  /// <summary>
  /// A reference to a Quantum entity.
  /// Use this to save and update references to entities in a safe and efficient way.
  /// A valid ref (where <see cref="IsValid"/> is true) can point to a living or deleted entity.
  /// </summary>
  [StructLayout(LayoutKind.Explicit)]
  [DebuggerDisplay("{" + nameof(DebuggerDisplay) + ",nq}")]
  [DebuggerTypeProxy(typeof(DebuggerProxy))]
  public partial struct EntityRef : IEquatable<EntityRef>, ILogSource {
    /// <summary>
    /// Eight bytes: two 4-byte ints, which Raw covers as a single ulong.
    /// </summary>
    public const int SIZE = 8;
    
    /// <summary>
    /// The entity Index, this is the index of the entity in the entity container that contains it.
    /// </summary>
    [FieldOffset(0)]
    [FieldOverlap(0)]
    public int Index;
    
    /// <summary>
    /// The entity version.
    /// The 31st (sign) bit is set for active references.
    /// </summary>
    [FieldOffset(4)]
    public int Version;

    /// <summary>
    /// Raw overlays Index and Version, so equality and IsValid test both in one 64-bit compare.
    /// </summary>
    [FieldOffset(0)]
    [FieldOverlap(0)]
    internal ulong  Raw;

    /// <summary>
    /// Format to print Entity reference with
    /// </summary>
    private const string StringFormat         = "E.{0:00000}.{1:000}{2}";
    private const string VersionSeparator     = ".";
    private const string Prefix               = "E.";
    private const string ActiveSign           = "";
    private const string InactiveSign         = "-";

    /// <summary>
    /// Comparer for sorted lists etc.
    /// </summary>
    public static IEqualityComparer<EntityRef> Comparer {
      get {
        // Each access allocates a new comparer.
        return new IndexVersionEqualityComparer();
      }
    }
    
    /// <summary>
    /// A zeroed <see cref="EntityRef"/>.
    /// </summary>
    public static EntityRef None {
      get { return default; }
    }
    
    /// <summary>
    /// True if the <see cref="EntityRef"/> points to a living or destroyed entity.
    /// </summary>
    public Boolean IsValid {
      // Only the all-zero ref is invalid; a nonzero Index or Version counts, even with the active
      // bit clear.
      get { return Raw != 0; }
    }

    #region struct interface implementations

    /// <inheritdoc />
    public static bool operator          ==(EntityRef a, EntityRef b) { return a.Raw == b.Raw; }
    /// <inheritdoc />
    public static bool operator          !=(EntityRef a, EntityRef b) { return a.Raw != b.Raw; }

    /// <inheritdoc />
    public          bool Equals(EntityRef other) { return this.Raw == other.Raw; }
    /// <inheritdoc />
    public override bool Equals(object obj) {
      return obj is EntityRef && Equals((EntityRef)obj);
    }

    /// <inheritdoc />
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public override int GetHashCode() {
      unchecked {
        // Unchecked, so overflow wraps. Example: Index 2, Version 5 gives 5 + 2 * 59209 = 118423.
        return ((int)(uint)Version) + ((int)(uint)Index * 59209);
      }
    }

    /// <inheritdoc />
    public static unsafe void Print(void* ptr, FramePrinter printer) {
      EntityRef* data = (EntityRef*)ptr;
      printer.AddText("EntityRef[");
      data->PrintSimple(printer);
      printer.Add(" | ", data->Index, data->Version);
      printer.AddText("]");
    }

    /// <inheritdoc />
    public override string ToString() {
      // The sign bit is stripped from the number and shown as a suffix: Index 12 with the bit set
      // prints "E.00012.003", without it "E.00012.003-".
      return String.Format(StringFormat, Index, Version & Int32.MaxValue, (Version & Int32.MinValue) == Int32.MinValue ? ActiveSign : InactiveSign);
    } 
    
    /// <summary>
    /// Tries to parse an EntityRef from a string representation.
    /// </summary>
    public static bool TryParse(string str, out EntityRef result) {
      
      result = None;
      
      // Null or a bare "E." fails; at least one character must follow the prefix.
      if (!(str?.Length > Prefix.Length)) {
        return false;
      }
      
      if (!str.StartsWith(Prefix, StringComparison.Ordinal)) {
        return false;
      }

      var indexStart = Prefix.Length;
      // The first "." after the prefix splits index from version.
      var versionSeparatorIndex = str.IndexOf(VersionSeparator, indexStart);
      if (versionSeparatorIndex < 0) {
        return false;
      }

      var versionSign = Int32.MinValue;
      var versionEnd = str.Length;
      // A trailing "-" marks an inactive ref, so the sign bit stays clear; otherwise it is set,
      // mirroring ToString.
      if (str.EndsWith(InactiveSign, StringComparison.Ordinal)) {
        versionEnd = str.Length - 1;
        versionSign = 0;
      }

      // An empty index or version part makes TryParse fail, so "E..5" is rejected.
      if (Int32.TryParse(str.Substring(indexStart, versionSeparatorIndex - indexStart), out var i) &&
          Int32.TryParse(str.Substring(versionSeparatorIndex + 1, versionEnd - versionSeparatorIndex - 1), out var v)) {
        
        result = new EntityRef { Index = i, Version = v | versionSign };
        
        return true;
      }
      
      return false;
    }

    #endregion

    [DebuggerDisplay("{Name}")]
    private struct ComponentDisplay {
      /// <summary>
      /// RootHidden lists the component's fields directly under the entry labelled by Name.
      /// </summary>
      [DebuggerBrowsable(DebuggerBrowsableState.RootHidden)]
      private object Component;

      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      private string Name;

      public ComponentDisplay(object component, string name) {
        Component = component;
        Name      = name;
      }
    }

    /// <summary>
    /// Proxy for debugger to properly reflect components in Visual Studio.
    /// </summary>
    public class DebuggerProxy {
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      private EntityRef EntityRef;
      
      public DebuggerProxy(EntityRef entityRef) {
        EntityRef = entityRef;
      }

      /// <summary>
      /// Provides access to running frame to get actual entity components for debugging.
      /// </summary>
      public static Func< FrameBase > CurrentFrameGetter;
      
      /// <summary>
      /// Provides display names for entities in the debugger.
      /// </summary>
      public static Func<EntityRef, string> EntityNameProvider;

      [DebuggerBrowsable(DebuggerBrowsableState.RootHidden)]
      private unsafe List<ComponentDisplay> Components {
        get {
          if (EntityRef.IsValid) {
            var frame = CurrentFrameGetter?.Invoke();
            if (frame != null) {
              
              // Every registered component type id is probed; the entity's component set filters
              // out absent ones.
              var componentCount = ComponentTypeId.Type.Length;
              var components         = new List< ComponentDisplay >();
              
              var set = frame.GetComponentSet(EntityRef);

              for (Int32 i = 0; i < componentCount; i++) {
                if (set.IsSet(i) && frame.Unsafe.TryGetPointer(EntityRef, i, out void* ptr)) {
                  var type        = ComponentTypeId.GetComponentType(i);
                  // PtrToStructure copies the component into a new object, so the debugger shows a
                  // snapshot, not live memory.
                  var component = Marshal.PtrToStructure(new IntPtr(ptr), type);
                  components.Add(new ComponentDisplay(component, type.Name));
                }
              }
              
              return components;
            }
          }

          // Null when the ref is invalid or no current frame is available.
          return null;
        }
      }
    }
    

    /// <summary>
    /// A registered name provider replaces the default "E.index.version" text in the debugger.
    /// </summary>
    private string DebuggerDisplay => DebuggerProxy.EntityNameProvider != null ? DebuggerProxy.EntityNameProvider(this) : ToString();

    private sealed class IndexVersionEqualityComparer : IEqualityComparer<EntityRef> {
      
      /// <summary>
      /// Gives the same equality as Raw, but a different hash: Index 1, Version 2 yields 397 ^ 2 =
      /// 399.
      /// </summary>
      public bool Equals(EntityRef x, EntityRef y) {
        return x.Index == y.Index && x.Version == y.Version;
      }

      public int GetHashCode(EntityRef obj) {
        unchecked {
          return (obj.Index * 397) ^ obj.Version;
        }
      }
    }
  }
}
