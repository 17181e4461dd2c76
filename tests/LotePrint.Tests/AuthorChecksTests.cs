using System.Reflection;
using Xunit;

// The WinForms tests share one Mono UI thread and the desk tests move LocalApplicationData for
// the whole process, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VeltaTra.Tests
{
    /// <summary>The author's own self-checks, each run as a test.</summary>
    public class AuthorChecksTests
    {
        [Fact]
        public void LotPersonalizationChecksPass() { LotPersonalizationTests.Run(); }

        [Theory]
        [InlineData("TestStockAllocationModel")]
        [InlineData("TestStockRebalance")]
        [InlineData("TestAutomaticUniqueMapping")]
        [InlineData("TestDailyOrderLock")]
        [InlineData("TestManualSeparationApprovalRules")]
        [InlineData("TestStorePdfSearchWindowConstruction")]
        [InlineData("TestProductionOrder")]
        [InlineData("TestPdfIdentityValidation")]
        [InlineData("TestResponsiveWindows")]
        public void ProgramSelfCheckPasses(string name)
        {
            var check = typeof(Program).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static);
            Assert.True((bool)check.Invoke(null, null), name);
        }
    }
}
