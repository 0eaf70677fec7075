/*
 * Runs an external updater program from the tools\at32 folder under the current directory to read
 * a version from, or write an image to, one of two targets: an MCU and a CCG4 part reached over
 * USB. Each public entry point checks its argument count, fills the shared path and ID fields, and
 * runs a polling state machine on the calling thread. The machine clears the log, finds the device
 * by VID and PID, runs the tool with its output appended to a log file, reads the log back and
 * searches it for a marker. The outcome is a Status cast to int. All state lives in fields, so
 * each call reuses whatever the previous one left unless it overwrites it.
 */
using DebugMessage;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using USBLib;

namespace IspAT32F415
{
    public class IspAT32F415Process
    {
        /// <summary>
        /// The updater is started as _workingDirectory plus this name, so it has to sit in the
        /// tools\at32 folder.
        /// </summary>
        const string _toolName = "EHDCCCv4_UpdateTool.exe";
        /// <summary>
        /// Both version reads append the tool's output to this log, and each read deletes it first
        /// in its Start state.
        /// </summary>
        const string _readLogName = "QVersion.log";
        /// <summary>
        /// Both update flows append the tool's output to this log, deleting it in Start and parsing
        /// it after the tool returns.
        /// </summary>
        const string _updateLogName = "QUpdate.log";
        const string _toolFolder = "at32";

        /// <summary>
        /// Each entry point builds this as VID_{vid}&amp;PID_{pid}; for vid "1234" and pid "ABCD"
        /// it is "VID_1234&amp;PID_ABCD", matched as a substring of each connected device's
        /// instance ID.
        /// </summary>
        string _vidPid = "";
        string _vid = "";
        string _pid = "";
        string _image = "";
        string _layer = "";
        /// <summary>
        /// The update entry points remove files matching this pattern from the tool folder before
        /// copying in the new image, so earlier .bin images are not left beside it.
        /// </summary>
        string _searchImageType = "*.bin";
        string _chipName = "";
        string _workingDirectory = "";
        string _sourceImagePath = "";
        string _destImagePath = "";
        string _readLogPath = "";
        string _updateLogPath = "";

        /// <summary>
        /// Fail is the starting value; every entry point called with the wrong count sets
        /// ArgumnetsMismatch.
        /// </summary>
        Status _status = Status.Fail;
        /// <summary>
        /// Current step of the running state machine; the loops read it on every pass, and
        /// TimeOutCount can set it to Timeout from a timer thread.
        /// </summary>
        ProcessState _processState;
        /// <summary>
        /// The last updater launched by CreateProcess, or null after a launch that threw; the
        /// states pass it to SafeDestroy.
        /// </summary>
        Process _process;
        /// <summary>
        /// Loop flag: an entry point sets it true, and only the End and Timeout states clear it.
        /// </summary>
        bool _isStart;
        /// <summary>
        /// TimerStart creates this; TimerStop or TimeOutCount disposes it once the count runs out.
        /// </summary>
        Timer _timerOut;

        /// <summary>
        /// Seconds CreateProcess lets the tool run before it starts reading the output: 1 gives
        /// WaitForExit(1000).
        /// </summary>
        int _processTimeOutSeconds = 1;
        /// <summary>
        /// Ticks TimeOutCount counts before switching to Timeout; with _interval at 1000 that is
        /// about 60 seconds.
        /// </summary>
        int _timeOut = 60;
        /// <summary>
        /// Tick counter for TimeOutCount, reset to zero when it fires Timeout.
        /// </summary>
        int _seconds;
        /// <summary>
        /// Milliseconds between TimeOutCount ticks, also used as the timer period.
        /// </summary>
        int _interval = 1000;

        /// <summary>
        /// Keys into Commands; GetCommand turns each one into the tool's argument string.
        /// </summary>
        enum CmdList
        {
            ReadMcuVersion,
            ReadCCG4Version,
            UpdateMcu,
            UpdateCCG4,
        }

        /// <summary>
        /// Every CmdList value has an entry, so GetCommand always finds one. Both version reads
        /// send the same "/version", and the parsers tell MCU from CCG4 output only by the marker
        /// they look for. The update entries get the quoted image path appended to them.
        /// </summary>
        static readonly Dictionary<CmdList, string> Commands = new Dictionary<CmdList, string>()
        {
            {CmdList.ReadMcuVersion, "/version"},
            {CmdList.UpdateMcu, "/file_update mcu"},
            {CmdList.ReadCCG4Version, "/version"},
            {CmdList.UpdateCCG4, "/file_update cy "}
        };

        /// <summary>
        /// Steps of the four state machines; each pass of the loop handles one state and sets the
        /// next. CheckDevice leads to ReadVersion or Update, and any failure jumps straight to End.
        /// </summary>
        enum ProcessState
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
        }

        /// <summary>
        /// The public methods return this cast to int, with default numbering: Success 0, Fail 1,
        /// Timeout 2, DeviceNotFound 3, ArgumnetsMismatch 4.
        /// </summary>
        enum Status
        {
            Success,
            Fail,
            Timeout,
            DeviceNotFound,
            ArgumnetsMismatch
        }
      
        /// <summary>
        /// Deletes each path given, and an empty array does nothing. Callers pass
        /// Directory.GetFiles results, so only files present at that moment are listed.
        /// </summary>
        void DeleteAllFile(string[] file)
        {
            if (file.Length > 0)
            {
                foreach (var path in file)
                {
                    DebugMessage.DebugMsg.WriteLine(string.Format("Delete All {0}", path));
                    File.Delete(path);
                }
            }
        }

        /// <summary>
        /// File.Copy without the overwrite flag throws if destPath exists, which is why the update
        /// entry points clear the tool folder's .bin files first. A missing source also throws, out
        /// through the entry point to its caller.
        /// </summary>
        void CopyFiletoToolPath(string file, string destPath)
        {
            DebugMessage.DebugMsg.WriteLine(string.Format("Copy {0} to {1}", file, destPath));
            File.Copy(file, destPath);
        }

        /// <summary>
        /// Starts _toolName in the tool folder with command as its arguments and returns its exit
        /// code; callers count only 0 as success, and -1 means the launch or logging threw. When
        /// isDataOutport is true, stdout is read to the end, NUL characters are stripped, and the
        /// text goes to the read log for ReadVersion or the update log for Update. Any other state
        /// logs nothing.
        /// </summary>
        int CreateProcess(ProcessState state, string toolName, string command, bool isDataOutport)
        {
            try
            {
                DebugMessage.DebugMsg.WriteLine(string.Format("Execute {0} {1}", toolName, command));
                _process = new Process();
                // The tool runs with the tool folder as its working directory, so any relative
                // path it uses resolves there.
                _process.StartInfo.WorkingDirectory = _workingDirectory;
                if (isDataOutport)
                {
                    _process.StartInfo.RedirectStandardOutput = true;
                }
                else
                {
                    _process.StartInfo.RedirectStandardOutput = false;
                }
                // Redirecting standard output requires UseShellExecute to be false.
                _process.StartInfo.UseShellExecute = false;
                // For example <cwd>\tools\at32\EHDCCCv4_UpdateTool.exe.
                _process.StartInfo.FileName = _workingDirectory + "\\" + toolName;
                _process.StartInfo.Arguments = command;
                // With CreateNoWindow false the tool may show its own console window.
                _process.StartInfo.CreateNoWindow = false;
                _process.Start();
                // Waits at most one second. If the tool is still running, ReadToEnd below blocks
                // until it closes its output.
                _process.WaitForExit(_processTimeOutSeconds * 1000);

                if (isDataOutport)
                {
                    string result = _process.StandardOutput.ReadToEnd();
                    // For example "1.2\0\r\r\n" becomes "1.2\r\r\n", so the parsers' marker and CR
                    // CR LF searches see unbroken text.
                    if (result.Contains("\0"))
                    {
                        result = result.Replace("\0", "");
                    }
                    // Only ReadVersion and Update have a log; output from any other state is read
                    // and dropped.
                    if (state == ProcessState.ReadVersion)
                    {
                        // AppendAllText creates the log when it is absent, so the file exists
                        // afterwards even when result is empty.
                        File.AppendAllText(_readLogPath, result);
                    }
                    else if (state == ProcessState.Update)
                    {
                        File.AppendAllText(_updateLogPath, result);
                    }
                }
                // The updater may close its output a moment before it ends; its exit code exists
                // only once it has ended.
                _process.WaitForExit();
            }
            catch(Exception e)
            {
                DebugMessage.DebugMsg.WriteLine(e.ToString());
                // The updater did not start or its output was not logged: a failure to every
                // caller, and no process for SafeDestroy to ask about.
                _process = null;
                return -1;
            }
            // Read after the unbounded WaitForExit, when the exit code is final.
            return _process.ExitCode;
        }

        /// <summary>
        /// Disposes the process only while it is still running; a null or exited process is left
        /// alone.
        /// </summary>
        void SafeDestroy(Process process)
        {
            if (process != null && !process.HasExited)
            {
                DebugMessage.DebugMsg.WriteLine("Process {0} Destroy ", _toolName);
                process.Dispose();
            }
        }

        /// <summary>
        /// The timer fires TimeOutCount at once and then every _interval ms on a thread-pool
        /// thread.
        /// </summary>
        void TimerStart()
        {
            DebugMessage.DebugMsg.WriteLine("TimerStart Timeout={0}s", _timeOut);
            this._timerOut = new Timer(TimeOutCount, null, 0, _interval);
        }

        void TimerStop()
        {
            // Covers a run where TimerStart was never called; TimeOutCount may already have
            // disposed the timer.
            if (this._timerOut != null)
            {
                _timerOut.Dispose();
            }
        }

        /// <summary>
        /// Each tick raises _seconds until it reaches _timeOut, and the next tick sets Timeout.
        /// With _timeOut at 60, ticks at 0 through 59 s raise _seconds to 60, and the tick at 60 s
        /// switches the state, which the loop sees on its next pass.
        /// </summary>
        void TimeOutCount(object o)
        {
            if (_seconds < _timeOut)
            {
                _seconds++;
                return;
            }
            // Written from the timer thread while the state loop reads the field on the caller's
            // thread.
            _processState = ProcessState.Timeout;
            _seconds = 0;
            _timerOut.Dispose();
        }

        /// <summary>
        /// Returns the argument string for cmdType; TryGetValue would leave command null for a
        /// missing key.
        /// </summary>
        string GetCommand(CmdList cmdType)
        {
            string command = "";
            Commands.TryGetValue(cmdType, out command);
            return command;
        }

        public int ReadMcuVersionStart(string[] args)
        {
            // args[1] is the chip name used in log lines, and args[2] and args[3] are the VID and
            // PID; args[0] is not read. Any other count returns 4 (ArgumnetsMismatch) without
            // touching the device.
            if (args.Length == 4)
            {
                DebugMessage.DebugMsg.WriteLine("IspAT32F415Process ReadMcuVersionStart Data Initialization");
                _isStart = true;
                _processState = ProcessState.Start;
                _chipName = args[1];
                _vid = args[2];
                _pid = args[3];
                _vidPid = string.Format("VID_{0}&PID_{1}", _vid, _pid);
                // The tool folder is fixed relative to the process's current directory:
                // <cwd>\tools\at32.
                _workingDirectory = System.Environment.CurrentDirectory + "\\tools\\" + _toolFolder;
                _readLogPath = string.Format("{0}\\{1}", _workingDirectory, _readLogName);
                // Runs the machine to completion before returning; the result is whatever _status
                // holds when the loop exits.
                _status = ReadMcuState();
            }
            else
            {
                _status = Status.ArgumnetsMismatch;
            }
            return (int)_status;
        }

        /// <summary>
        /// Success needs the "MCU App Code:" marker and a CR CR LF after it; the version is the
        /// trimmed text between them. For "MCU App Code: 1.2\r\r\n", fw becomes "1.2".
        /// </summary>
        private Status ReadMcuResultParser(string result)
        {
            Status parserResult = Status.Fail;
            string startString = "MCU App Code:";
            string endString = "\r\r\n";
            // An index of -1 means the marker is absent, and the result stays Fail.
            if (-1 != result.IndexOf(startString, 0))
            {
                int startPosition = result.IndexOf(startString, 0);
                // When no CR CR LF follows the marker, the result is Fail.
                int endPosition = result.IndexOf(endString, startPosition + 1);
                if (-1 == endPosition)
                    return parserResult;
                // The length is the distance from the end of the marker to the CR CR LF, so
                // neither one is part of fw.
                string fw = result.Substring(startPosition + startString.Length, (endPosition - (startPosition + startString.Length)));
                fw = fw.Trim();
                DebugMessage.DebugMsg.WriteLine(result);
                DebugMessage.DebugMsg.WriteLine(string.Format("[{0}] Version={1}", _chipName, fw));
                parserResult = Status.Success;
            }
            return parserResult;
        }

        /// <summary>
        /// Nothing in this method starts the watchdog timer; Wait is reached only after
        /// CreateProcess has written the log, even when the tool printed nothing.
        /// </summary>
        private Status ReadMcuState()
        {
            // Carries the log text from Wait to Parsing.
            string data = "";
            // The loop ends only when End or Timeout clears _isStart.
            while (_isStart)
            {
                switch (_processState)
                {
                    case ProcessState.Start:
                        {
                            DebugMessage.DebugMsg.WriteLine("ReadMcuState = {0}", ProcessState.Start);
                            // CreateProcess appends, so deleting the previous log means Parsing
                            // sees only this run's output.
                            if (File.Exists(_readLogPath))
                            {
                                File.Delete(_readLogPath);
                            }
                            _processState = ProcessState.CheckDevice;
                            break;
                        }
                    case ProcessState.CheckDevice:
                        {
                            DebugMessage.DebugMsg.WriteLine("ReadMcuState = {0}", ProcessState.CheckDevice);
                            // Searches the connected USB devices for an instance ID containing
                            // _vidPid; no match gives DeviceNotFound (3).
                            if (USB.GetConnectedDevices().Exists(x => x.DeviceInstanceID.Contains(_vidPid)))
                            {
                                DebugMessage.DebugMsg.WriteLine("Device Found = {0}", _vidPid);
                                _processState = ProcessState.ReadVersion;
                            }
                            else
                            {
                                _processState = ProcessState.End;
                                _status = Status.DeviceNotFound;
                            }
                            break;
                        }
                    case ProcessState.ReadVersion:
                        {
                            DebugMessage.DebugMsg.WriteLine("ReadMcuState = {0}", ProcessState.ReadVersion);
                            // Exit code 0 moves on to reading the log; any other code, including
                            // -1 from a failed launch, ends with Fail.
                            if (CreateProcess(ProcessState.ReadVersion, _toolName, GetCommand(CmdList.ReadMcuVersion), true) == 0)
                            {
                                _processState = ProcessState.Wait;
                            }
                            else
                            {
                                _status = Status.Fail;
                                _processState = ProcessState.End;
                            }
                            break;
                        }
                    case ProcessState.Wait:
                        {
                            DebugMessage.DebugMsg.WriteLine("ReadMcuState = {0}", ProcessState.Wait);
                                // While the log is absent the state stays Wait, and the loop comes
                                // back here on its next pass.
                                if (File.Exists(_readLogPath))
                                {
                                    DebugMessage.DebugMsg.WriteLine("File.Exists {0}", _readLogPath);
                                    data = File.ReadAllText(_readLogPath);
                                    _processState = ProcessState.Parsing;
                                }
                            break;
                        }
                    case ProcessState.Parsing:
                        {
                            DebugMessage.DebugMsg.WriteLine("ReadMcuState = {0}", ProcessState.Parsing);
                            // The parser's result replaces _status, so Success depends only on the
                            // marker being found in the log.
                            _status = ReadMcuResultParser(data);
                            _processState = ProcessState.End;
                            break;
                        }
                    case ProcessState.End:
                        {
                            // Success, failure and DeviceNotFound all end here, with _status
                            // already set before this state.
                            DebugMessage.DebugMsg.WriteLine("ReadMcuState = {0}", ProcessState.End);
                            _isStart = false;
                            TimerStop();
                            SafeDestroy(_process);
                            break;
                        }
                    // Only TimeOutCount sets this state, and _status is left unchanged, keeping
                    // whatever value it held when the timer fired.
                    case ProcessState.Timeout:
                        {
                            DebugMessage.DebugMsg.WriteLine("ReadMcuState = {0}", ProcessState.Timeout);
                            _isStart = false;
                            TimerStop();
                            SafeDestroy(_process);
                            break;
                        }

                }
            }
            return _status;
        }

        public int UpdateMcuStart(string[] args)
        {
            // Like ReadMcuVersionStart but takes 5 arguments. args[4] names an image file under
            // <cwd>\image that is copied into the tool folder before the machine runs. File errors
            // in that step throw out of this method instead of producing a Status.
            if (args.Length == 5)
            {
                DebugMessage.DebugMsg.WriteLine("IspAT32F415Process UpdateMcuStart Data Initialization");
                _isStart = true;
                _processState = ProcessState.Start;
                _chipName = args[1];
                _vid = args[2];
                _pid = args[3];
                _image = args[4];
                _vidPid = string.Format("VID_{0}&PID_{1}", _vid, _pid);
                _workingDirectory = System.Environment.CurrentDirectory + "\\tools\\" + _toolFolder;
                _updateLogPath = string.Format("{0}\\{1}", _workingDirectory, _updateLogName);
                // With image "fw.bin" the source is <cwd>\image\fw.bin and the destination
                // <cwd>\tools\at32\fw.bin.
                _sourceImagePath = System.Environment.CurrentDirectory + "\\image\\" + _image;
                _destImagePath = System.Environment.CurrentDirectory + "\\tools\\" + _toolFolder + "\\" + _image;
                // Clearing before copying matters when the image is itself a .bin already in the
                // folder, since the copy does not overwrite.
                DeleteAllFile(Directory.GetFiles(_workingDirectory, _searchImageType));
                CopyFiletoToolPath(_sourceImagePath, _destImagePath);
                _status = UpdateMcuState();
            }
            else
            {
                _status = Status.ArgumnetsMismatch;
            }
            return (int)_status;
        }

        /// <summary>
        /// Success only when the log contains "MCU updating result: 0"; on success the message also
        /// goes to the console.
        /// </summary>
        private Status UpdateMcuResultParser(string result)
        {
            Status parserResult = Status.Fail;
            string successString = "MCU updating result: 0";
            int index = result.IndexOf(successString, 0);
            if (-1 != index)
            {
                DebugMessage.DebugMsg.WriteLine(result);
                DebugMessage.DebugMsg.WriteLine(string.Format("[{0}] FW Update successful", _chipName));
                Console.WriteLine(string.Format("[{0}] FW Update successful", _chipName));
                parserResult = Status.Success;
            }
            return parserResult;
        }
        
        /// <summary>
        /// Same steps as ReadMcuState, with Update in place of ReadVersion and the update log in
        /// place of the read log.
        /// </summary>
        private Status UpdateMcuState()
        {
            string data = "";
            while (_isStart)
            {
                switch (_processState)
                {
                    case ProcessState.Start:
                        {
                            DebugMessage.DebugMsg.WriteLine("UpdateMcuState = {0}", ProcessState.Start);
                            if (File.Exists(_updateLogPath))
                            {
                                File.Delete(_updateLogPath);
                            }
                            _processState = ProcessState.CheckDevice;
                            break;
                        }
                    case ProcessState.CheckDevice:
                        {
                            DebugMessage.DebugMsg.WriteLine("UpdateMcuState = {0}", ProcessState.CheckDevice);
                            if (USB.GetConnectedDevices().Exists(x => x.DeviceInstanceID.Contains(_vidPid)))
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
                        }
                    case ProcessState.Update:
                        {
                            DebugMessage.DebugMsg.WriteLine("UpdateMcuState = {0}", ProcessState.Update);                           
                            // With image "fw.bin" the arguments are /file_update mcu
                            // "<cwd>\tools\at32\fw.bin"; the quotes keep a path with spaces as one
                            // argument.
                            if (CreateProcess(ProcessState.Update, _toolName, string.Format("{0} \"{1}\"", GetCommand(CmdList.UpdateMcu), _destImagePath), true) == 0)
                            {
                                _processState = ProcessState.Wait;
                                // CreateProcess has already waited for the tool to exit, and
                                // SafeDestroy acts only on a process still running.
                                SafeDestroy(_process);
                            }
                            else
                            {
                                _status = Status.Fail;
                                _processState = ProcessState.End;
                            }
                            break;
                        }
                    case ProcessState.Wait:
                        {
                            DebugMessage.DebugMsg.WriteLine("UpdateMcuState = {0}", ProcessState.Wait);
                                if (File.Exists(_updateLogPath))
                                {
                                    DebugMessage.DebugMsg.WriteLine("File.Exists {0}", _updateLogPath);
                                    data = File.ReadAllText(_updateLogPath);
                                    _processState = ProcessState.Parsing;
                                }
                            break;
                        }
                    case ProcessState.Parsing:
                        {
                            DebugMessage.DebugMsg.WriteLine("UpdateMcuState = {0}", ProcessState.Parsing);
                            _status = UpdateMcuResultParser(data);
                            _processState = ProcessState.End;
                            break;
                        }
                    case ProcessState.End:
                        {
                            DebugMessage.DebugMsg.WriteLine("UpdateMcuState = {0}", ProcessState.End);                            
                            _isStart = false; 
                            TimerStop();
                            SafeDestroy(_process);
                            break;
                        }
                    case ProcessState.Timeout:
                        {
                            DebugMessage.DebugMsg.WriteLine("UpdateMcuState = {0}", ProcessState.Timeout);                            
                            _isStart = false;
                            TimerStop();
                            SafeDestroy(_process);
                            break;
                        }
                }
            }
            return _status;
        }

        /// <summary>
        /// Same argument layout and count check as ReadMcuVersionStart, and shares the read log,
        /// but reads the CCG4 version.
        /// </summary>
        public int ReadPdVersionStart(string[] args)
        {
            if (args.Length == 4)
            {
                DebugMessage.DebugMsg.WriteLine("IspAT32F415Process ReadPdVersionStart Data Initialization");
                _isStart = true;
                _processState = ProcessState.Start;
                _chipName = args[1];
                _vid = args[2];
                _pid = args[3];
                _vidPid = string.Format("VID_{0}&PID_{1}", _vid, _pid);
                _workingDirectory = System.Environment.CurrentDirectory + "\\tools\\" + _toolFolder;
                _readLogPath = string.Format("{0}\\{1}", _workingDirectory, _readLogName);                
                _status = ReadCCG4State();
            }
            else
            {
                _status = Status.ArgumnetsMismatch;
            }
            return (int)_status;
        }

        /// <summary>
        /// Same extraction as the MCU parser, keyed on "CCG AP version = ", with the same Fail
        /// when no CR CR LF follows.
        /// </summary>
        private Status ReadCCG4ResultParser(string result)
        {
            Status parserResult = Status.Fail;
            string startString = "CCG AP version = ";
            string endString = "\r\r\n";
            if (-1 != result.IndexOf(startString, 0))
            {
                int startPosition = result.IndexOf(startString, 0);
                int endPosition = result.IndexOf(endString, startPosition + 1);
                if (-1 == endPosition)
                    return parserResult;
                string fw = result.Substring(startPosition + startString.Length, (endPosition - (startPosition + startString.Length)));
                fw = fw.Trim();
                DebugMessage.DebugMsg.WriteLine(result);
                DebugMessage.DebugMsg.WriteLine(string.Format("[{0}] Version={1}", _chipName, fw));
                parserResult = Status.Success;
            }
            return parserResult;
        }

        /// <summary>
        /// Mirrors ReadMcuState, with CCG4 log lines and ReadCCG4ResultParser for the Parsing step.
        /// </summary>
        private Status ReadCCG4State()
        {
            string data = "";
            while (_isStart)
            {
                switch (_processState)
                {
                    case ProcessState.Start:
                        {
                            DebugMessage.DebugMsg.WriteLine("ReadCCG4State = {0}", ProcessState.Start);
                            if (File.Exists(_readLogPath))
                            {
                                File.Delete(_readLogPath);
                            }
                            _processState = ProcessState.CheckDevice;
                            break;
                        }
                    case ProcessState.CheckDevice:
                        {
                            DebugMessage.DebugMsg.WriteLine("ReadCCG4State = {0}", ProcessState.CheckDevice);
                            if (USB.GetConnectedDevices().Exists(x => x.DeviceInstanceID.Contains(_vidPid)))
                            {
                                DebugMessage.DebugMsg.WriteLine("Device Found = {0}", _vidPid);
                                _processState = ProcessState.ReadVersion;
                            }
                            else
                            {
                                _processState = ProcessState.End;
                                _status = Status.DeviceNotFound;
                            }
                            break;
                        }
                    case ProcessState.ReadVersion:
                        {
                            DebugMessage.DebugMsg.WriteLine("ReadCCG4State = {0}", ProcessState.ReadVersion);
                            // Sends the same "/version" as the MCU read; only the marker the
                            // parser looks for differs.
                            if (CreateProcess(ProcessState.ReadVersion, _toolName, GetCommand(CmdList.ReadCCG4Version), true) == 0)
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
                        }
                    case ProcessState.Wait:
                        {
                            DebugMessage.DebugMsg.WriteLine("ReadCCG4State = {0}", ProcessState.Wait);
                                // As in the other Wait states, an absent log keeps the machine
                                // here for another pass.
                                if (File.Exists(_readLogPath))
                                {
                                    data = File.ReadAllText(_readLogPath);
                                    _processState = ProcessState.Parsing;
                                }
                            break;
                        }
                    case ProcessState.Parsing:
                        {
                            DebugMessage.DebugMsg.WriteLine("ReadCCG4State = {0}", ProcessState.Parsing);
                            _status = ReadCCG4ResultParser(data);
                            _processState = ProcessState.End;
                            break;
                        }
                    case ProcessState.End:
                        {
                            DebugMessage.DebugMsg.WriteLine("ReadCCG4State = {0}", ProcessState.End);
                            _isStart = false;
                            TimerStop();
                            SafeDestroy(_process);
                            break;
                        }
                    case ProcessState.Timeout:
                        {
                            DebugMessage.DebugMsg.WriteLine("ReadCCG4State = {0}", ProcessState.Timeout);
                            _isStart = false;
                            TimerStop();
                            SafeDestroy(_process);
                            break;
                        }

                }
            }
            return _status;
        }

        /// <summary>
        /// Same argument layout, image copy and exceptions as UpdateMcuStart, for the CCG4 target.
        /// </summary>
        public int UpdatePdStart(string[] args)
        {
            if (args.Length == 5)
            {
                DebugMessage.DebugMsg.WriteLine("IspAT32F415Process UpdatePdStart Data Initialization");
                _isStart = true;
                _processState = ProcessState.Start;
                _chipName = args[1];
                _vid = args[2];
                _pid = args[3];
                _image = args[4];
                _vidPid = string.Format("VID_{0}&PID_{1}", _vid, _pid);
                _workingDirectory = System.Environment.CurrentDirectory + "\\tools\\" + _toolFolder;
                _updateLogPath = string.Format("{0}\\{1}", _workingDirectory, _updateLogName);
                _sourceImagePath = System.Environment.CurrentDirectory + "\\image\\" + _image;
                _destImagePath = System.Environment.CurrentDirectory + "\\tools\\" + _toolFolder + "\\" + _image;
                DeleteAllFile(Directory.GetFiles(_workingDirectory, _searchImageType));
                CopyFiletoToolPath(_sourceImagePath, _destImagePath);
                _status = UpdateCCG4State();
            }
            else
            {
                _status = Status.ArgumnetsMismatch;
            }
            return (int)_status;
        }

        /// <summary>
        /// Success only when the log contains "CCG ISP result: 0"; otherwise Fail, and nothing is
        /// written to the console.
        /// </summary>
        private Status UpdateCCG4ResultParser(string result)
        {
            Status parserResult = Status.Fail;
            string successString = "CCG ISP result: 0";
            int index = result.IndexOf(successString, 0);
            if (-1 != index)
            {
                DebugMessage.DebugMsg.WriteLine(result);
                DebugMessage.DebugMsg.WriteLine(string.Format("[{0}] FW Update successful", _chipName));
                Console.WriteLine(string.Format("[{0}] FW Update successful", _chipName));
                parserResult = Status.Success;
            }
            return parserResult;
        }

        /// <summary>
        /// Mirrors UpdateMcuState, with the CCG4 update command and UpdateCCG4ResultParser.
        /// </summary>
        private Status UpdateCCG4State()
        {
            string data = "";
            while (_isStart)
            {
                switch (_processState)
                {
                    case ProcessState.Start:
                        {
                            DebugMessage.DebugMsg.WriteLine("UpdateCCG4State = {0}", ProcessState.Start);
                            if (File.Exists(_updateLogPath))
                            {
                                File.Delete(_updateLogPath);
                            }
                            _processState = ProcessState.CheckDevice;
                            break;
                        }
                    case ProcessState.CheckDevice:
                        {
                            DebugMessage.DebugMsg.WriteLine("UpdateCCG4State = {0}", ProcessState.CheckDevice);
                            if (USB.GetConnectedDevices().Exists(x => x.DeviceInstanceID.Contains(_vidPid)))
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
                        }
                    case ProcessState.Update:
                        {
                            DebugMessage.DebugMsg.WriteLine("UpdateCCG4State = {0}", ProcessState.Update);
                            // The CCG4 entry in Commands, followed by the quoted image path in the
                            // tool folder.
                            if (CreateProcess(ProcessState.Update, _toolName, string.Format("{0} \"{1}\"", GetCommand(CmdList.UpdateCCG4), _destImagePath), true) == 0)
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
                        }
                    case ProcessState.Wait:
                        {
                            DebugMessage.DebugMsg.WriteLine("UpdateCCG4State = {0}", ProcessState.Wait);
                                if (File.Exists(_updateLogPath))
                                {
                                    DebugMessage.DebugMsg.WriteLine("File.Exists {0}", _updateLogPath);
                                    data = File.ReadAllText(_updateLogPath);
                                    _processState = ProcessState.Parsing;
                                }
                            break;
                        }
                    case ProcessState.Parsing:
                        {
                            DebugMessage.DebugMsg.WriteLine("UpdateCCG4State = {0}", ProcessState.Parsing);
                            _status = UpdateCCG4ResultParser(data);
                            _processState = ProcessState.End;
                            break;
                        }
                    case ProcessState.End:
                        {
                            DebugMessage.DebugMsg.WriteLine("UpdateCCG4State = {0}", ProcessState.End);
                            _isStart = false;
                            TimerStop();
                            SafeDestroy(_process);
                            break;
                        }
                    case ProcessState.Timeout:
                        {
                            DebugMessage.DebugMsg.WriteLine("UpdateCCG4State = {0}", ProcessState.Timeout);
                            _isStart = false;
                            TimerStop();
                            SafeDestroy(_process);
                            break;
                        }

                }
            }
            return _status;
        }

    }
}
