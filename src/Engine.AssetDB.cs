/*
 * Wraps an unmanaged value T, typically an enum, in a 64-bit long so it can be stored and
 * serialized as one fixed-size field. The implicit operators reinterpret the bytes at the start of
 * Value as T, while the explicit operators expose the raw long. Every IConvertible member first
 * converts to T and then hands that value to System.Convert.
 */
namespace Quantum {
    [System.Serializable()]
    public struct QEnum64<T> : System.IConvertible where T : unmanaged {
        public long Value;
        
        /// <summary>
        /// Reads a T directly from the start of the stored 64 bits.
        /// </summary>
        public static unsafe implicit operator T(QEnum64<T> value) {
            // Reads sizeof(T) bytes from the lowest address of Value. For a 4-byte enum holding 5
            // on a little-endian machine, Value is 5.
            return *(T*)&value.Value;
        }
        
        public static unsafe implicit operator QEnum64<T>(T value) {
            // Starting from default zeroes all 64 bits, so bytes beyond sizeof(T) stay zero and
            // equal values give equal longs.
            QEnum64<T> result = default;
            *(T*)&result.Value = value;
            return result;
        }
        
        /// <summary>
        /// Returns the raw bits unchanged, with no range check against T.
        /// </summary>
        public static explicit operator long(QEnum64<T> value) {
            return value.Value;
        }
        
        /// <summary>
        /// Takes the raw bits as they are, so any long is accepted even if it names no value of T.
        /// </summary>
        public static explicit operator QEnum64<T>(long value) {
            return new QEnum64<T>() { Value = value };
        }
        
        /// <summary>
        /// Reports Object rather than the type code of T.
        /// </summary>
        [System.Obsolete()]
        public System.TypeCode GetTypeCode() => System.TypeCode.Object;
        
        public bool ToBoolean(System.IFormatProvider provider) => System.Convert.ToBoolean((T)this, provider);
        
        public byte ToByte(System.IFormatProvider provider) => System.Convert.ToByte((T)this, provider);
        
        public char ToChar(System.IFormatProvider provider) => System.Convert.ToChar((T)this, provider);
        
        public System.DateTime ToDateTime(System.IFormatProvider provider) => System.Convert.ToDateTime((T)this, provider);
        
        public decimal ToDecimal(System.IFormatProvider provider) => System.Convert.ToDecimal((T)this, provider);
        
        public double ToDouble(System.IFormatProvider provider) => System.Convert.ToDouble((T)this, provider);
        
        public short ToInt16(System.IFormatProvider provider) => System.Convert.ToInt16((T)this, provider);
        
        public int ToInt32(System.IFormatProvider provider) => System.Convert.ToInt32((T)this, provider);
        
        public long ToInt64(System.IFormatProvider provider) => System.Convert.ToInt64((T)this, provider);
        
        public sbyte ToSByte(System.IFormatProvider provider) => System.Convert.ToSByte((T)this, provider);
        
        public float ToSingle(System.IFormatProvider provider) => System.Convert.ToSingle((T)this, provider);
        
        public string ToString(System.IFormatProvider provider) => System.Convert.ToString((T)this, provider);
        
        public ushort ToUInt16(System.IFormatProvider provider) => System.Convert.ToUInt16((T)this, provider);
        
        public uint ToUInt32(System.IFormatProvider provider) => System.Convert.ToUInt32((T)this, provider);
        
        public ulong ToUInt64(System.IFormatProvider provider) => System.Convert.ToUInt64((T)this, provider);
        
        public object ToType(System.Type conversionType, System.IFormatProvider provider) => System.Convert.ChangeType((T)this, conversionType, provider);
    }
}
