/*
 * Reads or updates a chip's firmware by running an external I2C utility against a USB hub, and
 * reports the result as a numeric Status. ReadMstVersionStart and UpdateMstStart turn positional
 * arguments into instance fields. They then run ReadMstState or UpdateMstState, a loop over
 * _processState that clears the old log, looks for a hub whose instance ID contains "VID_x&PID_y",
 * launches the utility through CreateProcess and parses the log that CreateProcess wrote from the
 * utility's stdout. Both flows share the same fields, so each entry point resets the ones it uses
 * before its loop starts.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Diagnostics;

using USBLib;

namespace Welberex.Vmm
{
    class IspWelberexWithRtkProcess
    {
        #region const
        /// <summary>
        /// Resolved against _workingDirectory in CreateProcess, so the utility must sit in the
        /// tools folder under the current directory.
        /// </summary>
        private const string _toolName = "DorviliaRtkHubI2c.exe";
        private const string _IniFileName = "";
        /// <summary>
        /// Both log names live in _workingDirectory; each flow's Start state deletes its log so
        /// that only this run's output gets parsed.
        /// </summary>
        private const string _readLogName = "QVersion.log";
        private const string _updateLogName = "QUpdate.log";
        private const string _toolFolder = "welberex_rtk";
        #endregion

        #region fields
        /// <summary>
        /// Drives both loops; TimeOutCount also writes it, from a timer thread, to force the
        /// Timeout state.
        /// </summary>
        private ProcessState _processState;

        private Process _process;
        /// <summary>
        /// Set true by an entry point and false by the End or Timeout state, which ends the loop.
        /// </summary>
        private bool _isStart;
        /// <summary>
        /// Built as "VID_" + vid + "&amp;PID_" + pid, for example "VID_1234&amp;PID_ABCD", and
        /// matched as a case-sensitive substring of each hub's instance ID.
        /// </summary>
        private string _vidPid = "";
        private string _vid = "";
        private string _pid = "";
        private string _image = "";
        private string _layer = "";
        /// <summary>
        /// "0x" + args[5] in lower case, for example "4A" gives "0x4a".
        /// </summary>
        private string _i2cAddress = "";
        /// <summary>
        /// Every file in the tool folder matching this pattern is deleted before a new image is
        /// copied in.
        /// </summary>
        private string _searchImageType = "*.FullRom";
        private string _chipName = "";
        /// <summary>
        /// _chipName with every "_RTK" removed, for example "ab_rtk" becomes "AB_RTK" and then
        /// "AB"; this is the chip name the utility receives.
        /// </summary>
        private string _iChipName = "";
        private string _workingDirectory = "";
        private string _sourceImagePath = "";
        private string _destImagePath = "";
        private string _readLogPath = "";
        private string _updateLogPath = "";
        private Timer _timerOut;
        /// <summary>
        /// Starts as Fail, and the loops set it on the paths that decide a result.
        /// </summary>
        private Status _status = Status.Fail;
        private int _seconds;

        private int _processTimeOutSeconds = 1;
        /* TImerOut */
        private int _timeOut = 60;
        /// <summary>
        /// TimeOutCount counts _seconds up to _timeOut and switches to Timeout on the next tick, so
        /// 60 ticks of 1000 ms give about 60 s.
        /// </summary>
        private int _interval = 1000;

        /// <summary>
        /// The loop states. Timeout is set only by TimeOutCount, and every other transition happens
        /// inside the loops.
        /// </summary>
        enum ProcessState
        {
            None = 0,
            Start,
            CheckDevice,
            ReadVersion,
            Update,
            Wait,
            Parsing,
            Timeout,
            End
        };
        /// <summary>
        /// Returned cast to int by both entry points, so Success is 0, Fail is 1, Timeout is 2,
        /// DeviceNotFound is 3 and ArgumnetsMismatch is 4.
        /// </summary>
        enum Status
        {
            Success = 0,
            Fail,
            Timeout,
            DeviceNotFound,
            ArgumnetsMismatch
        }
        enum CmdList
        {
            None = 0,
            ReadVersion,
            Update
        }
        /// <summary>
        /// Argument formats for the utility. Read fills chip, vid, pid and I2C address, and Update
        /// adds the image file name as a fifth value.
        /// </summary>
        static readonly Dictionary<CmdList, string> Commands = new Dictionary<CmdList, string>
        {
            { CmdList.ReadVersion, "-v {0} {1} {2} {3}" },
            { CmdList.Update, "-u {0} {1} {2} {3} {4}" }
        };
        #endregion

        #region Method

        /// <summary>
        /// Deletes each given path in turn; an empty array deletes nothing.
        /// </summary>
        private void DeleteAllFile(string[] file)
        {
            if (file.Length > 0) { 
                foreach (string f in file)
                {
                    DebugMessage.DebugMsg.WriteLine(string.Format("Delete All {0}", f));
                    File.Delete(f);
                }
            }
        }
        /// <summary>
        /// File.Copy without overwrite throws if the destination exists. An exception here is not
        /// caught, so it leaves UpdateMstStart before the loop runs.
        /// </summary>
        private void CopyFiletoToolPath(string file, string destPath)
        {
            DebugMessage.DebugMsg.WriteLine(string.Format("Copy {0} to {1}", file, destPath));
            System.IO.File.Copy(file, destPath);
        }
        #region Process
        /// <summary>
        /// Runs the utility in _workingDirectory. When isDataOutport is true, stdout is redirected,
        /// which needs UseShellExecute false, and appended to the log chosen by state; output for
        /// any other state is read but not logged. Returns the exit code, or -1 if anything throws.
        /// </summary>
        private int CreateProcess(ProcessState state, string toolName, string command, bool isDataOutport)
        {
            try
            {
                DebugMessage.DebugMsg.WriteLine(string.Format("Execute {0} {1}", toolName, command));
                _process = new System.Diagnostics.Process();
                _process.StartInfo.WorkingDirectory = _workingDirectory;
                if (isDataOutport)
                {
                    _process.StartInfo.RedirectStandardOutput = true;
                    _process.StartInfo.UseShellExecute = false;
                }
                else
                {
                    _process.StartInfo.RedirectStandardOutput = false;
                    _process.StartInfo.UseShellExecute = true;
                }
                _process.StartInfo.FileName = Path.Combine(_workingDirectory, toolName);
                _process.StartInfo.Arguments = command;
                _process.StartInfo.CreateNoWindow = true;
                _process.Start();
                // Waits at most _processTimeOutSeconds (1 s); ReadToEnd below then blocks until the
                // utility closes its stdout.
                _process.WaitForExit(_processTimeOutSeconds * 1000); //Second                
                if (isDataOutport)
                {
                    string output = _process.StandardOutput.ReadToEnd();
                    // Removes NUL characters so the log and the parsers see plain text.
                    if (output.Contains("\0")) {
                        output = output.Replace("\0", "");
                    }
                    if (state == ProcessState.ReadVersion)
                    {
                        File.AppendAllText(_readLogPath, output);
                    }
                    else if(state == ProcessState.Update)
                    {
                        File.AppendAllText(_updateLogPath, output);
                    }
                }
                // The utility may close stdout a moment before it ends; its exit code exists only
                // once it has ended.
                _process.WaitForExit();
            }
            catch (Exception e)
            {
                DebugMessage.DebugMsg.WriteLine(e.ToString());
                // The utility did not start or its output was not logged: -1, and no process for
                // SafeDestroy to ask about.
                _process = null;
                return -1;
            }
            // Callers see any nonzero value as Fail.
            return _process.ExitCode;
        }
        /// <summary>
        /// Disposes only a process that has not exited yet. Dispose releases the Process object's
        /// resources and does not end the utility; a null process is ignored.
        /// </summary>
        private void SafeDestroy(Process process)
        {
            if (process != null && !process.HasExited)
            {
                DebugMessage.DebugMsg.WriteLine("Process {0} Destroy ", _toolName);
                process.Dispose();
            }
        }
        #endregion

        #region Timer
        /// <summary>
        /// The first callback comes at once (due time 0), and later ones follow every _interval ms.
        /// </summary>
        private void TimerStart()
        {
            DebugMessage.DebugMsg.WriteLine("TimerStart Timeout={0}s", _timeOut);

            _timerOut = new Timer(TimeOutCount, null, 0, _interval);
        }
        /// <summary>
        /// Does nothing if no timer was ever created.
        /// </summary>
        private void TimerStop()
        {
            if (_timerOut != null)
            {
                _timerOut.Dispose();
            }
        }
        /// <summary>
        /// Runs on a thread-pool thread. Each tick adds one second until _seconds reaches _timeOut;
        /// the next tick sets Timeout, resets the count and disposes the timer, and the loop picks
        /// up the new state on its next pass.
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
        #endregion
        #region Command
        /// <summary>
        /// TryGetValue leaves the result null for a command with no entry, such as None, and
        /// string.Format would then throw.
        /// </summary>
        private string GetCommand(CmdList cmdType)
        {
            string strResult = "";
            Commands.TryGetValue(cmdType, out strResult);
            return strResult;
        }
        #endregion
        #region FirmwareReadingStart

        /// <summary>
        /// Expects six arguments, with args[0] not read here. For example {x, "ab_rtk", "1234",
        /// "ABCD", "T2", "4A"} gives chip "AB_RTK", vid 1234, pid ABCD, layer "2" and address
        /// "0x4a". Returns the Status as an int.
        /// </summary>
        public int ReadMstVersionStart(string[] args)
        {
            DebugMessage.DebugMsg.WriteLine("IspWelberexWithRtkProcess ReadMstVersionStart PD Data Initialization");
            if (args.Length == 6)
            {
                _isStart = true;
                _processState = ProcessState.Start;
                _chipName = args[1].ToUpper();
                _iChipName = _chipName.Replace("_RTK", "");
                _vid = args[2];
                _pid = args[3];
                // Removes every "T" and trims, so "T2" becomes "2"; the read command does not use
                // the layer.
                _layer = args[4].Replace("T","").Trim();
                _i2cAddress = "0x" + args[5];
                _i2cAddress = _i2cAddress.ToLower();
                _vidPid = "VID_" + _vid + "&PID_" + _pid;
                // Built from Environment.CurrentDirectory, so the process's current directory
                // decides where the utility and logs are found.
                _workingDirectory = Path.Combine(Environment.CurrentDirectory, "tools", _toolFolder);
                _readLogPath = Path.Combine(_workingDirectory, _readLogName);
                _status = ReadMstState();
            }
            else
            {
                _status = Status.ArgumnetsMismatch;
            }
            return (int)_status;
        }

        /// <summary>
        /// Takes the text after the first "Version=" up to the next CRLF and trims it, for example
        /// "Version= 1.02\r\n" gives "1.02". It returns Success only if "Version=" and a CRLF after
        /// it are present.
        /// </summary>
        private Status ReadMstResultParser(string result)
        {
            Status resultCheck = Status.Fail;
            string sVersion =    "Version=";
            string compareWith = "\r\n";
            if (-1 != result.IndexOf(sVersion, 0))
            {
                var startIndex = result.IndexOf(sVersion, 0);
                // If no CRLF follows "Version=", the result is Fail.
                var endIndex = result.IndexOf(compareWith, startIndex + 1);
                if (-1 == endIndex)
                    return resultCheck;
                string ReadVersion = result.Substring(startIndex + sVersion.Length, endIndex - (startIndex + sVersion.Length));
                ReadVersion = ReadVersion.Trim();
                DebugMessage.DebugMsg.WriteLine(result);
                DebugMessage.DebugMsg.WriteLine(string.Format("[{0}] Version={1}", _chipName, ReadVersion));
                resultCheck = Status.Success;
            }
            return resultCheck;
        }

        /// <summary>
        /// Runs one state per pass until End or Timeout clears _isStart. The path is Start,
        /// CheckDevice, ReadVersion, Wait, Parsing and End. A missing hub or a nonzero exit code
        /// jumps straight to End with DeviceNotFound or Fail.
        /// </summary>
        private Status ReadMstState()
        {
            string result = "";
            List<USB.USBHub> hubList = new List<USB.USBHub>();
            while (_isStart)
            {
                switch (_processState)
                {
                    case ProcessState.Start:
                        DebugMessage.DebugMsg.WriteLine("ReadMstState = {0}", ProcessState.Start);
                        if (System.IO.File.Exists(_readLogPath))
                        {
                            System.IO.File.Delete(_readLogPath);
                        }
                        _processState = ProcessState.CheckDevice;
                        break;

                    case ProcessState.CheckDevice:
                        DebugMessage.DebugMsg.WriteLine("ReadMstState = {0}", ProcessState.CheckDevice);
                        hubList = USBLib.USB.GetHubList();
                        // Matches the first hub whose instance ID contains _vidPid; no further
                        // check is made that it is the right chip.
                        if (hubList.Exists(x => x.HubInstanceID.Contains(_vidPid)))
                        {
                            DebugMessage.DebugMsg.WriteLine("Device Found = {0}", _vidPid);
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
                        DebugMessage.DebugMsg.WriteLine("ReadMstState = {0}", ProcessState.ReadVersion);
                        // CreateProcess has already waited for the utility and appended its
                        // output, so with exit code 0 the log has been written before Wait checks
                        // for it.
                        if (CreateProcess(ProcessState.ReadVersion, _toolName, string.Format(GetCommand(CmdList.ReadVersion)
                            , _iChipName, _vid, _pid, _i2cAddress), true) == 0)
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

                    // Spins with no delay until the log file exists. Nothing in the read flow
                    // starts the timer, so only the file appearing ends this state.
                    case ProcessState.Wait:
                        DebugMessage.DebugMsg.WriteLine("ReadMstState = {0}", ProcessState.Wait);
                        if (System.IO.File.Exists(_readLogPath))
                        {
                            DebugMessage.DebugMsg.WriteLine("File.Exists {0}", _readLogPath);
                            result = System.IO.File.ReadAllText(_readLogPath);
                            _processState = ProcessState.Parsing;
                        }
                        break;

                    // A missing "Version=" line gives Fail even though the utility exited with
                    // code 0.
                    case ProcessState.Parsing:
                        DebugMessage.DebugMsg.WriteLine("ReadMstState = {0}", ProcessState.Parsing);
                        _status = ReadMstResultParser(result);
                        _processState = ProcessState.End;
                        break;

                    // Leaves _status as set earlier, so a device that is not found still returns
                    // DeviceNotFound.
                    case ProcessState.End:
                        DebugMessage.DebugMsg.WriteLine("ReadMstState = {0}", ProcessState.End);
                        _isStart = false;
                        TimerStop();
                        SafeDestroy(_process);
                        break;

                    // Does not assign _status, so the result is whatever _status last held.
                    case ProcessState.Timeout:
                        DebugMessage.DebugMsg.WriteLine("ReadMstState = {0}", ProcessState.Timeout);
                        _isStart = false;
                        TimerStop();
                        SafeDestroy(_process);
                        break;
                }
            }
            return _status;
        }
        #endregion

        #region FirmwareUpdateStart

        /// <summary>
        /// Expects seven arguments: the six that the read flow takes plus args[6], the image file
        /// name. Unlike the read flow, the layer keeps any "T". Directory.GetFiles and the copy run
        /// before the loop, and their exceptions are not caught.
        /// </summary>
        public int UpdateMstStart(string[] args)
        {
            // Any other argument count returns ArgumnetsMismatch, as Read does.
            if (args.Length == 7)
            {
                DebugMessage.DebugMsg.WriteLine("IspWelberexWithRtkProcess UpdateMstStart PD Data Initialization");
                _isStart = true;
                _processState = ProcessState.Start;
                _chipName = args[1].ToUpper();
                _iChipName = _chipName.Replace("_RTK", "");
                _vid = args[2];
                _pid = args[3];
                _layer = args[4];
                _i2cAddress = "0x" + args[5];
                _image = args[6];
                _i2cAddress = _i2cAddress.ToLower();
                _vidPid = "VID_" + _vid + "&PID_" + _pid;
                _workingDirectory = Path.Combine(Environment.CurrentDirectory, "tools", _toolFolder);
                _updateLogPath = Path.Combine(_workingDirectory, _updateLogName);
                // For image "fw.FullRom" the copy goes from <cwd>\image\fw.FullRom to
                // <cwd>\tools\welberex_rtk\fw.FullRom.
                _sourceImagePath = Path.Combine(Environment.CurrentDirectory, "image", _image);
                _destImagePath = Path.Combine(Environment.CurrentDirectory, "tools", _toolFolder, _image);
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
        /// Success only if the log contains "update Success" anywhere, matched case-sensitively;
        /// otherwise Fail.
        /// </summary>
        private Status UpdateMstResultParser(string result)
        {
            Status readCheck = Status.Fail;
            string compareWith = "update Success";
            int index = result.IndexOf(compareWith, 0);
            if (-1 != index)
            {
                DebugMessage.DebugMsg.WriteLine(result);
                DebugMessage.DebugMsg.WriteLine(string.Format("[{0}] FW Update successful", _chipName));
                readCheck = Status.Success;
            }
            return readCheck;
        }
        /// <summary>
        /// Follows the same states as ReadMstState, except that CheckDevice reads nothing from the
        /// hub and the Update state runs the utility's update command.
        /// </summary>
        private Status UpdateMstState()
        {
            string result = "";
            List<USB.USBHub> hubList = new List<USB.USBHub>();
            while (_isStart)
            {
                switch (_processState)
                {
                    case ProcessState.Start:
                        DebugMessage.DebugMsg.WriteLine("UpdateMstState = {0}", ProcessState.Start);
                        if (System.IO.File.Exists(_updateLogPath))
                        {
                            System.IO.File.Delete(_updateLogPath);
                        }
                        _processState = ProcessState.CheckDevice;
                        break;

                    case ProcessState.CheckDevice:
                        DebugMessage.DebugMsg.WriteLine("UpdateMstState = {0}", ProcessState.CheckDevice);
                        hubList = USBLib.USB.GetHubList();
                        if (hubList.Exists(x => x.HubInstanceID.Contains(_vidPid)))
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
                        DebugMessage.DebugMsg.WriteLine("UpdateMstState = {0}", ProcessState.Update);
                        // Passes only the image file name; the utility runs with _workingDirectory
                        // as its working directory, where UpdateMstStart has just copied the
                        // image.
                        if (CreateProcess(ProcessState.Update, _toolName, string.Format(GetCommand(CmdList.Update)
                            , _iChipName, _vid, _pid, _i2cAddress, _image), true) == 0)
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
                    // Like the read flow's Wait, this spins with no delay until the update log
                    // exists.
                    case ProcessState.Wait:
                        DebugMessage.DebugMsg.WriteLine("UpdateMstState = {0}", ProcessState.Wait);
                        if (System.IO.File.Exists(_updateLogPath))
                        {
                            DebugMessage.DebugMsg.WriteLine("File.Exists {0}", _updateLogPath);
                            result = System.IO.File.ReadAllText(_updateLogPath);
                            _processState = ProcessState.Parsing;
                        }
                        break;

                    case ProcessState.Parsing:
                        DebugMessage.DebugMsg.WriteLine("UpdateMstState = {0}", ProcessState.Parsing);
                        _status = UpdateMstResultParser(result);
                        _processState = ProcessState.End;
                        break;

                    case ProcessState.End:
                        DebugMessage.DebugMsg.WriteLine("UpdateMstState = {0}", ProcessState.End);
                        _isStart = false;
                        TimerStop();
                        SafeDestroy(_process);
                        break;

                    case ProcessState.Timeout:
                        DebugMessage.DebugMsg.WriteLine("UpdateMstState = {0}", ProcessState.Timeout);
                        _isStart = false;
                        TimerStop();
                        SafeDestroy(_process);
                        break;
                }
            }
            return _status;
        }

        #endregion
        #endregion
    }
}
