/*
 * Reads the firmware version of a USB device, found by VID and PID, or updates its firmware, by
 * running ISPTool.exe from tools\realtek_mst_via and parsing the text file the tool leaves behind.
 * Each public entry point checks its argument count, fills the shared path and ID fields, writes
 * the VID and PID into the tool's INI file, and then runs a polling state machine. That loop moves
 * through Start, CheckDevice, the tool run, Wait, Parsing and End, with the current step kept in
 * _processState. Once the tool has exited, a thread-pool timer counts seconds and can switch the
 * same field to Timeout, which ends the loop. The final Status is returned to the caller as an
 * int.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;
using System.Threading;
using System.Linq;
using DebugMessage;
using IniFileParser;
using USBLib;

namespace IspRealtekMst
{
    class IspRealtekMstWithViaProcess
    {
        /// <summary>
        /// Steps of the ReadMstState and UpdateMstState loops; ReadVersion is used only by the read
        /// loop and Update only by the update loop.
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
            End
        };

        /// <summary>
        /// Cast to int as the public return value: Success is 0, Fail 1, Timeout 2, DeviceNotFound
        /// 3 and ArgumnetsMismatch 4.
        /// </summary>
        private enum Status
        {
            Success = 0,
            Fail,
            Timeout,
            DeviceNotFound,
            ArgumnetsMismatch
        };

        private enum CmdList
        {
            None = 0,
            ReadRtkMstVersion,
            UpdateRtkMst
        }

        /// <summary>
        /// Command lines passed to the tool; the update entry has a {0} slot that UpdateMstState
        /// fills with the image file name, so "fw.bin" gives "ISP fw.bin".
        /// </summary>
        private static readonly Dictionary<CmdList, string> Commands = new Dictionary<CmdList, string>
        {
            {CmdList.ReadRtkMstVersion, "ReadVersion"},
            {CmdList.UpdateRtkMst, "ISP {0}"}
        };

        const string _toolName = "ISPTool.exe";

        const string _IniFileName          = "ISPToolSetting.ini";
        const string _readLogName          = "Version.txt";
        const string _updateLogName        = "IspResult.txt";
        const string _toolFolder           = "realtek_mst_via";

        /// <summary>
        /// Built as "VID_{vid}&amp;PID_{pid}" and searched for inside each connected device's
        /// instance ID.
        /// </summary>
        private string _vidPid             = "";
        private string _vid                = "";
        private string _pid                = "";
        private string _image              = "";
        private string _layer              = "";
        private string _i2cAddress         = "";

        /// <summary>
        /// Pattern of the files cleared from the tool folder before a new image is copied in.
        /// </summary>
        private string _searchImageType    = "*.bin";

        string _chipName                   = "";
        string _workingDirectory           = "";
        string _sourceImagePath            = "";
        string _destImagePath              = "";
        string _readLogPath                = "";
        string _updateLogPath              = "";

        /// <summary>
        /// Written both by the state loops and by the timer callback on another thread, which is
        /// how a timeout reaches a running loop.
        /// </summary>
        ProcessState _processState         = ProcessState.None;
        /// <summary>
        /// Holds the result set by the last step that decided one; the End step keeps it unchanged.
        /// </summary>
        Status _status                     = Status.Fail;
        Process _process;

        /// <summary>
        /// Keeps the state loop running; only the End and Timeout steps clear it.
        /// </summary>
        bool _isStart                      = false;

        Timer _timerOut                    = null;
        int _processTimeOutSeconds         = 1;

        /// <summary>
        /// Number of timer ticks, each _interval of 1000 ms apart, before a waiting loop is
        /// switched to Timeout.
        /// </summary>
        int _timeOut                       = 60;
        int _interval                      = 1 * 1000;
        /// <summary>
        /// Ticks counted by TimeOutCount; reset to zero only when a timeout fires.
        /// </summary>
        int _seconds                       = 0;

        //-----------------------------------------------------
        // Helper function
        //-----------------------------------------------------
        private void DeleteAllFile(string[] file)
        {
            // An empty array deletes nothing.
            if (file.Length > 0)
            {
                for (int i = 0; i < file.Length; i++)
                {
                    DebugMsg.WriteLine(string.Format("Delete All {0}", file[i]));
                    File.Delete(file[i]);
                }
            }
        }

        private void WriteViaToolInifile(string directory, string vid, string pid)
        {
            // The path comes from _workingDirectory, so callers must set that field before calling
            // this.
            IniParser parser = new IniParser(string.Format("{0}\\{1}", _workingDirectory, _IniFileName));
            // Values get a 0x prefix, so PID "ABCD" is saved as "0xABCD" under section NewViaI2C.
            parser.SetValue("NewViaI2C", "ulPid", string.Format("0x{0}", pid));
            parser.SetValue("NewViaI2C", "ulVid", string.Format("0x{0}", vid));
            parser.SaveIni();
        }

        private void CopyFiletoToolPath(string file, string destPath)
        {
            DebugMsg.WriteLine(string.Format("Copy {0} to {1}", file, destPath));
            System.IO.File.Copy(file, destPath);
        }

        /// <summary>
        /// Runs the tool to completion and returns its exit code, or -1 if starting it threw;
        /// callers treat only 0 as success.
        /// </summary>
        private int CreateProcess(ProcessState state, string toolName, string command, bool isDataOutport)
        {
            try
            {
                DebugMsg.WriteLine(string.Format("Execute {0} {1}", toolName, command));
                _process = new Process();
                // The tool runs in its own folder, the same folder where the INI is written and
                // the log files are looked for.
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
                _process.StartInfo.FileName = _workingDirectory + "\\" + toolName;
                _process.StartInfo.Arguments = command;
                _process.StartInfo.CreateNoWindow = false;      
                _process.Start();
                // Redirected output is read to its end, so the tool never blocks on a full pipe;
                // the results come from the tool's own files.
                if (isDataOutport)
                {
                    _process.StandardOutput.ReadToEnd();
                }
                // Blocks until the tool exits, so the timer started afterward times only the wait
                // for the log file.
                _process.WaitForExit();
            }
            catch(Exception e)
            {
                DebugMsg.WriteLine(e.ToString());
                // The tool did not start: -1, and no process for SafeDestroy to ask about.
                _process = null;
                return -1;
            }

            // Reached only after WaitForExit has returned, so the exit code is available.
            return _process.ExitCode;
        }

        /// <summary>
        /// Acts only on a process object that exists and has not exited yet; the null left by a
        /// failed start is skipped.
        /// </summary>
        private void SafeDestroy(Process process)
        {
            if (process != null && process.HasExited == false)
            {
                DebugMsg.WriteLine("Process {0} Destroy ", _toolName);
                process.Dispose();
            }
        }

        private void TimerStart()
        {
            DebugMsg.WriteLine("TimerStart Timeout={0}s", _timeOut);
            // Due time 0 makes the first tick immediate, then one tick follows each _interval on a
            // thread-pool thread.
            _timerOut = new System.Threading.Timer(TimeOutCount, null, 0, _interval);
        }

        private void TimerStop()
        {
            // The timer may never have been created, for example when the device was not found on
            // the first run.
            if (_timerOut != null)
            {
                _timerOut.Dispose();
            }
        }

        private void TimeOutCount(object o)
        {
            // With _timeOut 60, ticks at 0 to 59 seconds raise _seconds to 60, and the tick at
            // about 60 seconds sets Timeout.
            if (_seconds >= _timeOut)
            {
                _processState = ProcessState.Timeout;
                _seconds = 0;
                _timerOut.Dispose();
            }
            else
            {
                _seconds++;
            }
        }

        private string GetCommand(CmdList cmdType)
        {
            string command = "";
            // For a key not in the table, TryGetValue leaves command as null.
            Commands.TryGetValue(cmdType, out command);
            return command;
        }

        /// <summary>
        /// Needs exactly five arguments: args[1] is the chip name, upper-cased for log lines;
        /// args[2] is the VID, args[3] the PID, and args[4] the layer, which is only stored.
        /// args[0] is not read. Any other count returns ArgumnetsMismatch without running anything.
        /// </summary>
        public int ReadMstVersionStart(string[] args)
        {
            DebugMsg.WriteLine("IspRealtekMstWithViaProcess ReadMstVersionStart MST Data Initialization");
            if (args.Length == 5)
            {
                _isStart = true;
                _processState = ProcessState.Start; 
                _chipName = args[1].ToUpper();
                _vid = args[2];
                _pid = args[3];
                _layer = args[4];
                // For VID "1234" and PID "ABCD" this is "VID_1234&PID_ABCD"; String.Contains
                // compares ordinally, so the case of the IDs must match the device instance ID.
                _vidPid = string.Format("VID_{0}&PID_{1}", _vid, _pid);
                _workingDirectory = Path.Combine(Environment.CurrentDirectory, "tools", _toolFolder);

                // Must follow the _workingDirectory assignment, since the INI path is built from
                // it.
                WriteViaToolInifile(Environment.CurrentDirectory, _vid, _pid);

                _readLogPath = string.Format("{0}\\{1}", _workingDirectory, _readLogName);

                _status = ReadMstState();
            }
            else
            {
                _status = Status.ArgumnetsMismatch;
            }

            return (int)_status;
        }

        /// <summary>
        /// Success needs both "FWReadResult=Success" and "FWVersion=0x". Each value runs from after
        /// its key to the next "\r\n". For example, "FWVersion=0x12\r\nFWSubVersion=0x05\r\n" logs
        /// the version as "12.05". Without "FWSubVersion=0x" or a "\r\n" after a value, the
        /// result is Fail.
        /// </summary>
        private Status ReadResultParser(string result)
        {
            Status status = Status.Fail;
            string targetString = "FWReadResult=Success";
            string endString = "\r\n";

            if (-1 != result.IndexOf(targetString, 0))
            {
                targetString = "FWVersion=0x";
                endString = "\r\n";

                if (-1 != result.IndexOf(targetString, 0))
                {
                    // A "\r\n" must follow the key, and the sub-version key must be present with
                    // its own "\r\n"; without them the result is Fail.
                    int startVersion = result.IndexOf(targetString, 0);
                    int endVersion = result.IndexOf(endString, startVersion + 1);
                    if (-1 == endVersion)
                        return status;
                    string version = result.Substring(startVersion + targetString.Length, endVersion - (startVersion + targetString.Length));

                    string targetMinVerString = "FWSubVersion=0x";
                    string endMinVerString = "\r\n";
                    // The sub-version key is searched from the start of the text, not after the
                    // version key; a missing key gives -1, and the search below then starts at 0.
                    int startMinVersion = result.IndexOf(targetMinVerString, 0);
                    int endMinVersion = result.IndexOf(endMinVerString, startMinVersion + 1);
                    if (-1 == startMinVersion || -1 == endMinVersion)
                        return status;
                    string minorVersion = result.Substring(startMinVersion + targetMinVerString.Length, endMinVersion - (startMinVersion + targetMinVerString.Length));

                    string deviceVersion = string.Format("{0}.{1}", version, minorVersion);

                    DebugMsg.WriteLine(result);
                    DebugMsg.WriteLine(string.Format("[{0}] Version={1}", _chipName, deviceVersion));
                    status = Status.Success;
                }
            }
            return status;
        }

        /// <summary>
        /// Loops on _processState until End or Timeout clears _isStart, then returns _status as
        /// left by the last deciding step.
        /// </summary>
        private Status ReadMstState()
        {
            string data = "";
            while(_isStart)
            {
                switch (_processState)
                {
                    case ProcessState.Start:
                        DebugMsg.WriteLine("ReadMstState = {0}", ProcessState.Start);

                        // A log left from an earlier run is removed so the Wait step sees only a
                        // file written by this run.
                        if (File.Exists(_readLogPath) == true)
                        {
                            File.Delete(_readLogPath);
                        }

                        _processState = ProcessState.CheckDevice;
                        break;

                    case ProcessState.CheckDevice:
                        DebugMsg.WriteLine("ReadMstState = {0}", ProcessState.CheckDevice);
                        // Passes if any connected device's instance ID contains _vidPid.
                        if(USB.GetConnectedDevices().Exists(x => x.DeviceInstanceID.Contains(_vidPid)))
                        {
                            DebugMsg.WriteLine("Device Found = {0}", _vidPid);
                            _processState = ProcessState.ReadVersion;
                        }
                        else
                        {
                           _processState = ProcessState.End;
                           _status = Status.DeviceNotFound;
                        }
                        break;

                    case ProcessState.ReadVersion:
                        DebugMsg.WriteLine("ReadMstState = {0}", ProcessState.ReadVersion);
                        // A nonzero exit code, including -1 when the tool could not start, ends
                        // the run with Fail and no timer.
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

                    case ProcessState.Wait:
                        DebugMsg.WriteLine("ReadMstState = {0}", ProcessState.Wait);
                        // There is no pause between checks: the loop keeps re-entering this step
                        // until the log file appears or the timer switches the state to Timeout.
                        if (File.Exists(_readLogPath) == true)
                        {
                            DebugMsg.WriteLine("File.Exists {0}", _readLogPath);
                            data = System.IO.File.ReadAllText(_readLogPath);
                            _processState = ProcessState.Parsing;
                        }
                        break;

                    case ProcessState.Parsing:
                        DebugMsg.WriteLine("ReadMstState = {0}", ProcessState.Parsing);

                        // The parser returns Fail unless the log holds the success key and both
                        // version values.
                        _status = ReadResultParser(data);

                        _processState = ProcessState.End;
                        break;

                    case ProcessState.End:
                        DebugMsg.WriteLine("ReadMstState = {0}", ProcessState.End);
                        // TimerStop and SafeDestroy run here on every normal finish, whichever
                        // step set End.
                        _isStart = false;
                        TimerStop();
                        SafeDestroy(_process); 
                        break;

                    // Ends the loop with Timeout as the result.
                    case ProcessState.Timeout:
                        DebugMsg.WriteLine("ReadMstState = {0}", ProcessState.Timeout);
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
        /// Expects exactly six arguments, the five of ReadMstVersionStart plus args[5], an image
        /// file name under the "image" folder. With any other count nothing runs and
        /// ArgumnetsMismatch is returned.
        /// </summary>
        public int UpdateMstStart(string[] args)
        {
            if (args.Length == 6)
            {
                DebugMsg.WriteLine("IspRealtekMstWithViaProcess UpdateMstStart PD Data Initialization");
                _isStart = true;
                _processState = ProcessState.Start;
                _chipName = args[1].ToUpper();
                _vid = args[2];
                _pid = args[3];
                _layer = args[4];
                _image = args[5];
                _vidPid = string.Format("VID_{0}&PID_{1}", _vid, _pid);
                _workingDirectory = Path.Combine(Environment.CurrentDirectory, "tools", _toolFolder);

                WriteViaToolInifile(Environment.CurrentDirectory, _vid, _pid);

                _updateLogPath = Path.Combine(_workingDirectory, _updateLogName);
                // The image is copied from the image folder into the tool folder, so the source
                // file must exist there for the copy to succeed.
                _sourceImagePath = Path.Combine(Environment.CurrentDirectory, "image", _image);
                _destImagePath = Path.Combine(Environment.CurrentDirectory, "tools", _toolFolder, _image);

                // Clearing every .bin first leaves the copied image as the only .bin in the tool
                // folder, and keeps File.Copy, which is called without overwrite, from meeting an
                // existing target of the same name.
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
        /// Success needs only the text "IspResult:0x0" somewhere in the log; any other content
        /// gives Fail.
        /// </summary>
        private Status UpdateMstResultParser(string result)
        {
            Status status = Status.Fail;
            string targetString = "IspResult:0x0";

            int startIndex = result.IndexOf(targetString, 0);
            if (-1 != startIndex)
            {
                DebugMsg.WriteLine(result);
                DebugMsg.WriteLine(string.Format("[{0}] FW Update successful", _chipName));
                status = Status.Success;
            }
            return status;
        }

        /// <summary>
        /// Same step order as ReadMstState, but it runs the update command and reads IspResult.txt
        /// instead of Version.txt.
        /// </summary>
        private Status UpdateMstState()
        {
            string data = "";
            while (_isStart)
            {
                switch (_processState)
                {
                    case ProcessState.Start:
                        DebugMsg.WriteLine("UpdateMstState = {0}", ProcessState.Start);
                        
                        if (File.Exists(_updateLogPath) == true)
                        {
                            File.Delete(_updateLogPath);
                        }

                        _processState = ProcessState.CheckDevice;
                        break;

                    case ProcessState.CheckDevice:
                        DebugMsg.WriteLine("UpdateMstState = {0}", ProcessState.CheckDevice);
                        if (USB.GetConnectedDevices().Exists(x => x.DeviceInstanceID.Contains(_vidPid)))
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
                        DebugMsg.WriteLine("UpdateMstState = {0}", ProcessState.Update);
                        // The image name fills the command's slot and is resolved in the tool
                        // folder, where UpdateMstStart copied it.
                        if (CreateProcess(ProcessState.Update, _toolName, string.Format(GetCommand(CmdList.UpdateRtkMst), _image), true) == 0)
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
                        DebugMsg.WriteLine("UpdateMstState = {0}", ProcessState.Wait);
                        // Polls without a pause, like the read loop, until the log file appears or
                        // the timer forces Timeout.
                        if (File.Exists(_updateLogPath) == true)
                        {
                            DebugMsg.WriteLine("File.Exists {0}", _updateLogPath);
                            data = System.IO.File.ReadAllText(_updateLogPath);
                            _processState = ProcessState.Parsing;
                        }
                        break;

                    case ProcessState.Parsing:
                        DebugMsg.WriteLine("UpdateMstState = {0}", ProcessState.Parsing);

                        _status = UpdateMstResultParser(data);

                        _processState = ProcessState.End;
                        break;

                    case ProcessState.End:
                        DebugMsg.WriteLine("UpdateMstState = {0}", ProcessState.End);
                        _isStart = false;
                        TimerStop();
                        SafeDestroy(_process);
                        break;

                    // Ends the loop with Timeout, replacing any earlier status.
                    case ProcessState.Timeout:
                        DebugMsg.WriteLine("UpdateMstState = {0}", ProcessState.Timeout);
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
