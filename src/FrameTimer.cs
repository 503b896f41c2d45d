/*
 * Stores a timer as one absolute target frame number, where a value of zero or below means unset.
 * Timers are built from a frame's current number plus a delay in frames or seconds, then checked
 * against later frames for expiry and remaining frames or time.
 */
using System.Runtime.InteropServices;

namespace Quantum {
    using Photon.Deterministic;

    [StructLayout(LayoutKind.Explicit)]
    public struct FrameTimer {
        public const int SIZE = 4;

        [FieldOffset(0)]
        public int Value;

        // Properties
        public bool IsValid => Value > 0;

        /// <summary>
        /// An invalid timer reports null, as RemainingFrames does.
        /// </summary>
        public int? TargetFrame => IsValid ? (int?)Value : null;

        public bool IsExpired(Core.FrameBase frame) {
            // Expiry counts the target frame itself: with Value 13, frame 13 is already expired.
            return IsValid && Value <= frame.Number;
        }

        public bool IsExpiredOrNotValid(Core.FrameBase frame) {
            return !IsValid || IsExpired(frame);
        }

        public int? RemainingFrames(Core.FrameBase frame) {
            // After expiry the count is clamped at zero rather than going negative: Value 13 on
            // frame 15 gives 0.
            return IsValid ? (int?)(int)FPMath.Max(FP._0, (FP)(Value - frame.Number)) : null;
        }

        public FP? RemainingTime(Core.FrameBase frame) {
            int? frames = RemainingFrames(frame);
            return frames.HasValue ? (FP?)(frames.Value * frame.DeltaTime) : null;
        }

        public static FrameTimer FromSeconds(Core.FrameBase frame, FP delayInSeconds) {
            var result = new FrameTimer();

            // The frame count rounds up, so 0.5 s at DeltaTime 0.2 is 2.5 → 3 frames; from frame
            // 10 this gives Value 13.
            result.Value = frame.Number + FPMath.CeilToInt(delayInSeconds / frame.DeltaTime);
            return result;
        }

        public static FrameTimer FromFrames(Core.FrameBase frame, int frames) {
            var result = new FrameTimer();

            // A result of zero or below, such as zero frames on frame 0, makes the timer report
            // itself invalid.
            result.Value = frame.Number + frames;

            return result;
        }

        // Overrides
        public override int GetHashCode() {
            unchecked {
                int hash = 0;
                hash = hash * 31 + Value;
                return hash;
            }
        }
    }
}
