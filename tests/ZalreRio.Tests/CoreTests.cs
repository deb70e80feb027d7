using ZalreRio.Core;

namespace ZalreRio.Tests;

public class CoreTests
{
    [Fact]
    public void FrameRateParsesFractions()
    {
        Assert.Equal(30000.0 / 1001, FrameRate.Parse("30000/1001").Fps, 6);
    }
}
