// Stand-in for the Windows service manager (System.ServiceProcess), used only in the non-Windows build:
// a service counts as installed when a systemd unit of that name exists on this machine.
using System;
using System.IO;
using System.Linq;

namespace System.ServiceProcess
{
    public class ServiceController : IDisposable
    {
        private static readonly string[] m_UnitFolders = { "/etc/systemd/system", "/lib/systemd/system", "/usr/lib/systemd/system" };
        private readonly string m_strName;

        public ServiceController(string strName)
        {
            m_strName = strName;
        }

        // the unit file of the service; InvalidOperationException, as on Windows, when it is not installed
        public string Status
        {
            get
            {
                string strUnit = m_UnitFolders.Select(folder => Path.Combine(folder, m_strName + ".service")).FirstOrDefault(File.Exists);
                if (strUnit == null)
                    throw new InvalidOperationException("Service " + m_strName + " was not found on computer '.'");
                return strUnit;
            }
        }

        public void Dispose()
        {
        }
    }
}
