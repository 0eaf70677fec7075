using System.IO;
using Xunit;

namespace LanmeLin.Tests
{
    /// <summary>
    /// Jobs 5 to 8: the VIA _OLD hub and PD chips (HUBIspTool_Console, SpiFlash.ini).
    /// </summary>
    public class ViaOldTests
    {
        private static RunFolder ViaHub()
        {
            return new RunFolder().Hub("1-1", "2109", "0817", "9013").Image("hub.bin").Image("pd.bin");
        }

        [Fact]
        public void HubVersionIsTheHubBcdDevice()
        {
            using (RunFolder run = ViaHub())
            {
                var result = run.Run("-v", "VL817-Q7_OLD", "2109", "0817");
                Assert.Equal(ReturnCode.Success, result.Code);
                Assert.Contains("[VL817-Q7_OLD] Version=9013", result.Output);
            }
        }

        [Fact]
        public void HubOnlyUpdateWritesTheSettingsWithoutSharing()
        {
            using (RunFolder run = ViaHub())
            {
                var result = run.Run("-u", "VL817-Q7_OLD", "2109", "0817", "T1", "hub.bin");
                Assert.Equal(ReturnCode.Success, result.Code);
                Assert.Contains("[VL817-Q7_OLD] FW Update successful", result.Output);
                string settings = run.ToolFile("via_old/SpiFlash.ini");
                Assert.Contains("NO.1HUBWantUpdateBinFile=hub.bin", settings);
                Assert.Contains("PDShareHubSPI=0", settings);
                // The USB2 key of a 2109 hub turns each 0 of the PID into 2.
                Assert.Contains("21092817=0538", settings);
                Assert.True(File.Exists(Path.Combine(run.Root, "tools", "via_old", "Bin", "hub.bin")));
            }
        }

        [Fact]
        public void HubAndPdUpdateSharesTheSpiAndCopiesThePdImage()
        {
            using (RunFolder run = ViaHub())
            {
                var result = run.Run("-u", "VL817-Q7_OLD", "2109", "0817", "T1", "hub.bin", "pd.bin", "1");
                Assert.Equal(ReturnCode.Success, result.Code);
                Assert.Contains("PDShareHubSPI=1", run.ToolFile("via_old/SpiFlash.ini"));
                Assert.True(File.Exists(Path.Combine(run.Root, "tools", "via_old", "VL10x_Bin", "pd.bin")));
            }
        }

        [Fact]
        public void UsbTwoKeyOfAnotherVendorIsThePidLessOneInUpperCase()
        {
            using (RunFolder run = new RunFolder())
            {
                run.Hub("1-1", "047D", "812B", "0100").Image("hub.bin");
                Assert.Equal(ReturnCode.Success, run.Run("-u", "VL817-Q7_OLD", "047D", "812B", "T1", "hub.bin").Code);
                Assert.Contains("047D812A=0538", run.ToolFile("via_old/SpiFlash.ini"));
            }
        }

        [Fact]
        public void PdVersionComesFromTheTool()
        {
            using (RunFolder run = ViaHub())
            {
                var result = run.Run("-v", "VL105_VIA_OLD", "2109", "0817");
                Assert.Equal(ReturnCode.Success, result.Code);
                Assert.Contains("[VL105_VIA_OLD] Version=9013", result.Output);
                Assert.Contains("PDShareHubSPI=1", run.ToolFile("via_old/SpiFlash.ini"));
            }
        }

        [Fact]
        public void PdUpdateNeedsThePdResult()
        {
            using (RunFolder run = ViaHub())
            {
                var result = run.Run("-u", "VL105_VIA_OLD", "2109", "0817", "T1", "hub.bin", "pd.bin", "1");
                Assert.Equal(ReturnCode.Success, result.Code);
                Assert.Contains("[VL105_VIA_OLD] FW Update successful", result.Output);

                // An empty PD image gives no PD result line.
                run.Image("pd.bin", 0);
                Assert.Equal(ReturnCode.Fail, run.Run("-u", "VL105_VIA_OLD", "2109", "0817", "T1", "hub.bin", "pd.bin", "1").Code);
            }
        }

        [Fact]
        public void NoHubOrWrongArgumentCount()
        {
            using (RunFolder run = new RunFolder())
            {
                run.Image("hub.bin");
                Assert.Equal(ReturnCode.DeviceNotFound, run.Run("-v", "VL817-Q7_OLD", "2109", "0817").Code);
                Assert.Equal(ReturnCode.DeviceNotFound, run.Run("-u", "VL817-Q7_OLD", "2109", "0817", "T1", "hub.bin").Code);
                Assert.Equal(ReturnCode.ArgumnetsMismatch, run.Run("-v", "VL105_VIA_OLD", "2109").Code);
                Assert.Equal(ReturnCode.ArgumnetsMismatch, run.Run("-u", "VL817-Q7_OLD", "2109", "0817", "T1").Code);
                Assert.Equal(ReturnCode.ArgumnetsMismatch, run.Run("-u", "VL105_VIA_OLD", "2109", "0817", "T1", "hub.bin").Code);
            }
        }
    }
}
