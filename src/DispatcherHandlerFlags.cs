using System;
using Photon.Deterministic;

namespace Quantum {
  /// <summary>
  /// Bit flags to change the behaviour of the dispatcher.
  /// </summary>
  public static class DispatcherHandlerFlags {
    /// <summary>
    /// Default flag.
    /// </summary>
    public const UInt32 None = 0;
    /// <summary>
    /// Will unsubscribe after the execution.
    /// </summary>
    public const UInt32 Once = 1 << 0;
    /// <summary>
    /// Will not execute this callback if the callback was subscribed inside a callback handler.
    /// </summary>
    public const UInt32 DontInvokeIfAddedInAHandler = 1 << 1;

    /// <summary>
    /// Bits below this shift hold the built-in flags; custom flags must be shifted left by it so
    /// they don't collide with Once or DontInvokeIfAddedInAHandler.
    /// </summary>
    public const Int32 CustomFlagsShift = 8;
  }
}
