using System;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace Quantum {

  using static Photon.Deterministic.Native;

  /// <summary>
  /// A type to reference asset objects of all different <see cref="AssetObject"/> types in a consise way inside quantum structs.
  /// </summary>
  [Serializable, StructLayout(LayoutKind.Explicit)]
  public struct AssetGuid : IEquatable<AssetGuid>, IComparable<AssetGuid> {
    /// <summary>
    /// DynamicBit is the sign bit, so every dynamic guid is a negative Value.
    /// </summary>
    public const int SIZE = 8;
    /// <summary>
    /// A 64 bit value that indicates if the <see cref="AssetGuid"/> is dynamic(uninitialized and not serialized).
    /// </summary>
    public const Int64 DynamicBit = Int64.MinValue;
    /// <summary>
    /// A 64 bit value that indicates if the reserved bits.
    /// </summary>
    public const Int64 ReservedBits = 0b11L << 0x3e;

    /// <summary>
    /// Invalid value of an <see cref="AssetGuid"/>.
    /// </summary>
    public const Int64 Invalid = 0;

    [Obsolete("Use AssetGuid.Invalid instead.")]
    public const Int64 None = 0;

    /// <summary>
    /// The AssetGuids Value.
    /// </summary>
    [FieldOffset(0)]
    public Int64 Value;
    /// <summary>
    /// Base 16, to match the X16 formatting and hex parsing below.
    /// </summary>
    internal const Int64 NumberBase = 16;

    /// <summary>
    /// Gets if the value is different from <see cref="Invalid"/>.
    /// </summary>
    public Boolean IsValid => Value != 0;

    /// <summary>
    /// True only if the top bit is set; the other reserved bit is not tested.
    /// </summary>
    public Boolean IsDynamic => (Value & DynamicBit) == DynamicBit;

    public AssetGuid(Int64 value) {
      Value = value;
    }

    /// <summary>
    /// Generates a new random <see cref="AssetGuid"/> valid for any new asset.
    /// </summary>
    public static AssetGuid NewGuid() {
      // Random bytes come from a cryptographic RNG, not the simulation RNG, so new guids are not
      // deterministic.
      var buffer = new Byte[sizeof(Int64)];
      Statics.Provider.GetBytes(buffer);

      AssetGuid result = BitConverter.ToInt64(buffer, 0);
      // Positive values below 256 are drawn again; negative or zero draws are kept here.
      while (result.Value > 0 && result.Value < 256) {
        Statics.Provider.GetBytes(buffer);
        result = BitConverter.ToInt64(buffer, 0);
      }

      // Clearing the top two bits makes the result non-negative and never dynamic; a draw such as
      // 0 or one with only reserved bits can still end as 0, which is invalid, or as a small
      // value.
      return result.Value & ~(DynamicBit | ReservedBits);
    }

    /// <summary>
    /// Print the data of an <see cref="AssetGuid"/> in <see cref="Frame.DumpHeap()"/>.
    /// </summary>
    /// <param name="ptr">An ptr to an <see cref="AssetGuid" />, Use <see cref="Native.Pointer.As{T}" /> to convert generated raw pointers.</param>
    /// <param name="printer">Frame.DumpHeap() writer.</param>
    public static unsafe void Print(void* ptr, FramePrinter printer) {
      // ptr must point at an AssetGuid; it is not checked.
      var self = (AssetGuid*)ptr;

      printer.ScopeBegin();
      printer.AddLine($"Value: {self->Value}");
      printer.ScopeEnd();
    }

    public Boolean Equals(AssetGuid other) => Value == other.Value;
    /// <summary>
    /// Compares two <see cref="AssetGuid"/>.
    /// </summary>
    public int CompareTo(AssetGuid other) => Value.CompareTo(other.Value);
    /// <summary>
    /// Boxed comparison; anything that is not an AssetGuid, null included, is unequal.
    /// </summary>
    public override bool Equals(object obj) {
      if (obj is AssetGuid) {
        var other = (AssetGuid)obj;
        return Value == other.Value;
      }
      return false;
    }

    public override int GetHashCode() => Value.GetHashCode();

    public static bool operator ==(AssetGuid a, AssetGuid b) => a.Value == b.Value;

    public static bool operator !=(AssetGuid a, AssetGuid b) => a.Value != b.Value;

    /// <summary>
    /// Creates a new <see cref="AssetGuid"/> that sets the <see cref="Value"/> directly.
    /// </summary>
    public static implicit operator AssetGuid(Int64 value) {
      return new AssetGuid { Value = value };
    }

    /// <inheritdoc cref="ToString(Boolean)"/>
    public override String ToString() {
      return ToString(includeBrackets: true);
    }

    /// <summary>
    /// Converts the guid's value to its equivalent string representation in hexadecimal with optional brackets.
    /// </summary>
    /// <param name="includeBrackets">
    /// `true` to that the resulting string should include brackets on top of the value hexadecimal representation; otherwise, _false_.
    /// </param>
    public String ToString(Boolean includeBrackets) {
      // Always 16 hex digits with leading zeros, for example 255 gives "[00000000000000FF]".
      return includeBrackets
        ? String.Format("[{0:X16}]", Value)
        : String.Format("{0:X16}", Value);
    }

    /// <summary>
    /// Removes the brackets from the input string and return true if both brackets were matching.
    /// </summary>
    private static Boolean TryTrimBrackets(String str, out String result) {
      // Needs both brackets and at least two characters; "[]" trims to an empty string, which then
      // fails to parse.
      if ((str.Length >= 2 && str[0] == '[') && str[str.Length - 1] == ']') {
        result = str.Substring(1, str.Length - 2);
        return true;
      }

      result = null;
      return false;
    }

    /// <summary>
    /// Attempts to convert the specified string representation of a guid to its `long` equivalent.
    /// </summary>
    /// <param name="str">A guid string in hexadecimal notation.</param>
    /// <param name="result">
    /// When this method returns, contains the "AssetGuid" equivalent of the guid contained in "str" if the
    /// conversion succeeded, or zero if the conversion failed. The conversion fails if the "str" parameter
    /// is not of the correct format.
    /// This parameter is passed uninitialized.
    /// </param>
    /// <param name="includeBrackets">
    /// `true` if the string is expected to be enclosed in brackets; otherwise, _false_.
    /// </param>
    public static Boolean TryParse(String str, out AssetGuid result, Boolean includeBrackets) {
      // Unlike Int64.TryParse, a null string throws instead of returning false.
      if (str == null) {
        throw new ArgumentNullException(nameof(str));
      }

      if (includeBrackets) {
        if (!TryTrimBrackets(str, out str)) {
          result = default;
          return false;
        }
      }

      // Hex parsing accepts no "0x" prefix; with brackets expected, an unbracketed string is
      // rejected before parsing.
      if (Int64.TryParse(str, NumberStyles.HexNumber, CultureInfo.CurrentCulture, out Int64 value)) {
        result = new AssetGuid { Value = value };
        return true;
      }

      result = default;
      return false;
    }

    /// <summary>
    /// Nested class so the RNG is only created the first time NewGuid is called.
    /// </summary>
    private static class Statics {
      public static readonly RNGCryptoServiceProvider Provider = new RNGCryptoServiceProvider();
    }
  }
}
