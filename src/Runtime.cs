using System;
using Quantum.Core;

namespace Quantum {
  public interface ISignal {
    /// <summary>
    /// Static index into the simulation definitions for static dispatching.
    /// (Dynamic) Abstract events have their own runtime indices.
    /// </summary>
    Int32 RuntimeIndex { get; }
  }

  public interface IDispatchable {
    /// <summary>
    /// The runtime that is currently executing this code.
    /// </summary>
    Photon.Deterministic.IDeterministicGame Game { get; }
  }

  /// <summary>
  /// Returning false skips dispatch for that game.
  /// </summary>
  public delegate Boolean DispatchableFilter(Photon.Deterministic.IDeterministicGame game);

  public delegate void DispatchableHandler<T>(T callback) where T : IDispatchable;

  /// <summary>
  /// Bit flags that are used by the <see cref="ISignalOnComponentAdded{T}"/> and <see cref="ISignalOnComponentRemoved{T}"/> signals.
  /// </summary>
  [Flags]
  public enum ComponentFlags {
    None = 0,
    /// <summary>
    /// Signals that this is a globally shared component that can only exist once in the simulation.
    /// </summary>
    Singleton = 1 << 0
  }

  public struct QuantumGameStartParameters {
    public IResourceManager ResourceManager;
    public IAssetSerializer AssetSerializer;
    public ICallbackDispatcher CallbackDispatcher;
    public IEventDispatcher EventDispatcher;
    public InstantReplaySettings InstantReplaySettings;
    /// <summary>
    /// Passed to the runtime as the number of extra heaps to create.
    /// </summary>
    public Int32 HeapExtraCount;
    public DynamicAssetDB InitialDynamicAssets;
    public Int32 GameFlags;
  }

  [Flags]
  public enum RecordingFlags {
    None      = 0,
    Input     = 1 << 0,
    Checksums = 1 << 1,
    /// <summary>
    /// All is both recording flags; Default is kept only as an alias for it.
    /// </summary>
    All       = Input | Checksums,
    [Obsolete("Use All instead")]
    Default   = All
  }

  public enum SimulationUpdateTime {
    Default,
    EngineDeltaTime,
    EngineUnscaledDeltaTime,
    [Obsolete("Use SessionRunner.IsSessionUpdateDisabled instead")]
    Disabled
  }

  public enum CommitCommandsModes {
    OnFrameSimulationBegin,
    OnFrameSimulationEnd,
    InBetweenSystems,
    Manual
  }

  public enum Units {
    None,
    Ticks,
    Seconds,
    MilliSecs,
    Kilobytes,
    Megabytes,
    Normalized,
    Multiplier,
    Percentage,
    NormalizedPercentage,
    Degrees,
    PerSecond,
    DegreesPerSecond,
    Radians,
    RadiansPerSecond,
    TicksPerSecond,
    Units,
    Bytes,
    Count,
    Packets,
    Frames,
    FramesPerSecond,
    SquareMagnitude
  }

  public interface IQString {
    /// <summary>
    /// Compares against raw bytes of the given length, ordinally rather than culturally.
    /// </summary>
    unsafe Int32 CompareOrdinal(Byte* bytes, UInt16 byteCount);
  }

  public interface IQStringUtf8 {
    unsafe Int32 CompareOrdinal(Byte* bytes, UInt16 byteCount);
  }

  public enum DrawIfMode {
    ReadOnly,
    Hide
  }

  public enum EditorButtonVisibility {
    PlayMode,
    EditMode,
    Always
  }

  public enum ScriptHeaderBackColor {
    None,
    Gray,
    Blue,
    Red,
    Green,
    Orange,
    Black,
    Steel,
    Sand,
    Olive,
    Cyan,
    Violet
  }

  public enum ScriptHeaderIcon {
    None,
    Blue,
    Green,
    Gray
  }

  public enum ScriptHeaderStyle {
    Unity,
    Photon
  }
}
