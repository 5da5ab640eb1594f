using IDTechSDK;
using Xunit;

// The device stand-in is one device shared by every test: they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>Each test starts with the device selected and nothing sent, queued or registered.</summary>
    public abstract class DeviceTest
    {
        protected DeviceTest()
        {
            StandInDevice.Reset();
            IDT_Device.setDeviceType(IDT_DEVICE_Types.IDT_DEVICE_SpectrumPro, ID_AUGUSTA_CONNECTION_Types.ID_AUGUSTA_CONNECTION_USB, DEVICE_PROTOCOL_Types.DEVICE_PROTOCOL_IDG, "");
        }
    }
}
