using Xunit;

namespace LanmeLin.Tests
{
    /// <summary>
    /// Jobs 13 to 22: AT32 MCU, PD and MST chips (EHDCCCv4_UpdateTool and FW_UPDATE).
    /// </summary>
    public class At32Tests
    {
        private static RunFolder Dock()
        {
            return new RunFolder().Device("1-1", "2E3C", "5750", "00", "0210")
                .Image("mcu.bin").Image("pd.bin").Image("mst.bin");
        }

        [Theory]
        [InlineData("AT32F415")]
        [InlineData("CYPD4236_AT32")]
        [InlineData("AT32F415KBU7-4")]
        [InlineData("CYPD4236_AT32_1")]
        [InlineData("RTD2188_AT32_1")]
        public void VersionParsersReadTheReportedVersion(string chip)
        {
            using (RunFolder run = Dock())
            {
                var result = run.Run("-v", chip, "2E3C", "5750");
                Assert.Equal(ReturnCode.Success, result.Code);
                Assert.Contains(string.Format("[{0}] Version=0210", chip), result.Output);
            }
        }

        [Theory]
        [InlineData("AT32F415", "mcu.bin")]
        [InlineData("CYPD4236_AT32", "pd.bin")]
        [InlineData("AT32F415KBU7-4", "mcu.bin")]
        [InlineData("CYPD4236_AT32_1", "pd.bin")]
        [InlineData("RTD2188_AT32_1", "mst.bin")]
        public void Updates(string chip, string image)
        {
            using (RunFolder run = Dock())
            {
                var result = run.Run("-u", chip, "2E3C", "5750", image);
                Assert.Equal(ReturnCode.Success, result.Code);
                Assert.Contains(string.Format("[{0}] FW Update successful", chip), result.Output);
            }
        }

        [Fact]
        public void FailedUpdateNoDeviceAndWrongArgumentCount()
        {
            using (RunFolder run = new RunFolder())
            {
                run.Image("mcu.bin", 0);
                Assert.Equal(ReturnCode.DeviceNotFound, run.Run("-v", "AT32F415", "2E3C", "5750").Code);
                Assert.Equal(ReturnCode.DeviceNotFound, run.Run("-v", "AT32F415KBU7-4", "2E3C", "5750").Code);
                Assert.Equal(ReturnCode.ArgumnetsMismatch, run.Run("-v", "CYPD4236_AT32", "2E3C").Code);
                Assert.Equal(ReturnCode.ArgumnetsMismatch, run.Run("-v", "RTD2188_AT32_1", "2E3C").Code);
                run.Device("1-1", "2E3C", "5750", "00", "0210");
                Assert.Equal(ReturnCode.Fail, run.Run("-u", "AT32F415", "2E3C", "5750", "mcu.bin").Code);
                Assert.Equal(ReturnCode.Fail, run.Run("-u", "AT32F415KBU7-4", "2E3C", "5750", "mcu.bin").Code);

                run.RemoveTool("at32/EHDCCCv4_UpdateTool.exe").RemoveTool("at32_1/FW_UPDATE.exe");
                Assert.Equal(ReturnCode.Fail, run.Run("-v", "AT32F415", "2E3C", "5750").Code);
                Assert.Equal(ReturnCode.Fail, run.Run("-v", "AT32F415KBU7-4", "2E3C", "5750").Code);
            }
        }

        [Fact]
        public void ToolStillEndingAfterItsOutputIsRead()
        {
            using (RunFolder run = Dock())
            {
                run.Tool("at32/EHDCCCv4_UpdateTool.exe", "printf 'MCU App Code: 0210\\r\\r\\n'\nexec 1>&-\nsleep 2");
                var result = run.Run("-v", "AT32F415", "2E3C", "5750");
                Assert.Equal(ReturnCode.Success, result.Code);
                Assert.Contains("[AT32F415] Version=0210", result.Output);
            }
        }
    }
}
