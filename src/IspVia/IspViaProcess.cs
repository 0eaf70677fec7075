/*
 * Reads or updates the firmware of a USB hub identified by VID and PID, using two state machines
 * that share this instance's fields. ReadHubVersionStart checks the arguments, then ReadHubState
 * finds the hub in USB.GetHubList, writes its bcdDevice to QVersion.log under tools\via, reads the
 * log back and prints it. UpdateHubStart checks the arguments, rewrites Setting.ini, replaces the
 * .bin images in tools\via with the chosen one from the image folder, and then UpdateHubState runs
 * VLIHubWinUSBConsoleTool.exe there, logs its output to QUpdate.log and looks for a pass marker.
 * Both loops spin on _processState until End or Timeout clears _isStart, and they return a Status
 * whose number is the result.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using USBLib;
using System.IO;
using System.Threading;
using DebugMessage;
using IniFileParser;
using LanmeLin;

namespace IspVia
{
    public class IspViaProcess
    {
        /// <summary>
        /// These values are keys into Commands; only members with an entry there have a command
        /// string, and any other member makes GetCommand return null.
        /// </summary>
        private enum CmdList
        {
            None = 0,
            ReadViaPdVersion,
            ReadHubVersion,
            UpdateHub,
            UpdateViaPd,
        }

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
            End
        }

        /// <summary>
        /// These numbers are returned as int and equal the first five ReturnCode values.
        /// </summary>
        private enum Status
        {
            Success = 0,
            Fail = 1,
            Timeout = 2,
            DeviceNotFound = 3,
            ArgumnetsMismatch = 4,
        }

        //Specify the tool filename.    
        private const string _toolName = "VLIHubWinUSBConsoleTool.exe";
        /// <summary>
        /// All these file names are resolved inside _workingDirectory, which both Start methods set
        /// to tools\via under the current directory.
        /// </summary>
        private const string _IniFileName = "Setting.ini";
        private const string _readLogName = "QVersion.log";
        private const string _updateLogName = "QUpdate.log";
        private const string _toolFolder = "via";

        /// <summary>
        /// UpdateHub maps to an empty string, so the tool is started with no arguments.
        /// </summary>
        private static readonly Dictionary<CmdList, string> Commands = new Dictionary<CmdList, string>
        {
            { CmdList.ReadViaPdVersion, "/F0" },
            { CmdList.ReadHubVersion, "/F1" }, { CmdList.UpdateHub, "" }
        };

        /// <summary>
        /// _processState, _isStart, _status and _process are shared by the Start methods, the state
        /// loops and, for _processState, the timer callback. Each Start method resets _processState
        /// and _isStart, while _process keeps the last tool run.
        /// </summary>
        private ProcessState _processState;
        private Process _process;

        /// <summary>
        /// This is a System.Threading.Timer, so its callback runs on a thread-pool thread and not
        /// on the thread running the state loop.
        /// </summary>
        private Timer _timerOut;

        private bool _isStart;

        private string _vidPid = "";
        private string _vid = "";
        private string _pid = "";
        private string _image = "";
        private string _layer = "";
        private string _searchImageType = "*.bin";
        private string _chipName = "";
        private string _workingDirectory = "";
        private string _sourceImagePath = "";
        private string _destImagePath = "";
        private string _readLogPath="";
        private string _updateLogPath="";
        
        /// <summary>
        /// Counts timer ticks toward _timeOut; it is reset only when the timeout fires.
        /// </summary>
        private int _seconds;
        private Status _status = Status.Fail;

        /// <summary>
        /// Caps the first wait in CreateProcess at 1000 ms.
        /// </summary>
        private int _processTimeOutSeconds = 1;
        /// <summary>
        /// With _interval at 1000 ms, the callback counts 60 ticks and switches to Timeout on the
        /// next one, about 60 seconds after the timer starts, since the first tick fires at once.
        /// </summary>
        private int _timeOut = 60;
        private int _interval = 1000;

        //Delete all given files
        private void DeleteAllFile(string[] file)
        {
            // An empty list returns at once; every listed file is deleted, and exceptions from
            // File.Delete propagate to the caller.
            if (file.Length == 0)
                return;
            else
            {
                foreach (string file1 in file)
                {
                    DebugMsg.WriteLine(string.Format("Delete All {0}", file1));
                    File.Delete(file1);
                }
            }
        }

        //Copy File to tool folder
        private void CopyFiletoToolPath(string file, string destPath)
        {
            // File.Copy without overwrite throws IOException if the destination exists;
            // UpdateHubStart deletes the .bin files in the tool folder first, which clears the way
            // for a .bin image.
            DebugMsg.WriteLine(string.Format("Copy {0} to {1}", file, destPath));
            File.Copy(file, destPath);
        }

        //Create Process
        private int CreateProcess(ProcessState state, string toolName, string command, bool isDataOutport)
        {
            // Returns the tool's exit code, or -1 when anything in starting it, reading its output
            // or logging throws.
            try
            {
                DebugMsg.WriteLine(string.Format("Execute {0} {1}", toolName, command));
                _process = new Process();
                _process.StartInfo.WorkingDirectory = _workingDirectory;
                // StandardOutput can only be read when it is redirected, and redirection requires
                // UseShellExecute to be false.
                if (isDataOutport == true)
                    _process.StartInfo.RedirectStandardOutput = true;
                else
                    _process.StartInfo.RedirectStandardOutput = false;

                _process.StartInfo.UseShellExecute = false;
                _process.StartInfo.FileName = _workingDirectory + "\\" + toolName;
                _process.StartInfo.Arguments = command;
                _process.StartInfo.CreateNoWindow = false; //Do not display a program window

                _process.Start(); // Start the process

                // Waiting before reading can stall if the tool fills the output pipe, so this
                // first wait is bounded; ReadToEnd then blocks until the tool closes its output.
                _process.WaitForExit(_processTimeOutSeconds * 1000);
                if (isDataOutport)
                {
                    string s = _process.StandardOutput.ReadToEnd();
                    // NUL characters in the output are removed before it is logged.
                    if (s.Contains("\0"))
                    {
                        s = s.Replace("\0", "");
                    }

                    // Only the ReadVersion and Update states log the output. AppendAllText creates
                    // the log even when the output is empty, which is what lets the Wait step in
                    // UpdateHubState go on.
                    if (state == ProcessState.ReadVersion)
                        File.AppendAllText(_readLogPath, s);
                    else if (state == ProcessState.Update)
                        File.AppendAllText(_updateLogPath, s);
                }
                // The flasher may close its output a moment before it ends; its exit code exists
                // only once it has ended.
                _process.WaitForExit();
            }
            catch (Exception e)
            {
                DebugMsg.WriteLine(e.ToString());
                // The flasher did not start or its output was not logged: a failure to the caller,
                // and no process for SafeDestroy to ask about.
                _process = null;
                return -1;
            }

            return (_process.ExitCode);
        }

        //Distory Process
        private void SafeDestroy(Process process)
        {
            // Disposing releases the Process object's resources and does not stop the tool. After
            // CreateProcess returns normally the tool has exited, so this branch is skipped.
            if (process != null && !process.HasExited)
            {
                DebugMsg.WriteLine("Process {0} Destroy ", _toolName);
                process.Dispose();
            }
        }

        //Timeout Start And Interval
        private void TimerStart()
        {
            // With a due time of 0, the first tick counts at once, and then one tick follows every
            // _interval milliseconds.
            DebugMsg.WriteLine("TimerStart Timeout={0}s", _timeOut);
            _timerOut = new Timer(TimeOutCount, null, 0, _interval);
        }

        //Timer Stop
        private void TimerStop()
        {
            // This call is harmless when no timer was started.
            if (_timerOut != null)
                _timerOut.Dispose();
        }

        //Timeout Function
        private void TimeOutCount(object o)
        {
            // Runs on the timer thread; writing Timeout into _processState makes the state loop
            // take its Timeout branch on its next pass.
            if (_seconds < _timeOut)
            {
                ++_seconds;
                return;
            }

            _processState = ProcessState.Timeout;
            _seconds = 0;
            _timerOut.Dispose();
        }

        private string GetCommand(CmdList cmdType)
        {
            string command = "";
            // For None or UpdateViaPd there is no entry, so TryGetValue sets command to null and
            // null is returned.
            Commands.TryGetValue(cmdType, out command);
            return command;
        }

        /// <summary>
        /// Rewrites the tool settings in Setting.ini under _workingDirectory; the IniParser
        /// constructor throws if that file is missing or empty. The three values are set in memory
        /// and then written by the single SaveIni call, which regenerates the whole file.
        /// </summary>
        private void WriteViaToolInifile(string directory, string vid, string pid, string image, CmdList cmd)
        {
            IniParser parser = new IniParser(String.Format("{0}\\{1}", _workingDirectory, _IniFileName));

            // Every '0' in the PID becomes '8', so "0101" is stored as "8181".
            pid = pid.Replace("0", "8"); //Replace Pid 0 to 8
            parser.SetValue("Config", "Hub1PID", pid);
            parser.SetValue("Config", "Hub1Bin", image);
            // Only the two PD commands set HubPDShareSPI to 1; the update flow passes None and
            // gets 0.
            if (CmdList.ReadViaPdVersion == cmd || CmdList.UpdateViaPd == cmd)
                parser.SetValue("Config", "HubPDShareSPI", "1");
            else
                parser.SetValue("Config", "HubPDShareSPI", "0");

            parser.SaveIni();
        }

        /// <summary>
        /// Read Hub firmware version
        /// Use the bcdDevice of the found USB hub as current device firmware version.
        /// </summary>
        /// <param name = "args">
        /// args[1] = Chip Name
        /// args[2] = VID
        /// args[3] = PID
        /// </param>
        /// <returns>
        /// Success  0
        /// Fail  1
        /// Timeout  2
        /// DeviceNotFound  3
        /// ArgumnetsMismatch  4
        /// </returns>
        public int ReadHubVersionStart(string[] args)
        {
            // args[0] is not read. Exactly four entries are needed; otherwise ArgumnetsMismatch is
            // returned without touching the device.
            if (args.Length == 4)
            {
                DebugMsg.WriteLine("IspViaProcess ReadHubVersionStart Data Initialization");
                _isStart = true;
                _processState = ProcessState.Start;
                _chipName = args[1].ToUpper();
                _vid = args[2];
                _pid = args[3];
                // Hub instance IDs are matched by substring against this text, case-sensitively;
                // VID "ABCD" and PID "1234" give "VID_ABCD&PID_1234".
                _vidPid = string.Format("VID_{0}&PID_{1}", _vid, _pid);
                //Initialize File Path                
                _workingDirectory = Environment.CurrentDirectory + "\\tools\\" + _toolFolder;
                _readLogPath = string.Format("{0}\\{1}", _workingDirectory, _readLogName);

                _status = ReadHubState();
            }
            else
            {
                _status = Status.ArgumnetsMismatch;
            }
            return (int) _status;
        }

        /// <summary>
        /// Takes the text between the first "Return_Value = " and the next "\r\n", trimmed, so
        /// "Return_Value = 1.23\r\n" gives "1.23". Without a CRLF after the value the computed
        /// length is negative and Substring throws; without the marker the result is Fail.
        /// </summary>
        private Status ReadHubResultParser(string result)
        {
            Status state = Status.Fail;
            string startString = "Return_Value = ";
            string endString = "\r\n";

            if (-1 != result.IndexOf(startString, 0))
            {
                int startIndex = result.IndexOf(startString, 0);
                int endIndex = result.IndexOf(endString, startIndex + 1);

                string firmwareVersion = result.Substring(startIndex + startString.Length,
                    endIndex - (startIndex + startString.Length));

                firmwareVersion = firmwareVersion.Trim();

                DebugMsg.WriteLine(result);
                DebugMsg.WriteLine(string.Format("[{0}] Version={1}", _chipName, firmwareVersion));
                state = Status.Success;
            }

            return state;
        }

        private Status ReadHubState()
        {
            string readData = "";
            List<USB.USBHub> hubList = new List<USB.USBHub>();
            while (_isStart)
            {
                switch (_processState)
                {
                    case ProcessState.Start:
                        DebugMsg.WriteLine("ReadHubState = {0}", ProcessState.Start);
                        // A stale log from an earlier run would otherwise be read back in the Wait
                        // state.
                        if (File.Exists(_readLogPath))
                            File.Delete(_readLogPath);
                        _processState = ProcessState.CheckDevice;
                        break;

                    case ProcessState.CheckDevice:
                        DebugMsg.WriteLine("ReadHubState = {0}", ProcessState.CheckDevice);
                        hubList = USB.GetHubList();
                        if (hubList.Exists(x => x.HubInstanceID.Contains(_vidPid)))
                        {
                            DebugMsg.WriteLine("Device Found = {0}", _vidPid);
                            // The first matching hub's bcdDevice, upper-cased, is the reported
                            // version; a single line with no line end is written.
                            readData = hubList.Find(x => x.HubInstanceID.Contains(_vidPid)).BcdDevice.ToUpper();

                            File.AppendAllText(_readLogPath, string.Format("[{0}] Version={1}", _chipName, readData));
                            _processState = ProcessState.Wait;
                        }
                        else
                        {
                            _processState = ProcessState.End;
                            _status = Status.DeviceNotFound;
                        }
                        break;

                    case ProcessState.Wait:
                        DebugMsg.WriteLine("ReadHubState = {0}", ProcessState.Wait);
                        // The loop returns to this state until the log exists; here it was just
                        // written, so one pass is enough.
                        if (File.Exists(_readLogPath))
                        {
                            DebugMsg.WriteLine("File.Exists {0}", _readLogPath);
                            readData = File.ReadAllText(_readLogPath);
                            _processState = ProcessState.ReadVersion;
                        }
                        break;

                    case ProcessState.ReadVersion:
                        DebugMsg.WriteLine("ReadHubState = {0}", ProcessState.ReadVersion);
                        DebugMsg.WriteLine(readData);
                        Console.WriteLine(readData);
                        _processState = ProcessState.End;
                        _status = Status.Success;
                        break;

                    case ProcessState.End:
                        DebugMsg.WriteLine("ReadHubState = {0}", ProcessState.End);
                        _isStart = false;
                        TimerStop();
                        break;

                    // This state is reached only when the timer callback has set Timeout.
                    case ProcessState.Timeout:
                        DebugMsg.WriteLine("ReadHubState = {0}", ProcessState.Timeout);
                        _isStart = false;
                        TimerStop();
                        break;

                    default:
                        break;
                }
            }
            return _status;
        }

        /// <summary>
        /// Update Hub firmware
        /// Use VLIHubWinUSBConsoleTool.exe to Update firmware.
        /// </summary>
        /// <param name = "args">
        /// args[1] = Chip Name
        /// args[2] = VID
        /// args[3] = PID
        /// args[4] = Layer
        /// args[5] = Image File
        /// </param>
        /// <returns>
        /// Success  0
        /// Fail  1
        /// Timeout  2
        /// DeviceNotFound  3
        /// ArgumnetsMismatch  4
        /// </returns>
        public int UpdateHubStart(string[] args)
        {
            // Needs exactly six entries; otherwise ArgumnetsMismatch is returned and nothing is
            // touched.
            if (args.Length == 6)
            {
                DebugMsg.WriteLine("IspViaProcess UpdateHubStart Data Initialization");
                _isStart = true;
                _processState = ProcessState.Start;
                _chipName = args[1].ToUpper();
                _vid = args[2];
                _pid = args[3];
                // Every 'T' is removed from the layer, so "T2" becomes "2".
                _layer = args[4].Replace("T", "").Trim();
                _image = args[5];
                _vidPid = string.Format("VID_{0}&PID_{1}", _vid, _pid);
                //Initialize File Path
                _workingDirectory = Environment.CurrentDirectory + "\\tools\\" + _toolFolder;
                _updateLogPath = string.Format("{0}\\{1}", _workingDirectory, _updateLogName);
                // The image is taken from the image folder and copied into the tool folder under
                // the same name.
                _sourceImagePath = Environment.CurrentDirectory + "\\image\\" + _image;
                _destImagePath = Environment.CurrentDirectory + "\\tools\\" + _toolFolder + "\\" + _image;

                // Order matters: the ini and the stale .bin files are handled before the copy, so
                // File.Copy finds nothing in the way for a .bin image. Exceptions here, such as a
                // missing Setting.ini or source image, propagate out of UpdateHubStart instead of
                // becoming a Status.
                WriteViaToolInifile(_workingDirectory, _vid, _pid, _image, CmdList.None);
                DeleteAllFile(Directory.GetFiles(_workingDirectory, _searchImageType));
                CopyFiletoToolPath(_sourceImagePath, _destImagePath);
                _status = UpdateHubState();
            }
            else
            {
                _status = Status.ArgumnetsMismatch;
            }
            return (int) _status;
        }

        private Status UpdateHubResultParser(string result)
        {
            // The result is Success only if "FW_Update_PASS" appears anywhere in the logged
            // output; otherwise it is Fail.
            Status status = Status.Fail;
            string keyString = "FW_Update_PASS";
            int index = result.IndexOf(keyString, 0);
            if (-1 != index)
            {
                DebugMsg.WriteLine(result);
                DebugMsg.WriteLine(string.Format("[{0}] FW Update successful", _chipName));
                Console.WriteLine(string.Format("[{0}] FW Update successful", _chipName));
                status = Status.Success;
            }
            return status;
        }

        private Status UpdateHubState()
        {
            string readData = "";
            List<USB.USBHub> hubList = new List<USB.USBHub>();
            while (_isStart)
            {
                switch (_processState)
                {
                    case ProcessState.Start:
                        DebugMsg.WriteLine("UpdateHubState = {0}", ProcessState.Start);
                        if (File.Exists(_updateLogPath))
                            File.Delete(_updateLogPath);
                        _processState = ProcessState.CheckDevice;
                        break;

                    case ProcessState.CheckDevice:
                        DebugMsg.WriteLine("UpdateHubState = {0}", ProcessState.CheckDevice);
                        hubList = USB.GetHubList();
                        // Only the hub's presence is checked before the tool runs.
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
                        DebugMsg.WriteLine("UpdateHubState = {0}", ProcessState.Update);
                        // Only exit code 1 counts as a completed run; -1 from a failed start, or
                        // any other code, ends with Fail.
                        if (CreateProcess(ProcessState.Update, _toolName,
                                GetCommand(CmdList.UpdateHub), true) == 1)
                        {
                            _processState = ProcessState.Wait;
                            // The tool has already exited here, so this call does not dispose it.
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
                        // CreateProcess already created the log, so this normally passes on the
                        // first loop.
                        if (File.Exists(_updateLogPath))
                        {
                            DebugMsg.WriteLine("File.Exists {0}", _updateLogPath);
                            readData = File.ReadAllText(_updateLogPath);
                            _processState = ProcessState.Parsing;
                        }
                        break;

                    case ProcessState.Parsing:
                        DebugMsg.WriteLine("UpdateHubState = {0}", ProcessState.Parsing);
                        _status = UpdateHubResultParser(readData);
                        _processState = ProcessState.End;
                        break;

                    case ProcessState.End:
                        DebugMsg.WriteLine("UpdateHubState = {0}", ProcessState.End);
                        _isStart = false;
                        TimerStop();
                        // In the update flow _process is null if End is reached before Update, as
                        // after DeviceNotFound; SafeDestroy then skips it.
                        SafeDestroy(_process);
                        break;

                    case ProcessState.Timeout:
                        DebugMsg.WriteLine("UpdateHubState = {0}", ProcessState.Timeout);
                        // This state is reached only if the timer callback set Timeout; the
                        // process, if any, is disposed only when it is still running.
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
    } // end IspVia class
} // end IspVia namespace
