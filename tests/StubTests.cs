using Photon.Deterministic;
using Xunit;

namespace Quantum.Tests {
  using Assert = Xunit.Assert;

  public class StubTests {
    [Fact]
    public void FixedPointMultipliesInQ48_16() {
      FP a = 3;
      Assert.Equal(6L << 16, (a * 2).RawValue);
    }
  }
}
