namespace Quantum.Task {
  /// <summary>
  /// The work of a task: processes count items starting at start, with the argument given when the
  /// task was added. Array tasks get one call per slice.
  /// </summary>
  public unsafe delegate void TaskDelegate(FrameThreadSafe frame, int start, int count, void* arg);
}
