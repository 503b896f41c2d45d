using System;
using System.Runtime.InteropServices;
using Photon.Deterministic;

namespace Quantum {
  
  /// <summary>
  /// Describes the current state of a button (pressed/released).
  /// Can also be used as bool.
  /// </summary>
  [StructLayout(LayoutKind.Explicit)]
  public struct Button {
    
    /// <summary>
    /// The struct size.
    /// </summary>
    public const int SIZE = 4 + 4 + 4;

    /// <summary>
    /// True if the button is currently pressed.
    /// </summary>
    public bool IsDown {
      // The button is down when the press frame is more recent than the release frame. A default
      // Button (all zero) is not down.
      get { return _frameDown > _frameUp; }
    }

    /// <summary>
    /// True if the button was pressed in the current frame.
    /// </summary>
    public bool WasPressed {
      // The check on _frameDown > 0 stops a default Button, whose fields are all 0, from reporting
      // a press at frame 0.
      get { return _frameDown == _frameCurrent && _frameDown > 0; }
    }

    /// <summary>
    /// True if the button was released in the current frame.
    /// </summary>
    public bool WasReleased {
      get { return _frameUp == _frameCurrent && _frameUp > _frameDown; }
    }

    [FieldOffset(0)] private int _frameUp;

    [FieldOffset(4)]  private int _frameDown;

    /// <summary>
    /// The current frame, as stored by the Update call.
    /// </summary>
    [FieldOffset(8)]
    private int _frameCurrent;

    public Button Update(int frame, bool state) {
      _frameCurrent = frame;
      if (state) {
        // A press is recorded only after a release or on first use, so holding keeps the original
        // frame. E.g. pressed at 5 and still held at 6: _frameDown stays 5 and WasPressed is false
        // at 6.
        if (_frameUp > _frameDown || (_frameDown == 0 && _frameUp == 0)) {
          _frameDown = frame;
        }
      } else {
        if (_frameDown > _frameUp) {
          _frameUp = frame;
        }
      }

      return this;
    }

    public static implicit operator bool(Button k) {
      return k.IsDown;
    }

    /// <summary>
    /// Fakes frame 1. A Button made from true reports WasPressed, and one made from false reports
    /// WasReleased.
    /// </summary>
    public static implicit operator Button(bool k) {
      if (k) {
        return new Button {
          _frameCurrent = 1,
          _frameDown = 1,
          _frameUp = 0
        };
      } else {
        return new Button {
          _frameCurrent = 1,
          _frameDown = 0,
          _frameUp = 1
        };
      }
    }

    #pragma warning disable 1591
    public static unsafe void Serialize(Button* ptr, FrameSerializer serializer) {
      // Input mode sends only one bool. Reading it back goes through the bool conversion, so the
      // frames come back as 1. Full mode writes and reads the three ints in the same fixed order.
      if (serializer.InputMode) {
        if (serializer.Writing) {
          serializer.Stream.WriteBoolean(*ptr);
        } else {
          *ptr = serializer.Stream.ReadBoolean();
        }
      } else {
        if (serializer.Writing) {
          serializer.Stream.WriteInt(ptr->_frameUp);
          serializer.Stream.WriteInt(ptr->_frameDown);
          serializer.Stream.WriteInt(ptr->_frameCurrent);
        } else {
          ptr->_frameUp = serializer.Stream.ReadInt();
          ptr->_frameDown = serializer.Stream.ReadInt();
          ptr->_frameCurrent = serializer.Stream.ReadInt();
        }
      }
    }
#pragma warning restore 1591
    public override string ToString() {
      return String.Format("[{0}: {1}, {2}: {3}, {4}: {5}]", "_frameUp", _frameUp, "_frameDown", _frameDown, "_frameCurrent", _frameCurrent);
    }
    public override int GetHashCode() {
      unchecked {
        int __result = 17;
        __result = __result * 31 + _frameUp.GetHashCode();
        __result = __result * 31 + _frameDown.GetHashCode();
        __result = __result * 31 + _frameCurrent.GetHashCode();
        return __result;
      }

    }
  }
}
