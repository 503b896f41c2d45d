using System;
using Photon.Deterministic;
using System.Diagnostics.CodeAnalysis;
using Quantum.Core;

namespace Quantum {
  /// <summary>
  /// Compare operators.
  /// </summary>
  public enum CompareOperator {
    Equal,
    NotEqual,
    Less,
    LessOrEqual,
    GreaterOrEqual,
    Greater,
    NotZero,
    IsZero,
    BitwiseAndNotEqualZero
  }

  /// <summary>
  /// Used to add components to an entity.
  /// </summary>
  public enum AddResult {
    /// <summary>
    /// There is no such entity.
    /// </summary>
    EntityDoesNotExist,
    /// <summary>
    /// A component with the same type is already added to the entity.
    /// If so, the element is not added and the old version is kept.
    /// </summary>
    ComponentAlreadyExists,
    /// <summary>
    /// The component was added successfully.
    /// </summary>
    ComponentAdded,
  }

  /// <summary>
  /// Used to added and update components to an entity.
  /// </summary>
  public enum SetResult {
    /// <summary>
    /// There is no such entity.
    /// </summary>
    EntityDoesNotExist,
    /// <summary>
    /// The component existed.
    /// </summary>
    ComponentUpdated,
    /// <summary>
    /// The component didn't exist and was added.
    /// </summary>
    ComponentAdded
  }

  /// <summary>
  /// The component pointer is raw memory; its type is known only from the delegate's registration.
  /// </summary>
  public unsafe delegate void ComponentChangedDelegate(FrameBase frame, EntityRef entity, void* component);

  public unsafe delegate void ComponentSerializeDelegate(void* component, FrameSerializer serializer);

  /// <summary>
  /// Filterstruct meta data.
  /// </summary>
  public unsafe partial struct ComponentFilterStructMeta {
    /// <summary>
    /// Fixed upper bound on components per filter struct; ComponentOffsets and ComponentTypes hold
    /// at most this many entries.
    /// </summary>
    public const int MAX_COMPONENT_TYPES = 8;

    public ComponentSet Set;
    public Int32 SetRank;
    public Int32 EntityOffset;
    /// <summary>
    /// Only the first ComponentCount entries of the two fixed arrays are meaningful.
    /// </summary>
    public Int32 ComponentCount;
    public fixed Int32 ComponentOffsets[MAX_COMPONENT_TYPES];
    public fixed Int32 ComponentTypes[MAX_COMPONENT_TYPES];
  }
}
