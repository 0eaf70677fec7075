using Xunit;

namespace LanmeLin.Tests
{
    /// <summary>
    /// Jobs 11, 12 and 27 to 30: DisplayLink (dl_mfg_test) and Cypress (ezpd_dockupdatefw).
    /// </summary>
    public class DisplayLinkCypressTests
    {
        [Fact]
        public void DisplayLinkVersionIsTheBackupVersion()
        {
            using (RunFolder run = new RunFolder())
            {
                run.Device("1-1", "17E9", "6006", "ef", "3106");
                var result = run.Run("-v", "DL6950", "17E9", "6006");
                Assert.Equal(ReturnCode.Success, result.Code);
                Assert.Contains("[DL6950] Version=3106", result.Output);
            }
        }

        [Fact]
        public void DisplayLinkUpdateProgramsBothAreasThenReboots()
        {
            using (RunFolder run = new RunFolder())
            {
                run.Device("1-1", "17E9", "6006", "ef", "3106").Image("fw.spkg");
                var result = run.Run("-u", "DL6950", "17E9", "6006", "fw.spkg");
                Assert.Equal(ReturnCode.Success, result.Code);
                Assert.Contains("[DL6950] FW Update successful", result.Output);
                int program = result.Output.IndexOf("Execute dl_mfg_test.exe program \"");
                int backup = result.Output.IndexOf("Execute dl_mfg_test.exe program backup \"");
                int reboot = result.Output.IndexOf("Execute dl_mfg_test.exe reboot");
                Assert.True(program >= 0 && program < backup && backup < reboot);
                Assert.Contains("displaylink\\fw.spkg\"", result.Output);
            }
        }

        [Fact]
        public void DisplayLinkFailures()
        {
            using (RunFolder run = new RunFolder())
            {
                run.Image("fw.spkg", 0);
                Assert.Equal(ReturnCode.DeviceNotFound, run.Run("-v", "DL6950", "17E9", "6006").Code);
                run.Device("1-1", "17E9", "6006", "ef", "3106");
                Assert.Equal(ReturnCode.Fail, run.Run("-u", "DL6950", "17E9", "6006", "fw.spkg").Code);
                Assert.Equal(ReturnCode.ArgumnetsMismatch, run.Run("-v", "DL6950", "17E9").Code);

                // A version line that does not end.
                run.Tool("displaylink/dl_mfg_test.exe", "[ \"$1\" = info ] && printf 'Backup FW Version: 3106'\nexit 0");
                Assert.Equal(ReturnCode.Fail, run.Run("-v", "DL6950", "17E9", "6006").Code);

                run.RemoveTool("displaylink/dl_mfg_test.exe");
                Assert.Equal(ReturnCode.Fail, run.Run("-v", "DL6950", "17E9", "6006").Code);
            }
        }

        [Fact]
        public void DisplayLinkThatDoesNotComeBackAfterMttTimesOut()
        {
            using (RunFolder run = new RunFolder())
            {
                run.Device("1-1", "17E9", "6006", "ef", "3106");
                run.Tool("displaylink/dl_mfg_test.exe", "[ \"$1\" = mtt ] && rm -r \"$USBLIB_DEVICES/1-1\"\nexit 0");
                Assert.Equal(ReturnCode.Timeout, run.RunWithin(200, "-v", "DL6950", "17E9", "6006"));
            }
        }

        [Fact]
        public void CypressDmcAndCcg4VersionsFromTheirOwnBlocks()
        {
            using (RunFolder run = new RunFolder())
            {
                run.Device("1-1", "2109", "0817", "09", "9013").Device("1-2", "04B4", "521A", "00", "0100");
                var dmc = run.Run("-v", "CYPD3125", "04B4", "521A");
                Assert.Equal(ReturnCode.Success, dmc.Code);
                Assert.Contains("[CYPD3125] Version=0100", dmc.Output);

                var ccg4 = run.Run("-v", "CYPD4236_CY", "04B4", "521A");
                Assert.Equal(ReturnCode.Success, ccg4.Code);
                Assert.Contains("[CYPD4236_CY] Version=0100", ccg4.Output);
            }
        }

        [Fact]
        public void CypressUpdates()
        {
            using (RunFolder run = new RunFolder())
            {
                run.Device("1-1", "04B4", "521A", "00", "0100").Image("dmc.bin").Image("pd.bin");
                var dmc = run.Run("-u", "CYPD3125", "04B4", "521A", "dmc.bin");
                Assert.Equal(ReturnCode.Success, dmc.Code);
                Assert.Contains("[CYPD3125] FW Update successful", dmc.Output);

                var pd = run.Run("-u", "CYPD4236_CY", "04B4", "521A", "pd.bin");
                Assert.Equal(ReturnCode.Success, pd.Code);
                Assert.Contains("[CYPD4236_CY] FW Update successful", pd.Output);
            }
        }

        [Fact]
        public void CypressFailures()
        {
            using (RunFolder run = new RunFolder())
            {
                run.Image("pd.bin", 0);
                Assert.Equal(ReturnCode.DeviceNotFound, run.Run("-v", "CYPD3125", "04B4", "521A").Code);
                Assert.Equal(ReturnCode.ArgumnetsMismatch, run.Run("-v", "CYPD4236_CY", "04B4").Code);
                run.Device("1-1", "04B4", "521A", "00", "0100");
                Assert.Equal(ReturnCode.Fail, run.Run("-u", "CYPD4236_CY", "04B4", "521A", "pd.bin").Code);

                // A DMC block without its current-image line.
                run.Tool("cypress/ezpd_dockupdatefw.exe", "printf 'DMC\\r\\nApplication Version   : 0100\\r\\n'");
                Assert.Equal(ReturnCode.Fail, run.Run("-v", "CYPD3125", "04B4", "521A").Code);

                run.RemoveTool("cypress/ezpd_dockupdatefw.exe");
                Assert.Equal(ReturnCode.Fail, run.Run("-v", "CYPD3125", "04B4", "521A").Code);
            }
        }
    }
}
