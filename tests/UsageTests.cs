using System.IO;
using Xunit;

namespace LanmeLin.Tests
{
    /// <summary>
    /// Jobs 1 and 2: usage, exit codes of the argument check, and the debug log.
    /// </summary>
    public class UsageTests
    {
        [Fact]
        public void NoArgumentShowsUsageAndExits7()
        {
            using (RunFolder run = new RunFolder())
            {
                var result = run.Start();
                Assert.Equal(7, result.Code);
                Assert.Contains("Usage:", result.Output);
            }
        }

        [Fact]
        public void HelpAndUnknownChipShowUsage()
        {
            using (RunFolder run = new RunFolder())
            {
                var help = run.Run("-h");
                Assert.Equal(ReturnCode.Help, help.Code);
                Assert.Contains("Usage:", help.Output);
                // The argument line shows every argument and ends before the usage text.
                Assert.Contains("Argument = -h \r\nUsage:", help.Output);

                var unknown = run.Run("-v", "NOSUCHCHIP", "1", "2");
                Assert.Equal(ReturnCode.ChipNotSupport, unknown.Code);
                Assert.Contains("Usage:", unknown.Output);
            }
        }

        [Fact]
        public void MissingChipOrHandlerGroupIsArgumentMismatch()
        {
            using (RunFolder run = new RunFolder())
            {
                Assert.Equal(ReturnCode.ArgumnetsMismatch, run.Run("-v").Code);
                // VL105_VIA has a chip entry but no handler group.
                Assert.Equal(ReturnCode.ArgumnetsMismatch, run.Run("-u", "VL105_VIA", "2109", "0817").Code);
            }
        }

        [Fact]
        public void DebugMarkerSendsLinesToTheLogFile()
        {
            using (RunFolder run = new RunFolder())
            {
                run.Hub("1-1", "2109", "0817", "9013");
                string log = Path.Combine(run.Root, "InterfaceDebug.log");

                Assert.Equal(0, run.Start("-v", "VL817-Q7", "2109", "0817").Code);
                Assert.False(File.Exists(log));

                File.WriteAllText(Path.Combine(run.Root, "tools", "debug.dorvilia"), "");
                var result = run.Start("-v", "VL817-Q7", "2109", "0817");
                Assert.Equal(0, result.Code);
                string text = File.ReadAllText(log);
                Assert.Contains("Argument = -v VL817-Q7 2109 0817", text);
                Assert.Contains("Device Found = VID_2109&PID_0817", text);
                Assert.Contains("Result=Success, ReturnCode=0x00", text);
            }
        }
    }
}
