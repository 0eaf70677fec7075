using System.IO;
using Xunit;

namespace LanmeLin.Tests
{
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
        public void HelpGivesHelp()
        {
            using (RunFolder run = new RunFolder())
            {
                var result = run.Run("-h");
                Assert.Equal(ReturnCode.Help, result.Code);
                Assert.Contains("Usage:", result.Output);
            }
        }
    }
}
