/*
 * Declares PrototypeAttribute, which records the type a prototype builds; DictionaryEntry, an
 * empty abstract base implementing IPrototype; and FrameTimerPrototype, whose Materialize makes a
 * FrameTimer from Frames or from Seconds depending on Mode. Each of those two fields is hidden in
 * the inspector unless Mode selects it.
 */
namespace Quantum.Prototypes {
  using System;
  using Photon.Deterministic;
  using Quantum.Core;

  public abstract class DictionaryEntry: IPrototype {}

  [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Enum)]
  public class PrototypeAttribute : System.Attribute {
    /// <summary>
    /// Hidden from the debugger view, with the Type property exposing it instead.
    /// </summary>
    [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
    Type _type;

    public PrototypeAttribute(Type type) {
      _type = type;
    }

    public Type Type {
      get { return _type; }
    }
  }

  [Serializable]
  [Prototype(typeof(FrameTimer))]
  public class FrameTimerPrototype : StructPrototype {
    public FrameTimerPrototypeMode Mode;
    [DrawIf(nameof(Mode), (int)FrameTimerPrototypeMode.Frames, compareOperator: CompareOperator.Equal, drawIfMode: DrawIfMode.ReadOnly, Hide = true), Unit(Units.Frames)]
    public Int32 Frames;
    [DrawIf(nameof(Mode), (int)FrameTimerPrototypeMode.Seconds, compareOperator: CompareOperator.Equal, drawIfMode: DrawIfMode.ReadOnly, Hide = true), Unit(Units.Seconds)]
    public FP    Seconds;

    public void Materialize(FrameBase frame, ref FrameTimer result, in PrototypeMaterializationContext context) {
      // A Mode that matches neither case leaves result unchanged.
      switch (Mode) {
        case FrameTimerPrototypeMode.Frames: {
          result = FrameTimer.FromFrames(frame, Frames);
        }
        break;

        case FrameTimerPrototypeMode.Seconds: {
          result = FrameTimer.FromSeconds(frame, Seconds);
        }
        break;
      }
    }
  }
}
