namespace Quantum.Core {
  using System;
  using Photon.Deterministic;

  public abstract unsafe partial class FrameBase {
    /// <summary>
    /// Writes the state of this frame into <paramref name="serializer"/>, or reads a written state
    /// back into this frame, in this order: the dynamic assets (through the context's
    /// <see cref="IAssetSerializer"/>; left out of checksums), the frame number and the globals
    /// the base frame knows (map, delta time, physics settings, navmesh regions, static collider
    /// states), the entity table and every component through the serializer registered for its
    /// type (<see cref="ComponentTypeId.Callbacks"/>). Heap buffers behind the components'
    /// pointers are written once and allocated again in this frame's heap on reading.
    /// </summary>
    /// <remarks>
    /// Writing needs a committed frame (no pending destroys or component removals, see
    /// <see cref="FrameBaseUnsafe.CommitAllCommands"/>); reading needs a frame without entities,
    /// e.g. a new one. Components are restored as they were, so no OnAdded callback or signal
    /// runs. A serializer over a <see cref="FrameChecksumerBitStream"/> is always writing.
    /// </remarks>
    public virtual void Serialize(FrameSerializer serializer) {
      serializer.Frame = this;
      if (serializer.IsChecksum) {
        serializer.Writing = true;
      }

      if (serializer.Writing) {
        ThrowIfCommandsPending();
      } else if (_usedCount != COMPONENT_START_INDEX || _freeCount != 0) {
        throw new InvalidOperationException("A frame state can only be read into a frame without entities");
      }

      if (serializer.IsChecksum == false) {
        SerializeDynamicAssets(serializer);
      }

      SerializeGlobals(serializer);
      SerializeEntities(serializer);

      if (serializer.Reading) {
        serializer.VerifyNoUnresolvedPointers();
      }
    }

    /// <summary>
    /// The checksum of the frame state (<see cref="Serialize"/> through a
    /// <see cref="FrameChecksumerBitStream"/>): equal for equal frames. Uses the context's shared
    /// checksum serializer when <see cref="FrameContext.UseSharedChecksumSerializer"/> is set, so
    /// only one frame at a time may be checksummed then.
    /// </summary>
    public ulong CalculateChecksum() {
      FrameSerializer serializer;
      if (Context.UseSharedChecksumSerializer) {
        serializer = Context.SharedChecksumSerializer;
        serializer.Reset();
      } else {
        serializer = new FrameSerializer(DeterministicFrameSerializeMode.Serialize, this, new FrameChecksumerBitStream());
      }

      Serialize(serializer);
      return ((FrameChecksumerBitStream)serializer.Stream).Checksum;
    }

    void ThrowIfCommandsPending() {
      for (var i = COMPONENT_START_INDEX; i < _componentBuffersLength; ++i) {
        if (_componentBuffers[i]._pendingRemoval != 0) {
          throw new InvalidOperationException($"Commit the pending removals of {ComponentTypeId.Type[i].Name} before serializing the frame");
        }
      }

      for (var i = COMPONENT_START_INDEX; i < _usedCount; ++i) {
        if ((_info[i].Flags & EntityFlags.DestroyPending) != 0) {
          throw new InvalidOperationException($"Commit the pending destroy of {_info[i].Ref} before serializing the frame");
        }
      }
    }

    /// <summary>
    /// A presence flag, then the database bytes. A non-empty database can only be written with an
    /// asset serializer.
    /// </summary>
    void SerializeDynamicAssets(FrameSerializer serializer) {
      var assetSerializer = Context.AssetSerializer;
      if (serializer.Writing && assetSerializer == null && _dynamicAssetDB.IsEmpty == false) {
        throw new InvalidOperationException("Serializing a frame with dynamic assets needs FrameContext.Args.AssetSerializer");
      }

      if (serializer.Stream.Condition(assetSerializer != null)) {
        if (assetSerializer == null) {
          throw new InvalidOperationException("Reading a frame with dynamic assets needs FrameContext.Args.AssetSerializer");
        }

        var bytes = serializer.Writing ? _dynamicAssetDB.Serialize(assetSerializer) : null;
        serializer.Stream.Serialize(ref bytes);
        if (serializer.Reading) {
          _dynamicAssetDB.Deserialize(bytes, assetSerializer);
        }
      }
    }

    void SerializeGlobals(FrameSerializer serializer) {
      var stream = serializer.Stream;

      var number = Number;
      stream.Serialize(ref number);

      AssetRef<Map> map = serializer.Writing ? Map : null;
      stream.Serialize(ref map);

      var deltaTime = DeltaTime;
      stream.Serialize(ref deltaTime);

      if (serializer.Reading) {
        Number    = number;
        Map       = map.Id.IsValid ? FindAsset(map) : null;
        DeltaTime = deltaTime;
      }

      stream.SerializeBuffer((Byte*)PhysicsSceneSettings, sizeof(PhysicsSceneSettings));
      Quantum.NavMeshRegionMask.Serialize(NavMeshRegionMask, serializer);
      SerializeStaticCollidersState(&_physicsState2D->MapStaticCollidersState, serializer);
      SerializeStaticCollidersState(&_physicsState3D->MapStaticCollidersState, serializer);
    }

    /// <summary>
    /// The tracked map, the collider count and one enabled flag per collider.
    /// </summary>
    void SerializeStaticCollidersState(PhysicsCommon.StaticCollidersState* state, FrameSerializer serializer) {
      var stream  = serializer.Stream;
      var tracked = state->TrackedMap;
      var count   = state->StaticCollidersCount;
      stream.Serialize(ref tracked);
      stream.Serialize(ref count);

      if (serializer.Reading) {
        state->ResetAndEnsureStaticColliderCapacity(Heap, tracked, count);
      }

      for (var i = 0; i < count; ++i) {
        var enabled = serializer.Writing && state->IsStaticColliderEnabled(Heap, i);
        stream.Serialize(ref enabled);
        if (serializer.Reading) {
          state->SetStaticColliderEnabled(Heap, i, enabled);
        }
      }
    }

    /// <summary>
    /// The entity table (counts, free list and every used slot), then per component type the
    /// number of components and each one in dense order (its entity, then its data), so a read
    /// frame iterates its components in the same order as the written one.
    /// </summary>
    void SerializeEntities(FrameSerializer serializer) {
      var stream = serializer.Stream;

      var capacity  = _capacity;
      var usedCount = _usedCount;
      var freeCount = _freeCount;
      var freeHead  = _freeHead;
      stream.Serialize(ref capacity);
      stream.Serialize(ref usedCount);
      stream.Serialize(ref freeCount);
      stream.Serialize(ref freeHead);

      if (serializer.Reading) {
        if (capacity != _capacity) {
          ChangeCapacity(capacity);
        }

        _usedCount = usedCount;
        _freeCount = freeCount;
        _freeHead  = freeHead;
      }

      for (var i = 0; i < usedCount; ++i) {
        stream.Serialize(ref _info[i].Ref);
        stream.SerializeEnum(&_info[i].Flags);
      }

      for (var typeId = COMPONENT_START_INDEX; typeId < _componentBuffersLength; ++typeId) {
        var buffer = _componentBuffers + typeId;
        var count  = buffer->Count;
        stream.Serialize(ref count);

        var componentSerializer = ComponentTypeId.Callbacks[typeId].Serialize;
        for (var index = 1; index <= count; ++index) {
          var   entity = serializer.Writing ? buffer->GetEntityRefByIndex(index) : default;
          void* data;
          stream.Serialize(ref entity);

          if (serializer.Writing) {
            data = buffer->GetDataPointerByIndex(index);
          } else {
            data = buffer->Set(Context.Allocator, entity, null);
            *(_componentMasks + (entity.Index << _componentMaskIndexShift) + (typeId >> 6)) |= 1uL << typeId;
          }

          if (componentSerializer != null) {
            componentSerializer(data, serializer);
          } else {
            stream.SerializeBuffer((Byte*)data, buffer->_stride);
          }
        }
      }
    }
  }
}
