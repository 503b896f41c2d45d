namespace Quantum.Core {
  using System;
  using System.Diagnostics;

  /// <summary>
  /// Excludes a field from being used in prototype generation.
  /// </summary>
  [AttributeUsage(AttributeTargets.Class | AttributeTargets.Enum | AttributeTargets.Field | AttributeTargets.Struct, AllowMultiple = false)]
  public sealed class ExcludeFromPrototypeAttribute : Attribute {
  }

  [AttributeUsage(AttributeTargets.Field, AllowMultiple = false)]
  public sealed class FixedBufferDynamicLengthAttribute : Attribute {
    /// <summary>
    /// The backing fields are hidden from the debugger, so only the read-only properties appear
    /// when inspecting an attribute.
    /// </summary>
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    string _lengthSource;

    /// <summary>
    /// The length source is stored as given; the constructor neither checks it nor resolves it to a
    /// member.
    /// </summary>
    public FixedBufferDynamicLengthAttribute(string lengthSource) {
      _lengthSource = lengthSource;
    }

    public string LengthSource => _lengthSource;
  }

  /// <summary>
  /// Allows to redefine the FrameSerializer type hint for a singular value.
  /// </summary>
  [AttributeUsage(AttributeTargets.Class | AttributeTargets.Field | AttributeTargets.Struct)]
  public class ReplaceTypeHintAttribute : Attribute {
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    string _hint;
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    string _generator;

    /// <summary>
    /// Omitting the generator argument scopes the hint to "Unity", so a hint for another generator
    /// must name it explicitly.
    /// </summary>
    public ReplaceTypeHintAttribute(string hint, string generator = "Unity") {
      _hint = hint;
      _generator = generator;
    }

    public string Hint => _hint;
    public string Generator => _generator;
  }

  /// <summary>
  /// Automatically adds a RequireComponent attribute.
  /// </summary>
  [AttributeUsage(AttributeTargets.Class | AttributeTargets.Field | AttributeTargets.Struct)]
  public class RequireComponentAttribute : Attribute {
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    Type[] _types;

    /// <summary>
    /// With params, writing the attribute with no types gives an empty array rather than null; the
    /// array is kept as passed, not copied.
    /// </summary>
    public RequireComponentAttribute(params Type[] types) {
      _types = types;
    }

    public Type[] Types => _types;
  }

  /// <summary>
  /// Replaces a struct marked with this attribute by an union.
  /// Only thing guaranteed about the union semantics is that discriminator field is at offset 0.
  /// This means that there's no visual indicator of an error when modifying a field of a deriving struct that doesn't match the current memory layout.
  /// You can use UnionSerializer.GetDiscriminator for custom serialization but a general method will ensure that an exception is thrown if things overlap.
  /// </summary>
  [AttributeUsage(AttributeTargets.Struct)]
  public class UnionAttribute : Attribute {
  }

  /// <summary>
  /// For Managed Components preallocates the collection when a component is added.
  /// </summary>
  [AttributeUsage(AttributeTargets.Field)]
  public class AllocateOnComponentAddedAttribute : Attribute {
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    int _capacity;

    /// <summary>
    /// The capacity is stored unchecked, so zero or negative values reach the generator as written;
    /// the default is 8.
    /// </summary>
    public AllocateOnComponentAddedAttribute(int capacity = 8) {
      _capacity = capacity;
    }

    public int Capacity => _capacity;
  }

  /// <summary>
  /// For Managed Components frees the collection when a component is removed.
  /// </summary>
  [AttributeUsage(AttributeTargets.Field)]
  public class FreeOnComponentRemovedAttribute : Attribute {
  }

  /// <summary>
  /// For Unmanaged Components prevents the field to be cleared when a component is removed.
  /// By default all component fields are explicitly cleared to their default value.
  /// </summary>
  [AttributeUsage(AttributeTargets.Field)]
  public class DontClearOnComponentRemovedAttribute : Attribute {
  }

  /// <summary>
  /// Declare an array to be emitted as fixed qtn_array that supports == which copies the values.
  /// Pointer arithmetics can be used on the returned values. @note Adjust generator regions to access nested fixed arrays e.g. &f.Array1[0].Array2[0] as the snippet won't generate ==, += operators.
  /// </summary>
  [AttributeUsage(AttributeTargets.Field)]
  public class EmitFixedArrayAttribute : Attribute {
  }

  /// <summary>
  /// Marks a struct with additional struct names.
  /// @see UnionSerializer.GetDiscriminator
  /// </summary>
  [AttributeUsage(AttributeTargets.Struct, AllowMultiple = true)]
  public class DerivedStructAttribute : Attribute {
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    Type[] _types;

    /// <summary>
    /// AllowMultiple lets a struct carry several of these, each with its own type list, so every
    /// instance must be read.
    /// </summary>
    public DerivedStructAttribute(params Type[] types) {
      _types = types;
    }

    public Type[] Types => _types;
  }

  /// <summary>
  /// PtrSize needs to be provided to structs that can't be analyzed statically (e.g. contain class references).
  /// </summary>
  public class PtrSizeAttribute : Attribute {
    /// <summary>
    /// Each constructor sets only one of Size or Snippet, so the other keeps its default: 0 for
    /// Size, null for Snippet.
    /// </summary>
    public PtrSizeAttribute(int size) {
      Size = size;
    }
    public PtrSizeAttribute(string snippet) {
      Snippet = snippet;
    }

    public int Size { get; }
    public string Snippet { get; }
  }

  /// <summary>
  /// Remember permanently removed structs/enums.
  /// </summary>
  [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct)]
  public class FormerlyNamedAttribute : Attribute {
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    string _name;

    public FormerlyNamedAttribute(string name) {
      _name = name;
    }

    public string Name => _name;
  }

  /// <summary>
  /// Obsolete with no message and no error flag, so any use compiles with a warning only.
  /// </summary>
  [Obsolete]
  [AttributeUsage(AttributeTargets.Class)]
  public class OdinAssetAttribute : Attribute {
    public OdinAssetAttribute() {
    }
  }

  /// <summary>
  /// The version string passed to LastSupportedVersion is left as it stands.
  /// </summary>
  [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct)]
  [Obsolete("Use CodeGen(ForcePartialPrototype) in QTN")]
  [LastSupportedVersion("3.0-RC")]
  public class PartialPrototypeAttribute : Attribute {
    public PartialPrototypeAttribute() {
    }
  }
}
