using Xunit;

namespace RaldaLia.PCBoosterPro.Tests
{
    public class SelfTests
    {
        [Fact]
        public void WindowsDeepCleanupSelfTestPasses() { Assert.True(WindowsDeepCleanupService.SelfTest()); }

        [Fact]
        public void BoostSelfTestPasses() { Assert.True(BoostService.SelfTest()); }

        [Fact]
        public void SimpleStartRollbackSelfTestPasses() { Assert.True(SimpleStartRollbackService.SelfTest()); }

        [Fact]
        public void StorageMapSelfTestPasses() { Assert.True(StorageMapService.SelfTest()); }

        [Fact]
        public void BackgroundCareSelfTestPasses() { Assert.True(BackgroundCareService.SelfTest()); }
    }
}
