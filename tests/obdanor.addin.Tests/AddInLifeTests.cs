using obdanor.addin.Functions;
using Xunit;

namespace obdanor.addin.Tests
{
    public class AddInLifeTests
    {
        [Fact]
        public void CpuCountComesFromTheEngine()
        {
            AddIn.Open();
            Assert.Equal(System.Environment.ProcessorCount, SystemConfigurationsUDF.DS_GetCPUCount());
        }
    }
}
