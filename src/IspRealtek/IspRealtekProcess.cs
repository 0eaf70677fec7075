/*
 * Reads or updates firmware on a USB hub, or on a device behind it reached at a slave address,
 * using USB hub enumeration and an external command-line tool. There is one public entry point per
 * operation. Each entry point checks its argument count, fills the shared identity and path
 * fields, and then runs its own polling state loop: Start, CheckDevice, the tool run, Wait,
 * Parsing and End. The steps hand off through log files in the tool folder: Start deletes the old
 * log, the tool writes a new one (for the hub version read, the loop writes it itself), and Wait
 * spins until the log appears. After a tool run that returns exit code 0, a one-second timer can
 * switch the shared state to Timeout about sixty seconds later, which ends a Wait that never sees
 * its log. The caller gets the result as the integer value of Status.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace IspRealtek
{
    /// <summary>
    /// Keeps all its state in instance fields, so one instance runs one operation at a time. Each
    /// entry point sets the fields again before it runs its loop.
    /// </summary>
    class IspRealtekProcess
    {
        #region Parameter
        /// <summary>
        /// Built as "VID_{vid}&amp;PID_{pid}" and matched as a substring of each hub's instance ID,
        /// so the vid and pid text must match the case used in that ID.
        /// </summary>
        private string _vidPid = "";
        private string _vid = "";
        private string _pid = "";
        private string _image = "";
        private string _layer = "";
        private string _i2cAddress = "";
        /// <summary>
        /// Pattern for the image files that the update entry points delete from the tool folder
        /// before they copy in the new image.
        /// </summary>
        private string _searchImageType = "*.bin";

        private string _chipName = "";
        private string _workingDirectory = "";
        private string _sourceImagePath = "";
        private string _destImagePath = "";
        private string _readLogPath = "";
        private string _updateLogPath = "";
        /// <summary>
        /// Launched from the working directory by CreateProcess, which builds its full path as
        /// working directory plus this name.
        /// </summary>
        private const string _toolName = "RHC.exe";
        private const string _IniFileName = "";
        /// <summary>
        /// The log that the read loops delete in Start and poll for in Wait; the update loops use
        /// the name below in the same way.
        /// </summary>
        private const string _readLogName = "RHCVer.log";
        private const string _updateLogName = "RHC.log";

        /// <summary>
        /// Keys into the Commands format table. None has no entry.
        /// </summary>
        private enum CmdList
        {
            None,
            ReadHubVersion,
            UpdateHub,
            ReadRtkPdVersion,
            UpdateRtkPd,
        }

        /// <summary>
        /// Entry points return these cast to int: Success 0, Fail 1, Timeout 2, DeviceNotFound 3,
        /// ArgumnetsMismatch 4.
        /// </summary>
        private enum Status
        {
            Success,
            Fail,
            Timeout,
            DeviceNotFound,
            ArgumnetsMismatch,
        }

        /// <summary>
        /// This is shared by every entry point, and each entry point assigns it: ArgumnetsMismatch
        /// on a wrong argument count.
        /// </summary>
        private Status _status = Status.Fail;

        private const string _toolFolder = "realtek";

        /// <summary>
        /// Steps of the state loops. Each pass of a loop runs one case. The timer callback can also
        /// write Timeout here from its own thread, and the loop sees it on its next pass.
        /// </summary>
        private enum ProcessState
        {
            None,
            Start,
            CheckDevice,
            ReadVersion,
            Update,
            Wait,
            Parsing,
            Timeout,
            End,
        }
        /// <summary>
        /// Written by the entry points, by the loops and by TimeOutCount. A loop exits only through
        /// the End or Timeout case.
        /// </summary>
        private ProcessState _processState;

        private Process _process;

        /// <summary>
        /// Loop guard for every state loop. It is set true by an entry point and cleared only in
        /// the End and Timeout cases.
        /// </summary>
        private bool _isStart;

        /// <summary>
        /// One-second ticker that counts toward _timeOut. TimerStart creates it only after a tool
        /// run returns 0.
        /// </summary>
        private System.Threading.Timer _timerOut;
        private int _processTimeOutSeconds = 1;
        /// <summary>
        /// Number of ticks counted before the state becomes Timeout. With the 1000 ms interval,
        /// this is about 60 seconds.
        /// </summary>
        private int _timeOut = 60;
        private int _interval = 1000;
        private int _seconds = 0;

        /// <summary>
        /// Deletes each path in the array. The update entry points use it to empty the tool folder
        /// of .bin files, so the File.Copy that follows (which does not overwrite) cannot fail on
        /// an image with a .bin name that is already there.
        /// </summary>
        private void DeleteAllFile(string[] file)
        {
            // An empty array deletes nothing.
            if (file.Length > 0)
            {
                foreach (var item in file)
                {
                    DebugMessage.DebugMsg.WriteLine($"Delete All {item}");
                    File.Delete(item);
                }
            }
        }

        /// <summary>
        /// Copies the image from the image folder into the tool folder, where the tool is started
        /// and where the flash command names it by file name only.
        /// </summary>
        private void CopyFiletoToolPath(string file, string destPath)
        {
            DebugMessage.DebugMsg.WriteLine($"Copy {file} to {destPath}");
            // Throws if the source is missing or the target already exists. Nothing here catches
            // that, so the exception reaches the entry point's caller.
            File.Copy(file, destPath);
        }

        /// <summary>
        /// Runs the tool in the working directory with the given arguments and blocks until it
        /// exits. It returns the exit code, or -1 if starting it threw. Callers treat only 0 as
        /// success. The state and isDataOutport values do not change how the exit code is read.
        /// </summary>
        private int CreateProcess(ProcessState state, string toolName, string command, bool isDataOutport)
        {
            try
            {
                DebugMessage.DebugMsg.WriteLine($"Execute {toolName} {command}");
                // Replaces the previous Process held in _process. SafeDestroy later looks at this
                // field.
                _process = new Process();
                //獲取控制台工具所在的目錄
                _process.StartInfo.WorkingDirectory = _workingDirectory;
                //獲取輸出結果
                if (isDataOutport)
                {
                    _process.StartInfo.RedirectStandardOutput = true;
                }
                else
                {
                    _process.StartInfo.RedirectStandardOutput = false;
                }
                /* 不用shell */
                _process.StartInfo.UseShellExecute = false;
                //獲取文件名字 
                _process.StartInfo.FileName = _workingDirectory + "\\" + toolName;
                //獲取參數
                _process.StartInfo.Arguments = command;
                _process.StartInfo.CreateNoWindow = true;
                //開始
                _process.Start();
                // Synchronous wait: the state loop does not move on until the tool has exited, so
                // its log is normally written before the Wait step polls for it.
                _process.WaitForExit();
            }
            catch (Exception e)
            {
                DebugMessage.DebugMsg.WriteLine(e.ToString());
                // The tool did not start: a failure to every caller, and no process for
                // SafeDestroy to ask about.
                _process = null;
                return -1;
            }
            // Read after WaitForExit, so the process has exited and the exit code is available.
            return _process.ExitCode;
        }

        /// <summary>
        /// Disposes the process only if it is non-null and has not exited. A null process or one
        /// that has finished is left as it is.
        /// </summary>
        private void SafeDestroy(Process process)
        {
            if (process != null && !process.HasExited)
            {
                DebugMessage.DebugMsg.WriteLine("Process {0} Destroy ", _toolName);
                process.Dispose();
            }
        }

        /// <summary>
        /// Starts the tick count. Because the due time is 0, the first tick runs at once, and ticks
        /// follow every _interval ms after that.
        /// </summary>
        private void TimerStart()
        {
            DebugMessage.DebugMsg.WriteLine("TimerStart Timeout={0}s", _timeOut);
            _timerOut = new Timer(TimeOutCount, null, 0, _interval);
        }

        /// <summary>
        /// Disposes the current timer if there is one. The End and Timeout cases call it even on
        /// paths where no timer was started.
        /// </summary>
        private void TimerStop()
        {
            if (_timerOut != null)
            {
                _timerOut.Dispose();
            }
        }

        /// <summary>
        /// Timer callback that runs on a thread-pool thread. Each tick adds one to _seconds until
        /// it reaches _timeOut. The next tick then sets Timeout, resets the count and disposes the
        /// timer. Example with _timeOut 60: the tick at 0 s makes the count 1, the tick at 59 s
        /// makes it 60, and the tick at 60 s sets Timeout.
        /// </summary>
        private void TimeOutCount(object o)
        {
            if (_seconds < _timeOut)
            {
                _seconds = _seconds + 1;
                return;
            }
            else
            {
                // This is the only place that sets Timeout. The loop's Wait case keeps polling
                // until it sees this value or its log appears.
                _processState = ProcessState.Timeout;
                _seconds = 0;
                _timerOut.Dispose();
            }
        }

        /// <summary>
        /// Format strings for the tool arguments. {0} is the level with its "T" removed. In the PD
        /// templates {1} is the slave address, and the last slot is the image file name. For
        /// example, level "T2" and image "fw.bin" give "-level 2 -flash fw.bin".
        /// </summary>
        static readonly Dictionary<CmdList, string> Commands = new Dictionary<CmdList, string>
        {
            {CmdList.ReadHubVersion, "-level {0} -shower" },
            {CmdList.UpdateHub, "-level {0} -flash {1}"},
            {CmdList.ReadRtkPdVersion, "-level {0} -slaveaddr 0x{1} -showver" },
            {CmdList.UpdateRtkPd, "-level {0} -slaveaddr {1} {2}"},
        };

        /// <summary>
        /// Looks up the format string for a command. For CmdList.None, which has no entry,
        /// TryGetValue sets command to null and that is what is returned.
        /// </summary>
        private string GetCommand(CmdList cmdType)
        {
            string command = "";
            Commands.TryGetValue(cmdType, out command);

            return command;
        }
        #endregion Parameter
        #region ReadHub

        /// <summary>
        /// Expects four arguments: args[1] is the chip name, which is upper-cased for log lines,
        /// and args[2] and args[3] are the vid and pid. Any other count returns ArgumnetsMismatch.
        /// </summary>
        public int ReadHubVersionStart(string[] args)
        {
            if (args.Length == 4)
            {
                DebugMessage.DebugMsg.WriteLine("IspRealtekProcess ReadHubVersionStart Data Initialization");
                _isStart = true;
                _processState = ProcessState.Start;
                //Initialization Data
                _chipName = args[1].ToUpper();
                _vid = args[2];
                _pid = args[3];
                // For example, vid "0BDA" and pid "5411" give "VID_0BDA&PID_5411".
                _vidPid = $"VID_{_vid}&PID_{_pid}";
                // The tool folder is tools\realtek under the current directory, so the result
                // depends on the process's current directory.
                _workingDirectory = Environment.CurrentDirectory + "\\tools\\" + _toolFolder;
                _readLogPath = $@"{_workingDirectory}\{_readLogName}";

                _status = ReadHubState();
            }
            else
            {
                _status = Status.ArgumnetsMismatch;
            }

            return (int)_status;
        }

        /// <summary>
        /// Takes the text between the first "[" and the next "]!" and trims it. For example, "fw [
        /// 1.23 ]! done" gives start 3 and end 10, so Substring(4, 6) is " 1.23 ", which trims to
        /// "1.23". The result is Success whenever a "[" is present.
        /// </summary>
        private Status ReadHubResultParser(string result)
        {
            Status res = Status.Fail;
            string strStart = "[";
            string strEnd = "]!";
            if (result.IndexOf(strStart) != -1)
            {
                int startIndex = result.IndexOf(strStart);
                // The search starts after the "[", so the end marker is found only after the
                // opening bracket.
                int endIndex = result.IndexOf(strEnd, startIndex + 1);
                string readval = result.Substring(startIndex + strStart.Length, endIndex - (startIndex + strStart.Length));
                readval = readval.Trim();
                DebugMessage.DebugMsg.WriteLine($"[{_chipName}] Version={readval}");
                res = Status.Success;
            }
            return res;
        }

        /// <summary>
        /// Reads the version without the tool. CheckDevice takes the matching hub's BcdDevice and
        /// writes it to the read log. Wait reads that log back, and ReadVersion logs the text and
        /// sets Success. No timer is started on this path.
        /// </summary>
        private Status ReadHubState()
        {
            string result = "";
            List<USBLib.USB.USBHub> list = new List<USBLib.USB.USBHub>();

            while (_isStart)
            {
                switch (_processState)
                {
                    case ProcessState.Start:
                        DebugMessage.DebugMsg.WriteLine("ReadHubState = {0}", ProcessState.Start);
                        // Removes any earlier log so the AppendAllText in CheckDevice starts a new
                        // file instead of adding to old text.
                        if (File.Exists(_readLogPath))
                            File.Delete(_readLogPath);
                        _processState = ProcessState.CheckDevice;
                        break;
                    case ProcessState.CheckDevice:
                        DebugMessage.DebugMsg.WriteLine("ReadHubState = {0}", ProcessState.CheckDevice);
                        // Enumerates the hubs again on each call. The first hub whose instance ID
                        // contains _vidPid is the one used.
                        list = USBLib.USB.GetHubList();
                        if (list.Exists(x => x.HubInstanceID.Contains(_vidPid)))
                        {
                            DebugMessage.DebugMsg.WriteLine("Device Found = {0}", _vidPid);
                            result = list.Find(x => x.HubInstanceID.Contains(_vidPid)).BcdDevice.ToUpper();
                            // The line has the form "[CHIP] Version=BCD". Because Start deleted
                            // the log, this append creates the file that Wait then finds.
                            File.AppendAllText(_readLogPath, $"[{_chipName}] Version={result}");
                            _processState = ProcessState.Wait;
                        }
                        else
                        {
                            _processState = ProcessState.End;
                            _status = Status.DeviceNotFound;
                        }
                        break;
                    case ProcessState.Wait:
                        DebugMessage.DebugMsg.WriteLine("ReadHubState = {0}", ProcessState.Wait);
                        // After the write in CheckDevice the file exists, so this branch is
                        // normally taken on the first pass.
                        if (File.Exists(_readLogPath))
                        {
                            DebugMessage.DebugMsg.WriteLine("File.Exists {0}", _readLogPath);
                            result = File.ReadAllText(_readLogPath);
                            _processState = ProcessState.ReadVersion;
                        }

                        break;

                    case ProcessState.ReadVersion:
                        DebugMessage.DebugMsg.WriteLine("ReadHubState = {0}", ProcessState.ReadVersion);
                        DebugMessage.DebugMsg.WriteLine(result);
                        _processState = ProcessState.End;
                        // This path gives Success without checking the log text.
                        _status = Status.Success;
                        break;

                    case ProcessState.End:
                        DebugMessage.DebugMsg.WriteLine("ReadHubState = {0}", ProcessState.End);
                        // Clearing the guard ends the while loop after this pass. The method then
                        // returns _status as set by the earlier steps.
                        _isStart = false;
                        TimerStop();
                        break;
                    case ProcessState.Timeout:
                        DebugMessage.DebugMsg.WriteLine("ReadHubState = {0}", ProcessState.Timeout);
                        _isStart = false;
                        TimerStop();
                        break;
                    default:
                        break;
                }
            }
            return _status;
        }
        #endregion ReadHub
        #region UpdateHub

        /// <summary>
        /// args[4] is the level, with every "T" removed, and args[5] is the image file name. Any
        /// other count returns ArgumnetsMismatch.
        /// </summary>
        public int UpdateHubStart(string[] args)
        {
            if (args.Length == 6)
            {
                DebugMessage.DebugMsg.WriteLine("IspRealtekProcess UpdateHubStart Data Initialization");
                _isStart = true;
                _processState = ProcessState.Start;
                //Initialization Data
                _chipName = args[1].ToUpper();
                _vid = args[2];
                _pid = args[3];
                // For example, "T2" becomes "2", which the UpdateHub template places after -level.
                _layer = args[4].Replace("T", "").Trim();
                _image = args[5];
                _vidPid = $"VID_{_vid}&PID_{_pid}";
                _workingDirectory = $@"{Environment.CurrentDirectory}\tools\{_toolFolder}";
                _updateLogPath = $@"{_workingDirectory}\{_updateLogName}";
                _sourceImagePath = $@"{Environment.CurrentDirectory}\image\" + _image;
                // The image goes into the tool folder under its own file name, which is also the
                // name passed in the flash command.
                _destImagePath = $@"{Environment.CurrentDirectory}\tools\{_toolFolder}\" + _image;

                // Runs before the copy and deletes every .bin in the tool folder, so only the
                // newly copied image is left there.
                DeleteAllFile(Directory.GetFiles(_workingDirectory, _searchImageType));
                CopyFiletoToolPath(_sourceImagePath, _destImagePath);

                _status = UpdateHubState();
            }
            else
            {
                _status = Status.ArgumnetsMismatch;
            }

            return (int)_status;
        }

        /// <summary>
        /// Returns Success only if the log text contains "Update Fw Success!". Any other text,
        /// including an empty log, gives Fail.
        /// </summary>
        private Status UpdateHubResultParser(string result)
        {
            Status res = Status.Fail;
            string str = "Update Fw Success!";
            int idx = result.IndexOf(str);
            if (idx != -1)
            {
                DebugMessage.DebugMsg.WriteLine(result);
                DebugMessage.DebugMsg.WriteLine($"[{_chipName}] FW Update successful");
                res = Status.Success;
            }
            return res;
        }

        /// <summary>
        /// Deletes the old update log, checks that the hub is present, and runs the tool with the
        /// flash command. It then polls for the tool's log, and the Parsing step decides success
        /// from that log's text.
        /// </summary>
        private Status UpdateHubState()
        {
            string result = "";
            List<USBLib.USB.USBHub> list = new List<USBLib.USB.USBHub>();

            while (_isStart)
            {
                switch (_processState)
                {
                    case ProcessState.Start:
                        DebugMessage.DebugMsg.WriteLine("UpdateHubState = {0}", ProcessState.Start);
                        // Removes the previous run's log so that Wait cannot read an old success
                        // message.
                        if (File.Exists(_updateLogPath))
                            File.Delete(_updateLogPath);
                        _processState = ProcessState.CheckDevice;
                        break;

                    case ProcessState.CheckDevice:
                        DebugMessage.DebugMsg.WriteLine("UpdateHubState = {0}", ProcessState.CheckDevice);
                        list = USBLib.USB.GetHubList();
                        if (list.Exists(x => x.HubInstanceID.Contains(_vidPid)))
                        {
                            DebugMessage.DebugMsg.WriteLine("Device Found = {0}", _vidPid);
                            _processState = ProcessState.Update;
                        }
                        else
                        {
                            _processState = ProcessState.End;
                            _status = Status.DeviceNotFound;
                        }
                        break;
                    case ProcessState.Update:
                        DebugMessage.DebugMsg.WriteLine("UpdateHubState = {0}", ProcessState.Update);
                        // A nonzero exit code, or -1 when the tool could not start, goes straight
                        // to End with Fail, and the log is not checked.
                        if (CreateProcess(ProcessState.Update, _toolName, string.Format(GetCommand(CmdList.UpdateHub), _layer, _image), false) == 0)
                        {
                            _processState = ProcessState.Wait;
                            SafeDestroy(_process);
                            // Starts the tick count only here, after the tool has exited with 0.
                            // From this point, Wait can end through Timeout.
                            TimerStart();
                        }
                        else
                        {
                            _status = Status.Fail;
                            _processState = ProcessState.End;
                        }
                        break;

                    case ProcessState.Wait:
                        DebugMessage.DebugMsg.WriteLine("UpdateHubState = {0}", ProcessState.Wait);
                        // Polls with no delay between passes until the log appears or the timer
                        // sets Timeout.
                        if (File.Exists(_updateLogPath))
                        {
                            DebugMessage.DebugMsg.WriteLine("File.Exists {0}", _updateLogPath);
                            result = File.ReadAllText(_updateLogPath);
                            _processState = ProcessState.Parsing;
                        }
                        break;

                    case ProcessState.Parsing:
                        DebugMessage.DebugMsg.WriteLine("UpdateHubState = {0}", ProcessState.Parsing);
                        // Result comes only from the log text, whatever the exit code was.
                        _status = UpdateHubResultParser(result);
                        _processState = ProcessState.End;
                        break;

                    case ProcessState.End:
                        DebugMessage.DebugMsg.WriteLine("UpdateHubState = {0}", ProcessState.End);
                        _isStart = false;
                        TimerStop();
                        SafeDestroy(_process);
                        break;
                    // Reached only through the timer callback. The returned status becomes
                    // Timeout.
                    case ProcessState.Timeout:
                        DebugMessage.DebugMsg.WriteLine("UpdateHubState = {0}", ProcessState.Timeout);
                        _status = Status.Timeout;
                        _isStart = false;
                        TimerStop();
                        SafeDestroy(_process);
                        break;
                    default:
                        break;
                }
            }
            return _status;
        }
        #endregion UpdateHub
        #region ReadPd

        /// <summary>
        /// Expects six arguments: args[4] is the level, with every "T" removed, and args[5] is the
        /// slave address. The address is lower-cased and passed with no prefix, because the
        /// ReadRtkPdVersion template adds "0x" itself. Any other count returns ArgumnetsMismatch.
        /// </summary>
        public int ReadPdVersionStart(string[] args)
        {
            DebugMessage.DebugMsg.WriteLine("IspRealtekProcess ReadPdVersionStart PD Data Initialization");
            if (args.Length > 0 && args.Length == 6)
            {
                _isStart = true;
                _processState = ProcessState.Start;
                //Initialization Data
                _chipName = args[1].ToUpper();
                _vid = args[2];
                _pid = args[3];
                _layer = args[4].Replace("T", "").Trim();
                // For example, "A0" becomes "a0", which the template turns into "-slaveaddr 0xa0".
                _i2cAddress = args[5].ToLower();
                _vidPid = $"VID_{_vid}&PID_{_pid}";
                _workingDirectory = $@"{Environment.CurrentDirectory}\tools\{_toolFolder}";
                _readLogPath = $@"{_workingDirectory}\{_readLogName}";

                _status = ReadPdState();
            }
            else
            {
                _status = Status.ArgumnetsMismatch;
            }

            return (int)_status;
        }

        /// <summary>
        /// Extracts the version in the same way as ReadHubResultParser: the trimmed text between
        /// the first "[" and the next "]!". It also logs the whole log text, and it returns Success
        /// whenever a "[" is present.
        /// </summary>
        private Status ReadPdResultParser(string result)
        {
            Status res = Status.Fail;
            string strStart = "[";
            string strEnd = "]!";
            if (result.IndexOf(strStart) != -1)
            {
                int startIndex = result.IndexOf(strStart);
                int endIndex = result.IndexOf(strEnd, startIndex + 1);
                string readval = result.Substring(startIndex + strStart.Length, endIndex - (startIndex + strStart.Length));
                readval = readval.Trim();
                DebugMessage.DebugMsg.WriteLine(result);
                DebugMessage.DebugMsg.WriteLine($"[{_chipName}] Version={readval}");
                res = Status.Success;
            }
            return res;
        }

        /// <summary>
        /// Checks that the hub is present and runs the tool with the ReadRtkPdVersion command. It
        /// then polls for the read log and parses the version from it. On the Wait and Timeout
        /// paths the timer works as it does in UpdateHubState.
        /// </summary>
        private Status ReadPdState()
        {
            string result = "";
            List<USBLib.USB.USBHub> list = new List<USBLib.USB.USBHub>();

            while (_isStart)
            {
                switch (_processState)
                {
                    case ProcessState.Start:
                        DebugMessage.DebugMsg.WriteLine("ReadPdState = {0}", ProcessState.Start);
                        if (File.Exists(_readLogPath))
                            File.Delete(_readLogPath);
                        _processState = ProcessState.CheckDevice;
                        break;
                    case ProcessState.CheckDevice:
                        DebugMessage.DebugMsg.WriteLine("ReadPdState = {0}", ProcessState.CheckDevice);
                        list = USBLib.USB.GetHubList();
                        if (list.Exists(x => x.HubInstanceID.Contains(_vidPid)))
                        {
                            DebugMessage.DebugMsg.WriteLine("Device Found = {0}", _vidPid);
                            // This BcdDevice value is held in result only until Wait replaces
                            // result with the log text, so the parser never sees it.
                            result = list.Find(x => x.HubInstanceID.Contains(_vidPid)).BcdDevice.ToUpper();
                            _processState = ProcessState.ReadVersion;
                        }
                        else
                        {
                            _processState = ProcessState.End;
                            _status = Status.DeviceNotFound;
                        }
                        break;

                    case ProcessState.ReadVersion:
                        DebugMessage.DebugMsg.WriteLine("ReadPdState = {0}", ProcessState.ReadVersion);
                        // Only exit code 0 moves on to waiting for the log. Any other code ends
                        // with Fail.
                        if (CreateProcess(ProcessState.ReadVersion, _toolName, string.Format(GetCommand(CmdList.ReadRtkPdVersion), _layer, _i2cAddress), false) == 0)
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

                    case ProcessState.Wait:
                        DebugMessage.DebugMsg.WriteLine("ReadPdState = {0}", ProcessState.Wait);
                        if (File.Exists(_readLogPath))
                        {
                            DebugMessage.DebugMsg.WriteLine("File.Exists {0}", _readLogPath);
                            // The tool's log is read in one call as soon as the file exists.
                            result = File.ReadAllText(_readLogPath);
                            _processState = ProcessState.Parsing;
                        }

                        break;
                    case ProcessState.Parsing:
                        DebugMessage.DebugMsg.WriteLine("ReadPdState = {0}", ProcessState.Parsing);
                        // The status comes from the log's bracket format, not from the device
                        // check.
                        _status = ReadPdResultParser(result);
                        _processState = ProcessState.End;
                        break;
                    case ProcessState.End:
                        DebugMessage.DebugMsg.WriteLine("ReadPdState = {0}", ProcessState.End);
                        _isStart = false;
                        TimerStop();
                        SafeDestroy(_process);
                        break;
                    case ProcessState.Timeout:
                        DebugMessage.DebugMsg.WriteLine("ReadPdState = {0}", ProcessState.Timeout);
                        _status = Status.Timeout;
                        _isStart = false;
                        TimerStop();
                        SafeDestroy(_process);
                        break;
                    default:
                        break;
                }
            }
            return _status;
        }

        #endregion ReadPd
        #region UpdatePd

        /// <summary>
        /// Expects seven arguments: args[5] is the slave address without a prefix and args[6] is
        /// the image file name. Any other count returns ArgumnetsMismatch.
        /// </summary>
        public int UpdatePdStart(string[] args)
        {
            // args[1] through args[4] have the same meaning as in UpdateHubStart: chip name, vid,
            // pid and level.
            if (args.Length == 7)
            {
                DebugMessage.DebugMsg.WriteLine("IspRealtekProcess UpdatePdStart PD Data Initialization");
                _isStart = true;
                _processState = ProcessState.Start;
                //Initialization Data
                _chipName = args[1].ToUpper();
                _vid = args[2];
                _pid = args[3];
                _layer = args[4].Replace("T", "").Trim();
                // The prefix is added here because the UpdateRtkPd template has no "0x" of its
                // own. For example, "A0" becomes "0xa0".
                _i2cAddress = $"0x{args[5]}".ToLower();
                _image = args[6];
                _vidPid = $"VID_{_vid}&PID_{_pid}";
                // Builds the same tools\realtek folder as the other entry points, using
                // Path.Combine instead of string concatenation.
                _workingDirectory = Path.Combine(Environment.CurrentDirectory, "tools", _toolFolder);
                _updateLogPath = Path.Combine(_workingDirectory, _updateLogName);
                _sourceImagePath = Path.Combine(Environment.CurrentDirectory, "image", _image);
                _destImagePath = Path.Combine(Environment.CurrentDirectory, "tools", _toolFolder, _image);

                // As in UpdateHubStart, clears the .bin images before the copy so File.Copy does
                // not meet an existing file with a .bin name.
                DeleteAllFile(Directory.GetFiles(_workingDirectory, _searchImageType));
                CopyFiletoToolPath(_sourceImagePath, _destImagePath);

                _status = UpdatePdState();
            }
            else
            {
                _status = Status.ArgumnetsMismatch;
            }

            return (int)_status;
        }

        /// <summary>
        /// Same test as UpdateHubResultParser: the text must contain "Update Fw Success!", and
        /// anything else gives Fail.
        /// </summary>
        private Status UpdatePdResultParser(string result)
        {
            Status res = Status.Fail;
            string str = "Update Fw Success!";
            int idx = result.IndexOf(str);
            if (idx != -1)
            {
                DebugMessage.DebugMsg.WriteLine(result);
                DebugMessage.DebugMsg.WriteLine($"[{_chipName}] FW Update successful");
                res = Status.Success;
            }
            return res;
        }

        /// <summary>
        /// Follows the same steps as UpdateHubState, but the tool arguments carry the level, the
        /// prefixed slave address and the image name, so the device at that address is the one
        /// flashed.
        /// </summary>
        private Status UpdatePdState()
        {
            string result = "";
            List<USBLib.USB.USBHub> list = new List<USBLib.USB.USBHub>();

            while (_isStart)
            {
                switch (_processState)
                {
                    case ProcessState.Start:
                        DebugMessage.DebugMsg.WriteLine("UpdatePdState = {0}", ProcessState.Start);
                        if (File.Exists(_updateLogPath))
                            File.Delete(_updateLogPath);
                        _processState = ProcessState.CheckDevice;
                        break;

                    case ProcessState.CheckDevice:
                        DebugMessage.DebugMsg.WriteLine("UpdatePdState = {0}", ProcessState.CheckDevice);
                        list = USBLib.USB.GetHubList();
                        if (list.Exists(x => x.HubInstanceID.Contains(_vidPid)))
                        {
                            DebugMessage.DebugMsg.WriteLine("Device Found = {0}", _vidPid);
                            _processState = ProcessState.Update;
                        }
                        else
                        {
                            _processState = ProcessState.End;
                            _status = Status.DeviceNotFound;
                        }
                        break;
                    case ProcessState.Update:
                        DebugMessage.DebugMsg.WriteLine("UpdatePdState = {0}", ProcessState.Update);
                        // For example, level "2", address "0xa0" and image "pd.bin" give "-level 2
                        // -slaveaddr 0xa0 pd.bin".
                        if (CreateProcess(ProcessState.Update, _toolName, string.Format(GetCommand(CmdList.UpdateRtkPd), _layer, _i2cAddress, _image), false) == 0)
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

                    case ProcessState.Wait:
                        DebugMessage.DebugMsg.WriteLine("UpdatePdState = {0}", ProcessState.Wait);
                        // Polls until the update log appears. If it never does, the timer ends the
                        // wait with Timeout about 60 seconds after the tool exits.
                        if (File.Exists(_updateLogPath))
                        {
                            DebugMessage.DebugMsg.WriteLine("File.Exists {0}", _updateLogPath);
                            result = File.ReadAllText(_updateLogPath);
                            _processState = ProcessState.Parsing;
                        }
                        break;

                    case ProcessState.Parsing:
                        DebugMessage.DebugMsg.WriteLine("UpdatePdState = {0}", ProcessState.Parsing);
                        _status = UpdatePdResultParser(result);
                        _processState = ProcessState.End;
                        break;

                    case ProcessState.End:
                        DebugMessage.DebugMsg.WriteLine("UpdatePdState = {0}", ProcessState.End);
                        _isStart = false;
                        TimerStop();
                        SafeDestroy(_process);
                        break;
                    // Set only by the timer callback. It returns Timeout even though the tool
                    // itself exited with 0.
                    case ProcessState.Timeout:
                        DebugMessage.DebugMsg.WriteLine("UpdatePdState = {0}", ProcessState.Timeout);
                        _status = Status.Timeout;
                        _isStart = false;
                        TimerStop();
                        SafeDestroy(_process);
                        break;
                    default:
                        break;
                }
            }
            return _status;
        }
        #endregion UpdatePd
    }
}
