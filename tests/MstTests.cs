using Xunit;

namespace LanmeLin.Tests
{
    /// <summary>
    /// Jobs 35 to 40: Realtek MST (WinISPTool), Realtek MST through VIA (ISPTool) and Welberex MST
    /// (DorviliaRtkHubI2c).
    /// </summary>
    public class MstTests
    {
        [Fact]
        public void RealtekMstVersionIsVersionDotSubVersion()
        {
            using (RunFolder run = new RunFolder())
            {
                run.Hub("1-1", "0BDA", "5411", "0141").Image("mst.bin");
                var version = run.Run("-v", "RTD2143_RTK", "0BDA", "5411", "T1");
                Assert.Equal(ReturnCode.Success, version.Code);
                Assert.Contains("[RTD2143_RTK] Version=01.41", version.Output);

                var update = run.Run("-u", "RTD2143_RTK", "0BDA", "5411", "T1", "mst.bin");
                Assert.Equal(ReturnCode.Success, update.Code);
                Assert.Contains("[RTD2143_RTK] FW Update successful", update.Output);
            }
        }

        [Fact]
        public void RealtekMstViaWritesVidAndPidForTheTool()
        {
            using (RunFolder run = new RunFolder())
            {
                run.Hub("1-1", "2109", "0817", "9013").Device("1-2", "0BDA", "2143", "00", "0312").Image("mst.bin");
                var version = run.Run("-v", "RTD2143_VIA", "0BDA", "2143", "T1");
                Assert.Equal(ReturnCode.Success, version.Code);
                Assert.Contains("[RTD2143_VIA] Version=03.12", version.Output);
                string settings = run.ToolFile("realtek_mst_via/ISPToolSetting.ini");
                Assert.Contains("ulVid=0x0BDA", settings);
                Assert.Contains("ulPid=0x2143", settings);

                var update = run.Run("-u", "RTD2143_VIA", "0BDA", "2143", "T1", "mst.bin");
                Assert.Equal(ReturnCode.Success, update.Code);
                Assert.Contains("[RTD2143_VIA] FW Update successful", update.Output);
            }
        }

        [Fact]
        public void WelberexToolGetsChipWithoutSuffixAndPrefixedAddress()
        {
            using (RunFolder run = new RunFolder())
            {
                run.Hub("1-1", "2109", "0817", "9013").Image("fw.FullRom");
                var version = run.Run("-v", "VMM5320_RTK", "2109", "0817", "T1", "3A");
                Assert.Equal(ReturnCode.Success, version.Code);
                Assert.Contains("Execute DorviliaRtkHubI2c.exe -v VMM5320 2109 0817 0x3a", version.Output);
                Assert.Contains("[VMM5320_RTK] Version=9013", version.Output);

                var update = run.Run("-u", "VMM5320_RTK", "2109", "0817", "T1", "3A", "fw.FullRom");
                Assert.Equal(ReturnCode.Success, update.Code);
                Assert.Contains("[VMM5320_RTK] FW Update successful", update.Output);
            }
        }

        [Fact]
        public void MstFailures()
        {
            using (RunFolder run = new RunFolder())
            {
                run.Image("mst.bin", 0).Image("fw.FullRom", 0);
                Assert.Equal(ReturnCode.DeviceNotFound, run.Run("-v", "RTD2143_RTK", "0BDA", "5411", "T1").Code);
                Assert.Equal(ReturnCode.DeviceNotFound, run.Run("-v", "RTD2143_VIA", "0BDA", "2143", "T1").Code);
                Assert.Equal(ReturnCode.DeviceNotFound, run.Run("-v", "VMM5320_RTK", "2109", "0817", "T1", "3A").Code);
                Assert.Equal(ReturnCode.ArgumnetsMismatch, run.Run("-v", "RTD2143_RTK", "0BDA", "5411").Code);
                Assert.Equal(ReturnCode.ArgumnetsMismatch, run.Run("-v", "VMM5320_RTK", "2109", "0817", "T1").Code);
                run.Hub("1-1", "0BDA", "5411", "0141").Device("1-2", "0BDA", "2143", "00", "0312").Hub("1-3", "2109", "0817", "9013");
                Assert.Equal(ReturnCode.Fail, run.Run("-u", "RTD2143_RTK", "0BDA", "5411", "T1", "mst.bin").Code);
                Assert.Equal(ReturnCode.Fail, run.Run("-u", "RTD2143_VIA", "0BDA", "2143", "T1", "mst.bin").Code);
                Assert.Equal(ReturnCode.Fail, run.Run("-u", "VMM5320_RTK", "2109", "0817", "T1", "3A", "fw.FullRom").Code);

                run.RemoveTool("realtek_mst/WinISPTool.exe").RemoveTool("realtek_mst_via/ISPTool.exe").RemoveTool("welberex_rtk/DorviliaRtkHubI2c.exe");
                Assert.Equal(ReturnCode.Fail, run.Run("-v", "RTD2143_RTK", "0BDA", "5411", "T1").Code);
                Assert.Equal(ReturnCode.Fail, run.Run("-v", "RTD2143_VIA", "0BDA", "2143", "T1").Code);
                Assert.Equal(ReturnCode.Fail, run.Run("-v", "VMM5320_RTK", "2109", "0817", "T1", "3A").Code);
            }
        }

        [Fact]
        public void VersionFilesWithoutTheirEnds()
        {
            using (RunFolder run = new RunFolder())
            {
                run.Hub("1-1", "0BDA", "5411", "0141");
                run.Tool("realtek_mst/WinISPTool.exe", "printf 'FWVersion=0x01\\r\\n' > ISPVersion.txt");
                Assert.Equal(ReturnCode.Fail, run.Run("-v", "RTD2143_RTK", "0BDA", "5411", "T1").Code);

                run.Tool("welberex_rtk/DorviliaRtkHubI2c.exe", "printf 'Version=0141'");
                Assert.Equal(ReturnCode.Fail, run.Run("-v", "VMM5320_RTK", "0BDA", "5411", "T1", "3A").Code);
            }
        }

        [Fact]
        public void ToolsWithLongOutputOrASlowEnd()
        {
            using (RunFolder run = new RunFolder())
            {
                run.Hub("1-1", "0BDA", "5411", "0141");
                const string LongOutput = "yes 'flashing progress' | head -c 200000\n";
                run.Tool("realtek_mst/WinISPTool.exe", LongOutput + "printf 'FWVersion=0x01\\r\\nFWSubVersion=0x41\\r\\n' > ISPVersion.txt");
                Assert.Equal(ReturnCode.Success, run.RunWithin(30, "-v", "RTD2143_RTK", "0BDA", "5411", "T1"));

                run.Tool("realtek_mst_via/ISPTool.exe", LongOutput + "printf 'IspResult:0x0' > IspResult.txt").Image("mst.bin");
                Assert.Equal(ReturnCode.Success, run.RunWithin(30, "-u", "RTD2143_VIA", "0BDA", "5411", "T1", "mst.bin"));

                run.Tool("welberex_rtk/DorviliaRtkHubI2c.exe", "printf 'Version=0141\\r\\n'\nexec 1>&-\nsleep 2");
                Assert.Equal(ReturnCode.Success, run.Run("-v", "VMM5320_RTK", "0BDA", "5411", "T1", "3A").Code);
            }
        }

        [Fact]
        public void RealtekMstToolThatWritesNoResultTimesOut()
        {
            using (RunFolder run = new RunFolder())
            {
                run.Hub("1-1", "0BDA", "5411", "0141").Image("mst.bin").Tool("realtek_mst/WinISPTool.exe", "exit 0");
                Assert.Equal(ReturnCode.Timeout, run.RunWithin(120, "-v", "RTD2143_RTK", "0BDA", "5411", "T1"));
                Assert.Equal(ReturnCode.Timeout, run.RunWithin(120, "-u", "RTD2143_RTK", "0BDA", "5411", "T1", "mst.bin"));
            }
        }

        [Fact]
        public void RealtekMstViaToolThatWritesNoResultTimesOut()
        {
            using (RunFolder run = new RunFolder())
            {
                run.Device("1-1", "0BDA", "2143", "00", "0312").Image("mst.bin").Tool("realtek_mst_via/ISPTool.exe", "exit 0");
                Assert.Equal(ReturnCode.Timeout, run.RunWithin(120, "-v", "RTD2143_VIA", "0BDA", "2143", "T1"));
                Assert.Equal(ReturnCode.Timeout, run.RunWithin(120, "-u", "RTD2143_VIA", "0BDA", "2143", "T1", "mst.bin"));
            }
        }
    }
}
