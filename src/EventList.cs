namespace Quantum {
  using System;

  /// <summary>
  /// The event queue of a <see cref="Core.FrameContext"/>: an intrusive doubly linked list in which
  /// each <see cref="EventBase"/> is its own node (EventBase.Prev/Next/List), so adding and
  /// removing allocate nothing. An event is in at most one list at a time.
  /// </summary>
  public sealed class EventList {
    EventBase _head;
    EventBase _tail;

    /// <summary>
    /// Appends <paramref name="evnt"/> at the end (newest position).
    /// </summary>
    public void Add(EventBase evnt) {
      if (evnt.List != null) {
        throw new InvalidOperationException("The event is already in an event list.");
      }
      Assert.Check(evnt.Prev == null && evnt.Next == null);

      evnt.List = this;
      evnt.Prev = _tail;
      if (_tail != null) {
        _tail.Next = evnt;
      } else {
        _head = evnt;
      }
      _tail = evnt;
    }

    /// <summary>
    /// Unlinks <paramref name="evnt"/>; its links are cleared so it can go back to the event
    /// pool. Returns false if it is not in this list.
    /// </summary>
    public bool Remove(EventBase evnt) {
      if (evnt.List != this) {
        return false;
      }

      if (evnt.Prev != null) {
        evnt.Prev.Next = evnt.Next;
      } else {
        _head = evnt.Next;
      }

      if (evnt.Next != null) {
        evnt.Next.Prev = evnt.Prev;
      } else {
        _tail = evnt.Prev;
      }

      evnt.Prev = null;
      evnt.Next = null;
      evnt.List = null;
      return true;
    }

    /// <summary>
    /// Iterates from the oldest to the newest event. The current event may be removed while
    /// iterating.
    /// </summary>
    public Enumerator GetEnumerator() {
      return new Enumerator(_head);
    }

    public struct Enumerator {
      EventBase _current;
      EventBase _next;

      internal Enumerator(EventBase head) {
        _current = null;
        _next    = head;
      }

      public EventBase Current => _current;

      public bool MoveNext() {
        _current = _next;
        _next    = _current?.Next;
        return _current != null;
      }
    }
  }
}
