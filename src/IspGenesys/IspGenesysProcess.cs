/*
 * Runs firmware version reads and updates for a USB hub and its PD controller by driving a
 * command-line tool kept under tools\genesys in the current directory. Each public Start method
 * checks its argument count, fills the shared path and ID fields, and then runs a matching state
 * loop that steps through _processState until End or Timeout. The hub-update, PD-read and
 * PD-update loops call CreateProcess for each tool step, which appends the tool's output to a log
 * file. The loop then reads that log back, and a parser looks for a marker string to decide the
 * Status. The hub-version read uses only the USB hub list and runs no tool. Every Start call
 * overwrites the same fields, so two operations on one instance must not overlap.
 */
using DebugMessage;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using USBLib;

namespace IspGenesys
{
    /// <summary>
    /// Each Start method returns the int value of a Status, so 0 means Success, while the state
    /// loops return the Status itself. The fields below carry data between the Start method, its
    /// state loop, CreateProcess and the parsers instead of being passed as arguments.
    /// </summary>
    public class IspGenesysProcess
    {
        /// <summary>
        /// Built as VID_{vid}&amp;PID_{pid} from args[2] and args[3]; for example, vid 1234 and pid
        /// ABCD give VID_1234&amp;PID_ABCD. Device checks match it as a substring of each hub's
        /// instance ID.
        /// </summary>
        private string _vidPid = "";
        private string _vid = "";
        private string _pid = "";
        private string _image = "";
        /// <summary>
        /// Hub layer number used by the hub update command and by UpdateHubResultParser. It is set
        /// from args[4] with every T removed, so T1 becomes 1.
        /// </summary>
        private string _layer = "";
        // Genesys Hub Setting
        private const string _toolName = "GLHubUpdateToolCli.exe";
        /// <summary>
        /// Both logs are created in the tool folder. Read runs collect tool output in QVersion.log
        /// and update runs collect it in QUpdate.log, as chosen by the state passed to
        /// CreateProcess.
        /// </summary>
        private const string _readLogName = "QVersion.log";
        private const string _updateLogName = "QUpdate.log";
        private const string _toolFolder = "genesys";
        /// <summary>
        /// Pattern of the files removed from the tool folder before an image is copied in.
        /// </summary>
        private string _searchImageType = "*.bin";

        // CMD List
        private static readonly Dictionary<CmdList, string> Commands = new Dictionary<CmdList, string>()
        {
            {CmdList.InstallDriver, "/di" },
            {CmdList.UninstallDriver, "/du" },
            {CmdList.EnableSuspend, "/d" },
            {CmdList.DisableSuspend, "/e" },
            {CmdList.ReadTiPdVersion, "/va" },
            {CmdList.UpdateHub, "\"/mu={0}&hub={1}\"" },
            {CmdList.UpdatePd, "\"/mu=1&pd={0}\"" }
        };

        /// <summary>
        /// Keys for the Commands table. Every member has an entry there, so GetCommand finds a
        /// string for each one.
        /// </summary>
        private enum CmdList
        {
            InstallDriver,
            UninstallDriver,
            EnableSuspend,
            DisableSuspend,
            ReadTiPdVersion,
            /// <summary>
            /// The UpdateHub string takes the layer as {0} and the image name as {1}; for example,
            /// layer 1 and image a.bin give "/mu=1&amp;hub=a.bin" with the quotes kept, so the
            /// whole switch reaches the tool as one argument.
            /// </summary>
            UpdateHub,
            /// <summary>
            /// UpdatePd fixes /mu to 1 and fills only the image name into {0}.
            /// </summary>
            UpdatePd
        }

        /// <summary>
        /// Besides naming the states of the loops, the value passed to CreateProcess picks the log
        /// file: ReadVersion writes to the read log, Update writes to the update log, and any other
        /// value leaves the output unlogged.
        /// </summary>
        public enum ProcessState
        {
            None,
            Start,
            CheckToolExist,
            InstallDriver,
            CheckDevice,
            ReadVersion,
            EnableSuspend,
            DisableSuspend,
            Update,
            Wait,
            Parsing,
            UninstallDriver,
            /// <summary>
            /// Timeout is set only from TimeOutCount on the timer thread; the loops then stop at
            /// their Timeout case.
            /// </summary>
            Timeout,
            End
        }

      
        /// <summary>
        /// Start methods return these as int in declaration order: Success 0, Fail 1, Timeout 2,
        /// DeviceNotFound 3, ArgumnetsMismatch 4.
        /// </summary>
        public enum Status
        {
            Success,
            Fail,
            Timeout,
            DeviceNotFound,
            ArgumnetsMismatch
        }

        private string _chipName = "";
        /// <summary>
        /// Read by the loops and also written by TimeOutCount on a timer thread, which is how a run
        /// is moved to Timeout.
        /// </summary>
        private ProcessState _processState;
        private string _workingDirectory = "";
        private string _sourceImagePath = "";
        private string _destImagePath = "";
        private string _readLogPath = "";
        private string _updateLogPath = "";
        /// <summary>
        /// Initially Fail. The loops assign it only on certain steps, so until one of them does, it
        /// keeps whatever value it held before.
        /// </summary>
        private Status _status = Status.Fail;
        /// <summary>
        /// Holds the most recent tool process from CreateProcess, or null after a failed call.
        /// SafeDestroy at End releases only this last one.
        /// </summary>
        private Process _process;
        /// <summary>
        /// Multiplied by 1000 for the first WaitForExit in CreateProcess, so that wait is bounded
        /// at 1 s.
        /// </summary>
        private int _processTimeOutSeconds = 1;

        // Timeout
        private bool _isStart;
        /// <summary>
        /// System.Threading.Timer created by TimerStart; both TimerStop and TimeOutCount dispose
        /// it.
        /// </summary>
        private Timer _timerOut;
        /// <summary>
        /// With _timeOut at 60 and _interval at 1000 ms, TimeOutCount counts one second per tick
        /// and moves the run to Timeout on the tick after the 60th, about 60 s after TimerStart.
        /// </summary>
        private int _timeOut = 60;
        private int _interval = 1000;
        private int _seconds = 0;
        /// <summary>
        /// Pause in milliseconds after a successful driver install, before the hub list is read;
        /// 5000 is 5 s.
        /// </summary>
        private int _sleepTime = 5000;


        /// <summary>
        /// Deletes each path given, and an empty array does nothing. File.Delete does not fail on a
        /// path that is already gone, but a file in use throws out to the caller.
        /// </summary>
        private void DeleteAllFile( string[] file)
        {
            if (file.Length != 0)
            {
                foreach (string f in file)
                {

                    DebugMsg.WriteLine(string.Format("Delete All {0}",f));
                    File.Delete(f);
                }
            }
        }
        /// <summary>
        /// File.Copy without the overwrite flag throws IOException if the destination exists, which
        /// is why the Start methods clear the *.bin files from the tool folder first.
        /// </summary>
        private void CopyFiletoToolPath(string file,string destPath)
        {
            DebugMsg.WriteLine(string.Format("Copy {0} to {1}",file, destPath));
            File.Copy(file, destPath);
        }

        /// <summary>
        /// Runs toolName from _workingDirectory with command as its arguments, blocks until it
        /// exits, and returns its exit code, or -1 when starting, reading or logging fails. When
        /// isDataOutport is true, the captured stdout is appended to the log chosen by state. The
        /// state loops treat only 0 as success.
        /// </summary>
        public int CreateProcess(ProcessState state, string toolName, string command,bool isDataOutport)
        {
            int exitCode;
            try
            {

                DebugMsg.WriteLine(string.Format("Execute {0} {1}", toolName, command));
                _process = new Process();
                _process.StartInfo.WorkingDirectory = _workingDirectory;
                // 區分輸出
                if (isDataOutport)
                {
                    _process.StartInfo.RedirectStandardOutput = true;
                }
                else
                {
                    _process.StartInfo.RedirectStandardOutput = false;
                }

                _process.StartInfo.UseShellExecute = false;
                // The tool is resolved inside _workingDirectory, so a Start method must have set
                // that field before any call.
                _process.StartInfo.FileName = _workingDirectory + @"\" + toolName;
                _process.StartInfo.Arguments = command;
                _process.StartInfo.CreateNoWindow = true;
                _process.Start();
                // Reading all output before waiting keeps the tool from blocking on a full output
                // pipe while this side waits for it to exit.
                string output = _process.StandardOutput.ReadToEnd();
                _process.WaitForExit(_processTimeOutSeconds * 1000);
                if (isDataOutport)
                {
                    // Null characters are stripped before the text is appended, so the log reads
                    // back as plain text for the parsers' IndexOf searches.
                    if (output.Contains("\0"))
                    {
                        output = output.Replace("\0", "");
                    }

                    // Appends rather than overwrites, so a log gathers the output of every tool
                    // call in one run. The loops delete it in their Start state so each run begins
                    // empty.
                    if (state == ProcessState.ReadVersion)
                    {
                        File.AppendAllText(_readLogPath, output);
                    }
                    else if (state == ProcessState.Update)
                    {
                        File.AppendAllText(_updateLogPath, output);
                    }
                    
                }
                // The tool may close its output a moment before it ends; its exit code exists only
                // once it has ended.
                _process.WaitForExit();

            }
            catch (Exception e)
            {
                // Write error
                DebugMsg.WriteLine(e.ToString());
                // Clearing the field makes finally return -1 instead of reading ExitCode from a
                // process that may never have started.
                _process = null;
            }
            finally
            {
                // The exit code is taken in finally so a status is returned even when a step above
                // threw: -1, which no caller takes as success, when the tool did not start or its
                // output was not logged.
                exitCode = _process != null ? _process.ExitCode : -1;

            }
            
            return exitCode;
        }
        /// <summary>
        /// Dispose is called first, then Close; nothing happens for null.
        /// </summary>
        private void SafeDestroy(Process process)
        {
            if (process != null)
            {
                DebugMsg.WriteLine("Process {0} Destroy ", _toolName);
                process.Dispose();
                process.Close();
            }

        }
        /// <summary>
        /// Starts the tick at once (due time 0) and repeats it every _interval ms. Each tick counts
        /// toward _timeOut in TimeOutCount.
        /// </summary>
        private void TimerStart()
        {
            DebugMsg.WriteLine("TimerStart Timeout={0}s", _timeOut);
            _timerOut = new Timer(TimeOutCount, null, 0, _interval);
        }
        private void TimerStop()
        {
            if (_timerOut != null)
            {
                _timerOut.Dispose();
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread every _interval ms. Traced with _timeOut at 60: ticks raise
        /// _seconds from 0 to 60, then the next tick sets Timeout, resets the count to 0 and
        /// disposes the timer.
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
        /// TryGetValue sets cmd to null when the key is absent. Every CmdList value is present, so
        /// this returns the table string.
        /// </summary>
        private string GetCommand(CmdList cmdType)
        {
            string cmd = "";
            Commands.TryGetValue(cmdType, out cmd);
            return cmd;
        }

        /// <summary>
        /// Expects exactly 4 arguments: args[1] is the chip name used in log lines, args[2] the VID
        /// and args[3] the PID; args[0] is not read. Any other count returns ArgumnetsMismatch (4)
        /// without touching the device.
        /// </summary>
        public int ReadHubVersionStart(string[] args)
        {

            if (args.Length == 4)
            {
                DebugMsg.WriteLine("IspGenesysProcess ReadHubVersionStart Data Initialization");
                _isStart = true;
                _processState = ProcessState.Start;
                _chipName = args[1];
                _vid = args[2];
                _pid = args[3];
                _vidPid = string.Format("VID_{0}&PID_{1}", _vid, _pid);
                // The tool folder is tools\genesys under the process's current directory, so the
                // result depends on where the program was started from.
                _workingDirectory = Environment.CurrentDirectory + @"\tools\" + _toolFolder;
                _readLogPath = string.Format(@"{0}\{1}", _workingDirectory, _readLogName);
                _status = ReadHubState();
            }
            else
            {
                _status = Status.ArgumnetsMismatch;
            }


            return (int)_status;
        }
        /// <summary>
        /// Pulls the text after "Return_Value = " up to the next CRLF and logs it with the chip
        /// name; for example, "Return_Value = 1A2B\r\n" gives 1A2B and Success. Without the marker
        /// it returns Fail. The value itself is only logged, not returned.
        /// </summary>
        public Status ReadHubResultParser(string result)
        {
            Status exitStatus = Status.Fail;
            string findStr = "Return_Value = ";
            string endStr = "\r\n";
            int startIndex = -1;
            int endIndex = -1;
            string buff = "";
            if (-1 != result.IndexOf(findStr, 0))
            {
                startIndex = result.IndexOf(findStr, 0);
                // A CRLF must follow the marker, because the substring length is endIndex minus
                // the value's start. A missing CRLF gives a negative length, which Substring
                // rejects with ArgumentOutOfRangeException.
                endIndex = result.IndexOf(endStr, startIndex + 1);
                buff = result.Substring(startIndex + findStr.Length, endIndex - (startIndex + findStr.Length));
                buff = buff.Trim();
                DebugMsg.WriteLine(result);
                DebugMsg.WriteLine(string.Format("[{0}] Version={1}", _chipName, buff));
                exitStatus = Status.Success;

            }
            return exitStatus;
        }
        /// <summary>
        /// Reads the hub version from the USB hub list, not from the tool. Start clears the read
        /// log, CheckDevice finds the hub by _vidPid and writes its uppercased BcdDevice to the
        /// log, Wait reads the log back, ReadVersion prints it and sets Success, and End stops the
        /// loop. A missing hub ends the run with DeviceNotFound.
        /// </summary>
        public Status ReadHubState()
        {
            string result = "";
            List<USB.USBHub> usbHubList = new List<USB.USBHub>();


            while (_isStart)
            {
                switch (_processState)
                {
                    case ProcessState.Start:
                        DebugMsg.WriteLine("ReadHubState = {0}", ProcessState.Start);
                        // Deleting first matters because the log is only appended to. A stale file
                        // would otherwise be read back with the old version ahead of the new one.
                        if (File.Exists(_readLogPath))
                        {
                            File.Delete(_readLogPath);
                        }

                        _processState = ProcessState.CheckDevice;
                        break;


                    case ProcessState.CheckDevice:
                        DebugMsg.WriteLine("ReadHubState = {0}", ProcessState.CheckDevice);
                        usbHubList = USB.GetHubList();
                        // String.Contains is ordinal and case-sensitive, so the VID and PID
                        // arguments must match the letter case used in the instance ID. Find
                        // returns the first matching hub.
                        bool isDeviceExist = usbHubList.Exists(x => x.HubInstanceID.Contains(_vidPid));
                        if (isDeviceExist)
                        {
                            DebugMsg.WriteLine("Device Found = {0}", _vidPid);
                            result = usbHubList.Find(x => x.HubInstanceID.Contains(_vidPid)).BcdDevice.ToUpper();
                            // The log line has the form [chip] Version=BCD, for example [X]
                            // Version=0A12; Wait reads this same file back.
                            File.AppendAllText(_readLogPath, string.Format("[{0}] Version={1}", _chipName, result));
                            _processState = ProcessState.Wait;

                        }
                        else
                        {
                            _processState = ProcessState.End;
                            _status = Status.DeviceNotFound;
                        }



                        break;

                    // Stays in Wait and re-checks on each pass until the log exists. CheckDevice
                    // has just written it, so the first check finds it.
                    case ProcessState.Wait:
                        DebugMsg.WriteLine("ReadHubState = {0}", ProcessState.Wait);
                        if (File.Exists(_readLogPath))
                        {
                            DebugMsg.WriteLine("File.Exists {0}", _readLogPath);
                            result = File.ReadAllText(_readLogPath);
                            _processState = ProcessState.ReadVersion;

                        }
                        break;

                    case ProcessState.ReadVersion:
                        DebugMsg.WriteLine("ReadHubState = {0}", ProcessState.ReadVersion);
                        DebugMsg.WriteLine(result);
                        // The version line goes to standard output as well as to the debug log, so
                        // whatever runs this program can read it there.
                        Console.WriteLine(result);
                        _processState = ProcessState.End;
                        _status = Status.Success;



                        break;

                    case ProcessState.End:
                        DebugMsg.WriteLine("ReadHubState = {0}", ProcessState.End);
                        _isStart = false;
                        TimerStop();

                        break;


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
        /// Expects exactly 6 arguments: args[1] chip name, args[2] VID, args[3] PID, args[4] hub
        /// layer such as T1, and args[5] the image file name under image\ in the current directory.
        /// The image is copied into the tool folder because the update command passes only its bare
        /// name and the tool runs with that folder as its working directory.
        /// </summary>
        public int UpdateHubStart(string[] args)
        {
            
            if (args.Length == 6)
            {
                DebugMsg.WriteLine("IspGenesysProcess UpdateHubStart Data Initialization");
                _isStart = true;
                _processState = ProcessState.Start;
                _chipName = args[1];
                _vid = args[2];
                _pid = args[3];
                _layer = args[4].Replace("T", "").Trim();
                _image = args[5];
                _vidPid = string.Format("VID_{0}&PID_{1}", _vid, _pid);
                _workingDirectory = Environment.CurrentDirectory + @"\tools\" + _toolFolder;
                _updateLogPath = string.Format(@"{0}\{1}", _workingDirectory, _updateLogName);
                _sourceImagePath = Environment.CurrentDirectory + @"\image\" + _image;
                _destImagePath = Environment.CurrentDirectory + @"\tools\" + _toolFolder + @"\" + _image;
                // Clearing every *.bin first leaves the tool folder with only the new image. It
                // also lets File.Copy, which does not overwrite, succeed when the same name was
                // copied before. Exceptions from these file calls are not caught here and leave
                // the method.
                DeleteAllFile(Directory.GetFiles(_workingDirectory, _searchImageType));
                CopyFiletoToolPath(_sourceImagePath, _destImagePath);
                _status = UpdateHubState();

            }
            else
            {
                _status = Status.ArgumnetsMismatch;
            }


            // On an argument-count mismatch nothing runs and ArgumnetsMismatch is returned.
            return (int)_status;
        }

        /// <summary>
        /// Success needs the text "Hub NN update firmware complete" somewhere in the log, with the
        /// layer written as two digits.
        /// </summary>
        public Status UpdateHubResultParser(string result)
        {
            Status exitStatus = Status.Fail;
            // Layer 1 formats as "Hub 01 update firmware complete". int.Parse throws
            // FormatException if the layer left after removing T is not a whole number.
            string updateComplete = string.Format("Hub {0:D2} update firmware complete",int.Parse(_layer));
            int percent100;

            percent100 = result.IndexOf(updateComplete, 0);
            if (-1 != percent100)
            {
                DebugMsg.WriteLine(result);
                DebugMsg.WriteLine(string.Format("[{0}] FW Update successful", _chipName));
                exitStatus = Status.Success;
            }
            return exitStatus;
        }


        /// <summary>
        /// Steps in order: clear the update log, install the driver with /di, wait 5 s, confirm the
        /// hub is present, run the EnableSuspend command, flash with the hub command, run
        /// DisableSuspend, read the log back, parse it, uninstall the driver with /du, then End.
        /// Every tool call passes ProcessState.Update only to send its output to QUpdate.log, which
        /// the parser reads.
        /// </summary>
        public Status UpdateHubState()
        {
            string result = "";
            List<USB.USBHub> usbHubList = new List<USB.USBHub>();


            while (_isStart)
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
                        int instStatus = CreateProcess(ProcessState.Update, _toolName, GetCommand(CmdList.InstallDriver),true);
                        if (instStatus == 0)
                        {
                            DebugMsg.WriteLine("Install Driver Completed");
                            _processState = ProcessState.CheckDevice;
                            Thread.Sleep(_sleepTime);
                        }
                        else
                        {
                            _status = Status.Fail;
                            // A failed install ends the run at once with Fail, and the later
                            // steps, including the uninstall, are skipped.
                            _processState = ProcessState.End;
                        }
                        break;


                    case ProcessState.CheckDevice:
                        DebugMsg.WriteLine("UpdateHubState = {0}", ProcessState.CheckDevice);
                        usbHubList = USB.GetHubList();
                        bool isDeviceExist = usbHubList.Exists(x => x.HubInstanceID.Contains(_vidPid));
                        if (isDeviceExist)
                        {
                            DebugMsg.WriteLine("Device Found = {0}", _vidPid);
                            _processState = ProcessState.EnableSuspend;
                        }
                        else
                        {
                            _processState = ProcessState.End;
                            _status = Status.DeviceNotFound;
                        }



                        break;

                    case ProcessState.EnableSuspend:
                        DebugMsg.WriteLine("UpdateHubState = {0}", ProcessState.EnableSuspend);
                        int enableSuspendStatus = CreateProcess(ProcessState.Update, _toolName, GetCommand(CmdList.EnableSuspend), true);
                        if (enableSuspendStatus == 0)
                        {
                            _processState = ProcessState.Update;

                        }
                        else
                        {
                            _status = Status.Fail;
                            _processState = ProcessState.End;
                        }
                        break;

                    case ProcessState.Update:
                        DebugMsg.WriteLine("UpdateHubState = {0}", ProcessState.Update);
                        // An exit code of 0 only moves the run on; whether flashing finished is
                        // decided later from the log text.
                        int updateStatus = CreateProcess(ProcessState.Update, _toolName, string.Format(GetCommand(CmdList.UpdateHub),_layer,_image), true);
                        if (updateStatus == 0)
                        {
                            _processState = ProcessState.DisableSuspend;

                        }
                        else
                        {
                            _status = Status.Fail;
                            // Even after a failed flash, the run still goes through DisableSuspend
                            // instead of stopping here.
                            _processState = ProcessState.DisableSuspend;
                        }
                        break;

                    case ProcessState.DisableSuspend:
                        DebugMsg.WriteLine("UpdateHubState = {0}", ProcessState.DisableSuspend);
                        int disableSuspendStatus = CreateProcess(ProcessState.Update, _toolName, GetCommand(CmdList.DisableSuspend), true);
                        if (disableSuspendStatus == 0)
                        {
                            _processState = ProcessState.Wait;

                        }
                        else
                        {
                            _status = Status.Fail;
                            _processState = ProcessState.End;
                        }
                        break;

                    // Reaching Wait means the DisableSuspend call returned 0. Its output, even if
                    // empty, was appended, so the log file exists and the first check finds it.
                    case ProcessState.Wait:
                        DebugMsg.WriteLine("UpdateHubState = {0}", ProcessState.Wait);
                        if (File.Exists(_updateLogPath))
                        {
                            DebugMsg.WriteLine("File.Exists {0}", _updateLogPath);
                            result = File.ReadAllText(_updateLogPath);
                            _processState = ProcessState.Parsing;

                        }
                        break;

                    case ProcessState.Parsing:
                        DebugMsg.WriteLine("UpdateHubState = {0}", ProcessState.Parsing);
                        // The parser's result replaces _status, including a Fail set by the Update
                        // step. From here the outcome rests on the log text unless the uninstall
                        // fails.
                        _status = UpdateHubResultParser(result);
                        _processState = ProcessState.UninstallDriver;
                        break;

                    case ProcessState.UninstallDriver:
                        DebugMsg.WriteLine("UpdateHubState = {0}", ProcessState.UninstallDriver);
                        int uninstStatus = CreateProcess(ProcessState.Update, _toolName, GetCommand(CmdList.UninstallDriver), true);
                        if (uninstStatus == 0)
                        {
                            DebugMsg.WriteLine("Uninstall Driver Completed");
                            _processState = ProcessState.End;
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
                        // Disposes the timer if one was started and releases the last tool
                        // process.
                        TimerStop();
                        SafeDestroy(_process);
                        break;


                    // Reached only when TimeOutCount has set Timeout. _status is left as it was,
                    // so the caller sees the last assigned value, not Timeout.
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
        /// Takes the same arguments as ReadHubVersionStart, but the version comes from the tool's
        /// /va output instead of the hub descriptor.
        /// </summary>
        public int ReadPdVersionStart(string[] args)
        {

            if (args.Length == 4)
            {
                DebugMsg.WriteLine("IspGenesysProcess ReadPdVersionStart Data Initialization");
                _isStart = true;
                _processState = ProcessState.Start;
                _chipName = args[1];
                _vid = args[2];
                _pid = args[3];
                _vidPid = string.Format("VID_{0}&PID_{1}", _vid, _pid);
                _workingDirectory = Environment.CurrentDirectory + @"\tools\" + _toolFolder;
                _readLogPath = string.Format(@"{0}\{1}", _workingDirectory, _readLogName);
                _status = ReadPdState();
            }
            else
            {
                _status = Status.ArgumnetsMismatch;
            }


            return (int)_status;
        }
        /// <summary>
        /// Takes the text between the first "[PD](" and the next ")", trimmed; for example, "[PD](
        /// 1.2.3 )" gives 1.2.3 and Success. The log holds the output of every tool call in the
        /// run, so the first "[PD](" anywhere in it is used.
        /// </summary>
        public Status ReadPdResultParser(string result)
        {
            Status exitStatus = Status.Fail;
            string findStr = "[PD](";
            string endStr = ")";
            int startIndex = -1;
            int endIndex = -1;
            string buff = "";
            if (-1 != result.IndexOf(findStr, 0))
            {
                startIndex = result.IndexOf(findStr, 0);
                endIndex = result.IndexOf(endStr, startIndex + 1);
                buff = result.Substring(startIndex + findStr.Length, endIndex - (startIndex + findStr.Length));
                buff = buff.Trim();
                DebugMsg.WriteLine(result);
                DebugMsg.WriteLine(string.Format("[{0}] Version={1}", _chipName, buff));
                exitStatus = Status.Success;

            }
            return exitStatus;
        }
        /// <summary>
        /// Same step order as UpdateHubState, but with the /va read in place of a flash. Any
        /// failing tool step before the uninstall ends the run at once with Fail, so the driver
        /// stays installed.
        /// </summary>
        public Status ReadPdState()
        {
            string result = "";
            List<USB.USBHub> usbHubList = new List<USB.USBHub>();


            while (_isStart)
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
                        // ReadVersion here only selects the read log for the output; every tool
                        // call in this loop passes it, so all their output lands in QVersion.log.
                        int instStatus = CreateProcess(ProcessState.ReadVersion, _toolName, GetCommand(CmdList.InstallDriver), true);
                        if (instStatus == 0)
                        {
                            DebugMsg.WriteLine("Install Driver Completed");
                            _processState = ProcessState.CheckDevice;

                            // Same 5 s pause as in the update loops, taken before the hub list is
                            // read.
                            Thread.Sleep(_sleepTime);


                        }
                        else
                        {
                            _status = Status.Fail;
                            _processState = ProcessState.End;
                        }
                        break;


                    case ProcessState.CheckDevice:
                        DebugMsg.WriteLine("ReadPdState = {0}", ProcessState.CheckDevice);
                        usbHubList = USB.GetHubList();
                        bool isDeviceExist = usbHubList.Exists(x => x.HubInstanceID.Contains(_vidPid));
                        if (isDeviceExist)
                        {
                            DebugMsg.WriteLine("Device Found = {0}", _vidPid);
                            result = usbHubList.Find(x => x.HubInstanceID.Contains(_vidPid)).BcdDevice.ToUpper();
                            _processState = ProcessState.EnableSuspend;
                        }
                        else
                        {
                            _processState = ProcessState.End;
                            _status = Status.DeviceNotFound;
                        }



                        break;

                    case ProcessState.EnableSuspend:
                        DebugMsg.WriteLine("ReadPdState = {0}", ProcessState.EnableSuspend);
                        int enableSuspendStatus = CreateProcess(ProcessState.ReadVersion, _toolName, GetCommand(CmdList.EnableSuspend), true);
                        if (enableSuspendStatus == 0)
                        {
                            _processState = ProcessState.ReadVersion;

                        }
                        else
                        {
                            _status = Status.Fail;
                            _processState = ProcessState.End;
                        }
                        break;

                    case ProcessState.ReadVersion:
                        DebugMsg.WriteLine("ReadPdState = {0}", ProcessState.ReadVersion);
                        // The /va command's output, appended to the read log, is what
                        // ReadPdResultParser later searches.
                        int readVerStatus = CreateProcess(ProcessState.ReadVersion, _toolName, GetCommand(CmdList.ReadTiPdVersion), true);
                        if (readVerStatus == 0)
                        {
                            _processState = ProcessState.DisableSuspend;

                        }
                        else
                        {
                            _status = Status.Fail;
                            _processState = ProcessState.End;
                        }
                        break;

                    case ProcessState.DisableSuspend:
                        DebugMsg.WriteLine("ReadPdState = {0}", ProcessState.DisableSuspend);
                        int disableSuspendStatus = CreateProcess(ProcessState.ReadVersion, _toolName, GetCommand(CmdList.DisableSuspend), true);
                        if (disableSuspendStatus == 0)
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
                        DebugMsg.WriteLine("ReadPdState = {0}", ProcessState.Wait);
                        if (File.Exists(_readLogPath))
                        {
                            DebugMsg.WriteLine("File.Exists {0}", _readLogPath);
                            result = File.ReadAllText(_readLogPath);
                            _processState = ProcessState.Parsing;

                        }
                        break;

                    case ProcessState.Parsing:
                        DebugMsg.WriteLine("ReadPdState = {0}", ProcessState.Parsing);
                        // Parsing replaces _status with Success or Fail from the log before the
                        // driver is uninstalled.
                        _status = ReadPdResultParser(result);
                        _processState = ProcessState.UninstallDriver;
                        break;

                    case ProcessState.UninstallDriver:
                        DebugMsg.WriteLine("ReadPdState = {0}", ProcessState.UninstallDriver);
                        int uninstStatus = CreateProcess(ProcessState.ReadVersion, _toolName, GetCommand(CmdList.UninstallDriver), true);
                        if (uninstStatus == 0)
                        {
                            DebugMsg.WriteLine("Uninstall Driver Completed");
                            _processState = ProcessState.End;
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
        /// Expects exactly 5 arguments: args[1] chip, args[2] VID, args[3] PID and args[4] the
        /// image file name under image\; there is no layer here. The file handling before the loop
        /// matches UpdateHubStart.
        /// </summary>
        public int UpdatePdStart(string[] args)
        {

            if (args.Length == 5)
            {
                DebugMsg.WriteLine("IspGenesysProcess UpdatePdStart Data Initialization");
                _isStart = true;
                _processState = ProcessState.Start;
                _chipName = args[1];
                _vid = args[2];
                _pid = args[3];
                _image = args[4];
                _vidPid = string.Format("VID_{0}&PID_{1}", _vid, _pid);
                _workingDirectory = Environment.CurrentDirectory + @"\tools\" + _toolFolder;
                _updateLogPath = string.Format(@"{0}\{1}", _workingDirectory, _updateLogName);
                _sourceImagePath = Environment.CurrentDirectory + @"\image\" + _image;
                _destImagePath = Environment.CurrentDirectory + @"\tools\" + _toolFolder + @"\" + _image;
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
        /// Success needs the exact text "Update PD firmware complete." anywhere in the update log.
        /// The whole log is written to the debug output first.
        /// </summary>
        public Status UpdatePdResultParser(string result)
        {
            Status exitStatus = Status.Fail;
            DebugMsg.WriteLine(result);
            string updateComplete = "Update PD firmware complete.";
            int checkUpdateFlag;
            // Update PD firmware complete.
            checkUpdateFlag = result.IndexOf(updateComplete, 0);
            if (-1 != checkUpdateFlag)
            {
                DebugMsg.WriteLine(string.Format("[{0}] FW Update successful", _chipName));
                exitStatus = Status.Success;
            }
            return exitStatus;
        }

        /// <summary>
        /// Same step order and failure handling as UpdateHubState, using the PD update command and
        /// UpdatePdResultParser, plus a 1 s pause after a successful uninstall.
        /// </summary>
        public Status UpdatePdState()
        {
            string result = "";
            List<USB.USBHub> usbHubList = new List<USB.USBHub>();


            while (_isStart)
            {
                switch (_processState)
                {
                    case ProcessState.Start:
                        DebugMsg.WriteLine("UpdatePdStart = {0}", ProcessState.Start);
                        if (File.Exists(_updateLogPath))
                        {
                            File.Delete(_updateLogPath);
                        }

                        _processState = ProcessState.InstallDriver;
                        break;

                    case ProcessState.InstallDriver:
                        DebugMsg.WriteLine("UpdatePdStart = {0}", ProcessState.InstallDriver);
                        int instStatus = CreateProcess(ProcessState.Update, _toolName, GetCommand(CmdList.InstallDriver), true);
                        if (instStatus == 0)
                        {
                            DebugMsg.WriteLine("Install Driver Completed");
                            _processState = ProcessState.CheckDevice;
                            Thread.Sleep(_sleepTime);
                        }
                        else
                        {
                            _status = Status.Fail;
                            _processState = ProcessState.End;
                        }
                        break;


                    case ProcessState.CheckDevice:
                        DebugMsg.WriteLine("UpdatePdStart = {0}", ProcessState.CheckDevice);
                        usbHubList = USB.GetHubList();
                        bool isDeviceExist = usbHubList.Exists(x => x.HubInstanceID.Contains(_vidPid));
                        if (isDeviceExist)
                        {
                            DebugMsg.WriteLine("Device Found = {0}", _vidPid);
                            _processState = ProcessState.EnableSuspend;
                        }
                        else
                        {
                            _processState = ProcessState.End;
                            _status = Status.DeviceNotFound;
                        }



                        break;

                    case ProcessState.EnableSuspend:
                        DebugMsg.WriteLine("UpdatePdStart = {0}", ProcessState.EnableSuspend);
                        int enableSuspendStatus = CreateProcess(ProcessState.Update, _toolName, GetCommand(CmdList.EnableSuspend), true);
                        if (enableSuspendStatus == 0)
                        {
                            _processState = ProcessState.Update;

                        }
                        else
                        {
                            _status = Status.Fail;
                            _processState = ProcessState.End;
                        }
                        break;

                    case ProcessState.Update:
                        DebugMsg.WriteLine("UpdatePdStart = {0}", ProcessState.Update);
                        // Fills only the image name; for example, a.bin gives "/mu=1&pd=a.bin".
                        int updateStatus = CreateProcess(ProcessState.Update, _toolName, string.Format(GetCommand(CmdList.UpdatePd), _image), true);
                        if (updateStatus == 0)
                        {
                            _processState = ProcessState.DisableSuspend;

                        }
                        else
                        {
                            _status = Status.Fail;
                            // As in the hub update, a failed flash still continues to
                            // DisableSuspend, and Parsing later replaces this Fail.
                            _processState = ProcessState.DisableSuspend;
                        }
                        break;

                    case ProcessState.DisableSuspend:
                        DebugMsg.WriteLine("UpdatePdStart = {0}", ProcessState.DisableSuspend);
                        int disableSuspendStatus = CreateProcess(ProcessState.Update, _toolName, GetCommand(CmdList.DisableSuspend), true);
                        if (disableSuspendStatus == 0)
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
                        DebugMsg.WriteLine("UpdatePdStart = {0}", ProcessState.Wait);
                        if (File.Exists(_updateLogPath))
                        {
                            DebugMsg.WriteLine("File.Exists {0}", _updateLogPath);
                            result = File.ReadAllText(_updateLogPath);
                            _processState = ProcessState.Parsing;

                        }
                        break;

                    case ProcessState.Parsing:
                        DebugMsg.WriteLine("UpdatePdStart = {0}", ProcessState.Parsing);
                        _status = UpdatePdResultParser(result);
                        _processState = ProcessState.UninstallDriver;
                        break;

                    case ProcessState.UninstallDriver:
                        DebugMsg.WriteLine("UpdatePdStart = {0}", ProcessState.UninstallDriver);
                        int uninstStatus = CreateProcess(ProcessState.Update, _toolName, GetCommand(CmdList.UninstallDriver), true);
                        if (uninstStatus == 0)
                        {
                            DebugMsg.WriteLine("Uninstall Driver Completed");
                            _processState = ProcessState.End;
                            // Pauses 1 s after a successful uninstall; End then runs on the next
                            // pass.
                            Thread.Sleep(1000);
                        }
                        else
                        {
                            _status = Status.Fail;
                            _processState = ProcessState.End;
                        }
                        break;

                    case ProcessState.End:
                        DebugMsg.WriteLine("UpdatePdStart = {0}", ProcessState.End);
                        _isStart = false;
                        TimerStop();
                        SafeDestroy(_process);
                        break;


                    // As in the other loops, Timeout leaves _status as it was last assigned.
                    case ProcessState.Timeout:
                        DebugMsg.WriteLine("UpdatePdStart = {0}", ProcessState.Timeout);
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
