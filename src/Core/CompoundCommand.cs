/*
 * Bundles several deterministic commands into one. Serialize writes their count and packs each
 * one; when reading, it clears the list and refills it. Dispose disposes each contained command
 * before the base.
 */
namespace Quantum.Core {
  using System.Collections.Generic;
  using Photon.Deterministic;
  using Quantum;

  public class CompoundCommand : DeterministicCommand {
    public List<DeterministicCommand> Commands = new List<DeterministicCommand>();

    public override void Serialize(BitStream stream, DeterministicCommandSerializer cmdSerializer) {
      Assert.Check(Commands != null);
      
      var count = Commands.Count;
      stream.Serialize(ref count);
      if (stream.Reading) {
        Commands.Clear();
      }
      
      for (int i = 0; i < count; ++i) {
        if (stream.Writing) {
          cmdSerializer.PackNext(stream, Commands[i]);
        } else {
          DeterministicCommand cmd = default;
          // A failed read still uses up one of the count iterations, so the list can end up
          // shorter than the serialized count.
          if (cmdSerializer.ReadNext(stream, ref cmd)) {
            Commands.Add(cmd);
          }
        }
      }
    }

    public override void Serialize(BitStream stream) {
      Assert.Check(false, "Use 'SerializePlayer(BitStream, DeterministicCommandSerializer)' overload instead.");
    }

    public override void Dispose() {
      foreach (var cmd in Commands) {
        cmd.Dispose();
      }
      base.Dispose();
    }
  }
}
