/*
 * Entry point: logs a banner with the assembly version, prints usage and exits when no arguments
 * are given, and otherwise hands all arguments to UpdateCmd.CheckArgument and exits with the code
 * it leaves in UpdateCmd.returnCode.
 */
using System;
using System.Reflection;
using System.Threading;

namespace LanmeLin
{
    class Program
    {
        static void Main(string[] args)
        {
            string version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
            DebugMessage.DebugMsg.WriteLine("********************************************");
            DebugMessage.DebugMsg.WriteLine("*    LanmeLin version:{0}      *", version);
            DebugMessage.DebugMsg.WriteLine("********************************************");
            new UpdateCmd();

            if (args.Length == 0)
            {
                UpdateCmd.help();
                // Environment.Exit does not return, so CheckArgument never sees an empty array
                // from here.
                Environment.Exit((int)ReturnCode.NotAnyArgument);
            }

            UpdateCmd.CheckArgument(args);
            Thread.Sleep(2000);

            Environment.Exit((int)UpdateCmd.returnCode);
        }
    }
}
