namespace Quantum.Core {
  public abstract unsafe partial class FrameBase {
    /// <summary>
    /// Resolves a frame heap pointer to its address (same as Heap.Void).
    /// </summary>
    public void* Void(Ptr ptr) {
      return Heap.Void(ptr);
    }
  }
}
