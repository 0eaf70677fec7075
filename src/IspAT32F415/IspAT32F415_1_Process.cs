/*
 * Drives an external command-line flashing tool, kept in tools\at32_1 under the current directory,
 * to read the firmware version of a USB device chosen by VID and PID, or to write an image to it,
 * with separate parsers for MCU, CCG4 and MST targets. Each public entry checks the argument
 * count, stores chip name, VID, PID and image name in instance fields, and runs a loop over
 * ProcessState. The loop deletes the old log, confirms the device is connected, runs the tool and
 * appends its standard output to the log, then reads that log back and parses it. The result is a
 * Status cast to int. All run state lives in shared fields, so calls on one instance must not
 * overlap.
 */
using DebugMessage;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using USBLib;
using static DebugMessage.DebugMsg;

namespace IspAT32F415
{
    public class IspAT32F415_1_Process
    {
        /// <summary>
        /// Executable name, resolved inside the working directory by CreateProcess and printed in
        /// SafeDestroy's log line.
        /// </summary>
        private const string _toolName = "FW_UPDATE.exe";
        /// <summary>
        /// Log that collects the tool's output for the three version reads; each read deletes it at
        /// Start and reads it back at Wait.
        /// </summary>
        private const string _readLogName = "QVersion.log";
        /// <summary>
        /// Log that collects the tool's output for the three updates, handled the same way as the
        /// read log.
        /// </summary>
        private const string _updateLogName = "QUpdate.log";
        /// <summary>
        /// Subfolder of "tools" that is at once the working directory, the tool location, the log
        /// location and the destination of copied images.
        /// </summary>
        private const string _toolFolder = "at32_1";

        /// <summary>
        /// Current step of the running loop, set by the entry methods and by each case, and set to
        /// Timeout from the timer callback thread.
        /// </summary>
        private ProcessState _processState;
        /// <summary>
        /// Latest tool process; CreateProcess replaces it and SafeDestroy disposes it.
        /// </summary>
        private Process _process = null;
        /// <summary>
        /// Keeps a state loop running; only the End and Timeout cases clear it.
        /// </summary>
        private bool _isStart;
        /// <summary>
        /// Timer created by TimerStart whose callback is TimeOutCount.
        /// </summary>
        private System.Threading.Timer _timerOut;
        /// <summary>
        /// Ticks counted since the last reset, compared against _timeOut.
        /// </summary>
        private int _seconds;

        /// <summary>
        /// Loop steps in run order: Start, CheckDevice, then ReadVersion or Update, Wait, Parsing,
        /// End. Timeout also ends a loop when the timer sets it.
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
        /// Run outcome; the public methods return it cast to int, so Success is 0, Fail 1, Timeout
        /// 2, DeviceNotFound 3 and ArgumnetsMismatch 4. Reordering the members changes those codes.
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
        /// Keys into Commands. ReadVersion serves all three version reads and Update serves all
        /// three updates.
        /// </summary>
        enum CmdList
        {
            ReadVersion,
            Update
        }

        /// <summary>
        /// Argument templates for the tool: {0} and {1} take the VID and PID text after a 0x
        /// prefix, and {2} takes the image path in quotes so spaces in it survive. For VID "1234"
        /// and PID "ABCD" the read template gives "-vid 0x1234 -pid 0xABCD -v".
        /// </summary>
        private static readonly Dictionary<CmdList, string> Commands = new Dictionary<CmdList, string>()
        {
            {CmdList.ReadVersion, "-vid 0x{0} -pid 0x{1} -v"},
            {CmdList.Update, "-vid 0x{0} -pid 0x{1} -i \"{2}\""},
        };

        #region  private 宣告

        /// <summary>
        /// "VID_&lt;vid&gt;&amp;PID_&lt;pid&gt;" text that CheckDevice looks for inside USB device
        /// instance IDs.
        /// </summary>
        private string _vidPid = "";
        private string _vid = "";
        private string _pid = "";
        
        /// <summary>
        /// Image file name from args[4]; it names both the source under "image" and the copy in the
        /// tool folder.
        /// </summary>
        private string _image = "";
        private string _layer = "";

        /// <summary>
        /// Pipe-separated patterns split by GetFiles; each update entry deletes every match in the
        /// tool folder before copying its image.
        /// </summary>
        private string _searchImageType = "*.bin|*.hex";
        /// <summary>
        /// Chip name from args[1]. It labels log lines, and for MST reads it also supplies the
        /// section marker the parser searches for.
        /// </summary>
        private string _chipName = "";
        /// <summary>
        /// Tool folder path, rebuilt from Environment.CurrentDirectory on each entry, so it follows
        /// whatever the process's current directory is at call time.
        /// </summary>
        private string _workingDirectory = "";
        private string _sourceImagePath = "";
        private string _destImagePath = "";
        private string _readLogPath = "";
        private string _updateLogPath = "";

        /// <summary>
        /// Result of the latest run. The loop cases write it and each public method returns it.
        /// </summary>
        private Status _status = Status.Fail;

        /// <summary>
        /// Seconds for the first, bounded wait in CreateProcess; multiplied by 1000 for
        /// WaitForExit.
        /// </summary>
        private int _processTimeOutSeconds = 1;//second


        /// <summary>
        /// Tick limit for TimeOutCount; with _interval at 1000 ms this is about 60 seconds.
        /// </summary>
        private int _timeOut = 60;
        /// <summary>
        /// Timer period passed to System.Threading.Timer.
        /// </summary>
        private int _interval = 1000; //TimerInterval(ms)
        #endregion

        #region  public

        /// <summary>
        /// Returns every file in SourceFolder that matches any of the '|'-separated patterns,
        /// including subfolders unless searchOption says otherwise. It runs one Directory.GetFiles
        /// per pattern and concatenates the results in pattern order, so a file matched by two
        /// patterns is listed twice. A missing folder makes Directory.GetFiles throw, and nothing
        /// here catches it.
        /// </summary>
        public string[] GetFiles(string SourceFolder, string Filter, System.IO.SearchOption searchOption = System.IO.SearchOption.AllDirectories)
        {
            List<string> alFiles = new List<string>();

            string[] MultipleFilters = Filter.Split('|');
            foreach (string filter in MultipleFilters)
            {
                alFiles.AddRange(Directory.GetFiles(SourceFolder, filter, searchOption));
            }
            return alFiles.ToArray();
        }


        /// <summary>
        /// Deletes and logs each path. An empty array does nothing. File.Delete does not throw for
        /// a path that is already gone, so a path listed twice is removed once and then skipped.
        /// </summary>
        private void DeleteAllFile(string[] file)
        {
            if (file.Length > 0)
            {
                foreach (var name in file)
                {
                    WriteLine(string.Format("Delete {0}", name));
                    File.Delete(name);
                }
            }
        }

        /// <summary>
        /// File.Copy without the overwrite flag throws if destPath already exists or the source
        /// file is missing. The update entries clear .bin and .hex files from the tool folder
        /// first, so an image of those types can be copied in again.
        /// </summary>
        private void CopyFiletoToolPath(string file, string destPath)
        {
            WriteLine(string.Format("Copy {0} to {1}", file, destPath));
            File.Copy(file, destPath);
        }

        
        /// <summary>
        /// Runs the tool from the working directory and returns its exit code, or -1 if anything
        /// throws. When isDataOutport is true, the standard output is read, stripped of NUL
        /// characters and appended to the read or update log, chosen by state. Callers treat only 0
        /// as success and then read the log written here.
        /// </summary>
        private int CreateProcess(ProcessState state, string toolName, string command, bool isDataOutport)
        {
            try
            {
                WriteLine(string.Format("Execute {0} {1}", toolName, command));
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

                // RedirectStandardOutput needs UseShellExecute off. FileName is an absolute path,
                // so the tool is found in the tool folder rather than on the search path.
                _process.StartInfo.UseShellExecute = false;
                _process.StartInfo.FileName = Path.Combine(_workingDirectory, toolName);
                _process.StartInfo.Arguments = command;
                _process.StartInfo.CreateNoWindow = false;
                _process.Start();
                // This wait returns after one second whether or not the tool has ended. ReadToEnd
                // below then blocks until the tool closes its output, so a longer run is still
                // captured in full.
                _process.WaitForExit(_processTimeOutSeconds * 1000);

                if (isDataOutport == true)
                {
                    String result = _process.StandardOutput.ReadToEnd();
                    // NUL characters are dropped before the text goes into the log that the
                    // parsers search.
                    if (result.Contains("\0"))
                    {
                        result = result.Replace("\0", "");
                    }

                    // The log is appended to, not overwritten. Each loop deletes it in Start, so
                    // it holds only the current run's output.
                    if (state == ProcessState.ReadVersion)
                    {
                        File.AppendAllText(_readLogPath, result);
                    }
                    else if (state == ProcessState.Update)
                    {
                        File.AppendAllText(_updateLogPath, result);
                    }
                }
                // The tool may close its output a moment before it ends; its exit code exists only
                // once it has ended.
                _process.WaitForExit();

            }
            catch (Exception e)
            {
                WriteLine(e.ToString());
                // The tool did not start or its output was not logged: no caller takes -1 as
                // success.
                return -1;
            }
            // Read after the unbounded wait. In every loop, 0 leads to Wait and any other value
            // leads to End with Fail.
            return _process.ExitCode;
        }

        /// <summary>
        /// Releases the process handle when there is one; Dispose does not end a running tool. The
        /// log line names _toolName whichever process is passed.
        /// </summary>
        private void SafeDestroy(Process process)
        {
            if (process != null)
            {
                WriteLine("Process {0} Destroy ", _toolName);
                process.Dispose();
            }
        }

        /// <summary>
        /// Fires TimeOutCount at once (due time 0) and then every _interval milliseconds on a
        /// thread-pool thread.
        /// </summary>
        private void TimerStart()
        {
            WriteLine("TimerStart Timeout={0}s", _timeOut);
            _timerOut = new System.Threading.Timer(TimeOutCount, null, 0, _interval);
        }

        /// <summary>
        /// Disposes the timer if one was created. The End and Timeout cases call it.
        /// </summary>
        private void TimerStop()
        {
            if (_timerOut != null)
            {
                _timerOut.Dispose();
            }
        }


        /// <summary>
        /// Counts ticks up to _timeOut, then switches the loop to Timeout on the next tick. With
        /// _timeOut 60 and ticks from 0 ms every 1000 ms, ticks 1 to 60 raise _seconds from 0 to
        /// 60, and tick 61 at about 60 s sets Timeout, resets the count and disposes the timer.
        /// _seconds is set back to 0 only here.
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
        /// Looks up a template. An absent key would leave cmd null, but every CmdList value has an
        /// entry in Commands.
        /// </summary>
        private string GetCommand(CmdList cmdType)
        {
            string cmd = "";
            Commands.TryGetValue(cmdType, out cmd);
            return cmd;
        }
        #endregion


        #region Version

        /// <summary>
        /// MCU version read. It needs exactly 4 args: args[0] is not read, args[1] is the chip
        /// name, args[2] the VID and args[3] the PID. It runs ReadMcuState on the calling thread
        /// and returns its Status as int. Any other count returns ArgumnetsMismatch without
        /// touching the device.
        /// </summary>
        public int ReadMcuVersionStart(string[] args)
        {
            if (args.Length == 4)
            {
                WriteLine("IspAT32F415NewProcess ReadMcuVersionStart Data Initialization");
                _isStart = true;
                _processState = ProcessState.Start;

                _chipName = args[1];
                _vid = args[2];
                _pid = args[3];

                // VID "1234" and PID "ABCD" give "VID_1234&PID_ABCD".
                _vidPid = string.Format("VID_{0}&PID_{1}", _vid, _pid);
                _workingDirectory = Path.Combine(Environment.CurrentDirectory, "tools", _toolFolder);
                // Joined with a backslash, the Windows path separator, into the same path the
                // other entries build with Path.Combine.
                _readLogPath = string.Format(@"{0}\{1}", _workingDirectory, _readLogName);
                // Blocks until the loop reaches End or Timeout.
                _status = ReadMcuState();

            }
            else
            {
                _status = Status.ArgumnetsMismatch;
            }

            return (int)_status;
        }

        /// <summary>
        /// Reads the controller version. It finds "Component Device 0:", then the next "Active
        /// image:", takes the text up to ")" as the image name, and returns the text after
        /// "&lt;name&gt; ver: " up to the end of the line. Returns Fail when "Component Device 0:",
        /// a label or a line end is absent.
        /// </summary>
        private Status ReadMcuResultParser(string result)
        {
            Status status = Status.Fail;
            String target = "Component Device 0:";
            String lineEnd = "\r\n";
            int indexStart;
            int indexEnd;
            String readResult;

            if (-1 != result.IndexOf(target))
            {
                indexStart = result.IndexOf(target);
                target = "Active image:";
                // If "Active image:" is missing, indexStart becomes -1 and the ")" search starts
                // at 0. The check below returns Fail on that -1.
                indexStart = result.IndexOf(target, indexStart + 1);
                indexEnd = result.IndexOf(")", indexStart + 1);
                if (-1 == indexStart || -1 == indexEnd)
                    return status;

                // For "Active image: FW1)" this takes " FW1" with its leading space, so the label
                // becomes " FW1 ver: ". A later line "... FW1 ver: 1.2.3\r\n" then yields "1.2.3"
                // after Trim.
                target = result.Substring(indexStart + target.Length, indexEnd - (indexStart + target.Length));
                target = string.Format("{0} ver: ", target);

                
                // The label is searched for after "Active image:", so an earlier line with the
                // same text is ignored.
                indexStart = result.IndexOf(target, indexStart + 1);
                indexEnd = result.IndexOf(lineEnd, indexStart + 1);
                if (-1 == indexStart || -1 == indexEnd)
                    return status;
                readResult = result.Substring(indexStart + target.Length, indexEnd - (indexStart + target.Length));
                readResult = readResult.Trim();
                WriteLine(result);
                WriteLine(string.Format("[{0}] Version={1}", _chipName, readResult));
                status = Status.Success;
            }

            return status;
        }

        /// <summary>
        /// MCU read loop. It spins with no delay; each pass runs one case, which sets the next
        /// state. It returns _status as set by CheckDevice, ReadVersion or Parsing.
        /// </summary>
        private Status ReadMcuState()
        {
            string output = "";
            while (_isStart)
            {
                switch (_processState)
                {
                    case ProcessState.Start:
                        WriteLine("ReadMcuState = {0}", ProcessState.Start);
                        // Removing the previous log keeps Wait from reading old output, because
                        // CreateProcess appends.
                        if (File.Exists(_readLogPath))
                        {
                            File.Delete(_readLogPath);
                        }

                        _processState = ProcessState.CheckDevice;

                        break;
                    case ProcessState.CheckDevice:
                        WriteLine("ReadMcuState = {0}", ProcessState.CheckDevice);

                        // The device counts as present if any connected device's instance ID
                        // contains _vidPid. Contains is case-sensitive, so VID and PID must match
                        // the letter case the IDs use.
                        if (USB.GetConnectedDevices().Exists(x => x.DeviceInstanceID.Contains(_vidPid)))
                        {
                            WriteLine("Device Found = {0}", _vidPid);
                            _processState = ProcessState.ReadVersion;
                        }
                        else
                        {
                            _processState = ProcessState.End;
                            _status = Status.DeviceNotFound;
                        }

                        break;
                    case ProcessState.ReadVersion:
                        WriteLine("ReadMcuState = {0}", ProcessState.ReadVersion);

                        // Only exit code 0 continues; -1 from a thrown exception and any nonzero
                        // tool code both give Fail.
                        if (CreateProcess(ProcessState.ReadVersion, _toolName, string.Format(GetCommand(CmdList.ReadVersion), _vid, _pid), true) == 0)
                        {
                            _processState = ProcessState.Wait;
                        }
                        else
                        {
                            _status = Status.Fail;
                            _processState = ProcessState.End;
                        }

                        break;
                    case ProcessState.Wait:
                        WriteLine("ReadMcuState = {0}", ProcessState.Wait);

                        // CreateProcess has already appended the output before it returns, so the
                        // log normally exists on the first pass; if not, this case repeats on
                        // every pass.
                        if (File.Exists(_readLogPath))
                        {
                            WriteLine("File.Exists {0}", _readLogPath);
                            output = File.ReadAllText(_readLogPath);
                            _processState = ProcessState.Parsing;
                        }

                        break;
                    case ProcessState.Parsing:
                        WriteLine("ReadMcuState = {0}", ProcessState.Parsing);
                        // Parsing decides the final status even after exit code 0: a log without
                        // the expected labels gives Fail.
                        _status = ReadMcuResultParser(output);
                        _processState = ProcessState.End;

                        break;
                    // Leaving the loop here and in Timeout also disposes the timer and the
                    // process.
                    case ProcessState.End:
                        WriteLine("ReadMcuState = {0}", ProcessState.End);
                        _isStart = false;
                        TimerStop();
                        SafeDestroy(_process);
                        break;

                    // Reached only when TimeOutCount sets it. _status keeps whatever the earlier
                    // steps left.
                    case ProcessState.Timeout:
                        WriteLine("ReadMcuState = {0}", ProcessState.Timeout);
                        _isStart = false;
                        TimerStop();
                        SafeDestroy(_process);
                        break;
                }
            }
            return _status;
        }
        #endregion

        #region Update

        /// <summary>
        /// Expects exactly 5 args: chip name, VID, PID and the image file name, which is looked up
        /// under "image" in the current directory. With any other count nothing runs and the method
        /// returns ArgumnetsMismatch.
        /// </summary>
        public int UpdateMcuStart(string[] args)
        {
            if (args.Length == 5)
            {
                WriteLine("IspAT32F415NewProcess UpdateMcuStart Data Initialization");
                _isStart = true;
                _processState = ProcessState.Start;

                _chipName = args[1];
                _vid = args[2];
                _pid = args[3];
                _image = args[4];

                _vidPid = string.Format("VID_{0}&PID_{1}", _vid, _pid);
                _workingDirectory = Path.Combine(Environment.CurrentDirectory, "tools", _toolFolder);
                _updateLogPath = Path.Combine(_workingDirectory, _updateLogName);

                // The image comes from "image" under the current directory and is copied next to
                // the tool under the same name.
                _sourceImagePath = Path.Combine(Environment.CurrentDirectory, "image", _image);
                _destImagePath = Path.Combine(Environment.CurrentDirectory, "tools", _toolFolder, _image);

                // Deletes old .bin and .hex files, including those in subfolders, before copying,
                // so the non-overwriting copy does not collide with a same-named older image.
                // Exceptions from these file calls are not caught here; they reach the caller
                // instead of a Status.
                DeleteAllFile(GetFiles(_workingDirectory, _searchImageType));
                CopyFiletoToolPath(_sourceImagePath, _destImagePath);

                // Runs the update loop on the calling thread; its Status is what this method
                // returns.
                _status = UpdateMcuState();

            }
            else
            {
                _status = Status.ArgumnetsMismatch;
            }


            return (int)_status;
        }

        /// <summary>
        /// Success only if "DMC_COMPLETE" appears anywhere in the update log. The loop reaches this
        /// parser only after the tool exited with 0.
        /// </summary>
        private Status UpdateMcuResultParser(string result)
        {
            Status status = Status.Fail;

            String target = "DMC_COMPLETE";
            int indexStart = result.IndexOf(target, 0);

            if (-1 != indexStart)
            {
                WriteLine(result);
                WriteLine(string.Format("[{0}] FW Update successful", _chipName));

                status = Status.Success;
            }

            return status;
        }


        /// <summary>
        /// MCU update loop with the same step order as the read loops, running the tool with the
        /// image path instead of "-v" and using the update log.
        /// </summary>
        private Status UpdateMcuState()
        {
            string output = "";
            while (_isStart)
            {
                switch (_processState)
                {
                    case ProcessState.Start:
                        WriteLine("UpdateMcuState = {0}", ProcessState.Start);
                        if (File.Exists(_updateLogPath))
                        {
                            File.Delete(_updateLogPath);
                        }

                        _processState = ProcessState.CheckDevice;

                        break;
                    case ProcessState.CheckDevice:
                        WriteLine("UpdateMcuState = {0}", ProcessState.CheckDevice);

                        if (USB.GetConnectedDevices().Exists(x => x.DeviceInstanceID.Contains(_vidPid)))
                        {
                            WriteLine("Device Found = {0}", _vidPid);
                            _processState = ProcessState.Update;
                        }
                        else
                        {
                            _processState = ProcessState.End;
                            _status = Status.DeviceNotFound;
                        }

                        break;
                    case ProcessState.Update:
                        WriteLine("UpdateMcuState = {0}", ProcessState.Update);

                        // Passes the full path of the copied image, which the template quotes.
                        if (CreateProcess(ProcessState.Update, _toolName, string.Format(GetCommand(CmdList.Update), _vid, _pid, _destImagePath), true) == 0)
                        {
                            _processState = ProcessState.Wait;
                            // Releases the handle right after a successful run; the End case
                            // disposes the same object again.
                            SafeDestroy(_process);
                        }
                        else
                        {
                            _status = Status.Fail;
                            _processState = ProcessState.End;
                        }

                        break;
                    case ProcessState.Wait:
                        WriteLine("UpdateMcuState = {0}", ProcessState.Wait);

                        // The log was written by CreateProcess before it returned, so this
                        // normally advances on the first pass.
                        if (File.Exists(_updateLogPath))
                        {
                            WriteLine("File.Exists {0}", _updateLogPath);
                            output = File.ReadAllText(_updateLogPath);
                            _processState = ProcessState.Parsing;
                        }

                        break;
                    case ProcessState.Parsing:
                        WriteLine("UpdateMcuState = {0}", ProcessState.Parsing);
                        _status = UpdateMcuResultParser(output);
                        _processState = ProcessState.End;

                        break;
                    case ProcessState.End:
                        WriteLine("UpdateMcuState = {0}", ProcessState.End);
                        _isStart = false;
                        TimerStop();
                        SafeDestroy(_process);
                        break;

                    case ProcessState.Timeout:
                        WriteLine("UpdateMcuState = {0}", ProcessState.Timeout);
                        _isStart = false;
                        TimerStop();
                        SafeDestroy(_process);
                        break;
                }
            }
            return _status;
        }
        #endregion

        #region PD Version

        /// <summary>
        /// PD version read with the same 4-arg layout as the MCU read. It builds the log path with
        /// Path.Combine and parses with ReadCCG4ResultParser.
        /// </summary>
        public int ReadPdVersionStart(string[] args)
        {
            if (args.Length == 4)
            {
                WriteLine("IspAT32F415NewProcess ReadPdVersionStart Data Initialization");
                _isStart = true;
                _processState = ProcessState.Start;

                _chipName = args[1];
                _vid = args[2];
                _pid = args[3];

                _vidPid = string.Format("VID_{0}&PID_{1}", _vid, _pid);
                _workingDirectory = Path.Combine(Environment.CurrentDirectory, "tools", _toolFolder);
                _readLogPath = Path.Combine(_workingDirectory, _readLogName);
                _status = ReadCCG4State();
            }
            else
            {
                _status = Status.ArgumnetsMismatch;
            }

            return (int)_status;
        }

        /// <summary>
        /// Finds "CCG4", then its "Active image:" name up to ")", and returns the text after the
        /// next "Application version      :" up to CRLF, else Fail. The label's run of spaces must
        /// match the tool's output exactly.
        /// </summary>
        private Status ReadCCG4ResultParser(string result)
        {
            Status status = Status.Fail;
            String target = "CCG4";
            String lineEnd = "\r\n";
            int indexStart;
            int indexEnd;
            String readResult;

           
            if (-1 != result.IndexOf(target))
            {
                indexStart = result.IndexOf(target);
                target = "Active image:";
                indexStart = result.IndexOf(target, indexStart + 1);
                indexEnd = result.IndexOf(")", indexStart + 1);
                if (-1 == indexStart || -1 == indexEnd)
                    return status;

                // Image name between "Active image:" and ")", used only to place the next search.
                target = result.Substring(indexStart + target.Length, indexEnd - (indexStart + target.Length));

                // The label search starts just after the image name's next occurrence past ")". If
                // the name does not recur, indexStart is -1 and that search starts at 0.
                indexStart = result.IndexOf(target, indexEnd + 1);

                target = "Application version      :";
                indexStart = result.IndexOf(target, indexStart + 1);
                // If the label is absent, indexStart is -1 and the CRLF search starts at 0; the
                // check below returns Fail.
                indexEnd = result.IndexOf(lineEnd, indexStart + 1);
                if (-1 == indexStart || -1 == indexEnd)
                    return status;
                readResult = result.Substring(indexStart + target.Length, indexEnd - (indexStart + target.Length));
                readResult = readResult.Trim();
                WriteLine(result);
                WriteLine(string.Format("[{0}] Version={1}", _chipName, readResult));
                status = Status.Success;
            }

            return status;
        }

        /// <summary>
        /// PD read loop with the same steps as ReadMcuState. After a successful run it also
        /// releases the process before Wait.
        /// </summary>
        private Status ReadCCG4State()
        {
            string output = "";
            while (_isStart)
            {
                switch (_processState)
                {
                    case ProcessState.Start:
                        WriteLine("ReadCCG4State = {0}", ProcessState.Start);
                        if (File.Exists(_readLogPath))
                        {
                            File.Delete(_readLogPath);
                        }

                        _processState = ProcessState.CheckDevice;

                        break;
                    case ProcessState.CheckDevice:
                        WriteLine("ReadCCG4State = {0}", ProcessState.CheckDevice);

                        if (USB.GetConnectedDevices().Exists(x => x.DeviceInstanceID.Contains(_vidPid)))
                        {
                            WriteLine("Device Found = {0}", _vidPid);
                            _processState = ProcessState.ReadVersion;
                        }
                        else
                        {
                            _processState = ProcessState.End;
                            _status = Status.DeviceNotFound;
                        }

                        break;
                    case ProcessState.ReadVersion:
                        WriteLine("ReadCCG4State = {0}", ProcessState.ReadVersion);

                        if (CreateProcess(ProcessState.ReadVersion, _toolName, string.Format(GetCommand(CmdList.ReadVersion), _vid, _pid), true) == 0)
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
                        WriteLine("ReadCCG4State = {0}", ProcessState.Wait);

                        // Unlike the MCU loop, this Wait case does not log the file check.
                        if (File.Exists(_readLogPath))
                        {
                            output = File.ReadAllText(_readLogPath);
                            _processState = ProcessState.Parsing;
                        }

                        break;
                    case ProcessState.Parsing:
                        WriteLine("ReadCCG4State = {0}", ProcessState.Parsing);
                        _status = ReadCCG4ResultParser(output);
                        _processState = ProcessState.End;

                        break;
                    case ProcessState.End:
                        WriteLine("ReadCCG4State = {0}", ProcessState.End);
                        _isStart = false;
                        TimerStop();
                        SafeDestroy(_process);
                        break;

                    case ProcessState.Timeout:
                        WriteLine("ReadCCG4State = {0}", ProcessState.Timeout);
                        _isStart = false;
                        TimerStop();
                        SafeDestroy(_process);
                        break;
                }
            }
            return _status;
        }
        #endregion

        #region PD Update

        /// <summary>
        /// PD update entry. It takes the same 5 args and does the same file preparation as
        /// UpdateMcuStart, then runs UpdateCCG4State.
        /// </summary>
        public int UpdatePdStart(string[] args)
        {
            if (args.Length == 5)
            {
                WriteLine("IspAT32F415NewProcess UpdatePdStart Data Initialization");
                _isStart = true;
                _processState = ProcessState.Start;

                _chipName = args[1];
                _vid = args[2];
                _pid = args[3];
                _image = args[4];

                _vidPid = string.Format("VID_{0}&PID_{1}", _vid, _pid);
                _workingDirectory = Path.Combine(Environment.CurrentDirectory, "tools", _toolFolder);
                _updateLogPath = Path.Combine(_workingDirectory, _updateLogName);

                _sourceImagePath = Path.Combine(Environment.CurrentDirectory, "image", _image);
                _destImagePath = Path.Combine(Environment.CurrentDirectory, "tools", _toolFolder, _image);

                // Deletes old .bin and .hex images in the tool folder, then copies the new one;
                // exceptions from either step reach the caller uncaught.
                DeleteAllFile(GetFiles(_workingDirectory, _searchImageType));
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
        /// Same success test as the MCU update: "DMC_COMPLETE" anywhere in the log.
        /// </summary>
        private Status UpdateCCG4ResultParser(string result)
        {
            Status status = Status.Fail;

            String target = "DMC_COMPLETE";
            int indexStart = result.IndexOf(target, 0);

            if (-1 != indexStart)
            {
                WriteLine(result);
                WriteLine(string.Format("[{0}] FW Update successful", _chipName));

                status = Status.Success;
            }

            return status;
        }


        /// <summary>
        /// PD update loop, step for step the same as UpdateMcuState.
        /// </summary>
        private Status UpdateCCG4State()
        {
            string output = "";
            while (_isStart)
            {
                switch (_processState)
                {
                    case ProcessState.Start:
                        WriteLine("UpdateCCG4State = {0}", ProcessState.Start);
                        if (File.Exists(_updateLogPath))
                        {
                            File.Delete(_updateLogPath);
                        }

                        _processState = ProcessState.CheckDevice;

                        break;
                    case ProcessState.CheckDevice:
                        WriteLine("UpdateCCG4State = {0}", ProcessState.CheckDevice);

                        if (USB.GetConnectedDevices().Exists(x => x.DeviceInstanceID.Contains(_vidPid)))
                        {
                            WriteLine("Device Found = {0}", _vidPid);
                            _processState = ProcessState.Update;
                        }
                        else
                        {
                            _processState = ProcessState.End;
                            _status = Status.DeviceNotFound;
                        }

                        break;
                    case ProcessState.Update:
                        WriteLine("UpdateCCG4State = {0}", ProcessState.Update);

                        // Exit code 0 moves on to reading the log; anything else ends with Fail.
                        if (CreateProcess(ProcessState.Update, _toolName, string.Format(GetCommand(CmdList.Update), _vid, _pid, _destImagePath), true) == 0)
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
                        WriteLine("UpdateCCG4State = {0}", ProcessState.Wait);

                        if (File.Exists(_updateLogPath))
                        {
                            WriteLine("File.Exists {0}", _updateLogPath);
                            output = File.ReadAllText(_updateLogPath);
                            _processState = ProcessState.Parsing;
                        }

                        break;
                    case ProcessState.Parsing:
                        WriteLine("UpdateCCG4State = {0}", ProcessState.Parsing);
                        _status = UpdateCCG4ResultParser(output);
                        _processState = ProcessState.End;

                        break;
                    case ProcessState.End:
                        WriteLine("UpdateCCG4State = {0}", ProcessState.End);
                        _isStart = false;
                        TimerStop();
                        SafeDestroy(_process);
                        break;

                    case ProcessState.Timeout:
                        WriteLine("UpdateCCG4State = {0}", ProcessState.Timeout);
                        _isStart = false;
                        TimerStop();
                        SafeDestroy(_process);
                        break;
                }
            }
            return _status;
        }
        #endregion

        #region MST Version

        /// <summary>
        /// MST version read with the same 4-arg layout. The chip name matters here because
        /// ReadMstResultParser derives its section marker from it.
        /// </summary>
        public int ReadMstVersionStart(string[] args)
        {
            if (args.Length == 4)
            {
                WriteLine("IspAT32F415NewProcess ReadMstVersionStart Data Initialization");
                _isStart = true;
                _processState = ProcessState.Start;

                _chipName = args[1];
                _vid = args[2];
                _pid = args[3];

                _vidPid = string.Format("VID_{0}&PID_{1}", _vid, _pid);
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
        /// Uses the part of the chip name before the first '_' as the section marker. For example,
        /// "MST_HUB" gives "MST". The method returns the text after the next "Application ver:" up
        /// to CRLF, else Fail. A chip name with no '_' is used whole.
        /// </summary>
        private Status ReadMstResultParser(string result)
        {
            Status status = Status.Fail;
            String target;
            String lineEnd = "\r\n";
            int indexStart;
            int indexEnd;
            String readResult;

            // An empty chip name gives an empty marker, which IndexOf finds at position 0, so the
            // label search then starts near the start of the text.
            target = _chipName.Split('_')[0];

            if (-1 != result.IndexOf(target))
            {
                indexStart = result.IndexOf(target);
                // No image-name step here: the first "Application ver:" after the marker is taken.
                target = "Application ver:";
                indexStart = result.IndexOf(target, indexStart + 1);

                indexEnd = result.IndexOf(lineEnd, indexStart + 1);
                if (-1 == indexStart || -1 == indexEnd)
                    return status;

                readResult = result.Substring(indexStart + target.Length, indexEnd - (indexStart + target.Length));
                readResult = readResult.Trim();
                WriteLine(result);
                WriteLine(string.Format("[{0}] Version={1}", _chipName, readResult));
                status = Status.Success;
            }

            return status;
        }

        /// <summary>
        /// MST read loop with the same steps as the other read loops; only the parser differs.
        /// </summary>
        private Status ReadMstState()
        {
            string output = "";
            while (_isStart)
            {
                switch (_processState)
                {
                    case ProcessState.Start:
                        WriteLine("ReadMstState = {0}", ProcessState.Start);
                        if (File.Exists(_readLogPath))
                        {
                            File.Delete(_readLogPath);
                        }

                        _processState = ProcessState.CheckDevice;

                        break;
                    case ProcessState.CheckDevice:
                        WriteLine("ReadMstState = {0}", ProcessState.CheckDevice);

                        if (USB.GetConnectedDevices().Exists(x => x.DeviceInstanceID.Contains(_vidPid)))
                        {
                            WriteLine("Device Found = {0}", _vidPid);
                            _processState = ProcessState.ReadVersion;
                        }
                        else
                        {
                            _processState = ProcessState.End;
                            _status = Status.DeviceNotFound;
                        }

                        break;
                    case ProcessState.ReadVersion:
                        WriteLine("ReadMstState = {0}", ProcessState.ReadVersion);

                        if (CreateProcess(ProcessState.ReadVersion, _toolName, string.Format(GetCommand(CmdList.ReadVersion), _vid, _pid), true) == 0)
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
                        WriteLine("ReadMstState = {0}", ProcessState.Wait);

                        // This Wait case reads the log without logging the file check.
                        if (File.Exists(_readLogPath))
                        {
                            output = File.ReadAllText(_readLogPath);
                            _processState = ProcessState.Parsing;
                        }

                        break;
                    case ProcessState.Parsing:
                        WriteLine("ReadMstState = {0}", ProcessState.Parsing);
                        _status = ReadMstResultParser(output);
                        _processState = ProcessState.End;

                        break;
                    case ProcessState.End:
                        WriteLine("ReadMstState = {0}", ProcessState.End);
                        _isStart = false;
                        TimerStop();
                        SafeDestroy(_process);
                        break;

                    case ProcessState.Timeout:
                        WriteLine("ReadMstState = {0}", ProcessState.Timeout);
                        _isStart = false;
                        TimerStop();
                        SafeDestroy(_process);
                        break;
                }
            }
            return _status;
        }
        #endregion

        #region MST Update

        /// <summary>
        /// MST update entry; the arguments, file preparation and uncaught file exceptions are the
        /// same as in UpdateMcuStart.
        /// </summary>
        public int UpdateMstStart(string[] args)
        {
            if (args.Length == 5)
            {
                WriteLine("IspAT32F415NewProcess UpdateMstStart Data Initialization");
                _isStart = true;
                _processState = ProcessState.Start;

                _chipName = args[1];
                _vid = args[2];
                _pid = args[3];
                _image = args[4];

                _vidPid = string.Format("VID_{0}&PID_{1}", _vid, _pid);
                _workingDirectory = Path.Combine(Environment.CurrentDirectory, "tools", _toolFolder);
                _updateLogPath = Path.Combine(_workingDirectory, _updateLogName);

                _sourceImagePath = Path.Combine(Environment.CurrentDirectory, "image", _image);
                _destImagePath = Path.Combine(Environment.CurrentDirectory, "tools", _toolFolder, _image);

                DeleteAllFile(GetFiles(_workingDirectory, _searchImageType));
                CopyFiletoToolPath(_sourceImagePath, _destImagePath);

                // Runs UpdateMstState on the calling thread.
                _status = UpdateMstState();

            }
            else
            {
                _status = Status.ArgumnetsMismatch;
            }


            return (int)_status;
        }

        /// <summary>
        /// Success only if "DMC_COMPLETE" appears in the update log; otherwise Fail.
        /// </summary>
        private Status UpdateMstResultParser(string result)
        {
            Status status = Status.Fail;

            String target = "DMC_COMPLETE";
            int indexStart = result.IndexOf(target, 0);

            if (-1 != indexStart)
            {
                WriteLine(result);
                WriteLine(string.Format("[{0}] FW Update successful", _chipName));

                status = Status.Success;
            }

            return status;
        }


        /// <summary>
        /// MST update loop, matching the other update loops step for step.
        /// </summary>
        private Status UpdateMstState()
        {
            string output = "";
            while (_isStart)
            {
                switch (_processState)
                {
                    case ProcessState.Start:
                        WriteLine("UpdateMstState = {0}", ProcessState.Start);
                        if (File.Exists(_updateLogPath))
                        {
                            File.Delete(_updateLogPath);
                        }

                        _processState = ProcessState.CheckDevice;

                        break;
                    case ProcessState.CheckDevice:
                        WriteLine("UpdateMstState = {0}", ProcessState.CheckDevice);

                        if (USB.GetConnectedDevices().Exists(x => x.DeviceInstanceID.Contains(_vidPid)))
                        {
                            WriteLine("Device Found = {0}", _vidPid);
                            _processState = ProcessState.Update;
                        }
                        else
                        {
                            _processState = ProcessState.End;
                            _status = Status.DeviceNotFound;
                        }

                        break;
                    case ProcessState.Update:
                        WriteLine("UpdateMstState = {0}", ProcessState.Update);

                        // Runs the tool on the copied image; only exit code 0 moves on to Wait.
                        if (CreateProcess(ProcessState.Update, _toolName, string.Format(GetCommand(CmdList.Update), _vid, _pid, _destImagePath), true) == 0)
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
                        WriteLine("UpdateMstState = {0}", ProcessState.Wait);

                        // Normally true on the first pass, because the log was appended before
                        // CreateProcess returned.
                        if (File.Exists(_updateLogPath))
                        {
                            WriteLine("File.Exists {0}", _updateLogPath);
                            output = File.ReadAllText(_updateLogPath);
                            _processState = ProcessState.Parsing;
                        }

                        break;
                    case ProcessState.Parsing:
                        WriteLine("UpdateMstState = {0}", ProcessState.Parsing);
                        _status = UpdateMstResultParser(output);
                        _processState = ProcessState.End;

                        break;
                    case ProcessState.End:
                        WriteLine("UpdateMstState = {0}", ProcessState.End);
                        _isStart = false;
                        TimerStop();
                        SafeDestroy(_process);
                        break;

                    // Timeout ends the loop the same way End does, leaving _status as the earlier
                    // steps set it.
                    case ProcessState.Timeout:
                        WriteLine("UpdateMstState = {0}", ProcessState.Timeout);
                        _isStart = false;
                        TimerStop();
                        SafeDestroy(_process);
                        break;
                }
            }
            return _status;
        }
        #endregion
    }
}
