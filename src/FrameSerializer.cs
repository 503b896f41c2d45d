/*
 * Serializes a frame's heap pointers to a bit stream and back by replacing each Ptr with an
 * integer key, so shared and null pointers survive a round trip. PointerSerialize writes or reads
 * one key and reports whether its target is still unresolved. The caller then serializes the
 * target and calls PointerResolve. On write, that returns the existing memory; on read, it
 * allocates or adopts memory and patches every field waiting on the key. PtrKeyMapping holds this
 * shared state, Reset clears it between frames, and VerifyNoUnresolvedPointers checks afterwards
 * that every key read got memory.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Photon.Deterministic;
using Quantum.Core;

namespace Quantum
{
  public class FrameSerializer : IDeterministicFrameSerializer
  {
    /// <summary>
    /// Stream is assigned only by the public constructors; the private constructor gives no stream
    /// and is used only through this().
    /// </summary>
    public readonly IBitStream        Stream;
    public readonly DeterministicFrameSerializeMode    Mode;

    /// <summary>
    /// Key reserved for Ptr.Null, which Reset maps and marks resolved, so null pointers never need
    /// PointerResolve. It is also written into Offset of a read field that is still waiting for its
    /// target.
    /// </summary>
    const           int               NULL_PTR_KEY = -1;
    const           int               NULL_PTR_OFFSET = 0;

    Boolean                           _inputMode;
    /// <summary>
    /// True only when the IBitStream constructor receives a FrameChecksumerBitStream; the other
    /// constructors leave it false.
    /// </summary>
    Boolean                           _checksum;
    FrameBase                         _frame;
    /// <summary>
    /// Created once per serializer; Reset clears its contents rather than replacing it.
    /// </summary>
    readonly PtrKeyMapping            _mapping;

    public Boolean IsChecksum => _checksum;
    
    public FrameBase Frame {
      get {
        return _frame;
      }
      set {
        _frame = value;
      }
    }
    public byte[] ToArray() {
      return Stream.ToArray();
    }

    /// <summary>
    /// Writing and Reading forward to the stream, so the direction taken by every pointer method
    /// follows the stream's current flag.
    /// </summary>
    public Boolean Writing {
      get {
        return Stream.Writing;
      }
      set {
        Stream.Writing = value;
      }
    }

    public Boolean Reading {
      get {
        return Stream.Reading;
      }
      set {
        Stream.Reading = value;
      }
    }

    public Boolean InputMode {
      get {
        return _inputMode;
      }
      set {
        _inputMode = value;
      }
    }

    /// <summary>
    /// Call after a frame is serialized.
    /// </summary>
    public void VerifyNoUnresolvedPointers()
    {
      // Throws and lists every key read from the stream whose PointerResolve never ran; fields for
      // those keys still hold offset -1.
      _mapping.VerifyAllKeysResolved();
    }

    /// <summary>
    /// Every public constructor chains here, so the mapping already holds the null key; Mode is
    /// then overwritten with the caller's value.
    /// </summary>
    FrameSerializer() {
      _mapping = new PtrKeyMapping();
      Mode = DeterministicFrameSerializeMode.Serialize;
    }
    
    public FrameSerializer(DeterministicFrameSerializeMode mode, Byte[] data) : this() {
      Mode   = mode;
      Stream = new BitStream(data);
    }
    
    public FrameSerializer(DeterministicFrameSerializeMode mode, Int32 size) : this() {
      Mode   = mode;
      Stream = new BitStream(size);
    }

    public FrameSerializer(DeterministicFrameSerializeMode mode, FrameBase frame, Byte[] data) : this() {
      _frame = frame;
      Mode = mode;
      Stream = new BitStream(data);
    }

    public FrameSerializer(DeterministicFrameSerializeMode mode, FrameBase frame, Int32 size) : this() {
      _frame = frame;
      Mode   = mode;
      Stream = new BitStream(size);
    }

    public FrameSerializer(DeterministicFrameSerializeMode mode, FrameBase frame, IBitStream stream) : this() {
      _frame    = frame;
      _checksum = stream is FrameChecksumerBitStream;
      Mode      = mode;
      Stream    = stream;
    }

    public void CopyFromArray(Byte[] data) {
      Stream.CopyFromArray(data);
    }

    public unsafe void CopyFromBuffer(Byte* data, Int32 length) {
      Stream.CopyFromBuffer(data, length);
    }

    /// <summary>
    /// Clears stream and mapping together; reusing the serializer without this keeps old keys, so
    /// AddMapping throws on a repeated Ptr and the counter keeps rising.
    /// </summary>
    public unsafe void Reset() {
      Stream.Reset();
      _mapping.Reset();
    }

    /// <summary>
    /// Finds the key of a field already passed to PointerSerialize and resolves it by size. On
    /// write the key comes from the field's Ptr value. On read the field holds -1, so the key is
    /// found by scanning the pending locations for this exact address.
    /// </summary>
    public unsafe void* PointerResolve(Ptr* ptr, Int32 size) {

      PtrKey key;
      if (Writing) {
        if (_mapping.TryGetKey(*ptr, out key) == false) {
          throw new InvalidOperationException($"Pointer {new IntPtr(ptr)} not found");
        }
      }
      else {
        if (_mapping.TryGetUnresolvedPtrKey(ptr, out key) == false) {
          throw new InvalidOperationException($"Unable pointer {new IntPtr(ptr)} not found");
        }
      }

      return PointerResolve(key, size);
    }

    /// <summary>
    /// Same lookup as the sized overload, but the target memory is supplied by the caller instead
    /// of allocated.
    /// </summary>
    public unsafe void* PointerResolve(Ptr* ptr, Ptr value) {
      PtrKey key;
      if (Writing) {
        if (_mapping.TryGetKey(*ptr, out key) == false) {
          throw new InvalidOperationException($"Pointer {new IntPtr(ptr)} not found");
        }
      }
      else {
        if (_mapping.TryGetUnresolvedPtrKey(ptr, out key) == false) {
          throw new InvalidOperationException($"Unable pointer {new IntPtr(ptr)} not found");
        }
      }

      return PointerResolve(key, value);
    }

    /// <summary>
    /// Rejects key 0, the null key and any key already resolved, so each target is resolved once
    /// per Reset. On write, it marks the key resolved and returns the mapped memory for the caller
    /// to write out. On read, it allocates zeroed heap memory of size bytes and maps the key to it.
    /// Resolving then patches every waiting field with the new offset, and the returned address is
    /// where the caller reads the contents.
    /// </summary>
    public unsafe void* PointerResolve(PtrKey key, Int32 size) {
      if (key.IsValid == false) {
        throw new InvalidOperationException($"{key} is not valid");
      }

      if (key.IsNull) {
        throw new InvalidOperationException($"{key} is null key");
      }

      if (_mapping.IsKeyResolved(key)) {
        throw new InvalidOperationException($"{key} has already been resolved");
      }

      if (Writing) {
        return _frame.Heap.Void(_mapping.ResolveKey(key));
      }
      else {
        var ptr = Frame.Heap.AllocateAndClearPtr(size);
        _mapping.AddMapping(key, ptr);
        return _frame.Heap.Void(_mapping.ResolveKey(key));
      }
    }

    /// <summary>
    /// Writing ignores the mapped Ptr and returns ptr's memory directly; reading maps the key to
    /// ptr instead of allocating.
    /// </summary>
    public unsafe void* PointerResolve(PtrKey key, Ptr ptr) {
      if (key.IsValid == false) {
        throw new InvalidOperationException($"{key} is not valid");
      }

      if (key.IsNull) {
        throw new InvalidOperationException($"{key} is null key");
      }

      if (_mapping.IsKeyResolved(key)) {
        throw new InvalidOperationException($"{key} has already been resolved");
      }

      if (Writing) {
        _mapping.ResolveKey(key);
        return _frame.Heap.Void(ptr);
      }
      else {
        _mapping.AddMapping(key, ptr);
        return _frame.Heap.Void(_mapping.ResolveKey(key));
      }
    }

    /// <summary>
    /// Returns true while the key is unresolved, telling the caller to serialize the target and
    /// call PointerResolve. Example on write: pointers A, B, A get keys 1, 2, 1. Once A is
    /// resolved, the second A writes 1 and returns false, so its data is written once. Ptr.Null
    /// maps to the pre-resolved -1, so it writes -1 and returns false.
    /// </summary>
    public unsafe Boolean PointerSerialize(Ptr* p, out PtrKey key) {
      if (Writing) {
        if (_mapping.TryGetKey(*p, out key) == false) {
          key = _mapping.NextKey();
          _mapping.AddMapping(key, *p);
        }

        Stream.WriteInt(key.Key);
      }
      else {
        // A key that is already mapped must also be resolved, or VerifyKeyResolved throws; the
        // field then takes the mapped Ptr directly.
        key = new PtrKey(Stream.ReadInt());

        if (_mapping.TryGetPtr(key, out var ptr)) {
          _mapping.VerifyKeyResolved(key);
          *p = ptr;
        }
        else {
          (*p).Offset = NULL_PTR_KEY;
          // Records the field's address so ResolveKey can later overwrite its Offset with the real
          // target.
          _mapping.AddUnresolved(key, p);
        }
      }
      
      // Catches key 0, which NextKey never produces because it pre-increments from 0.
      Assert.Check(key.IsValid);
      
      return _mapping.IsKeyResolved(key) == false;
    }

    public unsafe PtrKey PointerSerialize(Ptr* p) {
      PointerSerialize(p, out PtrKey key);
      return key;
    }

    public unsafe PtrKey PointerSerialize(Ptr p) {
      PointerSerialize(&p, out PtrKey key);
      return key;
    }

    /// <summary>
    /// Converts a raw heap address to a Ptr and serializes it. A new key is resolved at once to
    /// that same address, so after true the caller serializes the data there.
    /// </summary>
    public unsafe Boolean PointerSerializeVoid(void* ptr) {
      Ptr p = Frame.Heap.Void(ptr);
      if (PointerSerialize(&p, out var key)) {
        PointerResolve(key, Frame.Heap.Void(ptr));
        return true;
      }

      return false;
    }

    /// <summary>
    /// Every Ptr mapped since the last Reset, including Ptr.Null.
    /// </summary>
    public ICollection<Ptr> GetSerializedPtrs() {
      return _mapping.GetMappedPtrs();
    }

    Boolean IDeterministicFrameSerializer.Writing => Writing;

    Boolean IDeterministicFrameSerializer.Reading => Reading;

    IBitStream IDeterministicFrameSerializer.Stream => Stream;

    private struct PtrLocation {
      public unsafe readonly Ptr* Target;
      public unsafe PtrLocation(Ptr* p) {
        Target    = p;
      }
    }

    public unsafe delegate void Delegate(void* ptr, FrameSerializer serializer);
    /// <summary>
    /// Stream value standing in for a Ptr: 1 and up from NextKey, -1 for null, and 0 is invalid.
    /// </summary>
    public struct PtrKey : IEquatable<PtrKey> {
      public readonly Int32 Key;
      public Boolean IsNull => Key == NULL_PTR_KEY;
      public Boolean IsValid => Key != 0;

      public PtrKey(Int32 key) {
        Key = key;
      }

      public Boolean Equals(PtrKey other) {
        return Key == other.Key;
      }

      public override int GetHashCode() {
        return Key;
      }

      public override Boolean Equals(Object obj) {
        if (obj is PtrKey casted) {
          return Equals(casted);
        }

        return false;
      }

      public override string ToString() {
        return "[PointerKey:" + Key + "]";
      }
    }

    /// <summary>
    /// Two-way key and Ptr map plus resolution state; each key and each Ptr can be added once,
    /// since Dictionary.Add throws on duplicates.
    /// </summary>
    private class PtrKeyMapping
    {
      private readonly Dictionary<Ptr, PtrKey> _ptrToKey;
      private readonly Dictionary<PtrKey, Ptr> _keyToPtr;
      
      private readonly HashSet<PtrKey> _keysResolved;
      /// <summary>
      /// Addresses of Ptr fields read before their key had memory, grouped by key.
      /// </summary>
      private readonly Dictionary<PtrKey, List<PtrLocation>> _keysUnresolved;

      private Int32 _keyCounter;

      public PtrKeyMapping() {
        _keyToPtr        = new Dictionary<PtrKey, Ptr>();
        _ptrToKey        = new Dictionary<Ptr, PtrKey>();
        _keysResolved   = new HashSet<PtrKey>();
        _keysUnresolved = new Dictionary<PtrKey, List<PtrLocation>>();
        Reset();
      }

      public void VerifyAllKeysResolved() {
        if (_keysUnresolved.Count > 0) {
          throw new Exception($"Unresolved Pointers: {_keysUnresolved.Count} = {string.Join(", ", _keysUnresolved.Select(x => x.Key).ToArray())}");
        }
      }

      /// <summary>
      /// After Reset the first key handed out is 1.
      /// </summary>
      public PtrKey NextKey() {
        return new PtrKey(++_keyCounter);
      }

      public void AddMapping(PtrKey key, Ptr ptr) {
        _keyToPtr.Add(key, ptr);
        _ptrToKey.Add(ptr, key);
      }

      public Boolean TryGetPtr(PtrKey key, out Ptr ptr) {
        return _keyToPtr.TryGetValue(key, out ptr);
      }

      public Boolean TryGetKey(Ptr ptr, out PtrKey key) {
        return _ptrToKey.TryGetValue(ptr, out key);
      }

      public ICollection<Ptr> GetMappedPtrs()
      {
        return _ptrToKey.Keys;
      }

      /// <summary>
      /// Walks every pending list, so cost grows with the number of waiting fields.
      /// </summary>
      public unsafe Boolean TryGetUnresolvedPtrKey(Ptr* p, out PtrKey key) {
        foreach (var unresolved in _keysUnresolved) {
          foreach (var location in unresolved.Value) {
            if (location.Target == p) {
              key = unresolved.Key;
              return true;
            }
          }
        }

        key = default;
        return false;
      }

      public void Reset() {
        _keyCounter = 0;
        _keyToPtr.Clear();
        _ptrToKey.Clear();
        _keysResolved.Clear();
        _keysUnresolved.Clear();
        // Mapping and resolving the null key here lets Ptr.Null write as -1 and read back as
        // Ptr.Null without allocation.
        AddMapping(new PtrKey(NULL_PTR_KEY), Ptr.Null);
        ResolveKey(new PtrKey(NULL_PTR_KEY));
      }

      public void VerifyKeyResolved(PtrKey key) {
        if (_keysResolved.Contains(key) == false) {
          throw new InvalidOperationException($"Key {key} is not resolved");
        }
      }

      /// <summary>
      /// Checks that both directions of the key's mapping agree, then marks the key resolved. It
      /// copies the mapped Offset into each pending field, drops the pending list and returns the
      /// mapped Ptr. It throws if the key is already resolved or unmapped.
      /// </summary>
      public unsafe Ptr ResolveKey(PtrKey key) {
        if (_keysResolved.Contains(key)) {
          throw new InvalidOperationException($"Key {key} was already resolved once");
        }

        if (_keyToPtr.TryGetValue(key, out var pointer) == false) {
          throw new InvalidOperationException($"Key {key} without mapping can't be marked resolved");
        }

        if (_ptrToKey.ContainsKey(pointer) == false) {
          throw new InvalidOperationException($"Key {key} did not have a mapping for {pointer}");
        }

        if (_ptrToKey[pointer].Equals(key) == false) {
          throw new InvalidOperationException($"Key {key} pointed to {pointer}, but {pointer} points to {_ptrToKey[pointer]}");
        }

        _keysResolved.Add(key);
        if (_keysUnresolved.TryGetValue(key, out var locations)) {
          for (var i = 0; i < locations.Count; i++) {
            (*locations[i].Target).Offset = pointer.Offset;
          }

          _keysUnresolved.Remove(key);
        }
        
        return pointer;
      }

      public Boolean IsKeyResolved(PtrKey key) {
        return _keysResolved.Contains(key);
      }

      public unsafe void AddUnresolved(PtrKey key, Ptr* location) {
        if (_keysUnresolved.TryGetValue(key, out var list) == false) {
          _keysUnresolved.Add(key, list = new List<PtrLocation>());
        }

        list.Add(new PtrLocation(location));
      }
    }
  }
}
