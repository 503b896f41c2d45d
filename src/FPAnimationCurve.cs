namespace Quantum {
  using Photon.Deterministic;

  [System.Serializable]
  public struct FPAnimationCurve {
    public FP[] Samples;
    public int PreWrapMode;
    public int PostWrapMode;
    public FP StartTime;
    public FP EndTime;
    public int Resolution;
    public int OriginalPreWrapMode;
    public int OriginalPostWrapMode;

    public Keyframe[] Keys;

    public enum WrapMode {
      Clamp = 0,
      Loop = 1,
      PingPong = 2
    }

    [System.Serializable]
    public struct Keyframe {
      public FP Time;
      public FP Value;
      public FP InTangent;
      public FP OutTangent;
      public int TangentMode;
      public byte TangentModeLeft;
      public byte TangentModeRight;
      public byte WeightedMode;
    }

    public FP Evaluate(FP time) {
      if (Samples == null || Samples.Length == 0) {
        return 0;
      } else if (Samples.Length == 1) {
        return Samples[0];
      } else {
        time = FPMath.ClampUseable(time);
        // Normalizes time into the curve range, so StartTime maps to 0 and EndTime to 1. It
        // assumes EndTime differs from StartTime.
        time = (time - StartTime) / (EndTime - StartTime);

        if (time < FP._0) {
          switch (PreWrapMode) {
            case (int)WrapMode.Clamp:
              time = 0;
              break;
            case (int)WrapMode.PingPong:
              // Absolute value without branching, then the raw & 65535 keeps the fractional part
              // of a 16.16 fixed-point value; -0.25 becomes 0.25, mirrored about the start.
              time.RawValue = ((time.RawValue + (time.RawValue >> 63)) ^ (time.RawValue >> 63)) & 65535L;
              break;
            case (int)WrapMode.Loop:
              time.RawValue = ((time.RawValue + (time.RawValue >> 63)) ^ (time.RawValue >> 63)) & 65535L;
              // Wraps the fraction back from the end, so -0.25 becomes 0.75, while an exact 0
              // stays 0.
              time.RawValue = time.RawValue == 0 ? time.RawValue : (65536L - time.RawValue);
              break;
          }
        } else if (time > FP._1) {
          switch (PostWrapMode) {
            case (int)WrapMode.Clamp:
              time = 1;
              break;
            case (int)WrapMode.Loop:
              time.RawValue = time.RawValue & 65535L;
              // A whole-number overshoot maps to 1 instead of 0, so time 2.0 evaluates to the last
              // sample.
              time.RawValue = time.RawValue == 0L ? 65536L : time.RawValue;
              break;
            case (int)WrapMode.PingPong:
              time.RawValue = time.RawValue & 65535L;
              // Mirrors the fractional overshoot, so 1.25 becomes 0.75. An exact whole number
              // gives 65536, which is 1.0.
              time.RawValue = 65536L - time.RawValue;
              break;
          }
        }

        // find the interval of stored samples we are in
        // Same as floor(time * (samplesCount - 1))
        int N = Samples.Length - 1;

        int integerPart = FPMath.Clamp((int)FP.MulTruncate(N, time), 0, N);

        long fracMultiplied = N * time.RawValue;
        // Ceiling of N*time in 16.16 fixed point, which picks the upper sample; with N = 4 and
        // time 0.3 the lower index is 1 and the upper is 2.
        int ceiledPart = (fracMultiplied & 65535L) >= 1L ? (int)((fracMultiplied >> 16) + 1) : (int)(fracMultiplied >> 16);

        int stepIndex = FPMath.Clamp(ceiledPart, 0, N);

        // Evaluate between sample[sampleIndex] and [sampleIndex + 1]
        FP step = FP._1 / N;

        // getting local [0,1] value inside which we are doing interpolation
        FP tt = time / step;

        FP frac;
        // Keeps the fractional part of time/step as the blend factor between the two samples.
        frac.RawValue = tt.RawValue & 65535L;

        FP sample1 = Samples[integerPart];
        FP sample2 = Samples[stepIndex];
        // get interpolated value inside the interval
        FP v0v1;
        // Fixed-point lerp; adding 32768 before the shift rounds to nearest instead of truncating.
        v0v1.RawValue = sample1.RawValue + (((sample2.RawValue - sample1.RawValue) * FPMath.Clamp01(frac).RawValue + 32768L) >> 16);
        return v0v1;
      }
    }
  }
}
