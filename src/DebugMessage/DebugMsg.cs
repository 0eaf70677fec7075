/*
 * Static console logger that can also append to a log file: every Write and WriteLine overload
 * always prints to the console, and when file logging is on it also appends a line stamped with
 * DateTime.Now to InterfaceDebug.log in the working directory. File logging turns on only when
 * IsCheckDebug finds the marker file tools\debug.dorvilia under the working directory, so it has
 * to be called before the writes that should reach the file; nothing turns it off again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Timers;
using USBLib;
using System.Xml.XPath;
using System.IO;

namespace DebugMessage
{
    public class DebugMsg
    {
        private static bool _enable = false;
        private static string _fileName = "InterfaceDebug.log";
        /// <summary>
        /// Both paths are fixed at type initialization from the working directory of that moment;
        /// static initializers run in textual order, so _fileName is already set here.
        /// </summary>
        private static string _filePath = Environment.CurrentDirectory+"\\"+_fileName;
        private static string _debug = "debug.dorvilia";
        private static string _fileDebug = Environment.CurrentDirectory + "\\tools\\" + _debug;

        //Check Debug 
        public static void IsCheckDebug()
        {
            // There is no else branch, so a missing marker leaves the flag as it was.
            if(File.Exists(_fileDebug))
            {
                _enable = true;
            }
        }

        //Format 
        public static void Write(string message)
        {
            if (_enable)
            {
                DateTime TD = DateTime.Now;
                File.AppendAllText(_filePath, string.Format("{0} : {1}\r\n", TD, message));
            }
            Console.Write(message);
        }

        /// <summary>
        /// message is a composite format string; for example ("TimerStart Timeout={0}s", 60) gives
        /// "TimerStart Timeout=60s" on both outputs.
        /// </summary>
        public static void WriteLine(string message,object arg0)
        {
            if (_enable)
            {
                string.Format(message, arg0);
                DateTime TD = DateTime.Now;
                File.AppendAllText(_filePath, string.Format("{0} : {1} \r\n", TD, string.Format(message, arg0)));
            }
            Console.WriteLine(string.Format(message,arg0));
        }

        public static void WriteLine(string message, object arg0, object arg1)
        {
            if (_enable)
            {
                DateTime TD = DateTime.Now;
                File.AppendAllText(_filePath, string.Format("{0} : {1} \r\n", TD, string.Format(message, arg0, arg1)));
            }
            Console.WriteLine(string.Format(message, arg0, arg1));
        }

 
        public static void WriteLine(string message)
        {
            if (_enable)
            {
                DateTime TD = DateTime.Now;             
                File.AppendAllText(_filePath, string.Format("{0} : {1}\r\n", TD, message));            
            }
            Console.WriteLine(message);
        }


        /// <summary>
        /// Each sub-message is followed by one space, so ("Ver:", {"A","B"}) builds "Ver:A B " plus
        /// CRLF after the timestamp prefix.
        /// </summary>
        public static void WriteLine(string message , string[] subMessage)
        {
            DateTime TD = DateTime.Now;
            string dayInfo = string.Format("{0} : ", TD);
            StringBuilder data = new StringBuilder(dayInfo);
            data.Append(message);
            foreach (string dataString in subMessage)
                data.Append(dataString+" ");
            data.Append("\r\n");
            if (_enable)
            {
                File.AppendAllText(_filePath, data.ToString());
            }           
            // The console gets the message and its sub-messages without the timestamp.
            Console.Write(data.Remove(0, dayInfo.Length));
        }

        public static void WriteLine(string[] message)
        {
            DateTime TD = DateTime.Now;        
            StringBuilder data = new StringBuilder(string.Format("{0} : ", TD));
            foreach (string dataString in message)
                data.Append(dataString+ " ");

            if (_enable)
            {
                // The CRLF is added only on the file branch; Console.WriteLine supplies its own
                // line end.
                data.Append("\r\n");
                File.AppendAllText(_filePath, data.ToString());
            }
            // The console line starts with the timestamp, followed by the parts.
            Console.WriteLine(data);
        }
    }


  
}
