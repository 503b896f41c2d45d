namespace Quantum.Task {
  using System;
  using System.Numerics;
  using System.Threading;
  using Profiling;

  internal unsafe partial struct TaskStruct {
    /// <summary>
    /// Makes task run only after parent has completed.
    /// Dependencies holds every ancestor (not only the direct parents), so a task also waits for
    /// the ancestors of a parent that completes early, e.g. a parent with no slices. A dependency
    /// that would close a cycle throws.
    /// </summary>
    public static void AddDependancy(TaskStruct* task, TaskStruct* parent) {
      if (task == parent || HasDependency(parent, task->Id)) {
        throw new InvalidOperationException($"Task {task->Id} can not depend on task {parent->Id}: the graph would have a cycle");
      }

      // Already an ancestor, so the order is already enforced.
      if (HasDependency(task, parent->Id)) {
        return;
      }

      if (task->ParentsCount >= MAX_PARENTS) {
        throw new InvalidOperationException($"Task {task->Id} has more than {MAX_PARENTS} dependencies");
      }

      if (parent->ChildrenCount >= MAX_CHILDREN) {
        throw new InvalidOperationException($"Task {parent->Id} has more than {MAX_CHILDREN} dependent tasks");
      }

      task->Parents[task->ParentsCount++]    = parent->Id;
      parent->Children[parent->ChildrenCount++] = task->Id;

      // Tasks are stored in one array with Id equal to the index, so the array starts Id entries
      // before any task.
      InheritDependencies(task - task->Id, task, parent);
    }

    private static bool HasDependency(TaskStruct* task, int id) {
      return (task->Dependencies[id / DEPS_WORD_BIT_SIZE] & (1 << (id % DEPS_WORD_BIT_SIZE))) != 0;
    }

    /// <summary>
    /// Adds <paramref name="parent"/> and its ancestors to the dependencies of
    /// <paramref name="task"/> and, when that added anything, to the tasks depending on it.
    /// </summary>
    private static void InheritDependencies(TaskStruct* tasks, TaskStruct* task, TaskStruct* parent) {
      var changed = false;
      for (var i = 0; i < DEPS_WORD_COUNT; ++i) {
        var merged = task->Dependencies[i] | parent->Dependencies[i];
        if (i == parent->Id / DEPS_WORD_BIT_SIZE) {
          merged |= 1 << (parent->Id % DEPS_WORD_BIT_SIZE);
        }

        if (merged != task->Dependencies[i]) {
          task->Dependencies[i] = merged;
          changed = true;
        }
      }

      if (changed == false) {
        return;
      }

      for (var i = 0; i < task->ChildrenCount; ++i) {
        InheritDependencies(tasks, tasks + task->Children[i], task);
      }
    }
  }

  public unsafe partial class TaskContext {
    /// <summary>
    /// Guards waiting for task completion; <see cref="_completedVersion"/> changes with every
    /// completed task, so a thread that found nothing to run waits only while it is unchanged.
    /// </summary>
    private readonly object _graphLock = new object();
    private int _completedVersion;

    private TaskHandle AddTask(TaskDelegateHandle taskHandle, void* taskArg, int taskSize, int maxSlices, bool mainThread, bool root) {
      if (_tasksCount >= MAX_TASK_DELEGATES) {
        throw new InvalidOperationException($"Out of task slots: at most {MAX_TASK_DELEGATES} tasks per frame");
      }

      if (root == false && (taskHandle.IsValid == false || taskHandle.Id > _taskDelegatesCount)) {
        throw new ArgumentException("The task delegate handle is not registered", nameof(taskHandle));
      }

      if (taskSize < 0) {
        throw new ArgumentOutOfRangeException(nameof(taskSize), taskSize, "must not be negative");
      }

      var task = _tasks + _tasksCount++;
      Assert.Check(task->Id == _tasksCount - 1);

      task->Callback = taskHandle.Id;
      for (var i = 0; i < TaskStruct.DEPS_WORD_COUNT; ++i) {
        task->Dependencies[i] = 0;
      }

      task->ParentsCount    = 0;
      task->ChildrenCount   = 0;
      task->Arg             = taskArg;
      task->MainThread      = mainThread;
      task->Root            = root;
      task->SlicesTaken     = default;
      task->SlicesCompleted = default;

      // taskSize items are cut into at most maxSlices (1 to 32) slices of nearly equal size, each
      // stored as a (start, count) pair. E.g. 10 items in 4 slices: (0,3) (3,3) (6,2) (8,2).
      var slicesCount = Math.Min(taskSize, Math.Max(1, Math.Min(maxSlices, TaskStruct.MAX_SLICES)));
      task->SlicesCount = slicesCount;
      if (slicesCount > 0) {
        var sliceSize = taskSize / slicesCount;
        var leftover  = taskSize % slicesCount;
        var start     = 0;
        for (var i = 0; i < slicesCount; ++i) {
          var count = i < leftover ? sliceSize + 1 : sliceSize;
          task->Slices[i * 2]     = start;
          task->Slices[i * 2 + 1] = count;
          start += count;
        }
      }

      return new TaskHandle(task, false);
    }

    /// <summary>
    /// Marks the task done and wakes the threads waiting for work. Completing a task twice has no
    /// further effect.
    /// </summary>
    private void CompleteTask(TaskStruct* task) {
      var bit = 1 << (task->Id % 32);
      var old = Interlocked.Or(ref _tasksDone.Tasks[task->Id / 32], bit);
      if ((old & bit) != 0) {
        return;
      }

      Interlocked.Increment(ref _completedVersion);
      lock (_graphLock) {
        Monitor.PulseAll(_graphLock);
      }
    }

    /// <summary>
    /// Marks a task and all tasks that depend on it done without running them.
    /// </summary>
    private void ClearAndCompleteTaskRecursive(int taskIndex) {
      var task = _tasks + taskIndex;
      // No slice can be claimed once SlicesTaken is at the maximum. A task cleared before was
      // cleared together with its children.
      if (task->SlicesTaken.Exchange(TaskStruct.MAX_SLICES) >= TaskStruct.MAX_SLICES) {
        return;
      }

      CompleteTask(task);
      for (var i = 0; i < task->ChildrenCount; ++i) {
        ClearAndCompleteTaskRecursive(task->Children[i]);
      }
    }

    /// <summary>
    /// True when the task is a root or descends from one.
    /// </summary>
    private bool ScanForSimulationRootTask(int taskIndex) {
      var task = _tasks + taskIndex;
      if (task->Root) {
        return true;
      }

      // Dependencies holds every ancestor, so the roots among them are found without walking the
      // parents.
      for (var word = 0; word < TaskStruct.DEPS_WORD_COUNT; ++word) {
        var bits = task->Dependencies[word];
        while (bits != 0) {
          var bit = BitOperations.TrailingZeroCount(bits);
          bits &= bits - 1;
          var index = word * TaskStruct.DEPS_WORD_BIT_SIZE + bit;
          if (index < _tasksCount && _tasks[index].Root) {
            return true;
          }
        }
      }

      return false;
    }

    private int GetTaskState(TaskStruct* task) {
      if ((Volatile.Read(ref _tasksDone.Tasks[task->Id / 32]) & (1 << (task->Id % 32))) != 0) {
        return TASK_DONE;
      }

      for (var i = 0; i < TaskStruct.DEPS_WORD_COUNT; ++i) {
        var dependencies = task->Dependencies[i];
        if (dependencies != 0 && (dependencies & ~Volatile.Read(ref _tasksDone.Tasks[i])) != 0) {
          return TASK_CAN_NOT_RUN;
        }
      }

      return TASK_CAN_RUN;
    }

    private bool AllTasksDone() {
      var done = 0;
      for (var i = 0; i < (_tasksCount + 31) / 32; ++i) {
        done += BitOperations.PopCount((uint)Volatile.Read(ref _tasksDone.Tasks[i]));
      }

      return done >= _tasksCount;
    }

    /// <summary>
    /// Stops the graph after a task failed: no slice can be claimed any more and every task counts
    /// as done, so every thread leaves the graph.
    /// </summary>
    private void AbortGraph() {
      for (var i = 0; i < _tasksCount; ++i) {
        _tasks[i].SlicesTaken.Exchange(TaskStruct.MAX_SLICES);
        CompleteTask(_tasks + i);
      }
    }

    private partial class WorkerThread {
      /// <summary>
      /// Runs slices of ready tasks on this thread until every task of the frame is done. Tasks
      /// become ready when all their ancestors are done; every thread queues each ready task once
      /// and claims its slices through SlicesTaken, so each slice runs exactly once. Main-thread
      /// tasks are only run by thread 0. A thread with nothing to run waits until another thread
      /// completes a task. An exception thrown by a task stops the whole graph and is rethrown.
      /// </summary>
      public static void TaskExecuteGraph(TaskContext context, int threadIndex, Profiler profiler) {
        var isMainThread = threadIndex == 0;
        var frame        = new FrameThreadSafe(context._frame, threadIndex);
        var tasks        = context._tasks;

        TaskStruct** items  = stackalloc TaskStruct*[TaskStruct.MAX_TASKS];
        int*         queued = stackalloc int[TaskStruct.DEPS_WORD_COUNT];

        var ready = new TaskRingBuffer(items, TaskStruct.MAX_TASKS);

        try {
          while (context._running) {
            var version = Volatile.Read(ref context._completedVersion);
            if (context.AllTasksDone()) {
              break;
            }

            var tasksCount = context._tasksCount;
            for (var i = 0; i < tasksCount; ++i) {
              var bit = 1 << (i % 32);
              if ((queued[i / 32] & bit) != 0) {
                continue;
              }

              var task = tasks + i;
              if (task->MainThread && isMainThread == false) {
                queued[i / 32] |= bit;
                continue;
              }

              switch (context.GetTaskState(task)) {
                case TASK_DONE:
                  queued[i / 32] |= bit;
                  break;
                case TASK_CAN_RUN:
                  queued[i / 32] |= bit;
                  ready.Push(task);
                  break;
              }
            }

            if (ready._count == 0) {
              lock (context._graphLock) {
                while (Volatile.Read(ref context._completedVersion) == version && context._running) {
                  Monitor.Wait(context._graphLock);
                }
              }

              continue;
            }

            while (ready._count > 0) {
              var task = ready._items[ready._tail];
              ready.Pop();
              RunSlices(context, task, frame, profiler);
            }
          }
        } catch {
          context.AbortGraph();
          throw;
        }
      }

      private static void RunSlices(TaskContext context, TaskStruct* task, FrameThreadSafe frame, Profiler profiler) {
        ref var reference = ref context._taskDelegates[task->Callback];
        while (true) {
          var slice = task->SlicesTaken.IncrementPre() - 1;
          if (slice >= task->SlicesCount) {
            return;
          }

          profiler.Start(reference.Sample);
          try {
            using (reference.Marker.Start()) {
              reference.Delegate(frame, task->Slices[slice * 2], task->Slices[slice * 2 + 1], task->Arg);
            }
          } finally {
            profiler.End();
          }

          if (TaskStruct.CompleteSlice(task)) {
            context.CompleteTask(task);
          }
        }
      }
    }
  }
}
