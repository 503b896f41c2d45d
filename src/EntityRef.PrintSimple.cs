namespace Quantum {

  public partial struct EntityRef {

    /// <summary>
    /// Adds the short text form (see <see cref="ToString"/>, e.g. "E.00012.003") to the current
    /// line of <paramref name="printer"/>.
    /// </summary>
    public void PrintSimple(FramePrinter printer) {
      printer.AddText(ToString());
    }
  }
}
