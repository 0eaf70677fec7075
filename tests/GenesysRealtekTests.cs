using Xunit;

namespace LanmeLin.Tests
{
    /// <summary>
    /// Jobs 23 to 26 and 31 to 34: Genesys (GLHubUpdateToolCli) and Realtek (RHC) hubs and PDs.
    /// </summary>
    public class GenesysRealtekTests
    {
        [Fact]
        public void GenesysHubVersionAndLayeredUpdate()
        {
            using (RunFolder run = new RunFolder())
            {
                run.Hub("1-1", "05E3", "0610", "6060").Image("hub.bin");
                var version = run.Run("-v", "GL3523", "05E3", "0610");
                Assert.Equal(ReturnCode.Success, version.Code);
                Assert.Contains("[GL3523] Version=6060", version.Output);

                // The layer T2 reaches the tool, which answers for hub 02.
                var update = run.Run("-u", "GL3523", "05E3", "0610", "T2", "hub.bin");
                Assert.Equal(ReturnCode.Success, update.Code);
                Assert.Contains("Hub 02 update firmware complete", update.Output);
                Assert.Contains("[GL3523] FW Update successful", update.Output);
            }
        }

        [Fact]
        public void GenesysTiPdVersionAndUpdate()
        {
            using (RunFolder run = new RunFolder())
            {
                run.Hub("1-1", "05E3", "0610", "6060").Image("pd.bin");
                var version = run.Run("-v", "TPS65987D_GL", "05E3", "0610");
                Assert.Equal(ReturnCode.Success, version.Code);
                Assert.Contains("[TPS65987D_GL] Version=6060", version.Output);

                var update = run.Run("-u", "TPS65987D_GL", "05E3", "0610", "pd.bin");
                Assert.Equal(ReturnCode.Success, update.Code);
                Assert.Contains("[TPS65987D_GL] FW Update successful", update.Output);
            }
        }

        [Fact]
        public void GenesysFailures()
        {
            using (RunFolder run = new RunFolder())
            {
                run.Image("hub.bin", 0);
                Assert.Equal(ReturnCode.DeviceNotFound, run.Run("-v", "GL3590", "05E3", "0610").Code);
                Assert.Equal(ReturnCode.ArgumnetsMismatch, run.Run("-v", "TPS65987D_GL", "05E3").Code);
                run.Hub("1-1", "05E3", "0610", "6060");
                Assert.Equal(ReturnCode.Fail, run.Run("-u", "GL3523", "05E3", "0610", "T2", "hub.bin").Code);

                // A tool that closes its output and then takes its time to end.
                run.Tool("genesys/GLHubUpdateToolCli.exe", "[ \"$1\" = /va ] && printf '[PD](6060)\\r\\n' && exec 1>&- && sleep 2\nexit 0");
                Assert.Equal(ReturnCode.Success, run.Run("-v", "TPS65987D_GL", "05E3", "0610").Code);

                run.RemoveTool("genesys/GLHubUpdateToolCli.exe");
                Assert.Equal(ReturnCode.Fail, run.Run("-v", "TPS65987D_GL", "05E3", "0610").Code);
            }
        }

        [Fact]
        public void RealtekHubVersionAndUpdate()
        {
            using (RunFolder run = new RunFolder())
            {
                run.Hub("1-1", "0BDA", "5411", "0141").Image("hub.bin");
                var version = run.Run("-v", "RTS5411T", "0BDA", "5411");
                Assert.Equal(ReturnCode.Success, version.Code);
                Assert.Contains("[RTS5411T] Version=0141", version.Output);

                var update = run.Run("-u", "RTS5411T", "0BDA", "5411", "T2", "hub.bin");
                Assert.Equal(ReturnCode.Success, update.Code);
                Assert.Contains("[RTS5411T] FW Update successful", update.Output);
            }
        }

        [Fact]
        public void RealtekPdGetsTheI2cAddressWithPrefix()
        {
            using (RunFolder run = new RunFolder())
            {
                run.Hub("1-1", "0BDA", "5411", "0141").Image("pd.bin");
                var version = run.Run("-v", "RTS5452E_RTK", "0BDA", "5411", "T1", "3A");
                Assert.Equal(ReturnCode.Success, version.Code);
                Assert.Contains("[RTS5452E_RTK] Version=0141", version.Output);
                Assert.Contains("slave 0x3a", run.ToolFile("realtek/RHCVer.log"));

                var update = run.Run("-u", "RTS5452E_RTK", "0BDA", "5411", "T1", "3A", "pd.bin");
                Assert.Equal(ReturnCode.Success, update.Code);
                Assert.Contains("[RTS5452E_RTK] FW Update successful", update.Output);
                Assert.Contains("Level 1, slave 0x3a", run.ToolFile("realtek/RHC.log"));
            }
        }

        [Fact]
        public void RealtekFailures()
        {
            using (RunFolder run = new RunFolder())
            {
                run.Image("hub.bin", 0);
                Assert.Equal(ReturnCode.DeviceNotFound, run.Run("-v", "RTS5452E_RTK", "0BDA", "5411", "T1", "3A").Code);
                Assert.Equal(ReturnCode.ArgumnetsMismatch, run.Run("-v", "RTS5452E_RTK", "0BDA", "5411").Code);
                run.Hub("1-1", "0BDA", "5411", "0141");
                Assert.Equal(ReturnCode.Fail, run.Run("-u", "RTS5411T", "0BDA", "5411", "T2", "hub.bin").Code);
                Assert.Equal(ReturnCode.ArgumnetsMismatch, run.Run("-u", "RTS5411T", "0BDA", "5411", "T2").Code);
                Assert.Equal(ReturnCode.ArgumnetsMismatch, run.Run("-u", "RTS5452E_RTK", "0BDA", "5411", "T1", "3A").Code);

                run.RemoveTool("realtek/RHC.exe");
                Assert.Equal(ReturnCode.Fail, run.Run("-v", "RTS5452E_RTK", "0BDA", "5411", "T1", "3A").Code);
            }
        }

        [Fact]
        public void RealtekPdToolThatWritesNoLogTimesOut()
        {
            using (RunFolder run = new RunFolder())
            {
                run.Hub("1-1", "0BDA", "5411", "0141").Tool("realtek/RHC.exe", "exit 0");
                Assert.Equal(ReturnCode.Timeout, run.RunWithin(120, "-v", "RTS5452E_RTK", "0BDA", "5411", "T1", "3A"));
            }
        }
    }
}
