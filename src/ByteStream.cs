/*
 * Reads and writes primitive values at a single cursor into a fixed byte buffer, and each call
 * advances the cursor by the size of its value. Multi-byte values are copied byte by byte in the
 * host's memory order. Integers can also use a variable-length 7-bit form. Byte arrays carry a
 * 4-byte length prefix. The buffer never grows, so writing past its end throws
 * IndexOutOfRangeException. Readers must call the Read methods in the same order the Write methods
 * were called.
 */
namespace Quantum {
  using System;
  using Photon.Deterministic;

  public class ByteStream : IDisposable {
    const Int32 DefaultCapacity = 2048;

    /// <summary>
    /// Cursor, the index of the next byte to read or write.
    /// </summary>
    Int32 _n;
    Byte[] _d;

    /// <summary>
    /// Wraps the caller's array rather than copying it, and starts reading or writing at index 0.
    /// </summary>
    public ByteStream(Byte[] data) {
      _n = 0;
      _d = data;
    }

    public ByteStream(Int32 capacity) {
      _d = new Byte[capacity];
    }

    public ByteStream() {
      _d = new Byte[DefaultCapacity];
    }

    /// <summary>
    /// Zeroes the entire buffer, not only the bytes before the cursor.
    /// </summary>
    public void Reset() {
      _n = 0;
      Array.Clear(_d, 0, _d.Length);
    }

    /// <summary>
    /// Copies the full buffer length along with the cursor, so the copy can keep writing or reading
    /// from the same point.
    /// </summary>
    public ByteStream Duplicate() {
      var newStream = new ByteStream(new Byte[_d.Length]);

      Array.Copy(_d, 0, newStream._d, 0, _d.Length);
      newStream._n = _n;

      return newStream;
    }

    /// <summary>
    /// Returns only the bytes before the cursor. For example, with a cursor of 5 it returns a
    /// 5-byte array.
    /// </summary>
    public Byte[] ToArray() {
      var result = new Byte[_n];
      Array.Copy(_d, 0, result, 0, _n);
      return result;
    }

    /// <summary>
    /// The setter is not range-checked, so a bad position only shows up as an exception on the next
    /// read or write.
    /// </summary>
    public Int32 Position {
      get { return _n; }
      set { _n = value; }
    }

    /// <summary>
    /// Replacing the buffer leaves the cursor where it was.
    /// </summary>
    public Byte[] Data {
      get { return _d; }
      set { _d = value; }
    }

    public Boolean WriteBool(Boolean value) {
      _d[_n++] = (Byte)(value ? 1 : 0);
      return value;
    }

    /// <summary>
    /// Only the byte 1 reads as true. Any other value, including ones not written by WriteBool,
    /// reads as false.
    /// </summary>
    public Boolean ReadBool() {
      return _d[_n++] == 1;
    }

    public unsafe void WriteSByte(SByte value) {
      _d[_n++] = (Byte)value;
    }

    public unsafe SByte ReadSByte() {
      return (SByte)_d[_n++];
    }

    public unsafe void WriteByte(Byte value) {
      _d[_n++] = value;
    }

    public unsafe Byte ReadByte() {
      return _d[_n++];
    }

    /// <summary>
    /// Copies the two bytes straight from memory, so the byte order follows the host and ReadShort
    /// reassembles them the same way.
    /// </summary>
    public unsafe void WriteShort(Int16 value) {
      Byte* b = (Byte*)&value;
      _d[_n++] = *b;
      _d[_n++] = *(b + 1);
    }

    public unsafe Int16 ReadShort() {
      Int16 v = 0;
      Byte* b = (Byte*)&v;
      *b = _d[_n++];
      *(b + 1) = _d[_n++];
      return v;
    }

    public unsafe void WriteChar(Char value) {
      Byte* b = (Byte*)&value;
      _d[_n++] = *b;
      _d[_n++] = *(b + 1);
    }

    public unsafe Char ReadChar() {
      Char v = '\0';
      Byte* b = (Byte*)&v;
      *b = _d[_n++];
      *(b + 1) = _d[_n++];
      return v;
    }

    public unsafe void WriteUShort(UInt16 value) {
      Byte* b = (Byte*)&value;
      _d[_n++] = *b;
      _d[_n++] = *(b + 1);
    }

    public unsafe UInt16 ReadUShort() {
      UInt16 v = 0;
      Byte* b = (Byte*)&v;
      *b = _d[_n++];
      *(b + 1) = _d[_n++];
      return v;
    }

    /// <summary>
    /// Writes seven bits per byte, low bits first, and sets the high bit on every byte except the
    /// last. For example, an encoded v of 300 is written as 0xAC and then 0x02.
    /// </summary>
    public void Write7BitEncodedInt(Int32 value) {
      UInt32 v = (UInt32)Maths.ZigZagEncode(value);

      while (v > 0x7F) {
        // Casting to Byte keeps the low seven bits of v and the high continuation bit that comes
        // from ~0x7F.
        WriteByte((Byte)(v | ~0x7F));
        v >>= 7;
      }

      WriteByte((Byte)v);
    }

    public unsafe void WriteInt(Int32 value) {
      Byte* b = (Byte*)&value;
      _d[_n++] = *b;
      _d[_n++] = *(b + 1);
      _d[_n++] = *(b + 2);
      _d[_n++] = *(b + 3);
    }

    /// <summary>
    /// The loop reads up to four bytes, placing each one's low 7 bits at shift s. A byte of 0x7F or
    /// less ends the value. For example, 0xAC then 0x02 gives 0x2C | (2 &lt;&lt; 7) = 300.
    /// </summary>
    public Int32 Read7BitEncodedInt() {
      UInt32 v = 0;
	    for (Int32 s = 0; s < 28; s += 7) {
        var b = ReadByte();
        v |= (b & (UInt32)0x7F) << s;
        if (b <= 0x7F) {
		      return (Int32)Maths.ZigZagDecode(v);
        }
      }
      // A fifth byte can supply only the top four bits of the 32-bit value, so anything above 0x0F
      // is rejected.
      UInt32 x = ReadByte();
      if (x > 0x0F) {
        throw new FormatException("Tried to read invalid 7-bit encoded integer");
      }
 	     v |= x << 28;
      return (Int32)Maths.ZigZagDecode(v);
    }

    public unsafe Int32 ReadInt() {
      Int32 v = 0;
      Byte* b = (Byte*)&v;
      *b = _d[_n++];
      *(b + 1) = _d[_n++];
      *(b + 2) = _d[_n++];
      *(b + 3) = _d[_n++];
      return v;
    }

    public unsafe void WriteUInt(UInt32 value) {
      Byte* b = (Byte*)&value;
      _d[_n++] = *b;
      _d[_n++] = *(b + 1);
      _d[_n++] = *(b + 2);
      _d[_n++] = *(b + 3);
    }

    public unsafe UInt32 ReadUInt() {
      UInt32 v = 0;
      Byte* b = (Byte*)&v;
      *b = _d[_n++];
      *(b + 1) = _d[_n++];
      *(b + 2) = _d[_n++];
      *(b + 3) = _d[_n++];
      return v;
    }

    public unsafe void WriteULong(UInt64 value) {
      Byte* b = (Byte*)&value;
      _d[_n++] = *b;
      _d[_n++] = *(b + 1);
      _d[_n++] = *(b + 2);
      _d[_n++] = *(b + 3);
      _d[_n++] = *(b + 4);
      _d[_n++] = *(b + 5);
      _d[_n++] = *(b + 6);
      _d[_n++] = *(b + 7);
    }

    public unsafe UInt64 ReadULong() {
      UInt64 v = 0;
      Byte* b = (Byte*)&v;
      *b = _d[_n++];
      *(b + 1) = _d[_n++];
      *(b + 2) = _d[_n++];
      *(b + 3) = _d[_n++];
      *(b + 4) = _d[_n++];
      *(b + 5) = _d[_n++];
      *(b + 6) = _d[_n++];
      *(b + 7) = _d[_n++];
      return v;
    }

    public unsafe void WriteLong(Int64 value) {
      Byte* b = (Byte*)&value;
      _d[_n++] = *b;
      _d[_n++] = *(b + 1);
      _d[_n++] = *(b + 2);
      _d[_n++] = *(b + 3);
      _d[_n++] = *(b + 4);
      _d[_n++] = *(b + 5);
      _d[_n++] = *(b + 6);
      _d[_n++] = *(b + 7);
    }

    public unsafe Int64 ReadLong() {
      Int64 v = 0;
      Byte* b = (Byte*)&v;
      *b = _d[_n++];
      *(b + 1) = _d[_n++];
      *(b + 2) = _d[_n++];
      *(b + 3) = _d[_n++];
      *(b + 4) = _d[_n++];
      *(b + 5) = _d[_n++];
      *(b + 6) = _d[_n++];
      *(b + 7) = _d[_n++];
      return v;
    }

    public void WriteByteArray(byte[] bytes) {
      WriteByteArray(bytes, 0, bytes.Length);
    }

    /// <summary>
    /// The count is written as a 4-byte prefix that ReadByteArray reads back to size its result.
    /// </summary>
    public void WriteByteArray(byte[] bytes, Int32 offset, Int32 count) {
      WriteInt(count);
      Array.Copy(bytes, offset, _d, _n, count);
      _n += count;
    }

    public byte[] ReadByteArray() {
      var ret = new Byte[ReadInt()];
      Array.Copy(_d, _n, ret, 0, ret.Length);
      _n += ret.Length;
      return ret;
    }

    /// <summary>
    /// Writes the 16 bytes from Guid.ToByteArray, and ReadGuid passes them back to the Guid
    /// constructor.
    /// </summary>
    public void WriteGuid(Guid guid) {
      Byte[] bytes = guid.ToByteArray();
      Assert.Check(bytes.Length == 16);
      for (var i = 0; i < 16; ++i) {
        _d[_n + i] = bytes[i];
      }
      _n += 16;
    }

    public Guid ReadGuid() {
      var data = new Byte[16];
      for (var i = 0; i < 16; ++i) {
        data[i] = _d[_n + i];
      }

      _n += 16;
      return new Guid(data);
    }

    /// <summary>
    /// After this, every read or write throws because the buffer is null.
    /// </summary>
    public void Dispose() {
      _d = null;
    }
  }
}
