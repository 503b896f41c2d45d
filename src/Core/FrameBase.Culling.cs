namespace Quantum.Core {
  using Photon.Deterministic;
  using Quantum.Task;

  public abstract unsafe partial class FrameBase {
    public partial class Culling {
      /// <summary>
      /// Adds the prediction culling tasks to the frame's task graph after
      /// <paramref name="handle"/> and returns the handle of the last one. They cull every
      /// cullable entity whose Transform2D or Transform3D lies outside the prediction area
      /// (<see cref="FrameContext.SetPredictionArea"/>). Verified frames are never culled, so
      /// nothing is added for them. Call it between <c>TaskContext.BeginFrame</c> and
      /// <c>EndFrame</c>, after the frame's culled state was cleared
      /// (<see cref="FrameBase.OnFrameSimulateBegin"/>).
      /// </summary>
      public TaskHandle Schedule(FrameBase frame, TaskHandle handle) {
        if (frame.IsVerified) {
          return handle;
        }

        // The shared slice indexers are reset on the main thread before the threaded tasks that
        // claim slices through them are queued.
        _data->Transform2DSliceIndexer.Exchange(0);
        _data->Transform3DSliceIndexer.Exchange(0);

        var taskContext = frame.Context.TaskContext;
        handle = taskContext.AddThreadedTask(_cull2DTask, &_data->Transform2DSliceIndexer, handle);
        handle = taskContext.AddThreadedTask(_cull3DTask, &_data->Transform3DSliceIndexer, handle);
        return handle;
      }

      private static void Task_CullTransform2D(FrameThreadSafe frame, int start, int count, void* arg) {
        CullOutsidePredictionArea((FrameBase)frame, (AtomicInt*)arg, false);
      }

      private static void Task_CullTransform3D(FrameThreadSafe frame, int start, int count, void* arg) {
        CullOutsidePredictionArea((FrameBase)frame, (AtomicInt*)arg, true);
      }

      private static void CullOutsidePredictionArea(FrameBase f, AtomicInt* sliceIndexer, bool is3D) {
        var context = f.Context;
        var buffer  = is3D ? f.GetDataBuffer<Transform3D>() : f.GetDataBuffer<Transform2D>();

        // Every thread claims slices of the component buffer through the shared indexer until
        // none is left. Dense index 0 is reserved, so item i is dense index i + 1.
        TaskSlice* slices = stackalloc TaskSlice[context.TaskContext.SlicePerThreadMaxCount];
        var slicer = context.TaskContext.SlicePerThread(sliceIndexer, buffer->Count, slices);
        while (slicer.Next(out var slice)) {
          for (var i = slice.StartInclusive; i < slice.EndExclusive; ++i) {
            var entity = buffer->GetEntityRefByIndex(i + 1);
            if (f.IsCullable(entity) == false) {
              continue;
            }

            var transform = buffer->GetDataPointerByIndex(i + 1);
            var inArea    = is3D ? context.InPredictionArea(f, ((Transform3D*)transform)->Position) : context.InPredictionArea(f, ((Transform2D*)transform)->Position);
            if (inArea == false) {
              f.Cull(entity);
            }
          }
        }
      }
    }
  }
}
