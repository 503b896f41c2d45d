namespace Quantum {

  /// <summary>
  /// The game configuration sent to all clients when a game starts. Only
  /// <see cref="IAssetSerializer"/> implementations (de)serialize it.
  /// </summary>
  public interface IRuntimeConfig {
  }

  /// <summary>
  /// The data a player sends when joining a game, (de)serialized by
  /// <see cref="IAssetSerializer"/>.
  /// </summary>
  public interface IRuntimePlayer {
  }

  /// <summary>
  /// The result of a finished game, (de)serialized by <see cref="IAssetSerializer"/>.
  /// </summary>
  public interface IGameResult {
  }
}
