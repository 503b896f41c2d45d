/*
 * Computes a running 64-bit checksum by acting as an IBitStream that serializes nothing: each
 * write or serialize call passes the raw bytes of its value to CRC64.Calculate and keeps the
 * result in _crc. Because the checksum changes with every call, two streams reach the same value
 * only when they get the same bytes in the same order. Read, copy and byte-array members throw
 * InvalidOperationException, since the stream keeps no data to read back. Reset or the
 * constructors set the starting value, and Checksum or Data return the current one.
 */
namespace Quantum {
  using Photon.Deterministic;
  using System;

  public unsafe class FrameChecksumerBitStream : IBitStream {

    /// <summary>
    /// Running checksum; every hashing call replaces it with CRC64.Calculate of the old value and
    /// the new bytes.
    /// </summary>
    ulong _crc;

    /// <summary>
    /// Plain flags that the class never sets or reads itself; callers set them to tell
    /// serialization code which way it is running.
    /// </summary>
    public Boolean Writing { get; set; }
    public Boolean Reading { get; set; }

    public UInt64 Checksum {
      get => _crc;
      set => _crc = value;
    }

    /// <summary>
    /// Matches Data: the whole output is the 8 bytes of the 64-bit checksum.
    /// </summary>
    public Int32 BytesRequired => 8;

    /// <summary>
    /// Returns the checksum's 8 bytes in the machine's byte order, not any serialized content.
    /// </summary>
    public Byte[] Data => BitConverter.GetBytes(_crc);

    public FrameChecksumerBitStream() {
      _crc = 0;
    }

    public FrameChecksumerBitStream(ulong crc) {
      _crc = crc;
    }

    /// <summary>
    /// value is a by-value copy, so hashing its address covers exactly sizeof(T) bytes, for example
    /// 4 for an Int32 or 1 for a Byte.
    /// </summary>
    void CRC<T>(T value) where T : unmanaged {
      _crc = CRC64.Calculate(_crc, &value, sizeof(T));
    }

    void CRC<T>(T* value) where T : unmanaged {
      _crc = CRC64.Calculate(_crc, value, sizeof(T));
    }

    /// <summary>
    /// Hashes length consecutive elements, so SerializeBuffer on an Int16 buffer with length 3
    /// covers 2 * 3 = 6 bytes.
    /// </summary>
    void CRC<T>(T* value, int length) where T : unmanaged {
      _crc = CRC64.Calculate(_crc, value, sizeof(T) * length);
    }

    /// <summary>
    /// Hashes the branch decision as one byte (1 or 0) and returns it unchanged, so taken and
    /// skipped branches produce different checksums.
    /// </summary>
    public Boolean Condition(Boolean condition) {
      CRC((Byte)(condition ? 1 : 0));
      return condition;
    }

    /// <summary>
    /// Starts a new checksum from crc, for example to continue from an earlier result; Reset()
    /// below starts from 0.
    /// </summary>
    public void Reset(ulong crc) {
      _crc = crc;
    }

    public void Serialize(ref String value) => throw new InvalidOperationException();
    /// <summary>
    /// A Boolean is reduced to one byte, 1 or 0, matching Condition and WriteBool.
    /// </summary>
    public void Serialize(ref Boolean value) => CRC((Byte)(value ? 1 : 0));
    public void Serialize(ref Single value) => CRC(value);
    public void Serialize(ref Double value) => CRC(value);
    public void Serialize(ref Int64 value) => CRC(value);
    public void Serialize(ref UInt64 value) => CRC(value);
    public void Serialize(ref FP value) => CRC(value);
    public void Serialize(ref FPVector2 value) => CRC(value);
    public void Serialize(ref FPVector3 value) => CRC(value);
    public void Serialize(ref FPQuaternion value) => CRC(value);
    public void Serialize(ref Byte value) => CRC(value);
    public void Serialize(ref UInt32 value) => CRC(value);
    /// <summary>
    /// The bits argument is not used: all bytes of the value are hashed whatever the bit count.
    /// </summary>
    public void Serialize(ref UInt32 value, Int32 bits) => CRC(value);
    public void Serialize(ref UInt64 value, Int32 bits) => CRC(value);
    public void Serialize(ref Int32 value) => CRC(value);
    public void Serialize(ref Int32 value, Int32 bits) => CRC(value);
    public void Serialize(Byte* v) => CRC(v);
    public void Serialize(SByte* v) => CRC(v);
    public void Serialize(Int16* v) => CRC(v);
    public void Serialize(UInt16* v) => CRC(v);
    public void Serialize(Int32* v) => CRC(v);
    public void Serialize(UInt32* v) => CRC(v);
    public void Serialize(Int64* v) => CRC(v);
    public void Serialize(UInt64* v) => CRC(v);
    public void Serialize(UInt32* v, Int32 bits) => CRC(v);
    public void Serialize(Int32* v, Int32 bits) => CRC(v);
    /// <summary>
    /// Hashes the whole buffer in one call; a length of 0 passes zero bytes to CRC64.Calculate.
    /// </summary>
    public void SerializeBuffer(Byte* buffer, Int32 length) => CRC(buffer, length);
    public void SerializeBuffer(SByte* buffer, Int32 length) => CRC(buffer, length);
    public void SerializeBuffer(Int16* buffer, Int32 length) => CRC(buffer, length);
    public void SerializeBuffer(UInt16* buffer, Int32 length) => CRC(buffer, length);
    public void SerializeBuffer(Int32* buffer, Int32 length) => CRC(buffer, length);
    public void SerializeBuffer(UInt32* buffer, Int32 length) => CRC(buffer, length);
    public void SerializeBuffer(Int64* buffer, Int32 length) => CRC(buffer, length);
    public Boolean WriteBool(bool v) { CRC((byte)(v ? 1 : 0)); return v; }
    public Boolean WriteBoolean(bool v) { CRC((byte)(v ? 1 : 0)); return v; }
    public void WriteInt(int v) => CRC(v);
    public void WriteUInt(uint v) => CRC(v);
    public void WriteFP(FP v) => CRC(v);
    public void WriteFPVector2(FPVector2 v) => CRC(v);
    public void WriteFPVector3(FPVector3 v) => CRC(v);
    public void WriteLong(long v) => CRC(v);
    public void WriteULong(ulong v) => CRC(v);
    public void WriteByte(byte v) => CRC(v);
    public void SerializeBuffer(UInt64* buffer, Int32 length) => CRC(buffer, length);

    public void Serialize(ref Int32[] value) {
      if (WriteBoolean(value != null)) {
        WriteInt(value.Length);
      }

      throw new InvalidOperationException();
    }

    public void Serialize(ref Byte[] value) => throw new InvalidOperationException();
    public void Serialize(ref Byte[] array, ref Int32 length) => throw new InvalidOperationException();
    public void Serialize(ref Byte[] value, Int32 fixedSize) => throw new InvalidOperationException();
    public void Serialize(ref Byte[] array, ref Int32 length, Int32 fixedSize) => throw new InvalidOperationException();

    /// <summary>
    /// Hashes a presence byte and, only for a non-null array, its 4-byte length; a null array adds
    /// just the 0 byte.
    /// </summary>
    public void SerializeArrayLength<T>(ref T[] array) {
      if (WriteBoolean(array != null)) {
        WriteInt(array.Length);
      }
    }

    /// <summary>
    /// After the presence byte and length, each element goes to serializer in index order, so
    /// reordering elements changes the checksum.
    /// </summary>
    public void SerializeArray<T>(ref T[] array, BitStream.ArrayElementSerializer<T> serializer) {
      if (WriteBoolean(array != null)) {
        WriteInt(array.Length);
        for (Int32 i = 0; i < array.Length; ++i) {
          serializer(ref array[i]);
        }
      }
    }

    /// <summary>
    /// Nothing is stored apart from the checksum, so every read, copy and ToArray call throws.
    /// </summary>
    public long ReadLong() => throw new InvalidOperationException();
    public uint ReadUInt() => throw new InvalidOperationException();
    public bool ReadBool() => throw new InvalidOperationException();
    public bool ReadBoolean() => throw new InvalidOperationException();
    public byte ReadByte() => throw new InvalidOperationException();
    public ulong ReadULong() => throw new InvalidOperationException();
    public int ReadInt() => throw new InvalidOperationException();
    public FP ReadFP() => throw new InvalidOperationException();
    public FPVector2 ReadFPVector2() => throw new InvalidOperationException();
    public FPVector3 ReadFPVector3() => throw new InvalidOperationException();
    public void CopyFromArray(Byte[] data) => throw new InvalidOperationException();
    public void CopyFromBuffer(byte* data, int length) => throw new InvalidOperationException();
    public Byte[] ToArray() => throw new InvalidOperationException();

    /// <summary>
    /// Starts the checksum again from 0, as the parameterless constructor does.
    /// </summary>
    public void Reset() {
      _crc = 0;
    }
  }
}
