using System;
using Photon.Deterministic;
using Quantum.Core;

namespace Quantum {
  /// <summary>
  /// Event dispatcher
  /// </summary>
  public interface IEventDispatcher {
    /// <summary>
    /// Is called by QuantumGame when an event should be published
    /// </summary>
    /// <param name="e"></param>
    /// <returns>False if the event was not published successfully according to dispatcher</returns>
    Boolean Publish(EventBase e);
  }

  /// <summary>
  /// Bit flags used internally to mark if and where an event has been raised.
  /// </summary>
  [Flags]
  public enum EventFlags  {
    /// <summary>
    /// Flags can be combined, so an event may be marked for several places at once.
    /// </summary>
    None = 0,
    Synced = 1 << 0,
    Server = 1 << 1,
    Client = 1 << 2
  }
}
