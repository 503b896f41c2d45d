using System;

namespace Quantum {
  /// <summary>
  /// Key to represent an event and compare events.
  /// </summary>
  public readonly struct EventKey : IEquatable<EventKey> {
    
    /// <summary>
    /// The event tick.
    /// </summary>
    public readonly Int32 Tick;
    
    /// <summary>
    /// The event Id.
    /// </summary>
    public readonly Int32 Id;
    
    /// <summary>
    /// A precalculated hash.
    /// </summary>
    public readonly Int32 Hash;

    public EventKey(Int32 tick, Int32 id, Int32 hash) {
      Tick = tick;
      Id = id;
      Hash = hash;
    }

    /// <summary>
    /// Implicit conversion from an event.
    /// </summary>
    /// <param name="b">The event.</param>
    /// <returns>An EventKey.</returns>
    public static implicit operator EventKey(EventBase b) {
      // Hash is the event's own GetHashCode, so two events with equal Tick and Id give different
      // keys unless their hashes also match.
      return new EventKey(b.Tick, b.Id, b.GetHashCode());
    }

    public override String ToString() {
      return $"{nameof(Tick)}: {Tick}, {nameof(Id)}: {Id}, {nameof(Hash)}: {Hash}";
    }

    public Boolean Equals(EventKey other) {
      // A key matches only when Tick, Id and Hash are all equal.
      return Tick == other.Tick && Id == other.Id && Hash == other.Hash;
    }

    public override int GetHashCode() {
      return HashCodeUtils.CombineHashCodes(Tick, Id, Hash);
    }

    public override Boolean Equals(Object obj) {
      return obj is EventKey other && Equals(other);
    }
  }
}
