/*
 * Drives the console flashing tool HUBIspTool_Console.exe in tools\via_old to read the version of
 * a USB hub, or of its PD controller, and to write firmware to them; the device is matched by VID
 * and PID. Each public entry checks the argument count and fills the shared path and ID fields. It
 * then runs one synchronous state machine that loops on _processState until End or Timeout clears
 * _isStart. The update flows and the PD read first prepare SpiFlash.ini and the image folders, run
 * the tool's driver switch, check that the hub is present and run the main switch. They then look
 * for a success string in the log the tool's output was appended to. Calls on one instance must
 * not overlap, because every flow reuses the same fields.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using DebugMessage;
using IniFileParser;
using USBLib;

namespace IspVia
{
    public class IspViaOldProcess
    {
        /// <summary>
        /// Steps of the state machines; each loop's switch runs the current step, and Timeout is
        /// set only by TimeOutCount.
        /// </summary>
        private enum ProcessState
        {
            None,
            Start,
            InstallDriver,
            CheckDevice,
            ReadVersion,
            Update,
            Wait,
            Parsing,
            UninstallDriver,
            Timeout,
            End,
        };
        /// <summary>
        /// Returned by each public entry as an int in declaration order: Success 0, Fail 1, Timeout
        /// 2, DeviceNotFound 3, ArgumnetsMismatch 4.
        /// </summary>
        private enum Status
        {
            Success,
            Fail,
            Timeout,
            DeviceNotFound,
            ArgumnetsMismatch
        };
        private enum CmdList
        {
            None,
            InstallDriver,
            UninstallDriver,
            ReadHubVersion,
            ReadViaPdVersion,
            UpdateHub,
            UpdateViaPd,
        };
        /// <summary>
        /// Tool switch for each action. UpdateHub and UpdateViaPd both send /U, so the two update
        /// flows differ only in what they prepare beforehand and in the success string they look
        /// for. CmdList.None has no entry.
        /// </summary>
        private static readonly Dictionary<CmdList, string> Commands = new Dictionary<CmdList, string>
        {
            {CmdList.InstallDriver, "/A"},
            {CmdList.UninstallDriver, "/R"},
            {CmdList.ReadViaPdVersion, "/F0"},
            {CmdList.ReadHubVersion, "/F1"},
            {CmdList.UpdateHub, "/U"},
            {CmdList.UpdateViaPd, "/U"},
        };

        /// <summary>
        /// Set by each entry as VID_&lt;vid&gt;&amp;PID_&lt;pid&gt;; for example, vid 2109 and pid
        /// 0817 give VID_2109&amp;PID_0817. CheckDevice matches it as a case-sensitive substring of
        /// hub instance IDs, so the arguments must use the same letter case as the IDs.
        /// </summary>
        private string _vidPid = "";
        private string _vid = "";
        private string _pid = "";
        private string _image = "";
        private string _pdImage = "";
        private string _memoryShare = "";
        private string _layer = "";
        /// <summary>
        /// Pattern for the folder cleanup before copying; only .bin files are removed.
        /// </summary>
        private string _searchImageType = "*.bin";
        private string _chipName = "";
        private string _workingDirectory = "";
        private string _sourceImagePath = "";
        private string _destImagePath = "";
        private string _sourcePdImagePath = "";
        private string _destPdImagePath = "";
        private string _readLogPath = "";
        private string _updateLogPath = "";
        /// <summary>
        /// Stays at Fail until an entry point or a state machine sets it. An unmatched argument
        /// count sets ArgumnetsMismatch.
        /// </summary>
        private Status _status = Status.Fail;
        /// <summary>
        /// Seconds allowed for the first, bounded WaitForExit in CreateProcess.
        /// </summary>
        private int _processTimeOutSeconds = 1;
        /// <summary>
        /// Number of timer ticks TimeOutCount counts before it sets Timeout; with _interval at 1000
        /// ms that is about 60 seconds.
        /// </summary>
        private int _timeOut = 60;
        private int _interval = 1000;

        private const string _toolName = "HUBIspTool_Console.exe";
        private const string _IniFileName = "SpiFlash.ini";
        private const string _readLogName = "QVersion.log";
        private const string _updateLogName = "QUpdate.log";
        private const string _toolFolder = "via_old";
        /// <summary>
        /// Read by the state loops at each pass and written both by them and by the timer callback
        /// on a pool thread.
        /// </summary>
        private ProcessState _processState;
        private Process _process;
        private bool _isStart;
        private Timer _timerOut;
        /// <summary>
        /// Tick count for TimeOutCount; it goes back to zero only when a timeout fires.
        /// </summary>
        private int _seconds;

        /// <summary>
        /// Deletes each path in the array and logs it; an empty array does nothing. Callers pass
        /// the result of Directory.GetFiles.
        /// </summary>
        private void DeleteAllFile(string[] file)
        {
            if (file.Length != 0)
            {
                foreach (string f in file)
                {
                    DebugMsg.WriteLine(string.Format("Delete All {0}", f));
                    File.Delete(f);
                }
            }
        }
        /// <summary>
        /// File.Copy without overwrite throws if destPath exists, so callers clear the target
        /// folder before calling this.
        /// </summary>
        private void CopyFiletoToolPath(string file, string destPath)
        {
            DebugMsg.WriteLine(string.Format("Copy {0} to {1}", file, destPath));
            File.Copy(file, destPath);
        }
        /// <summary>
        /// Runs the tool from _workingDirectory with one switch and returns its exit code, or -1 if
        /// anything throws. When isDataOutport is true, stdout is captured and appended to the read
        /// log for ReadVersion or to the update log for Update; for any other state it is read and
        /// dropped. Callers take exit code 1 as success.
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
                // The path is built from _workingDirectory, so an entry must set that field before
                // any tool call.
                _process.StartInfo.FileName = _workingDirectory + "\\" + toolName;
                _process.StartInfo.Arguments = command;
                _process.StartInfo.CreateNoWindow = false;
                _process.Start();
                // Waits at most _processTimeOutSeconds, 1 s here. The code goes on whether or not
                // the tool has ended, and ReadToEnd below blocks until the tool closes stdout.
                _process.WaitForExit(_processTimeOutSeconds * 1000);
                if (isDataOutport)
                {
                    string result = _process.StandardOutput.ReadToEnd();
                    // NUL characters are removed before logging so the parsers search plain text.
                    if (result.Contains("\0"))
                    {
                        result = result.Replace("\0", "");
                    }
                    // AppendAllText creates the log if it is missing, which is what the Wait
                    // states poll for. The driver steps also pass ReadVersion or Update, so their
                    // output lands in the same log ahead of the main step's output.
                    if (state == ProcessState.ReadVersion)
                    {
                        File.AppendAllText(_readLogPath, result);
                    }
                    else if (state == ProcessState.Update)
                    {
                        File.AppendAllText(_updateLogPath, result);
                    }
                }
                // The tool may close stdout a moment before it ends; its exit code exists only
                // once it has ended.
                _process.WaitForExit();
            }
            catch (Exception e)
            {
                DebugMsg.WriteLine(e.ToString());
                // The tool did not start or its output was not logged: no caller takes -1 as
                // success, and SafeDestroy has no process to ask about.
                _process = null;
                return -1;
            }
            // ExitCode is read only after the unbounded wait, so the tool has ended by this point.
            return _process.ExitCode;
        }

        /// <summary>
        /// Disposes the Process object only while the tool is still running. A null process, or
        /// one that has already exited, is left as it is. Dispose frees the handle but does not
        /// end the child process.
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
        /// Creates a System.Threading.Timer that calls TimeOutCount at once and then every
        /// _interval ms on a pool thread.
        /// </summary>
        private void TimerStart()
        {
            DebugMsg.WriteLine("TimerStart Timeout={0}s", _timeOut);
            _timerOut = new Timer(TimeOutCount, null, 0, _interval);
        }
        /// <summary>
        /// Disposes the timer only if one was ever created; the field is not cleared afterwards.
        /// </summary>
        private void TimerStop()
        {
            if (_timerOut != null)
            {
                _timerOut.Dispose();
            }
        }

        /// <summary>
        /// Each tick adds one to _seconds until it reaches _timeOut; the next tick sets Timeout,
        /// resets the count and disposes the timer. With 60 and 1000 ms, the ticks at 0 s to 59 s
        /// raise the count to 60, and the tick at 60 s sets Timeout. A loop sees the change when
        /// its switch next reads _processState.
        /// </summary>
        private void TimeOutCount(object o)
        {
            if (_seconds < _timeOut)
            {
                _seconds += 1;
                return;
            }
            _processState = ProcessState.Timeout;/*Timeout*/
            _seconds = 0;
            _timerOut.Dispose();
        }


        /// <summary>
        /// Returns the switch for cmdType. For a key with no entry, such as None, TryGetValue sets
        /// command to null, so the result is null rather than the empty string.
        /// </summary>
        private string GetCommand(CmdList cmdType)
        {
            string command = "";
            Commands.TryGetValue(cmdType, out command);
            return command;
        }

        /// <summary>
        /// Rewrites SpiFlash.ini in _workingDirectory, using the field rather than the directory
        /// argument. It calls DeleteAllsection on both TargetID sections, adds a USB2 target if
        /// ViaTargetIdUsb2 has the computed key, then sets the share flag and the hub image name
        /// and saves.
        /// </summary>
        private void WriteViaToolInifile(CmdList cmd, string directory, string vid, string pid, string image, string memoryShare)
        {
            string vidPid = string.Format("{0}{1}", vid, pid);
            IniParser ini = new IniParser(string.Format("{0}\\{1}", _workingDirectory, _IniFileName));
            ini.DeleteAllsection("TargetID_U3");
            ini.DeleteAllsection("TargetID_U2");

            string chipName = "";
            // For VID 2109, the key is the VID plus the PID with every '0' turned into '2'. For
            // example, pid 0817 gives 21092817, and this key is not upper-cased.
            vidPid = string.Format("{0}{1}", vid, pid.Replace("0", "2"));
            // For any VID other than 2109, the swapped key is replaced: the key uses the hex PID
            // minus one, upper-cased like the table keys. For example, pid "0A12" gives "0A11".
            // A PID that is not hex makes int.Parse throw.
            if (vid != "2109")
            {
                int usb2Pid = int.Parse(pid, System.Globalization.NumberStyles.HexNumber) - 1;
                vidPid = string.Format("{0}{1}", vid, usb2Pid.ToString("x4")).ToUpper();
            }
            // If the table has no such key, no TargetID_U2 value is written.
            if (ViaUsbCode.ViaTargetIdUsb2.TryGetValue(vidPid, out chipName))
            {
                ini.SetValue("TargetID_U2", vidPid, chipName);
            }
            // Only the exact string "1" turns sharing on; "0", null or any other value writes 0.
            if ("1" == memoryShare)
            {
                ini.SetValue("HUBModule", "PDShareHubSPI", "1");
            }
            else
            {
                ini.SetValue("HUBModule", "PDShareHubSPI", "0");
            }
            // image is the bare file name from the arguments, matching the copy the entries place
            // in Bin; ReadPdVersionStart passes an empty string.
            ini.SetValue("HUBModule", "NO.1HUBWantUpdateBinFile", image);
            ini.SaveIni();
        }

        /// <summary>
        /// Needs exactly four args: args[1] is the chip name, upper-cased for logs, args[2] the VID
        /// and args[3] the PID; args[0] is not read. No INI is written and no tool is run. Any
        /// other count returns ArgumnetsMismatch.
        /// </summary>
        public int ReadHubVersionStart(string[] args)
        {
            if (args.Length == 4)
            {
                DebugMsg.WriteLine("IspViaOldProcess ReadHubVersionStart Data Initialization");
                _isStart = true;
                _processState = ProcessState.Start;/*Start*/
                _chipName = args[1].ToUpper();
                _vid = args[2];
                _pid = args[3];
                _vidPid = string.Format("VID_{0}&PID_{1}", _vid, _pid);
                _workingDirectory = Environment.CurrentDirectory + "\\tools\\" + _toolFolder;
                _readLogPath = string.Format("{0}\\{1}", _workingDirectory, _readLogName);
                _status = ReadHubState();
            }
            else
            {
                _status = Status.ArgumnetsMismatch;
            }
            return (int)_status;
        }

        /// <summary>
        /// Looks for "Return_Value = " and returns Success, taking the text up to the next CRLF as
        /// the version, which is only logged. For "Return_Value = 0817\r\n", indexStart is 0, the
        /// prefix is 15 characters long and indexEnd is 19, so Substring(15, 4) gives 0817. If no
        /// CRLF follows, indexEnd is -1, the length goes negative and Substring throws.
        /// </summary>
        private Status ReadHubResultParser(string result)
        {
            Status status = Status.Fail;
            string start = "Return_Value = ";
            string end = "\r\n";
            if (-1 != result.IndexOf(start, 0))
            {
                int indexStart = result.IndexOf(start, 0);
                int indexEnd = result.IndexOf(end, indexStart + 1);
                string version = result.Substring(indexStart + start.Length, indexEnd - (indexStart + start.Length));
                version = version.Trim();
                DebugMsg.WriteLine(result);
                DebugMsg.WriteLine(string.Format("[{0}] Version={1}", _chipName, version));
                status = Status.Success;
            }
            return status;
        }
        /// <summary>
        /// Takes the version from the USB hub list, not from the tool. Start deletes an old read
        /// log; CheckDevice writes the matching hub's BcdDevice into the log; Wait reads it back;
        /// ReadVersion logs it and returns Success. If no hub matches, the result is
        /// DeviceNotFound.
        /// </summary>
        private Status ReadHubState()
        {
            string result = "";
            List<USB.USBHub> DevicesArr = new List<USB.USBHub>();
            while (_isStart == true)
            {
                switch (_processState)
                {
                    case ProcessState.Start:
                        DebugMsg.WriteLine("ReadHubState = {0}", ProcessState.Start);
                        if (File.Exists(_readLogPath))
                        {
                            File.Delete(_readLogPath);
                        }
                        _processState = ProcessState.CheckDevice;
                        break;
                    case ProcessState.CheckDevice:
                        DebugMsg.WriteLine("ReadHubState = {0}", ProcessState.CheckDevice);
                        DevicesArr = USB.GetHubList();
                        if (DevicesArr.Exists(x => x.HubInstanceID.Contains(_vidPid)))
                        {
                            DebugMsg.WriteLine("Device Found = {0}", _vidPid);
                            // Find returns the first hub whose instance ID contains _vidPid, so
                            // with several matches only that one is reported. The line written to
                            // the log has no line break.
                            result = DevicesArr.Find(x => x.HubInstanceID.Contains(_vidPid)).BcdDevice.ToUpper();
                            File.AppendAllText(_readLogPath, string.Format("[{0}] Version={1}", _chipName, result));
                            _processState = ProcessState.Wait;
                        }
                        else
                        {
                            _processState = ProcessState.End;
                            _status = Status.DeviceNotFound;
                        }
                        break;
                    // The loop repeats this state with no pause until the log exists; here it was
                    // just written, so it passes on the first try.
                    case ProcessState.Wait:
                        DebugMsg.WriteLine("ReadHubState = {0}", ProcessState.Wait);
                        if (File.Exists(_readLogPath))/*判斷Log檔是否存在*/
                        {
                            DebugMsg.WriteLine("File.Exists {0}", _readLogPath);
                            result = File.ReadAllText(_readLogPath);
                            _processState = ProcessState.ReadVersion;
                        }
                        break;
                    case ProcessState.ReadVersion:
                        DebugMsg.WriteLine("ReadHubState = {0}", ProcessState.ReadVersion);
                        DebugMsg.WriteLine(result);
                        _processState = ProcessState.End;
                        _status = Status.Success;
                        break;
                    // Clearing _isStart ends the while after this pass; the returned value is
                    // whatever _status holds at this point.
                    case ProcessState.End:
                        DebugMsg.WriteLine("ReadHubState = {0}", ProcessState.End);
                        _isStart = false;
                        TimerStop();
                        break;
                    // Reached only when the timer callback has set Timeout; _status is left as it
                    // was.
                    case ProcessState.Timeout:
                        DebugMsg.WriteLine("ReadHubState = {0}", ProcessState.Timeout);
                        _isStart = false;
                        TimerStop();
                        break;
                }
            }
            return _status;
        }

        /// <summary>
        /// Flashes the hub. Eight args add a PD image and a memory-share flag: args[4] is the
        /// layer, args[5] the hub image, args[6] the PD image and args[7] the share flag. Six args
        /// flash the hub alone, with sharing forced to "0". Any other count returns
        /// ArgumnetsMismatch, with no work done.
        /// </summary>
        public int UpdateHubStart(string[] args)
        {
            if (args.Length == 8)
            {
                DebugMsg.WriteLine("IspViaOldProcess UpdateHubStart Hub and PD Data Initialization");
                _isStart = true;
                _processState = ProcessState.Start;
                _chipName = args[1].ToUpper();
                _vid = args[2];
                _pid = args[3];
                // Every 'T' is removed and the rest is trimmed, so "T2" becomes "2".
                _layer = args[4].Replace("T", "").Trim();
                _image = args[5];
                _pdImage = args[6];
                _memoryShare = args[7];
                _vidPid = string.Format("VID_{0}&PID_{1}", _vid, _pid);
                _workingDirectory = Environment.CurrentDirectory + "\\tools\\" + _toolFolder;
                _updateLogPath = string.Format("{0}\\{1}", _workingDirectory, _updateLogName);
                // Images are read from the image folder under the current directory and copied
                // into the tool's Bin folder for the hub and VL10x_Bin for the PD.
                _sourceImagePath = Environment.CurrentDirectory + "\\image\\" + _image;
                _destImagePath = Environment.CurrentDirectory + "\\tools\\" + _toolFolder + "\\Bin\\" + _image;
                _sourcePdImagePath = Environment.CurrentDirectory + "\\image\\" + _pdImage;
                _destPdImagePath = Environment.CurrentDirectory + "\\tools\\" + _toolFolder + "\\VL10x_Bin\\" + _pdImage;
                // The INI is written before any folder is changed. With a VID other than 2109, a
                // PID that is not hex throws here, before any file is deleted or copied.
                WriteViaToolInifile(CmdList.UpdateHub, _workingDirectory, _vid, _pid, _image, _memoryShare);
                /*刪除資料夾內所有檔案*/
                DeleteAllFile(Directory.GetFiles(_workingDirectory + "\\Bin", _searchImageType));
                // Deleting the .bin files first means File.Copy, which does not overwrite, does
                // not throw on a same-named image, and no older .bin stays beside the new one.
                DeleteAllFile(Directory.GetFiles(_workingDirectory + "\\VL10x_Bin", _searchImageType));
                CopyFiletoToolPath(_sourceImagePath, _destImagePath);
                CopyFiletoToolPath(_sourcePdImagePath, _destPdImagePath);
                _status = UpdateHubState();
            }
            else if (args.Length == 6)
            {
                DebugMsg.WriteLine("IspViaOldProcess UpdateHubStart Only Hub Data Initialization");
                _isStart = true;
                _processState = ProcessState.Start;
                _chipName = args[1].ToUpper();
                _vid = args[2];
                _pid = args[3];
                _layer = args[4].Replace("T", "").Trim();
                _image = args[5];
                // A hub-only update forces sharing off and leaves VL10x_Bin untouched.
                _memoryShare = "0";
                _vidPid = string.Format("VID_{0}&PID_{1}", _vid, _pid);
                _workingDirectory = Environment.CurrentDirectory + "\\tools\\" + _toolFolder;
                _updateLogPath = string.Format("{0}\\{1}", _workingDirectory, _updateLogName);
                _sourceImagePath = Environment.CurrentDirectory + "\\image\\" + _image;
                _destImagePath = Environment.CurrentDirectory + "\\tools\\" + _toolFolder + "\\Bin\\" + _image;
                WriteViaToolInifile(CmdList.UpdateHub, _workingDirectory, _vid, _pid, _image, _memoryShare);
                /*刪除資料夾內所有檔案*/
                DeleteAllFile(Directory.GetFiles(_workingDirectory + "\\Bin", _searchImageType));
                // The copy throws if the source is missing or a non-.bin file of the same name is
                // already in Bin.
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
        /// Returns Success if "Update_Success" appears anywhere in the log, which also holds the
        /// driver step's output; there is no version to extract.
        /// </summary>
        private Status UpdateHubResultParser(string result)
        {
            Status status = Status.Fail;
            string start = "Update_Success";
            int indexStart = result.IndexOf(start, 0);
            if (-1 != indexStart)
            {
                DebugMsg.WriteLine(result);
                DebugMsg.WriteLine(string.Format("[{0}] FW Update successful", _chipName));
                status = Status.Success;
            }
            return status;
        }

        /// <summary>
        /// Start clears the update log, InstallDriver runs /A, CheckDevice looks for the hub,
        /// Update runs /U, Wait reads the log and Parsing sets the result. A tool exit code other
        /// than 1, including -1 for a failed start, sets Fail and jumps to End.
        /// </summary>
        private Status UpdateHubState()
        {
            string result = "";
            while (_isStart == true)
            {
                switch (_processState)
                {
                    case ProcessState.Start:
                        DebugMsg.WriteLine("UpdateHubState = {0}", ProcessState.Start);
                        if (File.Exists(_updateLogPath))
                        {
                            File.Delete(_updateLogPath);
                        }
                        _processState = ProcessState.InstallDriver;
                        break;
                    case ProcessState.InstallDriver:
                        DebugMsg.WriteLine("UpdateHubState = {0}", ProcessState.InstallDriver);
                        // The driver step's output goes to the update log, so after this step the
                        // log exists and Wait can pass without waiting.
                        if (1 == CreateProcess(ProcessState.Update, _toolName, GetCommand(CmdList.InstallDriver), true))
                        {
                            DebugMsg.WriteLine("Install Driver Completed");
                            _processState = ProcessState.CheckDevice;
                            SafeDestroy(_process);
                        }
                        else
                        {
                            _status = Status.Fail;
                            _processState = ProcessState.End;
                        }
                        break;
                    case ProcessState.CheckDevice:
                        DebugMsg.WriteLine("UpdateHubState = {0}", ProcessState.CheckDevice);
                        // Each check takes a fresh hub list, after the driver step has run.
                        if (USB.GetHubList().Exists(x => x.HubInstanceID.Contains(_vidPid)))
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
                        DebugMsg.WriteLine("UpdateHubState = {0}", ProcessState.Update);
                        // Its output is appended after the driver step's output, so Parsing
                        // searches both.
                        if (1 == CreateProcess(ProcessState.Update, _toolName, GetCommand(CmdList.UpdateHub), true))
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
                        DebugMsg.WriteLine("UpdateHubState = {0}", ProcessState.Wait);
                        if (File.Exists(_updateLogPath))/*判斷Log檔是否存在*/
                        {
                            DebugMsg.WriteLine("File.Exists {0}", _updateLogPath);
                            result = File.ReadAllText(_updateLogPath);
                            _processState = ProcessState.Parsing;
                        }
                        break;
                    case ProcessState.Parsing:
                        DebugMsg.WriteLine("UpdateHubState = {0}", ProcessState.Parsing);
                        _status = UpdateHubResultParser(result);
                        _processState = ProcessState.End;
                        break;
                    // Runs /R. Exit code 1 moves to End and keeps the current status; any other
                    // code sets Fail.
                    case ProcessState.UninstallDriver:
                        DebugMsg.WriteLine("UpdateHubState = {0}", ProcessState.UninstallDriver);
                        if (1 == CreateProcess(ProcessState.Update, _toolName, GetCommand(CmdList.UninstallDriver), true))
                        {
                            DebugMsg.WriteLine("Uninstall Driver Completed");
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
                        DebugMsg.WriteLine("UpdateHubState = {0}", ProcessState.End);
                        _isStart = false;
                        TimerStop();
                        // _process is null if the last tool did not start; SafeDestroy then
                        // skips it.
                        SafeDestroy(_process);
                        break;
                    case ProcessState.Timeout:
                        DebugMsg.WriteLine("UpdateHubState = {0}", ProcessState.Timeout);
                        _isStart = false;
                        TimerStop();
                        SafeDestroy(_process);
                        break;
                }
            }
            return _status;
        }

        /// <summary>
        /// Takes four args laid out as in ReadHubVersionStart. Sharing is forced to "1", and the
        /// INI gets an empty image name before ReadPdState runs the tool. The debug line is written
        /// even when the count is wrong.
        /// </summary>
        public int ReadPdVersionStart(string[] args)
        {
            DebugMsg.WriteLine("IspViaOldProcess ReadPdVersionStart PD Data Initialization");
            if (args.Length == 4)
            {
                _isStart = true;
                _processState = ProcessState.Start;
                _chipName = args[1].ToUpper();
                _vid = args[2];
                _pid = args[3];
                _memoryShare = "1";
                _vidPid = string.Format("VID_{0}&PID_{1}", _vid, _pid);
                _workingDirectory = Environment.CurrentDirectory + "\\tools\\" + _toolFolder;
                _readLogPath = string.Format("{0}\\{1}", _workingDirectory, _readLogName);
                WriteViaToolInifile(CmdList.ReadViaPdVersion, _workingDirectory, _vid, _pid, "", _memoryShare);
                _status = ReadPdState();
            }
            else
            {
                _status = Status.ArgumnetsMismatch;
            }
            return (int)_status;
        }

        /// <summary>
        /// Looks for "FW Ver = " and takes the text up to the next CRLF as the version. For "FW Ver
        /// = 1.2.3\r\n", the prefix is 9 characters long and indexEnd is 14, so Substring(9, 5)
        /// gives 1.2.3. If no CRLF follows the prefix, the negative length makes Substring throw.
        /// </summary>
        private Status ReadPdResultParser(string result)
        {
            Status status = Status.Fail;
            string start = "FW Ver = ";
            string end = "\r\n";
            if (-1 != result.IndexOf(start, 0))
            {
                int indexStart = result.IndexOf(start, 0);
                int indexEnd = result.IndexOf(end, indexStart + 1);
                string version = result.Substring(indexStart + start.Length, indexEnd - (indexStart + start.Length));
                version = version.Trim();
                DebugMsg.WriteLine(result);
                DebugMsg.WriteLine(string.Format("[{0}] Version={1}", _chipName, version));
                status = Status.Success;
            }
            return status;
        }

        /// <summary>
        /// Runs the same driver and device checks as the update flows, with the output going to the
        /// read log. ReadVersion then runs /F0, and Parsing decides the result from the whole read
        /// log.
        /// </summary>
        private Status ReadPdState()
        {
            string result = "";
            List<USB.USBHub> DevicesArr = new List<USB.USBHub>();
            while (_isStart == true)
            {
                switch (_processState)
                {
                    case ProcessState.Start:
                        DebugMsg.WriteLine("ReadPdState = {0}", ProcessState.Start);
                        if (File.Exists(_readLogPath))
                        {
                            File.Delete(_readLogPath);
                        }
                        _processState = ProcessState.InstallDriver;
                        break;
                    case ProcessState.InstallDriver:
                        DebugMsg.WriteLine("ReadPdState = {0}", ProcessState.InstallDriver);
                        if (1 == CreateProcess(ProcessState.ReadVersion, _toolName, GetCommand(CmdList.InstallDriver), true))
                        {
                            DebugMsg.WriteLine("Install Driver Completed");
                            _processState = ProcessState.CheckDevice;
                            SafeDestroy(_process);
                        }
                        else
                        {
                            _status = Status.Fail;
                            _processState = ProcessState.End;
                        }
                        break;
                    case ProcessState.CheckDevice:
                        DebugMsg.WriteLine("ReadPdState = {0}", ProcessState.CheckDevice);
                        DevicesArr = USB.GetHubList();
                        if (DevicesArr.Exists(x => x.HubInstanceID.Contains(_vidPid)))
                        {
                            DebugMsg.WriteLine("Device Found = {0}", _vidPid);
                            // This BcdDevice value is replaced when Wait reads the log, so the
                            // reported version comes from the tool's output.
                            result = DevicesArr.Find(x => x.HubInstanceID.Contains(_vidPid)).BcdDevice.ToUpper();
                            _processState = ProcessState.ReadVersion;
                        }
                        else
                        {
                            _processState = ProcessState.End;
                            _status = Status.DeviceNotFound;
                        }
                        break;
                    case ProcessState.ReadVersion:
                        DebugMsg.WriteLine("ReadPdState = {0}", ProcessState.ReadVersion);
                        // The exit code is ignored here; success rests only on finding "FW Ver = "
                        // in the log.
                        CreateProcess(ProcessState.ReadVersion, _toolName, GetCommand(CmdList.ReadViaPdVersion), true);
                        _processState = ProcessState.Wait;
                        SafeDestroy(_process);
                        break;
                    case ProcessState.Wait:
                        DebugMsg.WriteLine("ReadPdState = {0}", ProcessState.Wait);
                        if (File.Exists(_readLogPath))/*判斷Log檔是否存在*/
                        {
                            DebugMsg.WriteLine("File.Exists {0}", _readLogPath);
                            result = File.ReadAllText(_readLogPath);
                            _processState = ProcessState.Parsing;
                        }
                        break;
                    case ProcessState.Parsing:
                        DebugMsg.WriteLine("ReadPdState = {0}", ProcessState.Parsing);
                        _status = ReadPdResultParser(result);
                        _processState = ProcessState.End;
                        break;
                    // Runs /R with its output sent to the read log. Exit code 1 moves to End; any
                    // other code sets Fail.
                    case ProcessState.UninstallDriver:
                        DebugMsg.WriteLine("ReadPdState = {0}", ProcessState.UninstallDriver);
                        if (1 == CreateProcess(ProcessState.ReadVersion, _toolName, GetCommand(CmdList.UninstallDriver), true))
                        {
                            DebugMsg.WriteLine("Uninstall Driver Completed");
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
                        DebugMsg.WriteLine("ReadPdState = {0}", ProcessState.End);
                        _isStart = false;
                        TimerStop();
                        SafeDestroy(_process);
                        break;
                    case ProcessState.Timeout:
                        DebugMsg.WriteLine("ReadPdState = {0}", ProcessState.Timeout);
                        _isStart = false;
                        TimerStop();
                        SafeDestroy(_process);
                        break;
                }
            }
            return _status;
        }

        /// <summary>
        /// Flashes the PD controller together with the hub image; it needs exactly eight args, laid
        /// out as in UpdateHubStart. It uses the same "/U" switch, with the PD image placed in
        /// VL10x_Bin. Any other count returns ArgumnetsMismatch.
        /// </summary>
        public int UpdatePdStart(string[] args)
        {
            if (args.Length == 8)
            {
                DebugMsg.WriteLine("IspViaOldProcess UpdatePdStart PD Data Initialization");
                _isStart = true;
                _processState = ProcessState.Start;
                _chipName = args[1].ToUpper();
                _vid = args[2];
                _pid = args[3];
                // As in UpdateHubStart, every 'T' is removed and the rest is trimmed.
                _layer = args[4].Replace("T", "").Trim();
                _image = args[5];
                _pdImage = args[6];
                _memoryShare = args[7];
                _vidPid = string.Format("VID_{0}&PID_{1}", _vid, _pid);
                _workingDirectory = Environment.CurrentDirectory + "\\tools\\" + _toolFolder;
                _updateLogPath = string.Format("{0}\\{1}", _workingDirectory, _updateLogName);
                _sourceImagePath = Environment.CurrentDirectory + "\\image\\" + _image;
                _destImagePath = Environment.CurrentDirectory + "\\tools\\" + _toolFolder + "\\Bin\\" + _image;
                _sourcePdImagePath = Environment.CurrentDirectory + "\\image\\" + _pdImage; 
                _destPdImagePath = Environment.CurrentDirectory + "\\tools\\" + _toolFolder + "\\VL10x_Bin\\" + _pdImage;
                // The INI is written with the hub image and the given share flag, the same as an
                // eight-arg UpdateHubStart; the folders get the same two images.
                WriteViaToolInifile(CmdList.UpdateHub, _workingDirectory, _vid, _pid, _image, _memoryShare);
                /*刪除資料夾內所有檔案*/
                DeleteAllFile(Directory.GetFiles(_workingDirectory + "\\Bin", _searchImageType));
                // Both image folders lose their .bin files so the copies below, which do not
                // overwrite, cannot collide with old files.
                DeleteAllFile(Directory.GetFiles(_workingDirectory + "\\VL10x_Bin", _searchImageType));
                CopyFiletoToolPath(_sourceImagePath, _destImagePath);
                CopyFiletoToolPath(_sourcePdImagePath, _destPdImagePath);
                _status = UpdatePdState();
            }
            else
            {
                _status = Status.ArgumnetsMismatch;
            }
            return (int)_status;
        }

        /// <summary>
        /// Returns Success only if the tool's exact text "PD-Device: Updata FW =&gt; SUCCESS"
        /// appears, with spelling and spacing exactly as written. On success it also prints a line
        /// to the console, which the other parsers do not.
        /// </summary>
        private Status UpdatePdResultParser(string result)
        {
            Status status = Status.Fail;
            string start = "PD-Device: Updata FW => SUCCESS";
            int indexStart = result.IndexOf(start, 0);
            if (-1 != indexStart)
            {
                DebugMsg.WriteLine(result);
                DebugMsg.WriteLine(string.Format("[{0}] FW Update successful", _chipName));
                Console.WriteLine(string.Format("[{0}] FW Update successful", _chipName));
                status = Status.Success;
            }
            return status;
        }

        /// <summary>
        /// Runs the same steps as UpdateHubState: clear the log, /A, device check, /U, wait and
        /// parse. The only difference is that Parsing uses the PD success string.
        /// </summary>
        private Status UpdatePdState()
        {
            string result = "";
            while (_isStart == true)
            {
                switch (_processState)
                {
                    case ProcessState.Start:
                        DebugMsg.WriteLine("UpdatePdState = {0}", ProcessState.Start);
                        if (File.Exists(_updateLogPath))
                        {
                            File.Delete(_updateLogPath);
                        }
                        _processState = ProcessState.InstallDriver;
                        break;
                    case ProcessState.InstallDriver:
                        DebugMsg.WriteLine("UpdatePdState = {0}", ProcessState.InstallDriver);
                        if (1 == CreateProcess(ProcessState.Update, _toolName, GetCommand(CmdList.InstallDriver), true))
                        {
                            DebugMsg.WriteLine("Install Driver Completed");
                            _processState = ProcessState.CheckDevice;
                            SafeDestroy(_process);
                        }
                        else
                        {
                            _status = Status.Fail;
                            _processState = ProcessState.End;
                        }
                        break;
                    case ProcessState.CheckDevice:
                        DebugMsg.WriteLine("UpdatePdState = {0}", ProcessState.CheckDevice);
                        if (USB.GetHubList().Exists(x => x.HubInstanceID.Contains(_vidPid)))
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
                        DebugMsg.WriteLine("UpdatePdState = {0}", ProcessState.Update);
                        // Exit code 1 from /U moves on to reading the log; any other code, or -1
                        // from a failed start, sets Fail.
                        if (1 == CreateProcess(ProcessState.Update, _toolName, GetCommand(CmdList.UpdateHub), true))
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
                        DebugMsg.WriteLine("UpdatePdState = {0}", ProcessState.Wait);
                        if (File.Exists(_updateLogPath))/*判斷Log檔是否存在*/
                        {
                            DebugMsg.WriteLine("File.Exists {0}", _updateLogPath);
                            result = File.ReadAllText(_updateLogPath);
                            _processState = ProcessState.Parsing;
                        }
                        break;
                    case ProcessState.Parsing:
                        DebugMsg.WriteLine("UpdatePdState = {0}", ProcessState.Parsing);
                        // The log searched here also holds the /A output that came before the /U
                        // output.
                        _status = UpdatePdResultParser(result);
                        _processState = ProcessState.End;
                        break;
                    case ProcessState.UninstallDriver:
                        DebugMsg.WriteLine("UpdatePdState = {0}", ProcessState.UninstallDriver);
                        if (1 == CreateProcess(ProcessState.Update, _toolName, GetCommand(CmdList.UninstallDriver), true))
                        {
                            DebugMsg.WriteLine("Uninstall Driver Completed");
                            _processState = ProcessState.End;
                            SafeDestroy(_process);
                        }
                        else
                        {
                            _status = Status.Fail;
                            _processState = ProcessState.End;
                        }
                        break;
                    // Clearing _isStart ends the loop; the Status returned is whatever the last
                    // state set.
                    case ProcessState.End:
                        DebugMsg.WriteLine("UpdatePdState = {0}", ProcessState.End);
                        _isStart = false;
                        TimerStop();
                        SafeDestroy(_process);
                        break;
                    case ProcessState.Timeout:
                        DebugMsg.WriteLine("UpdatePdState = {0}", ProcessState.Timeout);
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
