/*
 * Reads the running firmware version of a USB device, or flashes a firmware image onto it, by
 * running an external tool from the "tools\cypress" folder under the current directory. Each
 * public start method checks its argument count, fills the shared path and ID fields, and then
 * runs a state loop on the calling thread. The loop deletes the old log, checks that a device with
 * the given VID and PID is connected, runs the tool with its output appended to a log, reads that
 * log back and searches it for fixed markers. The resulting Status is returned to the caller as an
 * int. A timer callback, when started, can also move the loop into its Timeout state from another
 * thread.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using USBLib;

namespace IspDMC
{
    /// <summary>
    /// Every run keeps its settings and progress in instance fields, so each start method
    /// overwrites what the previous call left behind. One instance can therefore run only one
    /// operation at a time.
    /// </summary>
    public class IspCyProcess
    {
        /// <summary>
        /// Launched by full path, built in CreateProcess from _workingDirectory and this name.
        /// </summary>
        private const string _toolName = "ezpd_dockupdatefw.exe";
        /// <summary>
        /// Log file in the tool folder that receives the version-read output. The read start
        /// methods build its full path.
        /// </summary>
        private const string _readLogName = "QVersion.log";
        /// <summary>
        /// Log file in the tool folder that receives the update output. The update start methods
        /// build its full path.
        /// </summary>
        private const string _updateLogName = "QUpdate.log";
        /// <summary>
        /// Subfolder of "tools" under the current directory. It is the tool's working directory and
        /// the place the image is copied to.
        /// </summary>
        private const string _toolFolder = "cypress";
        /// <summary>
        /// Keys into Commands. The entries for the two chips are separate, even though their texts
        /// match.
        /// </summary>
        private enum CmdList
        {
            ReadDmcVersion,
            ReadCCG4Version,
            UpdateDmc,
            UpdateCCG4
        }

        /// <summary>
        /// Templates for string.Format, with {0} as the VID, {1} as the PID and {2} as the image
        /// path. The path is quoted so that a path with spaces stays one argument. Both read
        /// entries have the same text, and so do both update entries.
        /// </summary>
        private static readonly Dictionary<CmdList, string> Commands = new Dictionary<CmdList, string>() {
            { CmdList.ReadDmcVersion,                "-vid {0} -pid {1} -v" },
            { CmdList.UpdateDmc,                     "-vid {0} -pid {1} -i \"{2}\" -l v" },
            { CmdList.ReadCCG4Version,               "-vid {0} -pid {1} -v" },
            { CmdList.UpdateCCG4,                    "-vid {0} -pid {1} -i \"{2}\" -l v" },
        };

        /// <summary>
        /// For vid "1234" and pid "5678" this becomes "VID_1234&amp;PID_5678". It is matched as a
        /// substring of each connected device's instance ID.
        /// </summary>
        private string _vidPid = "";
        /// <summary>
        /// Taken from args unchanged and used both in the device filter and in the tool's command
        /// line.
        /// </summary>
        private string _vid = "";
        private string _pid = "";
        /// <summary>
        /// Image file name from args[4]. It is looked up in the "image" folder and copied under the
        /// same name into the tool folder.
        /// </summary>
        private string _image = "";
        private string _layer = "";
        /// <summary>
        /// Before an update copies its image, every file in the tool folder matching this pattern
        /// is deleted.
        /// </summary>
        private string _searchImageType = "*.bin";
        private string _chipName = "";
        /// <summary>
        /// Set by each start method before any state loop runs, because CreateProcess and the log
        /// paths depend on it.
        /// </summary>
        private string _workingDirectory = "";
        private string _sourceImagePath = "";
        private string _destImagePath = "";
        /// <summary>
        /// Set only by the read start methods; the update start methods set _updateLogPath instead.
        /// </summary>
        private string _readLogPath = "";
        private string _updateLogPath = "";

        /// <summary>
        /// Stage of the loop run by each *State method. End and Timeout clear _isStart and stop the
        /// loop; every other handled stage moves on to a following stage or polls in place. Inside
        /// this class only TimeOutCount sets Timeout.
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
        /// These numeric values are the ints that the public start methods return.
        /// </summary>
        enum Status
        {
            Success = 0,
            Fail = 1,
            Timeout = 2,
            DeviceNotFound = 3,
            ArgumnetsMismatch = 4,

        }
        /// <summary>
        /// Holds Fail until a run sets it. The Timeout state does not change it, so a timed-out run
        /// returns whatever value it held at that moment.
        /// </summary>
        private Status _status = Status.Fail;
        private ProcessState _processState;
        /// <summary>
        /// Limit, in seconds, on the first wait in CreateProcess, which happens before standard
        /// output is read.
        /// </summary>
        private int _processTimeOutSeconds = 1;
        /// <summary>
        /// The most recent tool process. CreateProcess sets it to null when anything throws.
        /// </summary>
        private System.Diagnostics.Process _process;

        /// <summary>
        /// Timeout counted in timer ticks. With _interval at 1000 ms, 60 ticks make about 60
        /// seconds.
        /// </summary>
        private int _timeOut = 60;
        private int _interval = 1000;
        /// <summary>
        /// Loop condition for the *State methods. The start methods set it to true; the End and
        /// Timeout states set it to false.
        /// </summary>
        private bool _isStart;
        private Timer _timerOut;
        /// <summary>
        /// Ticks counted so far by TimeOutCount. It is reset to 0 only when a timeout fires.
        /// </summary>
        private int _seconds;



        /// <summary>
        /// Deletes each path given. Nothing here catches errors, so a failed delete throws out
        /// through the public start method.
        /// </summary>
        private void DeleteAllFile(string[] file)
        {
            if (file.Length > 0)
            {
                foreach (string f in file)
                {
                    DebugMessage.DebugMsg.WriteLine($"Delete All {f}");
                    File.Delete(f);
                }
            }
        }

        /// <summary>
        /// File.Copy without the overwrite flag throws if the destination already exists, which is
        /// why the start methods first delete the tool folder's *.bin files. A missing source image
        /// also throws out of the start method.
        /// </summary>
        private void CopyFiletoToolPath(string file, string destPath)
        {
            DebugMessage.DebugMsg.WriteLine($"Copy {file} to {destPath}");
            File.Copy(file, destPath);
        }

        /// <summary>
        /// Runs toolName from _workingDirectory with the given arguments and waits for it to end.
        /// When isDataOutport is set, it appends the tool's standard output, with NUL characters
        /// removed, to the read log for ReadVersion or the update log for Update; for other states
        /// the output is read and discarded. It returns the tool's exit code, or -1 if anything
        /// throws. Callers treat only 0 as success.
        /// </summary>
        int CreateProcess(ProcessState state, string toolName, string command, bool isDataOutport)
        {
            try
            {
                DebugMessage.DebugMsg.WriteLine("Execute {0} {1}", toolName, command);
                _process = new Process();
                // The tool resolves any relative path it opens against the tool folder, which is
                // where the image copy lies.
                _process.StartInfo.WorkingDirectory = _workingDirectory;
                // Standard output can be read back below only if it is redirected here.
                if (isDataOutport)
                {
                    _process.StartInfo.RedirectStandardOutput = true;
                }
                else
                {
                    _process.StartInfo.RedirectStandardOutput = false;
                }
                // RedirectStandardOutput requires UseShellExecute to be false.
                _process.StartInfo.UseShellExecute = false;
                _process.StartInfo.FileName = _workingDirectory + "\\" + toolName;
                _process.StartInfo.Arguments = command;
                _process.StartInfo.CreateNoWindow = false;
                _process.Start();

                // This wait is limited to _processTimeOutSeconds. If the tool is still running
                // afterwards, ReadToEnd below keeps blocking until the tool closes its output.
                _process.WaitForExit(_processTimeOutSeconds * 1000);
                if (isDataOutport)
                {
                    string result = _process.StandardOutput.ReadToEnd();
                    // Removes NUL characters so that the log holds plain text for the parsers'
                    // searches.
                    if (result.Contains("\0"))
                    {
                        result = result.Replace("\0", "");
                    }

                    // AppendAllText creates the log if it is missing. Because each state loop
                    // deletes its log first, the file then holds only this run's output, and its
                    // existence is the signal the Wait state polls for.
                    if (state == ProcessState.ReadVersion)
                    {
                        File.AppendAllText(_readLogPath, result);
                    }

                    else if (state == ProcessState.Update)
                    {
                        File.AppendAllText(_updateLogPath, result);
                    }

                }
                // The tool may close its output a moment before it ends; its exit code exists
                // only once it has ended.
                _process.WaitForExit();

            }
            catch (Exception ex)
            {
                DebugMessage.DebugMsg.WriteLine(ex.ToString());
                // The tool did not start or its output was not logged: a failure to every caller,
                // and no process for SafeDestroy to ask about.
                _process = null;
                return -1;
            }

            // Reached only after the unbounded wait above, so ExitCode is available.
            return _process.ExitCode;
        }

        /// <summary>
        /// Disposes the process object only while the tool is still running; null and finished
        /// processes are left alone. Dispose frees the handle and does not stop the tool.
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
        /// Creates a thread-pool timer that calls TimeOutCount immediately and then every _interval
        /// milliseconds.
        /// </summary>
        void TimerStart()
        {
            DebugMessage.DebugMsg.WriteLine("TimerStart Timeout={0}s", _timeOut);
            _timerOut = new System.Threading.Timer(TimeOutCount, null, 0, _interval);
        }

        /// <summary>
        /// Disposing stops further ticks. The field keeps the disposed timer, and a repeated
        /// Dispose on a Timer does nothing.
        /// </summary>
        void TimerStop()
        {
            if (_timerOut != null)
            {
                _timerOut.Dispose();
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread once per tick. It counts ticks up to _timeOut and, on the
        /// following tick, sets _processState to Timeout, resets the count and disposes its own
        /// timer. With _timeOut at 60 and the first tick at 0 ms, the ticks at 0 through 59 s bring
        /// the count to 60, and the tick at 60 s sets Timeout. The running loop picks that state up
        /// on its next pass.
        /// </summary>
        void TimeOutCount(object o)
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
        /// Every CmdList value has an entry, so the lookup always finds a template. TryGetValue
        /// would otherwise leave cmd as null.
        /// </summary>
        private string GetCommand(CmdList cmdType)
        {
            string cmd = "";
            Commands.TryGetValue(cmdType, out cmd);
            return cmd;
        }

        /// <summary>
        /// Expects exactly four args: args[1] is the chip name used in log text, args[2] is the VID
        /// and args[3] is the PID; args[0] is not read. The whole read runs before this returns.
        /// For example, it returns 3 when no matching device is connected and 4 for any other
        /// argument count.
        /// </summary>
        public int ReadDmcVersionStart(string[] args)
        {

            if (args.Length == 4)
            {
                DebugMessage.DebugMsg.WriteLine("IspCyProcess ReadDmcVersionStart Data Initialization");
                _isStart = true;
                _processState = ProcessState.Start;
                _chipName = args[1];
                _vid = args[2];
                _pid = args[3];
                // Builds the filter in the same form as the instance IDs, e.g.
                // "VID_1234&PID_5678".
                _vidPid = string.Format("VID_{0}&PID_{1}", _vid, _pid);
                _workingDirectory = Environment.CurrentDirectory + "\\tools\\" + _toolFolder;
                _readLogPath = string.Format("{0}\\{1}", _workingDirectory, _readLogName);
                // Blocks until the state loop reaches End or Timeout.
                _status = ReadDmcState();

            }
            else
            {
                _status = Status.ArgumnetsMismatch;
            }

            return (int)_status;
        }

        /// <summary>
        /// Reports the version of the image the chip is running. It finds "DMC", then the "Current
        /// image" line after it, and takes that line's value, for example "FW2". It then finds the
        /// next occurrence of that value after the line and reads the "Application Version" line
        /// that follows it. Returns Fail when "DMC", either label or the end of its line is absent.
        /// </summary>
        private Status ReadDmcResultParser(string result)
        {

            Status ret = Status.Fail;
            string tagDev = "DMC";
            string lineEnd = "\r\n";
            // "DMC" anchors the search so that the labels found next belong to the part of the
            // output after it. Output without "DMC" gives Fail.
            if (-1 != result.IndexOf(tagDev, 0))
            {
                int index = result.IndexOf(tagDev, 0);

                tagDev = "Current image                 : ";
                // Searches from just after "DMC", so an earlier "Current image" line is skipped.
                index = result.IndexOf(tagDev, index + 1);

                // The end of the label's line bounds the value read next.
                int lineEndIndex = result.IndexOf(lineEnd, index + 1);
                if (-1 == index || -1 == lineEndIndex)
                    return ret;
                // The value runs from the end of the label up to the CRLF. For a label of length L
                // at index i and a CRLF at e, Substring(i + L, e - (i + L)) returns the e - i - L
                // characters between them, for example "FW2".
                tagDev = result.Substring(index + tagDev.Length, lineEndIndex - (index + tagDev.Length));

                // Moves to the next occurrence of that value after its line. This way the
                // "Application Version" read below is the one following that image's name, not one
                // from another image.
                index = result.IndexOf(tagDev, lineEndIndex + 1);

                tagDev = "Application Version   : ";
                // tagDev now holds the version label, so tagDev.Length below is that label's
                // length.
                index = result.IndexOf(tagDev, index + 1);

                lineEndIndex = result.IndexOf(lineEnd, index + 1);
                if (-1 == index || -1 == lineEndIndex)
                    return ret;
                // Same substring rule as above: the text between the version label and its CRLF,
                // with surrounding spaces trimmed.
                string ver = result.Substring(index + tagDev.Length, lineEndIndex - (index + tagDev.Length));
                ver = ver.Trim();
                // The version goes only to the debug log; the caller receives just the Status.
                DebugMessage.DebugMsg.WriteLine(result);
                DebugMessage.DebugMsg.WriteLine($"[{_chipName}] Version={ver}");
                ret = Status.Success;
            }

            return ret;
        }

        /// <summary>
        /// Runs one state per pass of the loop, with no pause between passes. Normally the path is
        /// Start, CheckDevice, ReadVersion, Wait, Parsing, End; a missing device or a failing tool
        /// jumps straight to End. The Wait state repeats until the log exists. The method returns
        /// the _status set along the way.
        /// </summary>
        Status ReadDmcState()
        {
            string result = "";
            while (_isStart)
            {
                switch (_processState)
                {
                    case ProcessState.Start:
                        DebugMessage.DebugMsg.WriteLine("ReadDmcState = {0}", ProcessState.Start);
                        // The old log must go: CreateProcess appends to it, and Wait treats the
                        // file's mere existence as completion, so a stale log would be parsed as
                        // this run's result.
                        if (File.Exists(_readLogPath))
                        {
                            File.Delete(_readLogPath);
                        }
                        _processState = ProcessState.CheckDevice;
                        break;

                    case ProcessState.CheckDevice:
                        DebugMessage.DebugMsg.WriteLine("ReadDmcState = {0}", ProcessState.CheckDevice);
                        // Any connected device whose instance ID contains the VID and PID
                        // substring counts as found.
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

                    case ProcessState.ReadVersion:
                        DebugMessage.DebugMsg.WriteLine("ReadDmcState = {0}", ProcessState.ReadVersion);
                        // Only exit code 0 continues. An exception (-1) or any other exit code
                        // ends the run with Fail.
                        if (CreateProcess(ProcessState.ReadVersion, _toolName, string.Format(GetCommand(CmdList.ReadDmcVersion), _vid, _pid), true) == 0)
                        {
                            _processState = ProcessState.Wait;
                            // CreateProcess returns only after the tool has ended, so the log is
                            // already written when Wait checks for it.
                            SafeDestroy(_process);
                        }
                        else
                        {
                            _status = Status.Fail;
                            _processState = ProcessState.End;
                        }
                        break;

                    case ProcessState.Wait:
                        DebugMessage.DebugMsg.WriteLine("ReadDmcState = {0}", ProcessState.Wait);
                        // Until the log exists the state stays Wait, and the loop checks again on
                        // its next pass.
                        if (File.Exists(_readLogPath))
                        {
                            DebugMessage.DebugMsg.WriteLine("File.Exists {0}", _readLogPath);
                            result = File.ReadAllText(_readLogPath);
                            _processState = ProcessState.Parsing;
                        }
                        break;

                    case ProcessState.Parsing:
                        DebugMessage.DebugMsg.WriteLine("ReadDmcState = {0}", ProcessState.Parsing);
                        // The parser's result becomes the status returned by the start method.
                        _status = ReadDmcResultParser(result);
                        _processState = ProcessState.End;
                        break;

                    case ProcessState.End:
                        DebugMessage.DebugMsg.WriteLine("ReadDmcState = {0}", ProcessState.End);
                        _isStart = false;
                        // Stops the timeout timer, if one was started, and releases the process on
                        // a normal finish.
                        TimerStop();
                        SafeDestroy(_process);
                        break;

                    case ProcessState.Timeout:
                        // Stops the loop without touching _status.
                        DebugMessage.DebugMsg.WriteLine("ReadDmcState = {0}", ProcessState.Timeout);
                        _isStart = false;
                        TimerStop();
                        SafeDestroy(_process);
                        break;
                }
            }

            return _status;
        }
        /// <summary>
        /// Same arguments as the read methods, plus args[4], the image file name, taken from the
        /// "image" folder next to the current directory. Any other count returns
        /// ArgumnetsMismatch.
        /// </summary>
        public int UpdateDmcStart(string[] args)
        {
            if (args.Length == 5)
            {
                DebugMessage.DebugMsg.WriteLine("IspCyProcess UpdateDmcStart Data Initialization");
                _isStart = true;
                _processState = ProcessState.Start;
                _chipName = args[1];
                _vid = args[2];
                _pid = args[3];
                _image = args[4];
                _vidPid = string.Format("VID_{0}&PID_{1}", _vid, _pid);
                _workingDirectory = Environment.CurrentDirectory + "\\tools\\" + _toolFolder;
                _updateLogPath = string.Format("{0}\\{1}", _workingDirectory, _updateLogName);
                // For an image named "fw.bin", the source is .\image\fw.bin and the destination is
                // .\tools\cypress\fw.bin.
                _sourceImagePath = Environment.CurrentDirectory + "\\image\\" + _image;
                _destImagePath = Environment.CurrentDirectory + "\\tools\\" + _toolFolder + "\\" + _image;
                // Directory.GetFiles throws if the tool folder does not exist, and the exception
                // escapes this method.
                DeleteAllFile(Directory.GetFiles(_workingDirectory, _searchImageType));
                CopyFiletoToolPath(_sourceImagePath, _destImagePath);
                // Blocks until the update loop reaches End or Timeout.
                _status = UpdateDmcState();
            }
            else
            {
                _status = Status.ArgumnetsMismatch;
            }
            return (int)_status;
        }

        /// <summary>
        /// Returns Success only if "Starting FW upgrading" appears and, somewhere after it, the
        /// exact completion line with a tab before the colon. Any other status text, or a
        /// completion line printed only before the start marker, gives Fail. On success it writes a
        /// message to the console as well as to the debug log.
        /// </summary>
        private Status UpdateDmcResultParser(string result)
        {
            Status ret = Status.Fail;
            string tagDev = "Starting FW upgrading";

            if (-1 != result.IndexOf(tagDev, 0))
            {
                int index = result.IndexOf(tagDev, 0);

                tagDev = "Current FW update status\t: Complete (0x3)";
                index = result.IndexOf(tagDev, index + 1);

                if (-1 != index)
                {
                    DebugMessage.DebugMsg.WriteLine(result);
                    DebugMessage.DebugMsg.WriteLine($"[{_chipName}] FW Update successful");
                    Console.WriteLine($"[{_chipName}] FW Update successful");
                    ret = Status.Success;
                }
            }
            return ret;
        }
        /// <summary>
        /// Same loop as ReadDmcState, but the tool state is Update, the log is the update log, and
        /// parsing checks for a completed upgrade.
        /// </summary>
        Status UpdateDmcState()
        {
            string result = "";
            while (_isStart)
            {
                switch (_processState)
                {
                    case ProcessState.Start:
                        DebugMessage.DebugMsg.WriteLine("UpdateDmcState = {0}", ProcessState.Start);
                        // Removes the previous update log; otherwise Wait would find it at once
                        // and it would be parsed as this run's output.
                        if (File.Exists(_updateLogPath))
                        {
                            File.Delete(_updateLogPath);
                        }
                        _processState = ProcessState.CheckDevice;
                        break;

                    case ProcessState.CheckDevice:
                        DebugMessage.DebugMsg.WriteLine("UpdateDmcState = {0}", ProcessState.CheckDevice);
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

                    case ProcessState.Update:
                        DebugMessage.DebugMsg.WriteLine("UpdateDmcState = {0}", ProcessState.Update);
                        // {2} receives the full path of the image copy inside the tool folder.
                        if (CreateProcess(ProcessState.Update, _toolName, string.Format(GetCommand(CmdList.UpdateDmc), _vid, _pid, _destImagePath), true) == 0)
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
                        DebugMessage.DebugMsg.WriteLine("UpdateDmcState = {0}", ProcessState.Wait);
                        // Polls in place until the update log exists.
                        if (File.Exists(_updateLogPath))
                        {
                            DebugMessage.DebugMsg.WriteLine("File.Exists {0}", _updateLogPath);
                            result = File.ReadAllText(_updateLogPath);
                            _processState = ProcessState.Parsing;
                        }
                        break;

                    case ProcessState.Parsing:
                        DebugMessage.DebugMsg.WriteLine("UpdateDmcState = {0}", ProcessState.Parsing);
                        // A Fail here means the log lacked the start marker or the completion
                        // line.
                        _status = UpdateDmcResultParser(result);
                        _processState = ProcessState.End;
                        break;

                    case ProcessState.End:
                        DebugMessage.DebugMsg.WriteLine("UpdateDmcState = {0}", ProcessState.End);
                        _isStart = false;
                        TimerStop();
                        SafeDestroy(_process);
                        break;

                    case ProcessState.Timeout:
                        DebugMessage.DebugMsg.WriteLine("UpdateDmcState = {0}", ProcessState.Timeout);
                        _isStart = false;
                        TimerStop();
                        SafeDestroy(_process);
                        break;
                }
            }
            return _status;
        }
        /// <summary>
        /// Same four-argument form and result codes as ReadDmcVersionStart. It writes to the same
        /// read log file.
        /// </summary>
        public int ReadCCG4VersionStart(string[] args)
        {
            if (args.Length == 4)
            {
                DebugMessage.DebugMsg.WriteLine("IspCyProcess ReadCCG4VersionStart Data Initialization");
                _isStart = true;
                _processState = ProcessState.Start;
                _chipName = args[1];
                _vid = args[2];
                _pid = args[3];
                _vidPid = string.Format("VID_{0}&PID_{1}", _vid, _pid);
                _workingDirectory = Environment.CurrentDirectory + "\\tools\\" + _toolFolder;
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
        /// Same search as ReadDmcResultParser, anchored on "CCG4" instead of "DMC". It takes the
        /// value of the "Current image" line, finds that value again after the line, and reads the
        /// "Application Version" line that follows. Fail when the anchor, either label or the end
        /// of its line is absent.
        /// </summary>
        private Status ReadCCG4ResultParser(string result)
        {
            Status ret = Status.Fail;
            string tagDev = "CCG4";
            string lineEnd = "\r\n";
            if (-1 != result.IndexOf(tagDev, 0))
            {
                int index = result.IndexOf(tagDev, 0);

                tagDev = "Current image                 : ";
                index = result.IndexOf(tagDev, index + 1);

                // Finds the end of the "Current image" line; its value lies between the label and
                // this CRLF.
                int lineEndIndex = result.IndexOf(lineEnd, index + 1);
                if (-1 == index || -1 == lineEndIndex)
                    return ret;
                tagDev = result.Substring(index + tagDev.Length, lineEndIndex - (index + tagDev.Length));

                // Skips to the value's next occurrence so that the version read belongs to that
                // image.
                index = result.IndexOf(tagDev, lineEndIndex + 1);

                tagDev = "Application Version   : ";
                index = result.IndexOf(tagDev, index + 1);

                lineEndIndex = result.IndexOf(lineEnd, index + 1);
                if (-1 == index || -1 == lineEndIndex)
                    return ret;
                // The version text between the label and its CRLF, trimmed. It is only logged.
                string ver = result.Substring(index + tagDev.Length, lineEndIndex - (index + tagDev.Length));
                ver = ver.Trim();
                DebugMessage.DebugMsg.WriteLine(result);
                DebugMessage.DebugMsg.WriteLine($"[{_chipName}] Version={ver}");
                ret = Status.Success;
            }
            return ret;
        }
        /// <summary>
        /// Same state flow as ReadDmcState, using the ReadCCG4Version template and
        /// ReadCCG4ResultParser.
        /// </summary>
        Status ReadCCG4State()
        {
            string result = "";
            while (_isStart)
            {
                switch (_processState)
                {
                    case ProcessState.Start:
                        DebugMessage.DebugMsg.WriteLine("ReadCCG4State = {0}", ProcessState.Start);
                        if (File.Exists(_readLogPath))
                        {
                            File.Delete(_readLogPath);
                        }
                        _processState = ProcessState.CheckDevice;
                        break;

                    case ProcessState.CheckDevice:
                        DebugMessage.DebugMsg.WriteLine("ReadCCG4State = {0}", ProcessState.CheckDevice);
                        // Matches the device by VID and PID substring, as in the other loops.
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

                    case ProcessState.ReadVersion:
                        DebugMessage.DebugMsg.WriteLine("ReadCCG4State = {0}", ProcessState.ReadVersion);
                        // Only exit code 0 moves on to Wait; anything else ends the run with Fail.
                        if (CreateProcess(ProcessState.ReadVersion, _toolName, string.Format(GetCommand(CmdList.ReadCCG4Version), _vid, _pid), true) == 0)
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
                        DebugMessage.DebugMsg.WriteLine("ReadCCG4State = {0}", ProcessState.Wait);
                        // Polls in place until the read log exists.
                        if (File.Exists(_readLogPath))
                        {
                            DebugMessage.DebugMsg.WriteLine("File.Exists {0}", _readLogPath);
                            result = File.ReadAllText(_readLogPath);
                            _processState = ProcessState.Parsing;
                        }
                        break;

                    case ProcessState.Parsing:
                        DebugMessage.DebugMsg.WriteLine("ReadCCG4State = {0}", ProcessState.Parsing);
                        _status = ReadCCG4ResultParser(result);
                        _processState = ProcessState.End;
                        break;

                    case ProcessState.End:
                        DebugMessage.DebugMsg.WriteLine("ReadCCG4State = {0}", ProcessState.End);
                        _isStart = false;
                        TimerStop();
                        SafeDestroy(_process);
                        break;

                    case ProcessState.Timeout:
                        DebugMessage.DebugMsg.WriteLine("ReadCCG4State = {0}", ProcessState.Timeout);
                        _isStart = false;
                        TimerStop();
                        SafeDestroy(_process);
                        break;
                }
            }

            return _status;
        }

        /// <summary>
        /// Same five arguments and the same image preparation as UpdateDmcStart; it then runs
        /// UpdateCCG4State.
        /// </summary>
        public int UpdatePdStart(string[] args)
        {
            if (args.Length == 5)
            {
                DebugMessage.DebugMsg.WriteLine("IspCyProcess UpdatePdStart Data Initialization");
                _isStart = true;
                _processState = ProcessState.Start;
                _chipName = args[1];
                _vid = args[2];
                _pid = args[3];
                _image = args[4];
                _vidPid = string.Format("VID_{0}&PID_{1}", _vid, _pid);
                _workingDirectory = Environment.CurrentDirectory + "\\tools\\" + _toolFolder;
                _updateLogPath = string.Format("{0}\\{1}", _workingDirectory, _updateLogName);
                _sourceImagePath = Environment.CurrentDirectory + "\\image\\" + _image;
                _destImagePath = Environment.CurrentDirectory + "\\tools\\" + _toolFolder + "\\" + _image;
                // Clears the tool folder's *.bin files so that the copy below does not collide
                // with an existing file.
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
        /// Same check as UpdateDmcResultParser: the start marker must come first, followed later by
        /// the exact completion line.
        /// </summary>
        private Status UpdateCCG4ResultParser(string result)
        {
            Status ret = Status.Fail;
            string tagDev = "Starting FW upgrading";

            if (-1 != result.IndexOf(tagDev, 0))
            {
                int index = result.IndexOf(tagDev, 0);

                tagDev = "Current FW update status\t: Complete (0x3)";
                index = result.IndexOf(tagDev, index + 1);

                if (-1 != index)
                {
                    DebugMessage.DebugMsg.WriteLine(result);
                    DebugMessage.DebugMsg.WriteLine($"[{_chipName}] FW Update successful");
                    Console.WriteLine($"[{_chipName}] FW Update successful");
                    ret = Status.Success;
                }
            }

            return ret;
        }
        /// <summary>
        /// Same state flow as UpdateDmcState, using the UpdateCCG4 template and
        /// UpdateCCG4ResultParser.
        /// </summary>
        Status UpdateCCG4State()
        {
            string result = "";
            while (_isStart)
            {
                switch (_processState)
                {
                    case ProcessState.Start:
                        DebugMessage.DebugMsg.WriteLine("UpdateCCG4State = {0}", ProcessState.Start);
                        // Removes the previous update log so that Wait waits for this run's
                        // output.
                        if (File.Exists(_updateLogPath))
                        {
                            File.Delete(_updateLogPath);
                        }
                        _processState = ProcessState.CheckDevice;
                        break;

                    case ProcessState.CheckDevice:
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

                    case ProcessState.Update:
                        DebugMessage.DebugMsg.WriteLine("UpdateCCG4State = {0}", ProcessState.Update);
                        // {2} here is the bare file name, not the full path. The tool runs with
                        // the tool folder as its working directory, which is where the image was
                        // copied.
                        if (CreateProcess(ProcessState.Update, _toolName, string.Format(GetCommand(CmdList.UpdateCCG4), _vid, _pid, _image), true) == 0)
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
                        DebugMessage.DebugMsg.WriteLine("UpdateCCG4State = {0}", ProcessState.Wait);
                        // Polls in place until the update log exists.
                        if (File.Exists(_updateLogPath))
                        {
                            DebugMessage.DebugMsg.WriteLine("File.Exists {0}", _updateLogPath);
                            result = File.ReadAllText(_updateLogPath);
                            _processState = ProcessState.Parsing;
                        }
                        break;

                    case ProcessState.Parsing:
                        DebugMessage.DebugMsg.WriteLine("UpdateCCG4State = {0}", ProcessState.Parsing);
                        // The parser's result becomes the value that UpdatePdStart returns.
                        _status = UpdateCCG4ResultParser(result);
                        _processState = ProcessState.End;
                        break;

                    case ProcessState.End:
                        DebugMessage.DebugMsg.WriteLine("UpdateCCG4State = {0}", ProcessState.End);
                        _isStart = false;
                        TimerStop();
                        SafeDestroy(_process);
                        break;

                    case ProcessState.Timeout:
                        DebugMessage.DebugMsg.WriteLine("UpdateCCG4State = {0}", ProcessState.Timeout);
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
