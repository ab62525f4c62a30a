/*
 * A trace listener that appends every entry to a file in the application base directory, opening
 * and closing the file on each call. All Write and WriteLine overloads pass through Format, so
 * each entry gets a timestamp, an optional category and a trailing CRLF. As a result, Write and
 * WriteLine produce identical output.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;

namespace SCADA_DAQ.Updater
{
    public class LogerTraceListener : TextWriterTraceListener
    {
        private string m_fileName;
        public LogerTraceListener(string fileName)
        {
            string dir = System.AppDomain.CurrentDomain.BaseDirectory;
            if (!Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }
            // fileName is appended straight onto the base directory path, so a bare file name
            // lands beside the executable.
            m_fileName = dir + fileName;
        }

        public override void Write(string message)
        {
            message = Format(message, "");
            File.AppendAllText(m_fileName, message);
        }

        public override void Write(object obj)
        {
            string str = Format(obj, "");
            File.AppendAllText(m_fileName, str);
        }

        public override void WriteLine(object obj)
        {
            string str = Format(obj, "");
            File.AppendAllText(m_fileName, str);
        }

        public override void WriteLine(string message)
        {
            message = Format(message, "");
            File.AppendAllText(m_fileName, message);
        }
        public override void WriteLine(object obj, string category)
        {
            string str = Format(obj, category);
            File.AppendAllText(m_fileName, str);
        }

        public override void WriteLine(string message, string category)
        {
            message = Format(message, category);
            File.AppendAllText(m_fileName, message);
        }

        /// <summary>
        /// WriteLine("started", "Init") gives the local time as yyyy-MM-dd HH:mm:ss, then "[Init]
        /// started" and CRLF. An exception logs its message and stack trace on separate lines. Any
        /// other object uses ToString, so a null obj throws.
        /// </summary>
        private string Format(object obj, string category)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendFormat("{0} ", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            if (!string.IsNullOrEmpty(category))
            {
                sb.AppendFormat("[{0}] ", category);
            }

            if (obj is Exception)
            {
                Exception e = (Exception)obj;
                sb.Append(e.Message + "\r\n");
                sb.Append(e.StackTrace + "\r\n");
            }
            else
            {
                sb.Append(obj.ToString() + "\r\n");
            }
            return sb.ToString();
        }
    }
}
