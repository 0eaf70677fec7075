using System.IO;
using Xunit;

namespace LanmeLin.Tests
{
    /// <summary>
    /// Jobs 3 and 4: the VIA hub version (bcdDevice) and update (VLIHubWinUSBConsoleTool).
    /// </summary>
    public class ViaTests
    {
        [Fact]
        public void VersionIsTheHubBcdDevice()
        {
            using (RunFolder run = new RunFolder())
            {
                run.Hub("1-1", "2109", "0817", "9013");
                var result = run.Run("-v", "VL817-Q7", "2109", "0817");
                Assert.Equal(ReturnCode.Success, result.Code);
                Assert.Contains("[VL817-Q7] Version=9013", result.Output);
            }
        }

        [Fact]
        public void VersionNeedsAHubAndFourArguments()
        {
            using (RunFolder run = new RunFolder())
            {
                // Same VID and PID, but not a hub class device.
                run.Device("1-1", "2109", "0817", "00", "9013");
                Assert.Equal(ReturnCode.DeviceNotFound, run.Run("-v", "VL817-Q7", "2109", "0817").Code);
                Assert.Equal(ReturnCode.ArgumnetsMismatch, run.Run("-v", "VL817-Q7", "2109").Code);
                Assert.Equal(ReturnCode.ArgumnetsMismatch, run.Run("-u", "VL817-Q7", "2109", "0817", "T1").Code);
            }
        }

        [Fact]
        public void UpdateFlashesTheImageNamedInTheSettings()
        {
            using (RunFolder run = new RunFolder())
            {
                run.Hub("1-1", "2109", "0817", "9013").Image("hub.bin");
                var result = run.Run("-u", "VL817-Q7", "2109", "0817", "T1", "hub.bin");
                Assert.Equal(ReturnCode.Success, result.Code);
                Assert.Contains("[VL817-Q7] FW Update successful", result.Output);
                string settings = run.ToolFile("via/Setting.ini");
                Assert.Contains("Hub1Bin=hub.bin", settings);
                Assert.Contains("Hub1PID=8817", settings);
                Assert.Contains("HubPDShareSPI=0", settings);
            }
        }

        [Fact]
        public void UpdateWithoutHubIsDeviceNotFound()
        {
            using (RunFolder run = new RunFolder())
            {
                run.Image("hub.bin");
                Assert.Equal(ReturnCode.DeviceNotFound, run.Run("-u", "VL817-Q7", "2109", "0817", "T1", "hub.bin").Code);
            }
        }

        [Fact]
        public void UpdateFailsOnAMissingOrEmptyImage()
        {
            using (RunFolder run = new RunFolder())
            {
                run.Hub("1-1", "2109", "0817", "9013").Image("empty.bin", 0);
                // A missing image makes the copy throw, which is reported as an argument mismatch.
                Assert.Equal(ReturnCode.ArgumnetsMismatch, run.Run("-u", "VL817-Q7", "2109", "0817", "T1", "none.bin").Code);
                Assert.Equal(ReturnCode.Fail, run.Run("-u", "VL817-Q7", "2109", "0817", "T1", "empty.bin").Code);
            }
        }

        [Fact]
        public void UpdateFailsWithoutTheFlasher()
        {
            using (RunFolder run = new RunFolder())
            {
                run.Hub("1-1", "2109", "0817", "9013").Image("hub.bin").RemoveTool("via/VLIHubWinUSBConsoleTool.exe");
                Assert.Equal(ReturnCode.Fail, run.Run("-u", "VL817-Q7", "2109", "0817", "T1", "hub.bin").Code);
            }
        }
    }
}
