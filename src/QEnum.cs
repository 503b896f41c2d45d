/*
 * Wraps an unmanaged type T, normally an enum, in a signed integer field of fixed width (8, 16 or
 * 32 bits), so the stored size is known. Implicit conversions copy raw bytes between that field
 * and T through pointers. Explicit conversions expose the raw integer. The IConvertible members go
 * through the T value, so the wrapper works with System.Convert.
 */
namespace Quantum {
  using System;
  using Photon.Deterministic;
  
  [Serializable]
  public struct QEnum8<T>: IConvertible where T : unmanaged
  {
    /// <summary>
    /// Raw stored number; its meaning comes from T.
    /// </summary>
    public sbyte Value;

    /// <summary>
    /// Starts from a zeroed T and overwrites its first byte with Value; any further bytes of T stay
    /// zero. For an enum backed by byte, Value -1 writes the bit pattern 0xFF and reads back as
    /// 255.
    /// </summary>
    public static unsafe implicit operator T(QEnum8<T> value) {
      T result = default;
      *(sbyte*)(&result) = value.Value;
      return result;
    }

    /// <summary>
    /// Copies the T value into storage starting at the address of Value.
    /// </summary>
    public static unsafe implicit operator QEnum8<T>(T value) {
      QEnum8<T> result = default;
      *(T*)(&result.Value) = value;
      return result;
    }

    /// <summary>
    /// Raw view with no check against the members T defines.
    /// </summary>
    public static explicit operator sbyte(QEnum8<T> value)
    {
      return value.Value;
    }

    /// <summary>
    /// Accepts any sbyte, including numbers T has no member for.
    /// </summary>
    public static explicit operator QEnum8<T>(sbyte value)
    {
      return new QEnum8<T>
      {
        Value = value
      };
    }

    /// <summary>
    /// Reports Object rather than an integer type code.
    /// </summary>
    [Obsolete] public TypeCode                                                  GetTypeCode() => TypeCode.Object;
    /// <summary>
    /// Each conversion turns the wrapper into T, boxes it and lets System.Convert dispatch on it.
    /// Results and exceptions follow T's own IConvertible, and a T that doesn't implement it causes
    /// InvalidCastException.
    /// </summary>
    public bool                                                                 ToBoolean(IFormatProvider      provider) => System.Convert.ToBoolean ((T) this, provider);
    public byte                                                                 ToByte(IFormatProvider         provider) => System.Convert.ToByte    ((T) this, provider);
    public char                                                                 ToChar(IFormatProvider         provider) => System.Convert.ToChar    ((T) this, provider);
    /// <summary>
    /// For an enum T this throws InvalidCastException, since enums have no DateTime conversion.
    /// </summary>
    public DateTime                                                             ToDateTime(IFormatProvider     provider) => System.Convert.ToDateTime((T) this, provider);
    public decimal                                                              ToDecimal(IFormatProvider      provider) => System.Convert.ToDecimal ((T) this, provider);
    public double                                                               ToDouble(IFormatProvider       provider) => System.Convert.ToDouble  ((T) this, provider);
    public short                                                                ToInt16(IFormatProvider        provider) => System.Convert.ToInt16   ((T) this, provider);
    public int                                                                  ToInt32(IFormatProvider        provider) => System.Convert.ToInt32   ((T) this, provider);
    public long                                                                 ToInt64(IFormatProvider        provider) => System.Convert.ToInt64   ((T) this, provider);
    public sbyte                                                                ToSByte(IFormatProvider        provider) => System.Convert.ToSByte   ((T) this, provider);
    public float                                                                ToSingle(IFormatProvider       provider) => System.Convert.ToSingle  ((T) this, provider);
    public string                                                               ToString(IFormatProvider       provider) => System.Convert.ToString  ((T) this, provider);
    public ushort                                                               ToUInt16(IFormatProvider       provider) => System.Convert.ToUInt16  ((T) this, provider);
    public uint                                                                 ToUInt32(IFormatProvider       provider) => System.Convert.ToUInt32  ((T) this, provider);
    public ulong                                                                ToUInt64(IFormatProvider       provider) => System.Convert.ToUInt64  ((T) this, provider);
    /// <summary>
    /// ChangeType receives the T value, so asking for T itself gives back the boxed T.
    /// </summary>
    public Object                                                               ToType(Type                    conversionType, IFormatProvider provider) => System.Convert.ChangeType((T) this, conversionType, provider);
  }

  [Serializable]
  public struct QEnum16<T>: IConvertible where T : unmanaged
  {
    /// <summary>
    /// 16-bit storage; otherwise the same scheme as QEnum8.
    /// </summary>
    public short Value;

    /// <summary>
    /// Writes the two bytes of Value into a zeroed T; bytes of T beyond the first two stay zero.
    /// </summary>
    public static unsafe implicit operator T(QEnum16<T> value) {
      T result = default;
      *(short*)(&result) = value.Value;
      return result;
    }

    /// <summary>
    /// Copies T into storage starting at Value's address.
    /// </summary>
    public static unsafe implicit operator QEnum16<T>(T value) {
      QEnum16<T> result = default;
      *(T*)(&result.Value) = value;
      return result;
    }

    /// <summary>
    /// Raw 16-bit view, unchecked against T.
    /// </summary>
    public static explicit operator short(QEnum16<T> value)
    {
      return value.Value;
    }

    /// <summary>
    /// Any short is accepted as stored.
    /// </summary>
    public static explicit operator QEnum16<T>(short value)
    {
      return new QEnum16<T>
      {
        Value = value
      };
    }

    /// <summary>
    /// Type code is Object, as in QEnum8.
    /// </summary>
    [Obsolete] public TypeCode                                                  GetTypeCode() => TypeCode.Object;
    /// <summary>
    /// Converts via the T value, as in QEnum8; T decides the outcome.
    /// </summary>
    public bool                                                                 ToBoolean(IFormatProvider      provider) => System.Convert.ToBoolean ((T) this, provider);
    public byte                                                                 ToByte(IFormatProvider         provider) => System.Convert.ToByte    ((T) this, provider);
    public char                                                                 ToChar(IFormatProvider         provider) => System.Convert.ToChar    ((T) this, provider);
    /// <summary>
    /// Throws InvalidCastException for an enum T.
    /// </summary>
    public DateTime                                                             ToDateTime(IFormatProvider     provider) => System.Convert.ToDateTime((T) this, provider);
    public decimal                                                              ToDecimal(IFormatProvider      provider) => System.Convert.ToDecimal ((T) this, provider);
    public double                                                               ToDouble(IFormatProvider       provider) => System.Convert.ToDouble  ((T) this, provider);
    public short                                                                ToInt16(IFormatProvider        provider) => System.Convert.ToInt16   ((T) this, provider);
    public int                                                                  ToInt32(IFormatProvider        provider) => System.Convert.ToInt32   ((T) this, provider);
    public long                                                                 ToInt64(IFormatProvider        provider) => System.Convert.ToInt64   ((T) this, provider);
    public sbyte                                                                ToSByte(IFormatProvider        provider) => System.Convert.ToSByte   ((T) this, provider);
    public float                                                                ToSingle(IFormatProvider       provider) => System.Convert.ToSingle  ((T) this, provider);
    public string                                                               ToString(IFormatProvider       provider) => System.Convert.ToString  ((T) this, provider);
    public ushort                                                               ToUInt16(IFormatProvider       provider) => System.Convert.ToUInt16  ((T) this, provider);
    public uint                                                                 ToUInt32(IFormatProvider       provider) => System.Convert.ToUInt32  ((T) this, provider);
    public ulong                                                                ToUInt64(IFormatProvider       provider) => System.Convert.ToUInt64  ((T) this, provider);
    /// <summary>
    /// Passing typeof(T) returns the boxed T unchanged.
    /// </summary>
    public Object                                                               ToType(Type                    conversionType, IFormatProvider provider) => System.Convert.ChangeType((T) this, conversionType, provider);
  }

  [Serializable]
  public struct QEnum32<T>: IConvertible where T : unmanaged
  {
    /// <summary>
    /// 32-bit storage; otherwise the same scheme as QEnum8.
    /// </summary>
    public int Value;

    /// <summary>
    /// Copies the four bytes of Value into a zeroed T; for a wider T, the remaining bytes stay
    /// zero.
    /// </summary>
    public static unsafe implicit operator T(QEnum32<T> value) {
      T result = default;
      *(int*)(&result) = value.Value;
      return result;
    }

    /// <summary>
    /// Copies T into storage starting at Value's address.
    /// </summary>
    public static unsafe implicit operator QEnum32<T>(T value) {
      QEnum32<T> result = default;
      *(T*)(&result.Value) = value;
      return result;
    }

    /// <summary>
    /// Raw 32-bit view, unchecked against T.
    /// </summary>
    public static explicit operator int(QEnum32<T> value)
    {
      return value.Value;
    }

    /// <summary>
    /// Any int is accepted as stored.
    /// </summary>
    public static explicit operator QEnum32<T>(int value)
    {
      return new QEnum32<T>
      {
        Value = value
      };
    }

    /// <summary>
    /// Object type code, matching the narrower wrappers.
    /// </summary>
    [Obsolete] public TypeCode                                                  GetTypeCode() => TypeCode.Object;
    /// <summary>
    /// Converts via the T value, with results and exceptions taken from T's IConvertible.
    /// </summary>
    public bool                                                                 ToBoolean(IFormatProvider      provider) => System.Convert.ToBoolean ((T) this, provider);
    public byte                                                                 ToByte(IFormatProvider         provider) => System.Convert.ToByte    ((T) this, provider);
    public char                                                                 ToChar(IFormatProvider         provider) => System.Convert.ToChar    ((T) this, provider);
    /// <summary>
    /// Throws InvalidCastException for an enum T.
    /// </summary>
    public DateTime                                                             ToDateTime(IFormatProvider     provider) => System.Convert.ToDateTime((T) this, provider);
    public decimal                                                              ToDecimal(IFormatProvider      provider) => System.Convert.ToDecimal ((T) this, provider);
    public double                                                               ToDouble(IFormatProvider       provider) => System.Convert.ToDouble  ((T) this, provider);
    public short                                                                ToInt16(IFormatProvider        provider) => System.Convert.ToInt16   ((T) this, provider);
    public int                                                                  ToInt32(IFormatProvider        provider) => System.Convert.ToInt32   ((T) this, provider);
    public long                                                                 ToInt64(IFormatProvider        provider) => System.Convert.ToInt64   ((T) this, provider);
    public sbyte                                                                ToSByte(IFormatProvider        provider) => System.Convert.ToSByte   ((T) this, provider);
    public float                                                                ToSingle(IFormatProvider       provider) => System.Convert.ToSingle  ((T) this, provider);
    public string                                                               ToString(IFormatProvider       provider) => System.Convert.ToString  ((T) this, provider);
    public ushort                                                               ToUInt16(IFormatProvider       provider) => System.Convert.ToUInt16  ((T) this, provider);
    public uint                                                                 ToUInt32(IFormatProvider       provider) => System.Convert.ToUInt32  ((T) this, provider);
    public ulong                                                                ToUInt64(IFormatProvider       provider) => System.Convert.ToUInt64  ((T) this, provider);
    /// <summary>
    /// Converting to T itself returns the boxed T.
    /// </summary>
    public Object                                                               ToType(Type                    conversionType, IFormatProvider provider) => System.Convert.ChangeType((T) this, conversionType, provider);
  }
}
