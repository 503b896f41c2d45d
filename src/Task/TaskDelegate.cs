namespace Quantum.Task {
  using System.Runtime.CompilerServices;
  using Profiling;

  /// <summary>
  /// A handle to a task delegate, created and returned by the TaskContext when registering delegates.
  /// </summary>
  public struct TaskDelegateHandle {
    internal readonly int Id;

    /// <summary>
    /// The default handle has Id 0 and is invalid; registered ids start at 1.
    /// </summary>
    public bool IsValid => Id > 0;

    internal TaskDelegateHandle(int id) {
      Id = id;
    }
  }

  /// <summary>
  /// A handle for tasks, created and returned by the TaskContext when adding tasks.
  /// </summary>
  public unsafe struct TaskHandle {
    private readonly TaskStruct* _task;
    private readonly bool        _isRoot;

    /// <summary>
    /// Stands for the simulation root without a task record, yet still counts as valid.
    /// </summary>
    public static TaskHandle Root => new TaskHandle(null, true);

    public bool IsValid => _isRoot || _task != null;

    internal TaskHandle(TaskStruct* task, bool isRoot) {
      _task   = task;
      _isRoot = isRoot;
    }

    /// <summary>
    /// Creates a dependency, or what is called a parent, to another task. This will mean that the task calling it
    /// will only run after the parent is complete. In turn it can only be run after all other tasks currently
    /// registered to the task have completed.
    /// </summary>
    public void AddDependency(TaskHandle other) {
      // Dependencies involving the Root handle are ignored, so a task given only Root as a
      // dependency gets no parent.
      if (other._isRoot) {
        return;
      }

      if (_isRoot) {
        return;
      }

      TaskStruct.AddDependancy(_task, other._task);
    }
  }
}
