using IDTechSDK;
using SpectrumPro_ctls;
using Xunit;

namespace Tests
{
    public class CtlsTests : DeviceTest
    {
        [Fact]
        public void DllVersionNamesTheProductAndVersion()
        {
            Assert.Matches(@"^.+:  v\d+(\.\d+)+$", IDTech_ctls.DLL_Version());
        }
    }
}
