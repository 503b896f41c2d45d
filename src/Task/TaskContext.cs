/*
 * Runs a per-frame dependency graph of tasks held in a fixed unmanaged pool. Delegates are
 * registered once, each getting a handle id. Then each frame calls BeginFrame, adds tasks through
 * the Add methods and links them through TaskHandle. EndFrame validates the graph, hands worker
 * actions to the frame's TaskRunner and runs thread 0's share on the calling thread. It then polls
 * until the workers finish, updating the resource manager meanwhile. TaskSlicer divides an index
 * range into slices, either claimed through a shared atomic counter or fetched by explicit index.
 */
namespace Quantum.Task {
  using System;
  using System.Collections.Generic;
  using System.Runtime.InteropServices;
  using System.Threading;
  using Core;
  using Photon.Deterministic;
  using static Photon.Deterministic.Native;
  using Profiling;

  internal unsafe partial struct TaskStruct {
    public const int MAX_SLICES   = 32;
    public const int MAX_TASKS    = 1024;
    public const int MAX_CHILDREN = 8;
    public const int MAX_PARENTS  = 8;

    public const int DEPS_WORD_BIT_SIZE = 32;
    /// <summary>
    /// (1024 + 31) / 32 = 32 words, enough for one bit per possible task id.
    /// </summary>
    public const int DEPS_WORD_COUNT    = (MAX_TASKS + DEPS_WORD_BIT_SIZE - 1) / DEPS_WORD_BIT_SIZE;
    public int Id;
    public int Callback;
    public fixed int Dependencies[DEPS_WORD_COUNT];
    /// <summary>
    /// Parents and Children have fixed capacity; ParentsCount and ChildrenCount say how many
    /// entries are live.
    /// </summary>
    public fixed int Parents[MAX_PARENTS];
    public int ParentsCount;
    public fixed int Children[MAX_CHILDREN];
    public int ChildrenCount;
    public unsafe void* Arg;
    public int SlicesCount;

    public bool MainThread;
    public bool Root;

    /// <summary>
    /// Shared across threads; SlicesCompleted is advanced only through CompleteSlice.
    /// </summary>
    public AtomicInt SlicesTaken;
    public AtomicInt SlicesCompleted;

    /// <summary>
    /// Room for two ints per slice, 64 ints in all.
    /// </summary>
    public fixed int Slices[MAX_SLICES * 2];

    /// <summary>
    /// Only the caller whose increment brings the count to SlicesCount gets true, so exactly one
    /// thread sees the task finish. With SlicesCount 3, three calls return false, false, true, and
    /// a fourth throws.
    /// </summary>
    public static unsafe bool CompleteSlice(TaskStruct* task) {
      var slicesCompleted = task->SlicesCompleted.IncrementPre();
      if (slicesCompleted > task->SlicesCount) {
        throw new InvalidOperationException();
      }

      return slicesCompleted == task->SlicesCount;
    }
  }

  /// <summary>
  /// With an indexer, slices are claimed through Next(out); without one, the caller picks them
  /// through Next(int, out).
  /// </summary>
  public unsafe struct TaskSlicer {
    private AtomicInt* _indexer;
    private TaskSlice* _slices;
    private int        _slicesCount;

    public TaskSlicer(AtomicInt* indexer, TaskSlice* slices, int slicesCount) {
      _indexer     = indexer;
      _slices      = slices;
      _slicesCount = slicesCount;
    }

    public bool Next(out TaskSlice slice) {
      Assert.Check(_indexer != null);
      // IncrementPre returns the new count, so the first call claims index 0 and concurrent
      // callers never get the same index. Once the counter passes the slice count, every further
      // call returns false.
      var index = _indexer->IncrementPre() - 1;
      if (index < _slicesCount) {
        slice = _slices[index];
        return true;
      }

      slice = default;
      return false;
    }

    public bool Next(int index, out TaskSlice slice) {
      // This mode is only for slicers built without an indexer.
      Assert.Check(_indexer == null);
      if (index < _slicesCount) {
        slice = _slices[index];
        return true;
      }

      slice = default;
      return false;
    }
  }

  public unsafe partial class TaskContext {
    /// <summary>
    /// Slot 0 of the delegate table is never filled, because handle ids start at 1.
    /// </summary>
    private const int TASK_CAN_NOT_RUN   = 0;
    private const int TASK_CAN_RUN       = 1;
    private const int TASK_DONE          = 2;
    private const int MAX_TASK_DELEGATES = 1024;

    private TaskStruct* _tasks;
    private int         _tasksCount;

    /// <summary>
    /// 1024 / 32 = 32 ints, one bit per task.
    /// </summary>
    private           TasksDone _tasksDone;
    private           int       _taskDelegatesCount = 0;
    private TaskDelegateReference[] _taskDelegates      = new TaskDelegateReference[MAX_TASK_DELEGATES];
    private TaskStruct*[] _taskRoots;
    private int _taskRootsCount;
    private volatile bool     _running;

    private WorkerThread[] _threads;

    /// <summary>
    /// Holds the ExecuteGraph of workers 1 onward; worker 0 runs on the thread that calls EndFrame.
    /// </summary>
    private Action[] _threadsActions;

    private Profiler _profilerMainThread;
    private ProfilerContext _profilerContext;

    private FrameBase _frame;
    private FrameContext _frameContext;
    
    public int ThreadCount => _threads.Length;
    public bool SingleThreaded => _threads.Length == 1;
    /// <summary>
    /// The most slices SlicePerThread can produce, so a slice buffer of this length is always large
    /// enough.
    /// </summary>
    public int SlicePerThreadMaxCount => ThreadCount * 2;
    public int TaskCount => _tasksCount;

    
    public TaskContext(Allocator allocator, DeterministicPlatformInfo platformInfo, ProfilerContext profilerContext, FrameContext frameContext) {
      Log.Trace("TaskContext: Created");
      // Raises the priority of the constructing thread, the same thread that is expected to call
      // EndFrame and run worker 0.
      Thread.CurrentThread.Priority = ThreadPriority.Highest;
      _profilerContext = profilerContext;
      _frameContext    = frameContext;
      _running         = true;
      _tasksDone       = default;
      _taskRoots = new TaskStruct*[MAX_TASK_DELEGATES];

      _profilerMainThread = profilerContext.CreateProfilerForTaskThread(0, "Main Thread");

      // The pool is zeroed and each Id is set to its index, so a task's pointer offset and its Id
      // always match.
      _tasks = (TaskStruct*)allocator.AllocAndClear(sizeof(TaskStruct) * MAX_TASK_DELEGATES);
      for (var i = 0; i < MAX_TASK_DELEGATES; ++i) {
        _tasks[i].Id = i;
      }

      // At least one worker exists even when CoreCount is zero or negative.
      _threads = new WorkerThread[Math.Max(1, platformInfo.CoreCount)];
      var actions = new List<Action>();
      for (var i = 0; i < _threads.Length; ++i) {
        _threads[i] = new WorkerThread(this, i == 0, i, platformInfo);
        if (i > 0) {
          actions.Add(_threads[i].ExecuteGraph);
        }
      }

      // Only workers after index 0 get an action.
      _threadsActions = actions.ToArray();
    }

    /// <summary>
    /// Creates an array of slices, a reference to the instance calling it is required as slicing is dependant on the
    /// configuration of the task pool.
    /// </summary>
    public TaskSlicer SlicePerThread(int arrayCount, TaskSlice* slices) {
      // A null indexer means only Next(int, out) may be used on the result.
      return SlicePerThread(null, arrayCount, slices);
    }

    /// <summary>
    ///     Creates an array of slices, a reference to the instance calling it is required as slicing is dependant on the
    ///     configuration of the task pool.
    /// </summary>
    public TaskSlicer SlicePerThread(AtomicInt* arrayIndexer, int arrayCount, TaskSlice* slices) {
      // For example, arrayCount 10 with 4 threads gives 8 slices of size 1 with leftover 2. The
      // counts are then 2, 2, 1, 1, 1, 1, 1, 1, covering [0,2), [2,4), [4,5) … [9,10).
      var sliceCount = ThreadCount == 1 ? 1 : ThreadCount * 2;

      var sliceSize = arrayCount / sliceCount;
      var leftover = arrayCount % sliceCount;

      // With fewer items than slices, each item gets its own slice: arrayCount 3 gives 3 slices.
      // arrayCount 0 gives none, so Next returns false at once.
      if (sliceSize == 0) {
        sliceCount = leftover;
        for (var i = 0; i < leftover; i++) {
          slices[i].StartInclusive = i;
          slices[i].EndExclusive = (i + 1); //only go to the number we need.
        }
      } else {
        var start = 0;
        for (var i = 0; i < sliceCount; i++) {
          var count = i < leftover ? sliceSize + 1 : sliceSize;
          slices[i].StartInclusive = start;
          slices[i].EndExclusive = start + count;
          start += count;
        }
      }

      return new TaskSlicer(arrayIndexer, slices, sliceCount);
    }

    public void BeginFrame(FrameBase frame) {
      // Resetting the counts makes new tasks reuse the pool from index 0.
      _tasksCount = 0;
      _taskRootsCount = 0;
      _frame      = frame;
      _tasksDone  = default;
    }

    public void EndFrame() {
      // With no tasks nothing is scheduled, and _frame keeps the frame from BeginFrame.
      if (_tasksCount <= 0) {
        return;
      }

      // This scope spans the whole method, including the wait for workers.
      using var frameEnd = HostProfiler.Markers.TaskContextEndFrame.Start();

      using (HostProfiler.Markers.TaskContextPrepareTaskGraph.Start()) {
        for (var i = 0; i < _tasksCount; ++i) {
          var task = _tasks + i;
          // A task without parents is valid only when flagged Root; those are collected and
          // completed before execution starts.
          if (task->ParentsCount == 0) {
            if (task->Root) {
              _taskRoots[_taskRootsCount++] = task;
              CompleteTask(task);
            } else {
              ClearAndCompleteTaskRecursive(i);
              Log.Error($"Task {_taskDelegates[task->Callback].Name} scheduled with no dependency. The task and all it's children will not execute.");
            }
          } else {
            // A main-thread task that has parents must still trace back to a simulation root task,
            // or it is cleared along with its descendants.
            if (task->MainThread) {
              if (ScanForSimulationRootTask(i) == false) {
                Log.Error($"Task {_taskDelegates[task->Callback].Name} was scheduled as a Main Thread task outside of the simulation task root. The task and all it's children will not execute.");
                ClearAndCompleteTaskRecursive(i);
              }
            }

            // A task with zero slices has no work, so it is completed here during preparation.
            if (task->SlicesCount == 0) {
              CompleteTask(task);
            }
          }
        }
      }

      using (HostProfiler.Markers.TaskContextScheduleTaskRunner.Start()) {
        // Workers are scheduled before the calling thread runs its own share, so both run at once.
        _frameContext.TaskRunner.Schedule(_threadsActions);
      }

      try {
        using (HostProfiler.Markers.TaskContextTaskExecuteGraph.Start()) {
          WorkerThread.TaskExecuteGraph(this, 0, _profilerMainThread);
        }
      } catch (Exception ex) {
        Log.Exception(ex);
      }
      var resourceManager = _frameContext.ResourceManager;
      // While workers finish, the calling thread keeps updating the resource manager instead of
      // blocking.
      while (_frameContext.TaskRunner.PollForComplete() == false) {
        resourceManager.Update(true, _profilerMainThread);
      }
      _frame = null;
    }

    internal void SimulationBegin() { }

    internal void SimulationEnd() {
      var resourceManager = _frameContext.ResourceManager;
      resourceManager.Update(false, default(Profiler));
    }

    /// <summary>
    /// Clears the running flag before freeing the task pool.
    /// </summary>
    internal void Dispose() {
      // For good measure, this should never be hit but putting a guard in place should the worker threads not be disabled.
      Volatile.Write(ref _running, false);

      _frameContext.Allocator.Free(_tasks);
    }

    public void RegisterDelegate(TaskDelegate taskDelegate, ref TaskDelegateHandle taskDelegateHandle) {
      // An Id of 0 marks an unregistered handle, so registering through an already-set handle does
      // nothing.
      if (taskDelegateHandle.Id == 0) {
        RegisterDelegate(taskDelegate, taskDelegate.Method.Name, ref taskDelegateHandle);
      }
    }

    public void RegisterDelegate(TaskDelegate taskDelegate, string name, ref TaskDelegateHandle taskDelegateHandle) {
      if (taskDelegateHandle.Id != 0) {
        return;
      }

      // The check makes 1023 the largest id handed out: at count 1022 the next id is 1023, and at
      // 1023 this throws.
      if (_taskDelegatesCount + 1 >= MAX_TASK_DELEGATES) {
        throw new InvalidOperationException("Out of Task Delegate slots");
      }

      taskDelegateHandle = new TaskDelegateHandle(++_taskDelegatesCount);

      ref var reference = ref _taskDelegates[taskDelegateHandle.Id];
      // Each fresh id must map to an empty slot.
      if (reference.Delegate != null) {
        throw new InvalidOperationException();
      }

      reference.Delegate = taskDelegate;
      reference.Sample   = name + " #13a0cf";
      reference.Name     = name;
      // Without an installed profiler this marker is zero and its Start and End do nothing.
      reference.Marker   = HostProfiler.CreateMarker(name);
    }

    public TaskHandle AddArrayTask(TaskDelegateHandle taskHandle, void* taskArg, int taskSize, int maxSlices = TaskStruct.MAX_SLICES) {
      // Passes taskSize and maxSlices through unchanged, with neither the main-thread nor the root
      // flag set.
      return AddTask(taskHandle, taskArg, taskSize, maxSlices, false, false);
    }

    public TaskHandle AddArrayTask(TaskDelegateHandle taskHandle, void* taskArg, int taskSize, TaskHandle dependancy, int maxSlices = TaskStruct.MAX_SLICES) {
      var handle = AddArrayTask(taskHandle, taskArg, taskSize, maxSlices);
      handle.AddDependency(dependancy);
      return handle;
    }

    public TaskHandle AddSingletonTask(TaskDelegateHandle taskHandle, void* taskArg) {
      // A singleton task has one item and at most one slice.
      return AddTask(taskHandle, taskArg, 1, 1, false, false);
    }

    public TaskHandle AddSingletonTask(TaskDelegateHandle taskHandle, void* taskArg, TaskHandle dependancy) {
      var handle = AddSingletonTask(taskHandle, taskArg);
      handle.AddDependency(dependancy);
      return handle;
    }

    public TaskHandle AddThreadedTask(TaskDelegateHandle taskHandle, void* taskArg) {
      // One slice per thread, capped at MAX_SLICES: 8 threads give 8 slices, and 64 give 32.
      var slices = Math.Min(TaskStruct.MAX_SLICES, _threads.Length);
      return AddTask(taskHandle, taskArg, slices, slices, false, false);
    }

    public TaskHandle AddThreadedTask(TaskDelegateHandle taskHandle, void* taskArg, TaskHandle dependancy) {
      var handle = AddThreadedTask(taskHandle, taskArg);
      handle.AddDependency(dependancy);
      return handle;
    }

    public TaskHandle AddMainThreadTask(TaskDelegateHandle taskHandle, void* taskArg) {
      // Sets the main-thread flag, which EndFrame checks against the simulation root.
      return AddTask(taskHandle, taskArg, 1, 1, true, false);
    }

    public TaskHandle AddMainThreadTask(TaskDelegateHandle taskHandle, void* taskArg, TaskHandle dependancy) {
      var handle = AddTask(taskHandle, taskArg, 1, 1, true, false);
      handle.AddDependency(dependancy);
      return handle;
    }

    public TaskHandle AddRootTask() {
      // Has no delegate, argument or slices, and is flagged both main-thread and root. EndFrame
      // completes it directly because it has no parents.
      return AddTask(default, null, 0, 0, true, true);
    }

    private struct TaskDelegateReference {
      public string                Name;
      public string                Sample;
      public TaskDelegate          Delegate;
      public HostProfilerMarker    Marker;
    }

    private partial class WorkerThread {
      private readonly TaskContext _context;
      private readonly Profiler    _profiler;
      private readonly int         _threadIndex;

      public WorkerThread(TaskContext context, bool isMainThread, int threadIndex, DeterministicPlatformInfo platformInfo) {
        _context = context;

        _threadIndex = threadIndex;

        // Worker 0 shares the main-thread profiler instead of creating a second one.
        if (isMainThread) {
          // We reuse the main profiler created in TaskContext.
          _profiler = _context._profilerMainThread;
        } else {
          _profiler = _context._profilerContext.CreateProfilerForTaskThread(_threadIndex,
            "Worker Thread #" + _threadIndex);
        }
      }

      /// <summary>
      /// This is the action scheduled on the TaskRunner; the profiler is reset before each graph
      /// run.
      /// </summary>
      public void ExecuteGraph() {
        _profiler.Reset();
        TaskExecuteGraph(_context, _threadIndex, _profiler);
      }

      /// <summary>
      /// A fixed-capacity FIFO over a caller-supplied pointer array. Push writes at _head and Pop
      /// advances _tail, both wrapping: with capacity 4, _head goes 3 → 0.
      /// </summary>
      private struct TaskRingBuffer {
        public int _head;
        public int _tail;
        public int _count;
        public int _capacity;
        public TaskStruct** _items;

        public TaskRingBuffer(TaskStruct** items, int capacity) {
          _items    = items;
          _head     = 0;
          _tail     = 0;
          _count    = 0;
          _capacity = capacity;
        }

        public void Push(TaskStruct* item) {
          _items[_head] = item;
          _head         = (_head + 1) % _capacity;
          ++_count;
        }

        public void Pop() {
          _tail = (_tail + 1) % _capacity;
          --_count;
        }
      }
    }

    private struct TasksDone {
      public fixed int Tasks[MAX_TASK_DELEGATES / 32];
    }
  }
}
