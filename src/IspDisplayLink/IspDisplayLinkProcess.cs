/*
 * Reads the flash version of a USB device, or writes a firmware image to it, by running
 * dl_mfg_test.exe from tools\displaylink under the current directory through a fixed sequence of
 * commands. Each public entry point checks its argument count, fills the shared device and path
 * fields, then runs a loop that switches on _processState until the End or Timeout case clears
 * _isStart. Both loops find the device by VID/PID, run mtt, poll under a timer until the device is
 * listed again, run the main command(s) whose output CreateProcess appends to a log, parse that
 * log and reboot. The timer callback runs on another thread and can move the loop to Timeout. The
 * returned int is the Status value.
 */
using DebugMessage;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using USBLib;
using System.IO;

namespace IspDisplayLink
{
    public class IspDisplayLinkProcess
    {
        /// <summary>
        /// Started by CreateProcess from _workingDirectory; also named in SafeDestroy's log line.
        /// </summary>
        private const string _toolName = "dl_mfg_test.exe";
        /// <summary>
        /// Log in the tool folder that receives the info flash output; ReadState deletes it at
        /// Start so only this run's text is parsed.
        /// </summary>
        private const string _readLogName = "QVersion.log";
        /// <summary>
        /// Receives the output of both program and program backup in an update run; UpdateState
        /// deletes it at Start.
        /// </summary>
        private const string _updateLogName = "QUpdate.log";
        private const string _toolFolder = "displaylink";

        /// <summary>
        /// Built as VID_&lt;vid&gt;&amp;PID_&lt;pid&gt; and matched as a substring of each
        /// connected device's instance ID; with vid ABCD and pid 1234 it is VID_ABCD&amp;PID_1234.
        /// </summary>
        private string _vidPid = "";
        private string _vid = "";
        private string _pid = "";
        private string _image = "";
        /// <summary>
        /// Pattern of files removed from the tool folder before the new image is copied in, so no
        /// earlier .spkg image is left beside the new one.
        /// </summary>
        private string _searchImageType = "*.spkg";
        private string _chipName = "";

        private string _workingDirectory = "";
        private string _sourceImagePath = "";
        private string _destImagePath = "";

        private string _readLogPath = "";
        private string _updateLogPath = "";

        /// <summary>
        /// Current step of the running loop; written by the loop and, from a thread-pool thread, by
        /// TimeOutCount when the wait runs out.
        /// </summary>
        private ProcessState _processState;
        /// <summary>
        /// Both public entry points set ArgumnetsMismatch here when the argument count does not
        /// match.
        /// </summary>
        private Status _status = Status.Fail;
        private Process _process;

        /// <summary>
        /// Keeps the state loop running; only the End and Timeout cases set it to false.
        /// </summary>
        private bool _isStart;
        /// <summary>
        /// Bound in seconds for the first wait in CreateProcess, before the output is read.
        /// </summary>
        private int _processTimeOutSeconds = 1;

        private Timer _timerOut;
        private int _seconds;
        /// <summary>
        /// Number of timer ticks counted before TimeOutCount forces Timeout; at _interval 1000 ms
        /// this is about 120 seconds.
        /// </summary>
        private int _timeOut = 120;
        private int _interval = 1000;
        /// <summary>
        /// Pause before each poll in WaitMtt and again after the device is found.
        /// </summary>
        private int _sleepTime = 1000;

        private enum CmdList
        {
            Device,
            DeviceLists,
            Mtt,
            InfoFlash,
            Program,
            ProgramBackup,
            Config,
            Reboot
        }

        /// <summary>
        /// Argument text for each command. Every CmdList member has an entry, so GetCommand never
        /// returns null. Program and ProgramBackup get the quoted image path appended by
        /// UpdateState.
        /// </summary>
        private static readonly Dictionary<CmdList, string> Commands = new Dictionary<CmdList, string>
        {
            {CmdList.Device,"--dev"},
            {CmdList.DeviceLists,"--dev list"},
            {CmdList.Mtt,"mtt"},
            {CmdList.InfoFlash,"info flash"},
            {CmdList.Program,"program"},
            {CmdList.ProgramBackup,"program backup"},
            {CmdList.Config,"config"},
            {CmdList.Reboot,"reboot"},

        };


        private enum ProcessState
        {
            /// <summary>
            /// Passed to CreateProcess when the output should be read but written to no log.
            /// </summary>
            None,
            Start,
            CheckDevice,
            DeviceList,
            Mtt,
            WaitMtt,
            ReadVersion,
            Update,
            Wait,
            UpdateBackup,
            WaitBackup,
            Parsing,
            reboot,
            Timeout,
            End
        }
        /// <summary>
        /// Cast to int as the entry points' return value: Success 0, Fail 1, Timeout 2,
        /// DeviceNotFound 3, ArgumnetsMismatch 4.
        /// </summary>
        private enum Status
        {
            Success,
            Fail,
            Timeout,
            DeviceNotFound,
            ArgumnetsMismatch

        };

        /// <summary>
        /// Deletes each path in the array, and an empty array does nothing. UpdateStart calls it
        /// with the .spkg files found in the tool folder; a failing delete throws out to that
        /// caller.
        /// </summary>
        private void DeleteAllFile(string[] file)
        {
            if (file.Length != 0)
            {
                foreach (string x in file)
                {
                    DebugMsg.WriteLine(string.Format("Delete All {0}", x));
                    File.Delete(x);
                }

            }

        }

        /// <summary>
        /// File.Copy is called without overwrite, so an existing file at destPath makes it throw.
        /// UpdateStart first removes the .spkg files there, which covers images with that
        /// extension.
        /// </summary>
        private void CopyFiletoToolPath(string file, string destPath)
        {
            DebugMsg.WriteLine(string.Format("Copy {0} to {1}", file, destPath));
            File.Copy(file, destPath);
        }

        /// <summary>
        /// Runs toolName in _workingDirectory with the given arguments and returns its exit code,
        /// or -1 if starting, reading or logging throws. With isDataOutport set, the whole standard
        /// output is read, NUL characters are removed, and the text is appended to the read log for
        /// ReadVersion or to the update log for Update; any other state discards it. Callers treat
        /// 0 as success and anything else as failure.
        /// </summary>
        private int CreateProcess(ProcessState state, string toolName, string command, bool isDataOutport)
        {
            try
            {
                DebugMsg.WriteLine(string.Format("Execute {0} {1}", toolName, command));
                _process = new Process();
                _process.StartInfo.WorkingDirectory = _workingDirectory;
                if (isDataOutport)
                {
                    _process.StartInfo.RedirectStandardOutput = true;
                }
                else
                {
                    _process.StartInfo.RedirectStandardOutput = false;
                }

                _process.StartInfo.UseShellExecute = false;
                // The path is built from _workingDirectory, so the utility must sit in
                // tools\displaylink under the current directory.
                _process.StartInfo.FileName = _workingDirectory + "\\" + toolName;
                _process.StartInfo.Arguments = command;
                _process.StartInfo.CreateNoWindow = true;
                _process.Start();
                // Waits at most _processTimeOutSeconds (1 s) before reading. A bounded wait
                // returns even while the utility is blocked writing to a full output pipe, and
                // ReadToEnd then drains that output.
                _process.WaitForExit(_processTimeOutSeconds * 1000);

                if (isDataOutport)
                {
                    string outData = _process.StandardOutput.ReadToEnd();
                    // Removes NUL characters before the text is appended and later searched; for
                    // example "a\0b" becomes "ab".
                    if (outData.Contains("\0"))
                    {
                        outData = outData.Replace("\0", "");
                    }

                    if (state == ProcessState.ReadVersion)
                    {
                        // AppendAllText creates the log if it is missing, so after a zero return
                        // the Wait state finds the file on its first pass.
                        File.AppendAllText(_readLogPath, outData);
                    }
                    else if (state == ProcessState.Update)
                    {
                        File.AppendAllText(_updateLogPath, outData);
                    }
                }
                // The utility may close its output a moment before it ends; its exit code exists
                // only once it has ended.
                _process.WaitForExit();

            }
            catch (Exception e)
            {
                DebugMsg.WriteLine(e.ToString());
                // The utility did not start or its output was not logged: a failure to every
                // caller, and no process for SafeDestroy to ask about.
                _process = null;
                return -1;
            }
            return _process.ExitCode;
        }

        /// <summary>
        /// Disposes the Process object only while the process is still running; a null or exited
        /// process is left as it is. CreateProcess waits for exit before it returns, so calls made
        /// after a successful run find HasExited true.
        /// </summary>
        private void SafeDestroy(Process process)
        {
            if (process != null && !process.HasExited)
            {
                DebugMsg.WriteLine("Process {0} Destroy ", _toolName);

                process.Dispose();
            }

        }

        /// <summary>
        /// Creates a timer that fires at once and then every _interval ms, each tick calling
        /// TimeOutCount on a thread-pool thread. The loops start it only after mtt succeeds.
        /// </summary>
        private void TimerStart()
        {
            DebugMsg.WriteLine("TimerStart Timeout={0}s", _timeOut);
            _timerOut = new Timer(TimeOutCount, null, 0, _interval);

        }
        /// <summary>
        /// Disposing stops further ticks; the call is skipped when no timer was ever created.
        /// </summary>
        private void TimerStop()
        {
            if (_timerOut != null)
                _timerOut.Dispose();
        }
        /// <summary>
        /// Adds one tick per call until _seconds reaches _timeOut, then sets Timeout, resets the
        /// count and disposes the timer. With _timeOut 120 and ticks at 0 s, 1 s and so on, the
        /// ticks up to 119 s raise the count to 120 and the tick at 120 s forces Timeout. The loop
        /// acts on the new state at its next pass.
        /// </summary>
        private void TimeOutCount(object o)
        {
            if (_seconds < _timeOut)
            {
                _seconds++;
            }
            else
            {
                _processState = ProcessState.Timeout;
                _seconds = 0;
                _timerOut.Dispose();
            }
        }

        /// <summary>
        /// Looks up the argument text. TryGetValue would leave cmd null for a missing key, but
        /// every member is mapped.
        /// </summary>
        private string GetCommand(CmdList cmdType)
        {
            string cmd = "";
            Commands.TryGetValue(cmdType, out cmd);
            return cmd;

        }


        /// <summary>
        /// Expects four arguments: args[0] is not read, then chip name, VID and PID. Sets up the
        /// paths and the state, runs ReadState and returns the Status as an int, which is 4 for a
        /// wrong count.
        /// </summary>
        public int ReadVersionStart(string[] args)
        {
            if (args.Length == 4)
            {
                DebugMsg.WriteLine("IspDisplayLinkProcess ReadVersionStart Data Initialization");
                _isStart = true;
                _processState = ProcessState.Start;

                _chipName = args[1];
                _vid = args[2];
                _pid = args[3];
                _vidPid = string.Format("VID_{0}&PID_{1}", _vid, _pid);

                // The tool folder is resolved from the current directory at call time.
                _workingDirectory = (Environment.CurrentDirectory + "\\tools\\" + _toolFolder);
                _readLogPath = string.Format("{0}\\{1}", _workingDirectory, _readLogName);

                _status = ReadState();
            }
            else
            {
                _status = Status.ArgumnetsMismatch;
            }

            return (int)_status;
        }


        /// <summary>
        /// Finds "Backup FW Version:", takes the text up to the next CRLF and trims it, and returns
        /// Success only when both markers are found. For "Backup FW Version: abc\r\n" the head is
        /// at 0, the value starts at 18 and the tail is at 22, so Substring(18, 4) gives " abc",
        /// trimmed to "abc". Without a following CRLF it returns Fail.
        /// </summary>
        private Status ReadResultParser(string result)
        {
            Status status = Status.Fail;
            string versionHeadSearch = "Backup FW Version:";
            string versionTailSearch = "\r\n";

            if (-1 != result.IndexOf(versionHeadSearch, 0))
            {
                int headPosition = result.IndexOf(versionHeadSearch, 0);
                int tailPosition = result.IndexOf(versionTailSearch, headPosition + 1);
                if (-1 == tailPosition)
                    return status;
                string rightstrOfQVersion = result.Substring(headPosition + versionHeadSearch.Length, tailPosition - (headPosition + versionHeadSearch.Length));
                rightstrOfQVersion = rightstrOfQVersion.Trim();
                DebugMsg.WriteLine(result);
                DebugMsg.WriteLine(string.Format("[{0}] Version={1}", _chipName, rightstrOfQVersion));
                status = Status.Success;
            }

            return status;
        }

        /// <summary>
        /// A read run goes Start, CheckDevice, Mtt, WaitMtt, ReadVersion, Wait, Parsing, reboot,
        /// End. A failed command jumps to End with Fail, a missing device with DeviceNotFound, and
        /// the timer can replace WaitMtt with Timeout. Success comes only from the parser, and a
        /// failing reboot after it still turns the result into Fail.
        /// </summary>
        private Status ReadState()
        {
            string result = "";
            List<USB.USBDevice> Devices = new List<USB.USBDevice>();

            while (_isStart)
            {
                switch (_processState)
                {
                    case ProcessState.Start:
                        DebugMsg.WriteLine("ReadState = {0}", ProcessState.Start);
                        // Removes the previous log so that AppendAllText starts from empty and the
                        // parser sees only this run.
                        if (File.Exists(_readLogPath))
                            File.Delete(_readLogPath);
                        _processState = ProcessState.CheckDevice;
                        break;
                    case ProcessState.CheckDevice:
                        DebugMsg.WriteLine("ReadState = {0}", ProcessState.CheckDevice);
                        Devices = USB.GetConnectedDevices();
                        // Contains is an ordinal, case-sensitive test, so the VID and PID
                        // arguments must match the case used in the instance ID.
                        if (Devices.Exists(x => x.DeviceInstanceID.Contains(_vidPid)))
                        {
                            DebugMsg.WriteLine("Device Found = {0}", _vidPid);

                            _processState = ProcessState.Mtt;
                            Devices.Clear();
                        }
                        else
                        {
                            _processState = ProcessState.End;
                            _status = Status.DeviceNotFound;
                        }
                        break;
                    case ProcessState.Mtt:
                        DebugMsg.WriteLine("ReadState = {0}", ProcessState.Mtt);
                        // The mtt output is read but, with state None, logged nowhere; only the
                        // exit code decides the next step.
                        if (CreateProcess(ProcessState.None, _toolName, GetCommand(CmdList.Mtt), true) == 0)
                        {
                            _processState = ProcessState.WaitMtt;
                            SafeDestroy(_process);
                            // The timer starts after mtt returns, so the 120-second limit covers
                            // only the wait for the device.
                            TimerStart();
                        }
                        else
                        {
                            _status = Status.Fail;
                            _processState = ProcessState.End;
                        }

                        break;
                    // After mtt the device is polled once per second. The machine stays in this
                    // state until the device shows up again, then waits one more second before the
                    // next command; if it does not show up, the timer ends the wait in Timeout.
                    case ProcessState.WaitMtt:
                        Thread.Sleep(_sleepTime);
                        DebugMsg.WriteLine("ReadState = {0}", ProcessState.WaitMtt);
                        Devices = USB.GetConnectedDevices();
                        if (Devices.Exists(x => x.DeviceInstanceID.Contains(_vidPid)))
                        {
                            DebugMsg.WriteLine("Device Found = {0}", _vidPid);
                            TimerStop();
                            _processState = ProcessState.ReadVersion;
                            Thread.Sleep(_sleepTime);
                        }

                        break;
                    case ProcessState.ReadVersion:
                        DebugMsg.WriteLine("ReadState = {0}", ProcessState.ReadVersion);
                        if (CreateProcess(ProcessState.ReadVersion, _toolName, GetCommand(CmdList.InfoFlash), true) == 0)
                        {
                            _processState = ProcessState.Wait;
                            SafeDestroy(_process);
                        }
                        else
                        {
                            _status = Status.Fail;
                            _processState = ProcessState.End;
                        }
                        break;
                    case ProcessState.Wait:
                        DebugMsg.WriteLine("ReadState = {0}", ProcessState.Wait);
                        // This state repeats until the log exists, which is the case as soon as
                        // ReadVersion has returned 0.
                        if (File.Exists(_readLogPath))
                        {
                            DebugMsg.WriteLine("File.Exists {0}", _readLogPath);
                            result = File.ReadAllText(_readLogPath);
                            _processState = ProcessState.Parsing;
                        }
                        break;
                    case ProcessState.Parsing:
                        DebugMsg.WriteLine("ReadState = {0}", ProcessState.Parsing);
                        // The parser's status stands unless the reboot below fails.
                        _status = ReadResultParser(result);
                        _processState = ProcessState.reboot;
                        break;

                    case ProcessState.reboot:
                        DebugMsg.WriteLine("ReadState = {0}", ProcessState.reboot);
                        // The device is rebooted even when parsing returned Fail.
                        if (CreateProcess(ProcessState.None, _toolName, GetCommand(CmdList.Reboot), true) == 0)
                        {
                            _processState = ProcessState.End;
                            SafeDestroy(_process);
                        }
                        else
                        {
                            _status = Status.Fail;
                            _processState = ProcessState.End;
                        }
                        break;
                    case ProcessState.End:
                        DebugMsg.WriteLine("ReadState = {0}", ProcessState.End);
                        _isStart = false;
                        TimerStop();
                        SafeDestroy(_process);

                        break;
                    // Reached when TimeOutCount fires, which happens while WaitMtt is polling for
                    // the device.
                    case ProcessState.Timeout:
                        DebugMsg.WriteLine("ReadState = {0}", ProcessState.Timeout);
                        _status = Status.Timeout;
                        _isStart = false;
                        TimerStop();
                        SafeDestroy(_process);
                        break;
                }

            }
            return _status;
        }







        /// <summary>
        /// Expects five arguments: args[0] is not read, then chip name, VID, PID and image file
        /// name. The image is copied from image\ under the current directory into the tool folder
        /// before UpdateState runs. Exceptions from listing, deleting or copying files are not
        /// caught here and reach the caller.
        /// </summary>
        public int UpdateStart(string[] args)
        {
            if (args.Length == 5)
            {
                DebugMsg.WriteLine("IspDisplayLinkProcess UpdateStart Data Initialization");
                _isStart = true;
                _processState = ProcessState.Start;

                _chipName = args[1];
                _vid = args[2];
                _pid = args[3];
                _image = args[4];
                _vidPid = string.Format("VID_{0}&PID_{1}", _vid, _pid);

                _workingDirectory = (Environment.CurrentDirectory + "\\tools\\" + _toolFolder);
                _updateLogPath = string.Format("{0}\\{1}", _workingDirectory, _updateLogName);
                _sourceImagePath = (Environment.CurrentDirectory + "\\image\\" + _image);
                _destImagePath = (Environment.CurrentDirectory + "\\tools\\" + _toolFolder + "\\" + _image);
                // Old .spkg files are removed first, so the copy without overwrite does not fail
                // on a leftover image of the same name.
                DeleteAllFile(Directory.GetFiles(_workingDirectory, _searchImageType));
                CopyFiletoToolPath(_sourceImagePath, _destImagePath);

                _status = UpdateState();
            }
            else
            {
                _status = Status.ArgumnetsMismatch;
            }

            return (int)_status;
        }

        /// <summary>
        /// Logs and prints a success line and returns Success for any text, even empty; failure
        /// shows up only through the utility's exit codes in UpdateState.
        /// </summary>
        private Status UpdateResultParser(string result)
        {
            DebugMsg.WriteLine(result);
            DebugMsg.WriteLine(string.Format("[{0}] FW Update successful", _chipName));
            Console.WriteLine(string.Format("[{0}] FW Update successful", _chipName));
            return Status.Success;
        }

        /// <summary>
        /// An update run goes Start, CheckDevice, Mtt, WaitMtt, Update, Wait, UpdateBackup,
        /// WaitBackup, Parsing, reboot, End, with the same Fail, DeviceNotFound and Timeout exits
        /// as ReadState. Both program steps pass ProcessState.Update to CreateProcess, so their
        /// output builds up in one log.
        /// </summary>
        private Status UpdateState()
        {
            string result = "";
            List<USB.USBDevice> Devices = new List<USB.USBDevice>();
            while (_isStart)
            {
                switch (_processState)
                {
                    case ProcessState.Start:
                        DebugMsg.WriteLine("UpdateState = {0}", ProcessState.Start);
                        if (File.Exists(_updateLogPath))
                            File.Delete(_updateLogPath);
                        _processState = ProcessState.CheckDevice;
                        break;
                    case ProcessState.CheckDevice:
                        DebugMsg.WriteLine("UpdateState = {0}", ProcessState.CheckDevice);
                        Devices = USB.GetConnectedDevices();
                        if (Devices.Exists(x => x.DeviceInstanceID.Contains(_vidPid)))
                        {
                            DebugMsg.WriteLine("Device Found = {0}", _vidPid);

                            _processState = ProcessState.Mtt;
                            Devices.Clear();
                        }
                        else
                        {
                            _processState = ProcessState.End;
                            _status = Status.DeviceNotFound;
                        }
                        break;
                    case ProcessState.Mtt:
                        DebugMsg.WriteLine("UpdateState = {0}", ProcessState.Mtt);
                        if (CreateProcess(ProcessState.None, _toolName, GetCommand(CmdList.Mtt), true) == 0)
                        {
                            _processState = ProcessState.WaitMtt;
                            SafeDestroy(_process);
                            TimerStart();
                        }
                        else
                        {
                            _status = Status.Fail;
                            _processState = ProcessState.End;

                        }
                        break;
                    // Polls as ReadState's WaitMtt does; once the device is listed again, the
                    // timer stops and the next step is Update.
                    case ProcessState.WaitMtt:
                        Thread.Sleep(_sleepTime);
                        DebugMsg.WriteLine("UpdateState = {0}", ProcessState.WaitMtt);
                        Devices = USB.GetConnectedDevices();
                        if (Devices.Exists(x => x.DeviceInstanceID.Contains(_vidPid)))
                        {
                            DebugMsg.WriteLine("Device Found = {0}", _vidPid);
                            TimerStop();
                            _processState = ProcessState.Update;
                            Thread.Sleep(_sleepTime);
                        }
                        break;
                    case ProcessState.Update:
                        DebugMsg.WriteLine("UpdateState = {0}", ProcessState.Update);
                        // Runs program "<image path>"; the quotes keep a path that contains spaces
                        // as one argument.
                        if (CreateProcess(ProcessState.Update, _toolName, string.Format("{0} \"{1}\"", GetCommand(CmdList.Program), _destImagePath), true) == 0)
                        {
                            _processState = ProcessState.Wait;
                            SafeDestroy(_process);

                        }
                        else
                        {
                            _status = Status.Fail;
                            _processState = ProcessState.End;

                        }
                        break;
                    case ProcessState.Wait:
                        DebugMsg.WriteLine("UpdateState = {0}", ProcessState.Wait);
                        if (File.Exists(_updateLogPath))
                        {
                            DebugMsg.WriteLine("File.Exists {0}", _updateLogPath);

                            result = File.ReadAllText(_updateLogPath);
                            // The text read here is replaced in WaitBackup, which reads the same
                            // log after both program steps have appended to it.
                            _processState = ProcessState.UpdateBackup;
                        }
                        break;
                    case ProcessState.UpdateBackup:
                        DebugMsg.WriteLine("UpdateState = {0}", ProcessState.UpdateBackup);
                        // Passes Update as the state so that the backup output is appended to the
                        // same update log.
                        if (CreateProcess(ProcessState.Update, _toolName, string.Format("{0} \"{1}\"", GetCommand(CmdList.ProgramBackup), _destImagePath), true) == 0)
                        {
                            _processState = ProcessState.WaitBackup;
                            SafeDestroy(_process);

                        }
                        else
                        {
                            _status = Status.Fail;
                            _processState = ProcessState.End;

                        }
                        break;
                    case ProcessState.WaitBackup:
                        DebugMsg.WriteLine("UpdateState = {0}", ProcessState.WaitBackup);
                        if (File.Exists(_updateLogPath))
                        {
                            DebugMsg.WriteLine("File.Exists {0}", _updateLogPath);

                            result = File.ReadAllText(_updateLogPath);
                            _processState = ProcessState.Parsing;
                        }
                        break;
                    case ProcessState.Parsing:
                        DebugMsg.WriteLine("UpdateState = {0}", ProcessState.Parsing);
                        // UpdateResultParser returns Success, so the result now depends only on
                        // the reboot step.
                        _status = UpdateResultParser(result);
                        _processState = ProcessState.reboot;
                        break;

                    case ProcessState.reboot:
                        DebugMsg.WriteLine("UpdateState = {0}", ProcessState.reboot);
                        if (CreateProcess(ProcessState.None, _toolName, GetCommand(CmdList.Reboot), true) == 0)
                        {
                            _processState = ProcessState.End;
                            SafeDestroy(_process);
                        }
                        else
                        {
                            _status = Status.Fail;
                            _processState = ProcessState.End;
                        }
                        break;
                    case ProcessState.End:
                        DebugMsg.WriteLine("UpdateState = {0}", ProcessState.End);
                        _isStart = false;
                        TimerStop();
                        SafeDestroy(_process);

                        break;
                    case ProcessState.Timeout:
                        DebugMsg.WriteLine("UpdateState = {0}", ProcessState.Timeout);
                        _status = Status.Timeout;
                        _isStart = false;
                        TimerStop();
                        SafeDestroy(_process);
                        break;
                }

            }
            return _status;
        }


    }
}
