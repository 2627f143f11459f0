// Stand-in for the maker's log library MSILog (not available here): writes each line, with its
// time and level, to <temp folder>\<name>.log, outside the install folder.
using System;
using System.IO;

namespace MSILog
{
    public class clsLog
    {
        private readonly string m_strLogPath;
        private readonly object m_Lock = new object();

        public clsLog(string strName)
        {
            m_strLogPath = Path.Combine(Path.GetTempPath(), strName + ".log");
        }

        public void AddReportLog(string strMessage, int iLevel, int iDestination)
        {
            Write("REPORT", strMessage, iLevel);
        }

        public void AddExceptionLog(string strMessage, int iLevel, int iDestination)
        {
            Write("EXCEPTION", strMessage, iLevel);
        }

        private void Write(string strKind, string strMessage, int iLevel)
        {
            lock (m_Lock)
            {
                File.AppendAllText(m_strLogPath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " [" + strKind + " " + iLevel + "] " + strMessage + Environment.NewLine);
            }
        }
    }
}
