/*
 * Checks and updates USB hub firmware through an external tool kept in tools/via_1 under the
 * current directory. Each public entry point parses the arguments into HubInfo records and
 * rewrites the tool's Setting.ini from them. It then spins a state machine on _processState until
 * End or Timeout clears _isStart. ReadHubVersionStart takes each hub's version from its bcdDevice
 * in the system hub list and logs it to QVersion.log. UpdateHubStart copies hub images into the
 * tool's Binfile folder, runs the tool with /UD, collects Result.txt into QUpdate.log and matches
 * the tool's per-hub results back to the parsed hubs; both return the final Status as an int.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using DebugMessage;
using IniFileParser;
using USBLib;

namespace IspVia
{
    public class IspViaCollectionProcess
    {
        /// <summary>
        /// The tool, its settings file and its logs all live in the working directory tools/via_1
        /// under the current directory; these names are joined to it when an entry point starts.
        /// </summary>
        private const string _toolName = "HUBIspTool.exe";
        private const string _IniFileName = "Setting.ini";
        private const string _readLogName = "QVersion.log";
        private const string _updateLogName = "QUpdate.log";
        private const string _toolFolder = "via_1";
        private const string _toolLog = "Result.txt";
        private const string _toolUiLog = "debug_UI.log";
        private string _vidPid = "";
        private string _vid = "";
        private string _pid = "";
        private string _image = "";
        private string _pdImage = "";
        private string _memoryShare = "";
        private string _layer = "";
        private string _searchImageType = "*.bin";
        private string _chipName = "";
        private string _workingDirectory = "";
        private string _sourceImagePath = "";
        private string _destImagePath = "";
        private string _sourcePdImagePath = "";
        private string _destPdImagePath = "";
        private string _readLogPath = "";
        private string _updateLogPath = "";
        private string _toolLogPath = "";
        private string _toolUiLogPath = "";
        private Status _status = Status.Fail;
        /// <summary>
        /// _processTimeOutSeconds bounds the first wait in CreateProcess; _timeOut and _interval
        /// drive the timer, one tick every 1000 ms and Timeout after 60 counted ticks.
        /// </summary>
        private int _processTimeOutSeconds = 1;
        private int _timeOut = 60;
        private int _interval = 1000;
        /// <summary>
        /// Maps each command to the argument string passed to the tool; CmdList.None has no entry,
        /// so GetCommand yields null for it.
        /// </summary>
        private static readonly Dictionary<CmdList, string> Commands = new Dictionary<CmdList, string>
        {
            {
                CmdList.InstallDriver,
                "/AFD"
            },
            {
                CmdList.UninstallDriver,
                "//RFD"
            },
            {
                CmdList.ReadHubVersion,
                "/FWC"
            },
            {
                CmdList.UpdateHub,
                "/UD"
            }
        };

        /// <summary>
        /// Shared between the state loops and the timer callback: the loops read it on every pass,
        /// and TimeOutCount may set it to Timeout from a thread-pool thread.
        /// </summary>
        private ProcessState _processState;
        private Process _process;
        private bool _isStart;
        private System.Threading.Timer _timerOut;
        private int _seconds;

        /// <summary>
        /// Both lists are only ever appended to, so a second call on the same instance adds its
        /// hubs after those of the first.
        /// </summary>
        public List<HubInfo> _hubInfoList = new List<HubInfo>();
        public List<UpdatedInfo> _updatedInfoList = new List<UpdatedInfo>();

       
        /// <summary>
        /// Deletes each given path in turn; an empty array does nothing, and a delete that throws
        /// stops the loop.
        /// </summary>
        private void DeleteAllFile(string[] file)
        {
            if (file.Length != 0)
                foreach (var oldFileName in file)
                {
                    DebugMsg.WriteLine($"Delete All {oldFileName}");
                    File.Delete(oldFileName);
                }
        }

        private void CopyFiletoToolPath(string file, string destPath)
        {
            DebugMsg.WriteLine($"Copy {file} to {destPath}");
            // Two hubs may name the same image, so the second copy overwrites the first.
            File.Copy(file, destPath, true);
        }

        /// <summary>
        /// Starts the tool in the working directory and returns its exit code, or -1 if an
        /// exception is thrown. With isDataOutport set, the output is read to its end and logged by
        /// state: ReadVersion appends it to QVersion.log, while Update discards it and appends
        /// Result.txt to QUpdate.log instead.
        /// </summary>
        private int CreateProcess(ProcessState state, string toolName, string command, bool isDataOutport)
        {
            try
            {
                DebugMsg.WriteLine($"Execute {toolName} {command}");
                _process = new Process();
                _process.StartInfo.WorkingDirectory = _workingDirectory;

                if (isDataOutport)
                    _process.StartInfo.RedirectStandardOutput = true;
                else
                    _process.StartInfo.RedirectStandardOutput = false;

                // UseShellExecute must be false for standard output to be redirected.
                _process.StartInfo.UseShellExecute = false;
                _process.StartInfo.FileName = Path.Combine(_workingDirectory, toolName);
                _process.StartInfo.Arguments = command;
                _process.StartInfo.CreateNoWindow = false;
                _process.Start();
                // Waits at most _processTimeOutSeconds (1 s), then goes on even if the tool is
                // still running.
                _process.WaitForExit(_processTimeOutSeconds * 1000);


                if (isDataOutport)
                {
                    var output = _process.StandardOutput.ReadToEnd();
                    // The tool may close its output a moment before it ends; its exit code, and
                    // for an update its Result.txt, are there only once it has ended.
                    _process.WaitForExit();

                    // NUL characters are stripped before the text is written to a log.
                    if (output.Contains("\0")) output = output.Replace("\0", "");

                    if (state == ProcessState.ReadVersion)
                    {
                        File.AppendAllText(_readLogPath, output);
                    }
                    else if (state == ProcessState.Update)
                    {
                        output = File.ReadAllText(_toolLogPath);
                        File.AppendAllText(_updateLogPath, output);
                    }
                }
            }
            catch (Exception e)
            {
                DebugMsg.WriteLine(e.ToString());
                // The tool did not start, or its Result.txt could not be read: no caller takes -1
                // as success.
                return -1;
            }

            return _process.ExitCode;
        }

        /// <summary>
        /// Disposes the process object if one was created; it does not stop the tool.
        /// UpdateHubState may call it twice on the same process, which Dispose allows.
        /// </summary>
        private void SafeDestroy(Process process)
        {
            if (process != null)
            {
                DebugMsg.WriteLine("Process {0} Destroy ", _toolName);
                process.Dispose();
            }
        }

        /// <summary>
        /// The callback runs at once and then every _interval ms until TimerStop or the timeout
        /// disposes the timer.
        /// </summary>
        private void TimerStart()
        {
            DebugMsg.WriteLine("TimerStart Timeout={0}s", _timeOut);
            _timerOut = new System.Threading.Timer(TimeOutCount, null, 0, _interval);
        }

        private void TimerStop()
        {
            if (_timerOut != null)
                _timerOut.Dispose();
        }

        /// <summary>
        /// Counts ticks in _seconds; once it has reached _timeOut it sets Timeout for the state
        /// loop, resets the count and disposes the timer. With 60 and 1000 ms, the first tick is
        /// immediate, ticks 1 to 60 count up, and the 61st, about 60 s after start, raises Timeout.
        /// </summary>
        private void TimeOutCount(object o)
        {
            if (_seconds < _timeOut)
            {
                _seconds++;
                return;
            }

            _processState = ProcessState.Timeout;
            _seconds = 0;
            _timerOut.Dispose();
        }

        /// <summary>
        /// Returns the tool argument for a command, or null when the command has no entry.
        /// </summary>
        private string GetCommand(CmdList cmdType)
        {
            var command = "";
            Commands.TryGetValue(cmdType, out command);
            return command;
        }

        /// <summary>
        /// Rebuilds the tool's Setting.ini from the hub list: the target-ID and HUBModule sections
        /// are cleared, each hub gets HUBModule keys numbered from 1 in list order, and the total
        /// count is written last before saving.
        /// </summary>
        private void WriteViaToolInifile(List<HubInfo> hubs)
        {
            var iniParser = new IniParser(Path.Combine(_workingDirectory, _IniFileName));

            //Delete USB Settings
            iniParser.DeleteAllsection("TargetID_U3");
            iniParser.DeleteAllsection("TargetID_U2");
            iniParser.DeleteAllsection("HUBModule");

            var hubNum = 0;

            //Write Hub Settings
            foreach (var hubInfo in hubs)
            {
                var vidPid = $"{hubInfo.Vid}{hubInfo.Pid}".ToUpper();
                var usb2Id = "";
                // USB2 ID for hubs with vid 2109: every 0 in the pid becomes 2, so vid 2109 pid
                // 0817 gives 21092817.
                vidPid = $"{hubInfo.Vid}{hubInfo.Pid.Replace("0", "2")}";
                // Any other vid takes the pid minus one in hex, padded to four digits and
                // upper-cased: vid 05E3 pid 0626 gives 05E30625. int.Parse throws on a pid that is
                // not hex.
                if (hubInfo.Vid != "2109")
                {
                    var usb2Pid = (int.Parse(hubInfo.Pid, NumberStyles.HexNumber) - 1);
                    vidPid = $"{hubInfo.Vid}{usb2Pid.ToString("x4")}".ToUpper();
                }

                // A TargetID_U2 entry is written only when the USB2 ID is in
                // ViaUsbCode.ViaTargetIdUsb2; otherwise the hub gets its HUBModule keys only.
                if (ViaUsbCode.ViaTargetIdUsb2.TryGetValue(vidPid, out usb2Id))
                    iniParser.SetValue("TargetID_U2", vidPid, usb2Id);

                var number = $"NO.{++hubNum}HUBWantUpdateBinFile";

                // A hub without an image gets the placeholder "x.bin" in the tool's settings, and
                // UpdateHubStart copies nothing for it.
                if (hubInfo.Image == "" || hubInfo.Image == null)
                    iniParser.SetValue("HUBModule", number, "x.bin");
                else
                    iniParser.SetValue("HUBModule", number, hubInfo.Image);

                //첫번째인 경우, 다른값은 모두 없으므로 넘어감.
                if (hubNum != 1)
                {
                    var depth = $"NO.{hubNum}HUBDepth";
                    // The layer from the arguments is stored less one, so layer 2 becomes depth 1;
                    // a layer that is not a number throws.
                    var layer = (int.Parse(hubInfo.Layer) - 1);
                    iniParser.SetValue("HUBModule", depth, layer.ToString());

                    var index = $"NO.{hubNum}HUBConnectionPortIndex";

                    iniParser.SetValue("HUBModule", index, hubInfo.Index);
                }
            }

            // HUBNumber counts every hub in the list, including any written with x.bin.
            iniParser.SetValue("HUBModule", "HUBNumber", hubs.Count.ToString());

            iniParser.SaveIni();
        }

        /// <summary>
        /// Turns one argument such as hub=1,chip=X,vid=2109,pid=0817,layer=1,index=0,image=a.bin
        /// into a HubInfo and appends it to _hubInfoList. Keys are matched without regard to case
        /// and unknown keys are ignored; a pair without '=' throws, and only the text between the
        /// first and second '=' is kept.
        /// </summary>
        private void DataParser(string datas)
        {
            var key_value_list = datas.Split(',');

            var hubInfo = new HubInfo();

            foreach (var key_value in key_value_list)
            {
                var each = key_value.Split('=');

                switch (each[0].ToLower())
                {
                    case "hub":
                        hubInfo.Number = each[1];
                        break;
                    case "chip":
                        hubInfo.ChipName = each[1];
                        break;
                    case "vid":
                        hubInfo.Vid = each[1];
                        break;
                    case "pid":
                        hubInfo.Pid = each[1];
                        break;
                    case "layer":
                        hubInfo.Layer = each[1];
                        break;
                    case "index":
                        hubInfo.Index = each[1];
                        break;
                    case "image":
                        hubInfo.Image = each[1];
                        break;                 
                }
            }
            // USB3 에서 진행된 경우에 대한 VidPid 계산            
            var vidPid = $"{hubInfo.Vid}{hubInfo.Pid.Replace("0", "2")}";
            if (hubInfo.Vid != "2109")
            {
                var usb2Pid = (int.Parse(hubInfo.Pid, NumberStyles.HexNumber) - 1);
                vidPid = $"{hubInfo.Vid}{usb2Pid.ToString("x4")}".ToUpper();
            }
            // VidPid is the same USB2 ID that WriteViaToolInifile derives, and is what
            // UpdateHubResultParser matches the tool's devID against. A missing pid leaves Pid
            // null, and the Replace above then throws.
            hubInfo.VidPid = vidPid;

            // HubInfo is a struct, so the list holds a copy of the local.
            _hubInfoList.Add(hubInfo);
        }

        private void ArgParser(string[] argArray)
        {
            DebugMsg.WriteLine("IspViaCollectionProcess ArgParser");
            // args[0] is the command word and args[1] the chip name; every later argument is a hub.
            foreach (var value in argArray.Skip(2))
                DataParser(value);
        }

        /// <summary>
        /// Reads firmware versions without running the tool; the result is the Status value as an
        /// int, 0 for Success and 3 for DeviceNotFound.
        /// </summary>
        public int ReadHubVersionStart(string[] args)
        {
            DebugMsg.WriteLine("IspViaCollectionProcess ReadHubVersionStart Data Initialization");
            ArgParser(args);
            _isStart = true;
            _processState = ProcessState.Start;
            _workingDirectory =
                Path.Combine(Environment.CurrentDirectory, "tools", _toolFolder);
            _readLogPath = Path.Combine(_workingDirectory, _readLogName);
            // Setting.ini is rewritten for the parsed hubs before the loop runs.
            WriteViaToolInifile(_hubInfoList);
            _status = ReadHubState();
            return (int) _status;
        }

        /// <summary>
        /// Runs one state per pass until End or Timeout clears _isStart. _status starts as Fail and
        /// is set here only on Success or DeviceNotFound.
        /// </summary>
        private Status ReadHubState()
        {
            var fwVersion = "";
            var hubList = new List<USB.USBHub>();
            while (_isStart)
                switch (_processState)
                {
                    case ProcessState.Start:
                        DebugMsg.WriteLine("ReadHubState = {0}", ProcessState.Start);
                        if (File.Exists(_readLogPath)) File.Delete(_readLogPath);
                        _processState = ProcessState.CheckDevice;
                        break;
                    case ProcessState.CheckDevice:
                        DebugMsg.WriteLine("ReadHubState = {0}", ProcessState.CheckDevice);
                        hubList = USB.GetHubList();
                        // The state changes only inside this loop, so at least one hub must have
                        // been parsed for CheckDevice to move on.
                        foreach (var hubInfo in _hubInfoList)
                        {
                            // Hubs are matched by searching each instance ID for VID_xxxx&PID_yyyy
                            // built from the arguments; Contains is case-sensitive, so the given
                            // ids must match the case used in the instance ID.
                            _vidPid = $"VID_{hubInfo.Vid}&PID_{hubInfo.Pid}";
                            if (hubList.Exists(x => x.HubInstanceID.Contains(_vidPid)))
                            {
                                DebugMsg.WriteLine("Device Found = {0}", _vidPid);
                                // The version is the matched hub's bcdDevice, upper-cased and
                                // appended to the log as one line per hub.
                                fwVersion = hubList.Find(x => x.HubInstanceID.Contains(_vidPid)).BcdDevice.ToUpper();
                                File.AppendAllText(_readLogPath, $"[{hubInfo.ChipName}][{hubInfo.Number}] Version={fwVersion}\n");
                                _processState = ProcessState.Wait;
                            }
                            else
                            {
                                _processState = ProcessState.End;
                                _status = Status.DeviceNotFound;
                                // This break leaves the foreach, not the switch: the first missing
                                // hub ends the run with DeviceNotFound, and lines already written
                                // for earlier hubs stay in the log.
                                break;
                            }
                        }
                        break;
                    case ProcessState.Wait:
                        DebugMsg.WriteLine("ReadHubState = {0}", ProcessState.Wait);
                        // The log was written during CheckDevice, so its whole text is read back
                        // here and echoed to the debug output by ReadVersion.
                        if (File.Exists(_readLogPath))
                        {
                            DebugMsg.WriteLine("File.Exists {0}", _readLogPath);
                            fwVersion = File.ReadAllText(_readLogPath);
                            _processState = ProcessState.ReadVersion;
                        }

                        break;
                    case ProcessState.ReadVersion:
                        DebugMsg.WriteLine("ReadHubState = {0}", ProcessState.ReadVersion);
                        DebugMsg.WriteLine(fwVersion);
                        _processState = ProcessState.End;
                        _status = Status.Success;
                        break;
                    case ProcessState.End:
                        DebugMsg.WriteLine("ReadHubState = {0}", ProcessState.End);
                        _isStart = false;
                        TimerStop();
                        break;
                    // Timeout is set only by TimeOutCount; the status returned is whatever _status
                    // held at that moment.
                    case ProcessState.Timeout:
                        DebugMsg.WriteLine("ReadHubState = {0}", ProcessState.Timeout);
                        _isStart = false;
                        TimerStop();
                        break;
                }

            return _status;
        }

        /// <summary>
        /// Clears old images from Binfile, copies each hub's image in, rewrites Setting.ini and
        /// then runs the update loop, returning the Status value as an int. Directory.GetFiles
        /// throws if the Binfile folder does not exist.
        /// </summary>
        public int UpdateHubStart(string[] args)
        {
            DebugMsg.WriteLine("IspViaCollectionProcess UpdateHubStart Hub and PD Data Initialization");
            ArgParser(args);
            _isStart = true;
            _processState = ProcessState.Start;

            _workingDirectory =
                Path.Combine(Environment.CurrentDirectory, "tools", _toolFolder);
            _updateLogPath = Path.Combine(_workingDirectory, _updateLogName);
            _toolLogPath = Path.Combine(_workingDirectory, _toolLog);
            _toolUiLogPath = Path.Combine(_workingDirectory, _toolUiLog);

            //delete previous file
            DeleteAllFile(Directory.GetFiles(Path.Combine(_workingDirectory,"Binfile"), _searchImageType));

            foreach (var hubInfo in _hubInfoList)
            {
                // Images are copied from "image" under the current directory into the tool's
                // Binfile folder. File.Copy throws if the source is missing. A hub without an
                // image is left out, like one given "x.bin".
                if (hubInfo.Image == "x.bin" || string.IsNullOrEmpty(hubInfo.Image)) continue;

                _sourceImagePath =
                    Path.Combine(Environment.CurrentDirectory, "image", hubInfo.Image);
                _destImagePath =
                    Path.Combine(Environment.CurrentDirectory, "tools", _toolFolder, "Binfile", hubInfo.Image);
                CopyFiletoToolPath(_sourceImagePath, _destImagePath);
            }

            // The settings are written after the copies, naming the same image files now in
            // Binfile.
            WriteViaToolInifile(_hubInfoList);
            _status = UpdateHubState();
            return (int) _status;
        }
        /// <summary>
        /// Builds _updatedInfoList from debug_UI.log: for Hub[1] up to Hub[n], with n the number of
        /// parsed hubs, it takes the text between the first devID: after that tag and the next
        /// comma. If a tag or devID: is absent, IndexOf gives -1 and the next search or Substring
        /// throws.
        /// </summary>
        private void UiLogParser()
        {                       
            var ui_result = File.ReadAllText(_toolUiLogPath);

            for (int i = 1; i < _hubInfoList.Count+1; i++)
            {
                var info = new UpdatedInfo();
                var hubTag = $"Hub[{i}]";
                info.Tag = hubTag;
                var tagIndex = ui_result.IndexOf(hubTag, 0);
                var beforeTag = "devID:";
                var afterTag = ",";
                var beginIndex = ui_result.IndexOf(beforeTag, tagIndex);
                var endIndex = ui_result.IndexOf(afterTag, beginIndex + 1);
                var vidpid = ui_result.Substring(beginIndex + beforeTag.Length, endIndex - (beginIndex + beforeTag.Length)).Trim();
                // The hex ID is normalised to eight upper-case digits, so devID: 5e30625 becomes
                // 05E30625, the form it must take to match HubInfo.VidPid.
                info.VidPid = String.Format("{0:X8}", int.Parse(vidpid, NumberStyles.HexNumber));
                _updatedInfoList.Add(info);
            }
        }
        /// <summary>
        /// Sets the overall result from the collected Result.txt text: Success if it contains
        /// return code=0 anywhere, else Fail. Both branches log the same per-hub lines; only the
        /// returned status differs.
        /// </summary>
        private Status UpdateHubResultParser(string result)
        {
            // UiLogParser must run first, since the tags and IDs looped over below come from it.
            UiLogParser();

            var status = Status.Fail;
            var updatedInfoStr = "return code=0";
            var lineTag = "\r\n";
            var index = result.IndexOf(updatedInfoStr, 0);

            if (index != -1) //Pass
            {             
             
                foreach(UpdatedInfo info in _updatedInfoList)
                {
                    updatedInfoStr = info.Tag;
                    index = result.IndexOf(updatedInfoStr, 0);
                    var lineIndex = result.IndexOf(lineTag, index + 1);
                    // Each hub's log is the text after its Hub[i] tag up to the next CRLF; the tag
                    // must be present and followed by CRLF, or Substring throws.
                    var log = result.Substring(index + updatedInfoStr.Length, lineIndex - (index + updatedInfoStr.Length));
                    // The hub is found by its USB2 VidPid; if none contains it, Find returns a
                    // default HubInfo, whose null fields print as empty brackets.
                    var hubInfo = _hubInfoList.Find(x => x.VidPid.Contains(info.VidPid));
                    DebugMsg.WriteLine($"[{hubInfo.ChipName}][{hubInfo.Number}]{log}");
                }
                status = Status.Success;
            }
            else
            {
                foreach (UpdatedInfo info in _updatedInfoList)
                {
                    updatedInfoStr = info.Tag;
                    index = result.IndexOf(updatedInfoStr, 0);
                    var lineIndex = result.IndexOf(lineTag, index + 1);
                    var log = result.Substring(index + updatedInfoStr.Length, lineIndex - (index + updatedInfoStr.Length));
                    var hubInfo = _hubInfoList.Find(x => x.VidPid.Contains(info.VidPid));
                    DebugMsg.WriteLine($"[{hubInfo.ChipName}][{hubInfo.Number}]{log}");
                }
            }
            return status;
        }        

        /// <summary>
        /// Has the same loop shape as ReadHubState, with an Update step that runs the tool and a
        /// Parsing step for its results.
        /// </summary>
        private Status UpdateHubState()
        {
            var updateLog = "";
            var hubList = new List<USB.USBHub>();
            while (_isStart)
                switch (_processState)
                {                        
                    case ProcessState.Start:
                        DebugMsg.WriteLine("UpdateHubState = {0}", ProcessState.Start);
                        if (File.Exists(_updateLogPath)) File.Delete(_updateLogPath);
                        _processState = ProcessState.CheckDevice;
                        break;
                    case ProcessState.CheckDevice:
                        DebugMsg.WriteLine("UpdateHubState = {0}", ProcessState.CheckDevice);
                        hubList = USB.GetHubList();
                        int haveExistDevice = 0;
                        foreach (var hubInfo in _hubInfoList)
                        {
                            _vidPid = $"VID_{hubInfo.Vid}&PID_{hubInfo.Pid}";
                            if (hubList.Exists(x => x.HubInstanceID.Contains(_vidPid)))
                            {
                                DebugMsg.WriteLine("Device Found = {0}", _vidPid);
                                haveExistDevice++;
                            }
                        }
                        // Every parsed hub must be present on the system at once; if any is
                        // missing, the run ends as DeviceNotFound.
                        if (haveExistDevice == _hubInfoList.Count)
                            _processState = ProcessState.Update;
                        else
                        {
                            _processState = ProcessState.End;
                            _status = Status.DeviceNotFound;
                        }
                        break;
                    case ProcessState.Update:
                        DebugMsg.WriteLine("UpdateHubState = {0}", ProcessState.Update);
                        // Because the output is redirected, CreateProcess has waited for the tool
                        // to end, so the exit code is final: 0 moves on to Wait, while -1 from an
                        // exception or any other code ends the run as Fail.
                        if (CreateProcess(ProcessState.Update, _toolName, GetCommand(CmdList.UpdateHub), true) == 0)
                        {
                            _processState = ProcessState.Wait;
                            // The process object is disposed here and again at End.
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
                        // CreateProcess has already appended Result.txt to QUpdate.log, so this
                        // normally finds it on the first pass.
                        if (File.Exists(_updateLogPath))
                        {
                            DebugMsg.WriteLine("File.Exists {0}", _updateLogPath);
                            updateLog = File.ReadAllText(_updateLogPath);
                            _processState = ProcessState.Parsing;
                        }

                        break;
                    case ProcessState.Parsing:
                        DebugMsg.WriteLine("UpdateHubState = {0}", ProcessState.Parsing);
                        _status = UpdateHubResultParser(updateLog);
                        _processState = ProcessState.End;
                        break;                
                    case ProcessState.UninstallDriver:
                        DebugMsg.WriteLine("UpdateHubState = {0}", ProcessState.UninstallDriver);
                        // The uninstall command counts exit code 1 as done and anything else as
                        // Fail. Passing Update makes CreateProcess append Result.txt to
                        // QUpdate.log here too.
                        if (1 == CreateProcess(ProcessState.Update, _toolName, GetCommand(CmdList.UninstallDriver),
                            true))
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
                    // End and Timeout both stop the loop, the timer and the process object; only
                    // _status tells the caller which outcome occurred.
                    case ProcessState.End:
                        DebugMsg.WriteLine("UpdateHubState = {0}", ProcessState.End);
                        _isStart = false;
                        TimerStop();
                        SafeDestroy(_process);
                        break;
                    case ProcessState.Timeout:
                        DebugMsg.WriteLine("UpdateHubState = {0}", ProcessState.Timeout);
                        _isStart = false;
                        TimerStop();
                        SafeDestroy(_process);
                        break;
                }

            return _status;
        }

        private enum CmdList
        {
            None,
            InstallDriver,
            UninstallDriver,
            ReadHubVersion,
            UpdateHub
        }

        /// <summary>
        /// States of both loops; ReadHubState uses Start, CheckDevice, Wait, ReadVersion, End and
        /// Timeout.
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
            End
        }

        /// <summary>
        /// The numeric values are what the entry points return: Success 0, Fail 1, Timeout 2,
        /// DeviceNotFound 3.
        /// </summary>
        private enum Status
        {
            Success,
            Fail,
            Timeout,
            DeviceNotFound,
            ArgumnetsMismatch
        }

        /// <summary>
        /// One hub from the arguments, held as strings; DataParser fills every field except
        /// Version, and VidPid holds the derived USB2 ID.
        /// </summary>
        public struct HubInfo
        {           
            public string Number;
            public string ChipName;
            public string Vid;
            public string Pid;
            public string Layer;
            public string Index;
            public string Version;
            public string Image;
            public string VidPid;
        }
        /// <summary>
        /// One Hub[i] entry from debug_UI.log: Tag is the Hub[i] label and VidPid the eight-digit
        /// devID.
        /// </summary>
        public struct UpdatedInfo
        {
            public string Tag;          
            public string VidPid;
        }
    }
}
