using System.Management;
using com.branovik.agent.ncentralassettag;

namespace com.branovik.agent.framework.wmi.common
{
    /// <summary>
    /// A WMI scope on \\address\nameSpace; like WMI, it passes the credentials only to a remote
    /// address.
    /// </summary>
    public class WMIConnection : WMI
    {
        public WMIConnection(string address, string nameSpace, string username, string password, bool connectNow)
            : base(address, null, username, password)
        {
            Scope.Path.NamespacePath = nameSpace;
            if (connectNow)
            {
                Connect();
            }
        }

        public ManagementScope WMIScope
        {
            get { return Scope; }
        }
    }
}
