/*
 * Runs an external ISP tool on the command line to read the firmware version of a USB hub, or to
 * flash a new image to it, where the hub is picked by VID and PID. Each public entry point checks
 * how many arguments it got and fills the shared fields (chip name, IDs, paths). It then runs a
 * loop that steps through ProcessState values: clear the old log, find the hub, run the tool and
 * wait for it to exit, poll for the tool's log file, parse it, and finish. While the loop polls, a
 * threading timer counts seconds on another thread and can switch _processState to Timeout. The
 * loop, the timer callback and both flows share the instance fields, so each entry point sets them
 * again before its loop starts.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using USBLib;
using DebugMessage;

namespace IspRealtekMst
{
    /// <summary>
    /// The public entry points return a Status cast to int, so 0 means success to the caller.
    /// </summary>
    class IspRealtekMstProcess
    {
        #region Define

        /// <summary>
        /// These numeric values are what callers receive, so renumbering them changes the meaning
        /// of exit codes.
        /// </summary>
        private enum Status
        {
            Success = 0,
            Fail = 1,
            Timeout = 2,
            DeviceNotFound = 3,
            ArgumnetsMismatch = 4,
        }
        /// <summary>
        /// States of the loops in ReadMstState and UpdateMstState; Timeout is set only by the timer
        /// callback, not by the loops themselves.
        /// </summary>
        private enum ProcessState
        {
            None = 0,
            Start,
            CheckDevice,
            ReadVersion,
            Update,
            Wait,
            Parsing,
            Timeout,
            End,
        }
        private enum CmdList
        {
            None = 0,
            ReadRtkMstVersion,
            UpdateRtkMst,
        }
        /// <summary>
        /// The tool's argument strings; CmdList.None has no entry, so GetCommand returns null for
        /// it.
        /// </summary>
        private static readonly Dictionary<CmdList, string> Commands = new Dictionary<CmdList, string>
        {
            {CmdList.ReadRtkMstVersion,  "--recordver --reg --comm 6"},
            {CmdList.UpdateRtkMst,  "--isp --searchfw auto --comm 6"},
        };

        #endregion

        #region Private Member

        /// <summary>
        /// Built as "VID_&lt;vid&gt;&amp;PID_&lt;pid&gt;" and matched with a case-sensitive
        /// Contains against hub instance IDs, so the caller's VID and PID text must match the case
        /// Windows reports.
        /// </summary>
        private string _vidPid = "";
        private string _vid = "";
        private string _pid = "";
        string _image = "";
        string _layer = "";
        string _i2cAddress = "";
        /// <summary>
        /// Search pattern for the old images deleted from the tool folder before the new image is
        /// copied in.
        /// </summary>
        string _searchImageType = "*.bin";
        string _chipName = "";

        /// <summary>
        /// Set by the entry points as .\tools\realtek_mst under the current directory;
        /// CreateProcess also builds the tool path from it.
        /// </summary>
        string _workingDirectory = "";
        string _sourceImagePath = "";
        string _destImagePath = "";

        /// <summary>
        /// The tool writes these log files itself; the Wait state treats their appearance as the
        /// sign that a result is ready.
        /// </summary>
        string _readLogPath = "";
        string _updateLogPath = "";

        /// <summary>
        /// Starts as Fail and is overwritten by every flow, through either the argument check or
        /// the state loop.
        /// </summary>
        Status _status = Status.Fail;
        ProcessState _processState;
        Process _process;

        int _processTimeOutSeconds = 1;
        /// <summary>
        /// Number of timer ticks allowed in Wait; with _interval at 1000 ms this comes to about 60
        /// seconds.
        /// </summary>
        int _timeOut = 60;
        int _interval = 1000;
        /// <summary>
        /// Loop flag for the state machines; only the End and Timeout states clear it.
        /// </summary>
        bool _isStart;

        Timer _timerOut;
        /// <summary>
        /// Tick counter that TimeOutCount raises; only the timeout branch resets it to 0.
        /// </summary>
        int _seconds;

        /// <summary>
        /// Deletes each path in turn and does nothing for an empty array; no exception is caught
        /// here, so one raised by a delete reaches UpdateMstStart's caller.
        /// </summary>
        void DeleteAllFile(string[] file)
        {
            if (file.Length > 0)
            {
                foreach (string name in file)
                {
                    DebugMsg.WriteLine(string.Format("Delete All {0}", name));
                    File.Delete(name);
                }
            }
        }
        /// <summary>
        /// File.Copy without an overwrite flag throws if the destination already exists, which is
        /// why UpdateMstStart deletes the matching images first.
        /// </summary>
        void CopyFiletoToolPath(string file, string destPath)
        {
            DebugMsg.WriteLine(string.Format("Copy {0} to {1}", file, destPath));
            File.Copy(file, destPath);
        }

        /// <summary>
        /// Runs the tool synchronously in the working directory and returns its exit code, or -1 if
        /// starting or waiting throws.
        /// </summary>
        int CreateProcess(ProcessState state, string toolName, string command, bool isDataOutport)
        {
            try
            {
                DebugMsg.WriteLine(string.Format("Execute {0} {1}", toolName ,command));
                _process = new Process();
                _process.StartInfo.WorkingDirectory = _workingDirectory;

                if (isDataOutport == true)
                {
                    _process.StartInfo.RedirectStandardOutput = true;
                }
                else
                {
                    _process.StartInfo.RedirectStandardOutput = false;
                }

                _process.StartInfo.UseShellExecute = false;
                _process.StartInfo.FileName = _workingDirectory + "\\" + toolName;
                _process.StartInfo.Arguments = command;
                // The tool's console window is shown, not hidden.
                _process.StartInfo.CreateNoWindow = false;
                _process.Start();
                // Redirected output is read to its end, so the tool never blocks on a full pipe;
                // the results come from the tool's own files.
                if (isDataOutport == true)
                {
                    _process.StandardOutput.ReadToEnd();
                }
                // The call blocks until the tool exits, so the timeout timer starts only
                // afterwards and covers only the wait for the log file.
                _process.WaitForExit();
            }
            catch (Exception e)
            {
                DebugMsg.WriteLine(e.ToString());
                // The tool did not start: -1, and no process for SafeDestroy to ask about.
                _process = null;
                return -1;
            }

            return _process.ExitCode;
        }
        /// <summary>
        /// Acts only on a non-null process that is still running; Dispose releases the Process
        /// object's resources and does not terminate the tool.
        /// </summary>
        void SafeDestroy(Process process)
        {
            if (process != null && process.HasExited == false)
            {
                DebugMsg.WriteLine(string.Format("Process {0} Destroy ", _toolName));
                process.Dispose();
            }
        }
        /// <summary>
        /// A due time of 0 fires the first tick at once, then one every _interval ms, on a
        /// thread-pool thread.
        /// </summary>
        void TimerStart()
        {
            DebugMsg.WriteLine("TimerStart Timeout={0}s", _timeOut);
            _timerOut = new Timer(TimeOutCount, null, 0, _interval);
        }
        void TimerStop()
        {
            if (_timerOut != null)
            {
                _timerOut.Dispose();
            }
        }
        /// <summary>
        /// Example: _seconds starts at 0 and ticks fire at 0 s, 1 s and so on; after 60 ticks
        /// _seconds is 60, and the 61st tick, at about 60 s, sets Timeout and disposes the timer.
        /// </summary>
        void TimeOutCount(Object o)
        {
            if (_seconds < _timeOut)
            {
                _seconds++;
            }
            else
            {
                // The write comes from the timer thread, so the polling loop sees Timeout on one
                // of its next passes through Wait.
                _processState = ProcessState.Timeout;
                _seconds = 0;
                _timerOut.Dispose();
            }
        }

        /// <summary>
        /// TryGetValue sets cmd to null when the key is missing, so the empty-string initial value
        /// never reaches the caller.
        /// </summary>
        string GetCommand(CmdList cmdType)
        {
            string cmd = "";

            Commands.TryGetValue(cmdType, out cmd);

            return cmd;
        }

        /// <summary>
        /// Expects exactly five arguments: args[0] is not read, then chip name, VID, PID and layer;
        /// for example VID "ABCD" and PID "1234" give _vidPid "VID_ABCD&amp;PID_1234".
        /// </summary>
        public int ReadMstVersionStart(string[] args)
        {
            DebugMsg.WriteLine("IspRealtekMstProcess ReadMstVersionStart MST Data Initialization");

            if (args.Length == 5)
            {
                // Data Initialization
                _isStart = true;
                _processState = ProcessState.Start;

                _chipName = args[1].ToUpper();
                _vid = args[2];
                _pid = args[3];
                _layer = args[4];

                _vidPid = "VID_" + _vid + "&PID_" + _pid;
                _workingDirectory = Environment.CurrentDirectory + "\\tools\\" + _toolFolder;
                _readLogPath = _workingDirectory + "\\" + _readLogName;

                // Flow execution
                _status = ReadMstState();
            }
            else
            {
                _status = Status.ArgumnetsMismatch;
            }

            return (int)_status;
        }

        /// <summary>
        /// Success needs "FWVersion=0x" and "FWSubVersion=0x", each followed by CRLF. The version
        /// text is logged, and the caller receives only the status.
        /// </summary>
        Status ReadResultParser(string result)
        {
            Status status = Status.Fail;

            // Find FW Version
            string matched1 = "FWVersion=0x";
            string endTag1 = "\r\n";
            // The end tag is searched for after the match, so the version text is whatever lies
            // between "0x" and the next CRLF.
            int index1 = result.IndexOf(matched1, 0);

            if (-1 != index1)
            {
                int index2 = result.IndexOf(endTag1, index1 + 1);
                if (-1 == index2)
                    return status;
                // Example: "FWVersion=0x12\r\nFWSubVersion=0x34\r\n" gives ver "12", subVer "34"
                // and the logged version "12.34".
                string ver = result.Substring(index1 + matched1.Length, index2 - (index1 + matched1.Length));

                // Find FW SubVersion
                string matched2 = "FWSubVersion=0x";
                string endTag2 = "\r\n";
                int index3 = result.IndexOf(matched2, 0);
                // When index3 is -1 the search below starts at 0, but the check that follows
                // returns Fail before either index is used.
                int index4 = result.IndexOf(endTag2, index3 + 1);
                if (-1 == index3 || -1 == index4)
                    return status;
                string subVer = result.Substring(index3 + matched2.Length, index4 - (index3 + matched2.Length));

                // Merge Ver & subVer to All Ver
                string allVer = string.Format("{0}.{1}", ver, subVer);

                DebugMsg.WriteLine(result);
                DebugMsg.WriteLine(string.Format("[{0}] Version={1}", _chipName, allVer));

                // Set Success
                status = Status.Success;
            }

            return status;
        }

        /// <summary>
        /// Loops until End or Timeout clears _isStart; each pass handles one state, and the final
        /// _status is returned.
        /// </summary>
        Status ReadMstState()
        {
            string result = "";
            List<USB.USBHub> hubList = new List<USB.USBHub>();

            while (_isStart)
            {
                switch (_processState)
                {
                    case ProcessState.Start:
                        DebugMsg.WriteLine("ReadMstState = {0}", ProcessState.Start.ToString());

                        // Delete history log
                        if (File.Exists(_readLogPath) == true)
                        {
                            File.Delete(_readLogPath);
                        }

                        _processState = ProcessState.CheckDevice;
                        break;
                    case ProcessState.CheckDevice:
                        DebugMsg.WriteLine("ReadMstState = {0}", ProcessState.CheckDevice.ToString());
                        hubList = USB.GetHubList();

                        // Only the first hub whose instance ID contains the VID/PID pair is used
                        // when several match.
                        if (hubList.Exists(x => x.HubInstanceID.Contains(_vidPid)))
                        {
                            DebugMsg.WriteLine("Device Found = {0}", _vidPid);
                            result = hubList.Find(x => x.HubInstanceID.Contains(_vidPid)).BcdDevice.ToUpper();
                            _processState = ProcessState.ReadVersion;
                        }
                        else
                        {
                            _processState = ProcessState.End;
                            _status = Status.DeviceNotFound;
                        }
                        break;
                    case ProcessState.ReadVersion:
                        DebugMsg.WriteLine("ReadMstState = {0}", ProcessState.ReadVersion.ToString());
                        // A nonzero exit code, or -1 from a failed start, ends the flow with Fail,
                        // and the timer is never started.
                        if (CreateProcess(ProcessState.ReadVersion, _toolName, GetCommand(CmdList.ReadRtkMstVersion), true) == 0)
                        {
                            _processState = ProcessState.Wait;
                            SafeDestroy(_process);
                            TimerStart();
                        }
                        else
                        {
                            _status = Status.Fail;
                            _processState = ProcessState.End;
                        }
                        break;
                    // This state only moves on once the tool's log file exists, or the timer ends
                    // it in Timeout. Until then the loop keeps re-entering Wait with no delay
                    // between checks.
                    case ProcessState.Wait:
                        DebugMsg.WriteLine("ReadMstState = {0}", ProcessState.Wait.ToString());
                        if (File.Exists(_readLogPath) == true)
                        {
                            DebugMsg.WriteLine("File.Exists {0}", _readLogPath);
                            result = File.ReadAllText(_readLogPath);
                            _processState = ProcessState.Parsing;
                        }
                        break;
                    case ProcessState.Parsing:
                        DebugMsg.WriteLine("ReadMstState = {0}", ProcessState.Parsing.ToString());
                        // Parsing reads the text loaded in Wait, not the BcdDevice value stored in
                        // CheckDevice.
                        _status = ReadResultParser(result);
                        _processState = ProcessState.End;
                        break;
                    case ProcessState.End:
                        DebugMsg.WriteLine("ReadMstState = {0}", ProcessState.End.ToString());
                        // TimerStop checks only for null, so the timer is disposed here whether or
                        // not it ticked.
                        _isStart = false;
                        TimerStop();
                        SafeDestroy(_process);
                        break;
                    case ProcessState.Timeout:
                        DebugMsg.WriteLine("ReadMstState = {0}", ProcessState.Timeout.ToString());
                        // A Timeout status replaces any earlier status, because this state is
                        // reached only from Wait.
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
        /// Expects exactly six arguments, with args[5] the image file name under .\image. Any other
        /// count returns ArgumnetsMismatch.
        /// </summary>
        public int UpdateMstStart(string[] args)
        {
            // args[0] is not read here either; args[1] through args[4] mean the same as in
            // ReadMstVersionStart.
            if (args.Length == 6)
            {
                DebugMsg.WriteLine("IspRealtekProcess UpdateMstStart PD Data Initialization");

                // Data Initialization
                _isStart = true;
                _processState = ProcessState.Start;

                _chipName = args[1].ToUpper();
                _vid = args[2];
                _pid = args[3];
                _layer = args[4];
                _image = args[5];

                _vidPid = "VID_" + _vid + "&PID_" + _pid;
                _workingDirectory = Path.Combine(Environment.CurrentDirectory, "tools", _toolFolder);
                _updateLogPath = Path.Combine(_workingDirectory, _updateLogName);
                _sourceImagePath = Path.Combine(Environment.CurrentDirectory, "image", _image);
                // The image is copied into the tool's own folder, where the tool's "--searchfw
                // auto" command is given to it.
                _destImagePath = Path.Combine(Environment.CurrentDirectory, "tools", _toolFolder, _image);

                // Flow execution
                DeleteAllFile(Directory.GetFiles(_workingDirectory, _searchImageType));
                CopyFiletoToolPath(_sourceImagePath, _destImagePath);
                _status = UpdateMstState();
            }
            else
            {
                _status = Status.ArgumnetsMismatch;
            }

            return (int)_status;
        }

        /// <summary>
        /// Success means the text "IspResult:0x0" appears anywhere in the log; any other content
        /// returns Fail.
        /// </summary>
        private Status UpdateMstResultParser(string result)
        {
            Status status = Status.Fail;

            // Find IspResult : OK
            string matched1 = "IspResult:0x0";
            int index1 = result.IndexOf(matched1, 0);

            if (-1 != index1)
            {
                DebugMsg.WriteLine(result);
                DebugMsg.WriteLine(string.Format("[{0}] FW Update successful", _chipName));
                // Set Success
                status = Status.Success;
            }

            return status;
        }

        /// <summary>
        /// Works the same way as ReadMstState, except that CheckDevice only confirms the hub is
        /// present and the tool runs the update command.
        /// </summary>
        Status UpdateMstState()
        {
            string result = "";
            List<USB.USBHub> hubList = new List<USB.USBHub>();

            while (_isStart)
            {
                switch (_processState)
                {
                    case ProcessState.Start:
                        DebugMsg.WriteLine("UpdateMstState = {0}", ProcessState.Start.ToString());
                        // Delete history log
                        if (File.Exists(_updateLogPath) == true)
                        {
                            File.Delete(_updateLogPath);
                        }

                        _processState = ProcessState.CheckDevice;

                        break;
                    case ProcessState.CheckDevice:
                        DebugMsg.WriteLine("UpdateMstState = {0}", ProcessState.CheckDevice.ToString());
                        hubList = USB.GetHubList();

                        // The device is checked after the image copy, so a missing hub still
                        // leaves the new image in the tool folder.
                        if (hubList.Exists(x => x.HubInstanceID.Contains(_vidPid)))
                        {
                            DebugMsg.WriteLine("Device Found = {0}", _vidPid);
                            _processState = ProcessState.Update;
                        }
                        else
                        {
                            _processState = ProcessState.End;
                            _status = Status.DeviceNotFound;
                        }
                        break;
                    case ProcessState.Update:
                        DebugMsg.WriteLine("UpdateMstState = {0}", ProcessState.Update.ToString());
                        // The exit code only gates the move to Wait; the update result itself
                        // comes from IspResult.txt.
                        if (CreateProcess(ProcessState.Update, _toolName, GetCommand(CmdList.UpdateRtkMst), true) == 0)
                        {
                            _processState = ProcessState.Wait;
                            SafeDestroy(_process);
                            TimerStart();
                        }
                        else
                        {
                            _status = Status.Fail;
                            _processState = ProcessState.End;
                        }
                        break;
                    // This works like the read flow: it polls for IspResult.txt and stays in Wait
                    // until the file appears or the timer ends it in Timeout.
                    case ProcessState.Wait:
                        DebugMsg.WriteLine("UpdateMstState = {0}", ProcessState.Wait.ToString());
                        if (File.Exists(_updateLogPath) == true)
                        {
                            DebugMsg.WriteLine("File.Exists {0}", _updateLogPath);
                            result = File.ReadAllText(_updateLogPath);
                            _processState = ProcessState.Parsing;
                        }
                        break;
                    case ProcessState.Parsing:
                        DebugMsg.WriteLine("UpdateMstState = {0}", ProcessState.Parsing.ToString());
                        // The parsed status becomes the return value of UpdateMstStart.
                        _status = UpdateMstResultParser(result);
                        _processState = ProcessState.End;
                        break;
                    case ProcessState.End:
                        DebugMsg.WriteLine("UpdateMstState = {0}", ProcessState.End.ToString());
                        _isStart = false;
                        TimerStop();
                        SafeDestroy(_process);
                        break;
                    case ProcessState.Timeout:
                        DebugMsg.WriteLine("UpdateMstState = {0}", ProcessState.Timeout.ToString());
                        _status = Status.Timeout;
                        _isStart = false;
                        TimerStop();
                        // SafeDestroy is passed the process from this run, which has already
                        // exited once Wait is reached.
                        SafeDestroy(_process);
                        break;
                }
            }
            return _status;
        }

        #endregion

        #region Enum, Const
        /// <summary>
        /// The tool's executable, its log names and its folder under .\tools; the paths above are
        /// all built from these names.
        /// </summary>
        const string _toolName = "WinISPTool.exe";
        const string _IniFileName = "";
        const string _readLogName = "ISPVersion.txt";
        const string _updateLogName = "IspResult.txt";
        const string _toolFolder = "realtek_mst";
        #endregion
    }
}
