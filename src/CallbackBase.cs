using Photon.Deterministic;

namespace Quantum {
  
  /// <summary>
  /// Base class for implementing a callback.
  /// </summary>
  public abstract class CallbackBase : IDispatchable {
    /// <summary>
    /// The integer callback identifier of the derived type.
    /// </summary>
    public readonly int ID;
    /// <summary>
    /// The <see cref="IDeterministicGame"/> instance of the callback.
    /// </summary>
    public IDeterministicGame Game { get; set; }

    /// <summary>
    /// Creates a new instance of the <see cref="CallbackBase"/> class.
    /// </summary>
    /// <param name="id">The id to initialize.</param>
    public CallbackBase(int id) {
      // ID is fixed here. This constructor leaves Game null until it is set.
      ID = id;
    }

    /// <summary>
    /// Creates a new instance of the <see cref="CallbackBase"/> class.
    /// </summary>
    /// <param name="id">The id to initialize.</param>
    /// <param name="game">The <see cref="IDeterministicGame"/> instance to set.</param>
    public CallbackBase(int id, IDeterministicGame game) {
      ID = id;
      Game = game;
    }
  }
}
