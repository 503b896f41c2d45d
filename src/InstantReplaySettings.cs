namespace Quantum {
  using System;
  using Quantum.Inspector;
  using Photon.Deterministic;
  
  /// <summary>
  /// A component that will save information about the simulation, allowing to create and replay snapshots of the simulation for instant replay.
  /// </summary>
  [Serializable]
  public struct InstantReplaySettings {
    /// <summary>
    /// Controls how many snapshots will be created per second. In order to avoid any performance impact from creating InstantReplay snapshots at runtime
    /// we don't create a snapshot every frame.
    /// Default value is once per second.
    /// </summary>
    public Int32 SnapshotsPerSecond;

    /// <summary>
    /// How much of the history of simulation snapshots to store.
    /// Default value is 3 seconds.
    /// Increasing it means storing more simulation snapshots, controlled by <see cref="SnapshotsPerSecond"/>.
    /// </summary>
    public FP                     LengthSeconds;
        
    /// <summary>
    /// Obsolete property with typo in the name.
    /// </summary>
    [Obsolete("Use LengthSeconds")]
    public FP                     LenghtSeconds { get => LengthSeconds; set => LengthSeconds = value; }

    /// <summary>
    /// Defines the default settings.
    /// </summary>
    public static InstantReplaySettings Default {
      // Builds a new value on every access, so changing the result never changes later defaults.
      get {
        return new InstantReplaySettings() {
          LengthSeconds       = 3,
          SnapshotsPerSecond  = 1
        };
      }
    }

    /// <summary>
    /// Crate a new instance of <see cref="InstantReplaySettings"/> using the given length and target snapshot count. 
    /// </summary>
    /// <param name="length">How much of the history of simulation snapshots to store for performing rewind.</param>
    /// <param name="snapshotsPerSecond">Controls how many snapshots will be created per second.</param>
    public static InstantReplaySettings FromLength(FP length, Int32 snapshotsPerSecond) {
      // Stores the values as given, with no range checks. Zero or negative values pass through.
      return new InstantReplaySettings() {
        LengthSeconds         = length,
        SnapshotsPerSecond  = snapshotsPerSecond
      };
    }

    /// <summary>
    /// Format a readable representation of the settings.
    /// </summary>
    public override String ToString() {
      // Prints each field name next to its value, snapshot rate first.
      return String.Format("({0}: {1}, {2}: {3})", nameof(SnapshotsPerSecond), SnapshotsPerSecond, nameof(LengthSeconds), LengthSeconds);
    }
  }
}
