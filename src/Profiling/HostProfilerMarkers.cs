/*
 * Holds a fixed set of host profiler markers for entity and component copies, asset database
 * copies, task graph steps, checksum calculation, frame copies and the game's event and simulation
 * stages. The constructor asks the given IHostProfiler for each marker by its display label and
 * stores the result in a readonly field. Code can then reuse a marker by reading the field rather
 * than calling CreateMarker again.
 */
namespace Quantum.Profiling {

  /// <summary>
  /// Because the struct is readonly, its fields are set only in the constructor;
  /// default(HostProfilerMarkers) leaves every field at its type's default rather than holding a
  /// created marker.
  /// </summary>
  public readonly struct HostProfilerMarkers {

    public readonly HostProfilerMarker CopyEntityInfo;
    public readonly HostProfilerMarker CopyComponentData;

    public readonly HostProfilerMarker DynamicDBCopyFromIncrementAll;
    public readonly HostProfilerMarker DynamicDBCopyFromDisposeAll;
    
    // Task context
    public readonly HostProfilerMarker TaskContextEndFrame;
    public readonly HostProfilerMarker TaskContextPrepareTaskGraph;
    public readonly HostProfilerMarker TaskContextScheduleTaskRunner;
    public readonly HostProfilerMarker TaskContextTaskExecuteGraph;

    // Frame
    public readonly HostProfilerMarker CalculateChecksumInternal;

    // Sync Frame
    public readonly HostProfilerMarker FrameCopy;
    public readonly HostProfilerMarker FrameCopyHeap;
    public readonly HostProfilerMarker FrameCopyGlobals;
    public readonly HostProfilerMarker FrameCopyUser;

    // Quantum Game
    public readonly HostProfilerMarker InvokeEvents;
    public readonly HostProfilerMarker RaiseEvent;
    public readonly HostProfilerMarker RecordingSnapshots;
    public readonly HostProfilerMarker OnSimulate;
    public readonly HostProfilerMarker OnSimulateInitProfiler;
    public readonly HostProfilerMarker OnSimulateApplyInputs;
    public readonly HostProfilerMarker OnSimulateBegin;
    public readonly HostProfilerMarker OnSimulateUpdatePlayerData;
    public readonly HostProfilerMarker OnSimulateSchedulingTasks;
    
    public readonly HostProfilerMarker InvokeOnChecksumErrorFrameDump;
    public readonly HostProfilerMarker InvokeOnUpdateView;
    public readonly HostProfilerMarker InvokeOnSimulateFinished;
    public readonly HostProfilerMarker InvokeOnEvent;

    /// <summary>
    /// Calls CreateMarker on the given profiler once per field, so a null profiler throws
    /// NullReferenceException at the first call. Each string is only the display label handed to
    /// the profiler.
    /// </summary>
    public HostProfilerMarkers(IHostProfiler profiler) {
      CopyEntityInfo     = profiler.CreateMarker("Copy Entity Info");
      CopyComponentData  = profiler.CreateMarker("Copy Component Data");
      
      DynamicDBCopyFromIncrementAll = profiler.CreateMarker("DynamicAssetDB.CopyFrom.IncrementAll");
      DynamicDBCopyFromDisposeAll   = profiler.CreateMarker("DynamicAssetDB.CopyFrom.DisposeAll");

      // Task Context
      TaskContextEndFrame           = profiler.CreateMarker("Quantum.TaskContext.EndFrame");
      // Prepare and Schedule use plain labels, while EndFrame and TaskExecuteGraph carry dotted
      // prefixes, so these labels do not all follow one naming pattern in a capture.
      TaskContextPrepareTaskGraph   = profiler.CreateMarker("Prepare Task Graph");
      TaskContextScheduleTaskRunner = profiler.CreateMarker("Schedule Task Runner");
      TaskContextTaskExecuteGraph   = profiler.CreateMarker("WorkerThread.TaskExecuteGraph");

      // Frame
      CalculateChecksumInternal = profiler.CreateMarker("CalculateChecksumInternal");

      // Sync Frame
      FrameCopy           = profiler.CreateMarker("Frame Copy");
      FrameCopyHeap       = profiler.CreateMarker("Copy Heap");
      FrameCopyGlobals    = profiler.CreateMarker("Copy Globals");
      FrameCopyUser       = profiler.CreateMarker("Copy User");

      // Quantum Game
      InvokeEvents = profiler.CreateMarker("QuantumGame.InvokeEvents");
      RaiseEvent = profiler.CreateMarker("QuantumGame.RaiseEvent");
      RecordingSnapshots = profiler.CreateMarker("QuantumGame.RecordingSnapshots");
      OnSimulate = profiler.CreateMarker("QuantumGame.OnSimulate");
      // The OnSimulate sub-step markers use short labels without the QuantumGame prefix that
      // OnSimulate itself has.
      OnSimulateInitProfiler = profiler.CreateMarker("Init Profiler");
      OnSimulateApplyInputs = profiler.CreateMarker("ApplyInputs");
      OnSimulateBegin = profiler.CreateMarker("OnSimulateBegin");
      OnSimulateUpdatePlayerData = profiler.CreateMarker("UpdatePlayerData");
      OnSimulateSchedulingTasks = profiler.CreateMarker("Scheduling Tasks");
      
      InvokeOnChecksumErrorFrameDump = profiler.CreateMarker("QuantumGame.InvokeOnChecksumErrorFrameDump");
      InvokeOnUpdateView = profiler.CreateMarker("QuantumGame.InvokeOnUpdateView");
      InvokeOnSimulateFinished = profiler.CreateMarker("QuantumGame.InvokeOnSimulateFinished");
      InvokeOnEvent = profiler.CreateMarker("QuantumGame.InvokeOnEvent");
    }
  }
}
