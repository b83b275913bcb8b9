using Xunit;

namespace RaldaLia.PCBoosterPro.Tests
{
    public class SelfTests
    {
        [Fact]
        public void WindowsDeepCleanupSelfTestPasses() { Assert.True(WindowsDeepCleanupService.SelfTest()); }

        [Fact]
        public void BoostSelfTestPasses() { Assert.True(BoostService.SelfTest()); }
    }
}
