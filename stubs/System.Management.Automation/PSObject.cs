// Stand-in for PowerShell remoting to Exchange Online (System.Management.Automation), since the real
// package has no WSMan client on Linux. It holds only the members that this project calls.
using System.Collections.Generic;
using System.Security;

namespace System.Management.Automation
{
    public class PSCredential
    {
        public PSCredential(string strUserName, SecureString csPassword)
        {
            UserName = strUserName;
            Password = csPassword;
        }
        public string UserName { get; }
        public SecureString Password { get; }
    }

    public class PSObject
    {
        public Dictionary<string, PSPropertyInfo> Properties { get; } = new Dictionary<string, PSPropertyInfo>();

        internal PSObject Add(string strName, object csValue)
        {
            Properties[strName] = new PSPropertyInfo { Value = csValue };
            return this;
        }
    }

    public class PSPropertyInfo
    {
        public object Value { get; internal set; }
    }
}
