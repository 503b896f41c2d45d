using System;
using System.Runtime.CompilerServices;
using Photon.Deterministic;

namespace Quantum {

  /// <summary>
  /// Base class for all Quantum game events.
  /// </summary>
  public abstract class EventBase : IDispatchable {

    /// <summary>
    /// Links used by the owning EventList; the event itself serves as the list node.
    /// </summary>
    internal EventBase Prev;
    internal EventBase Next;
    internal EventList List;

    /// <summary>
    /// The simulation Tick for this event.
    /// </summary>
    public Int32 Tick;

    /// <summary>
    /// An ID that identifies the event.
    /// </summary>
    public readonly Int32 Id;

    /// <summary>
    /// Flags.
    /// </summary>
    readonly EventFlags _flags;

    /// <summary>
    ///  The game instance that triggered the event.
    /// </summary>
    public IDeterministicGame Game { get; set; }

    /// <summary>
    /// Returns true if the event has the sync flag.
    /// </summary>
    public Boolean Synced {
      // Each flag check needs every bit of that flag set, not just any overlap.
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get { return (_flags & EventFlags.Synced) == EventFlags.Synced; }
    }

    /// <summary>
    /// Returns true if the event has the server flag.
    /// </summary>
    public Boolean CanBeInvokedOnServer {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get { return (_flags & EventFlags.Server) == EventFlags.Server; }
    }

    /// <summary>
    /// Returns true if the event has the client flag.
    /// </summary>
    public Boolean CanBeInvokedOnClient {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get { return (_flags & EventFlags.Client) == EventFlags.Client; }
    }

    /// <summary>
    /// Flags are fixed at construction, while Tick stays writable so it can be assigned after the
    /// event is created.
    /// </summary>
    public EventBase(int id, EventFlags flags) {
      Id = id;
      _flags = flags;
    }

    /// <summary>
    /// Callback when the event is released. Can be overridden in custom event code.
    /// </summary>
    public virtual void OnReleased() {
    }
  }
}
