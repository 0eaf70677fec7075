using Xunit;

namespace LanmeLin.Tests
{
    /// <summary>
    /// Jobs 9 and 10: the VIA hub chain (HUBIspTool, Setting.ini).
    /// </summary>
    public class ViaCollectionTests
    {
        private const string Root = "hub=1,chip=VL822,vid=2109,pid=0822";
        private const string Second = "hub=2,chip=VL817,vid=2109,pid=0817,layer=2,index=3";

        private static RunFolder Chain()
        {
            return new RunFolder().Hub("1-1", "2109", "0822", "9085").Hub("1-1.3", "2109", "0817", "9013")
                .Image("h1.bin").Image("h2.bin");
        }

        [Fact]
        public void VersionLineForEachHub()
        {
            using (RunFolder run = Chain())
            {
                var result = run.Run("-v", "COLLECTION_VIA", Root, Second);
                Assert.Equal(ReturnCode.Success, result.Code);
                Assert.Contains("[VL822][1] Version=9085", result.Output);
                Assert.Contains("[VL817][2] Version=9013", result.Output);
            }
        }

        [Fact]
        public void UpdateWritesEachHubAndReportsEachResult()
        {
            using (RunFolder run = Chain())
            {
                var result = run.Run("-u", "COLLECTION_VIA", Root + ",image=h1.bin", Second + ",image=h2.bin");
                Assert.Equal(ReturnCode.Success, result.Code);
                Assert.Contains("[VL822][1] update success", result.Output);
                Assert.Contains("[VL817][2] update success", result.Output);
                string settings = run.ToolFile("via_1/Setting.ini");
                Assert.Contains("HUBNumber=2", settings);
                Assert.Contains("NO.1HUBWantUpdateBinFile=h1.bin", settings);
                Assert.Contains("NO.2HUBWantUpdateBinFile=h2.bin", settings);
                // The depth is one less than the layer given.
                Assert.Contains("NO.2HUBDepth=1", settings);
                Assert.Contains("NO.2HUBConnectionPortIndex=3", settings);
                Assert.Contains("21092822=0518", settings);
                Assert.Contains("21092817=0538", settings);
            }
        }

        [Fact]
        public void HubWithoutImageIsSkipped()
        {
            using (RunFolder run = Chain())
            {
                var result = run.Run("-u", "COLLECTION_VIA", Root + ",image=x.bin", Second + ",image=h2.bin");
                Assert.Equal(ReturnCode.Success, result.Code);
                Assert.Contains("NO.1HUBWantUpdateBinFile=x.bin", run.ToolFile("via_1/Setting.ini"));
                Assert.Contains("[VL822][1] update skipped", result.Output);
            }

            // A hub given no image= at all is skipped the same way.
            using (RunFolder run = Chain())
            {
                var result = run.Run("-u", "COLLECTION_VIA", Root, Second + ",image=h2.bin");
                Assert.Equal(ReturnCode.Success, result.Code);
                Assert.Contains("[VL822][1] update skipped", result.Output);
            }
        }

        [Fact]
        public void TwoHubsMayShareAnImage()
        {
            using (RunFolder run = Chain())
            {
                var result = run.Run("-u", "COLLECTION_VIA", Root + ",image=h2.bin", Second + ",image=h2.bin");
                Assert.Equal(ReturnCode.Success, result.Code);
                Assert.Contains("[VL822][1] update success", result.Output);
                Assert.Contains("[VL817][2] update success", result.Output);
            }
        }

        [Fact]
        public void ToolThatFailsToRunOrToReport()
        {
            using (RunFolder run = Chain())
            {
                // A tool that ends well but writes no Result.txt.
                run.Tool("via_1/HUBIspTool.exe", "exit 0");
                Assert.Equal(ReturnCode.Fail, run.RunWithin(30, "-u", "COLLECTION_VIA", Root + ",image=h1.bin"));

                run.RemoveTool("via_1/HUBIspTool.exe");
                Assert.Equal(ReturnCode.Fail, run.Run("-u", "COLLECTION_VIA", Root + ",image=h1.bin").Code);
            }
        }

        [Fact]
        public void ToolStillEndingAfterItsOutputIsRead()
        {
            using (RunFolder run = Chain())
            {
                run.Tool("via_1/HUBIspTool.exe",
                    "printf 'return code=0\\r\\nHub[1] update success\\r\\n' > Result.txt\n" +
                    "printf 'Hub[1] update success devID:21092822,\\r\\n' > debug_UI.log\n" +
                    "exec 1>&-\nsleep 2");
                var result = run.Run("-u", "COLLECTION_VIA", Root + ",image=h1.bin");
                Assert.Equal(ReturnCode.Success, result.Code);
                Assert.Contains("[VL822][1] update success", result.Output);
            }
        }

        [Fact]
        public void MissingHubIsDeviceNotFound()
        {
            using (RunFolder run = new RunFolder())
            {
                run.Hub("1-1", "2109", "0822", "9085").Image("h2.bin");
                Assert.Equal(ReturnCode.DeviceNotFound, run.Run("-v", "COLLECTION_VIA", Root, Second).Code);
                Assert.Equal(ReturnCode.DeviceNotFound, run.Run("-u", "COLLECTION_VIA", Root + ",image=x.bin", Second + ",image=h2.bin").Code);
            }
        }
    }
}
