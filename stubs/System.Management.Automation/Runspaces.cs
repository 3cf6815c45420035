// Stand-in for PowerShell remoting to Exchange Online (System.Management.Automation.Runspaces): a
// runspace opened on a WSManConnectionInfo checks its login against the tenant of CTenant and holds
// one of its sessions until it is closed, and its pipeline runs the Exchange commands there. It
// holds only the members that this project calls.
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace System.Management.Automation.Runspaces
{
    public enum AuthenticationMechanism
    {
        Basic,
        Kerberos
    }

    public enum RunspaceState
    {
        BeforeOpen,
        Opened,
        Closed
    }

    public class RunspaceStateInfo
    {
        public RunspaceState State { get; internal set; }
    }

    public class WSManConnectionInfo
    {
        /// <summary>
        /// The shell URI argument is ignored in this stub, while the real class keeps it as
        /// ShellUri to pick the remote endpoint.
        /// </summary>
        public WSManConnectionInfo(Uri csUri, string strShellUri, PSCredential csCredential)
        {
            ConnectionUri = csUri;
            Credential = csCredential;
        }
        public Uri ConnectionUri { get; }
        public PSCredential Credential { get; }
        /// <summary>
        /// Nothing in this stub reads this or the redirect count below, whereas the real client
        /// uses them to authenticate and follow redirects.
        /// </summary>
        public AuthenticationMechanism AuthenticationMechanism { get; set; }
        public int MaximumConnectionRedirectionCount { get; set; }
    }

    public static class RunspaceFactory
    {
        public static Runspace CreateRunspace()
        {
            return new Runspace(null);
        }
        public static Runspace CreateRunspace(WSManConnectionInfo csConnectionInfo)
        {
            return new Runspace(csConnectionInfo);
        }
    }

    public class Runspace : IDisposable
    {
        private readonly WSManConnectionInfo m_csConnectionInfo;

        internal Runspace(WSManConnectionInfo csConnectionInfo)
        {
            m_csConnectionInfo = csConnectionInfo;
        }
        public RunspaceStateInfo RunspaceStateInfo { get; } = new RunspaceStateInfo();
        internal string UserName => m_csConnectionInfo?.Credential.UserName;

        public void Open()
        {
            // Without connection info this stub only changes state, where the real runspace starts
            // a local PowerShell session.
            if (m_csConnectionInfo != null)
            {
                CTenant.Current.CheckLogin(m_csConnectionInfo.ConnectionUri.Host, m_csConnectionInfo.Credential);
                CTenant.Current.OpenSession(m_csConnectionInfo.ConnectionUri.Host);
            }
            RunspaceStateInfo.State = RunspaceState.Opened;
        }
        public void Close()
        {
            if (m_csConnectionInfo != null && RunspaceStateInfo.State == RunspaceState.Opened)
            {
                CTenant.Current.CloseSession();
            }
            RunspaceStateInfo.State = RunspaceState.Closed;
        }
        public void Dispose()
        {
            Close();
        }
        public Pipeline CreatePipeline()
        {
            return new Pipeline(this);
        }
    }

    public class Pipeline : IDisposable
    {
        private readonly Runspace m_csRunspace;

        internal Pipeline(Runspace csRunspace)
        {
            m_csRunspace = csRunspace;
        }
        public List<Command> Commands { get; } = new List<Command>();

        public Collection<PSObject> Invoke()
        {
            if (m_csRunspace.RunspaceStateInfo.State != RunspaceState.Opened)
            {
                throw new InvalidOperationException("The runspace is not open.");
            }
            Collection<PSObject> lstResults = new Collection<PSObject>();
            foreach (Command csCommand in Commands)
            {
                foreach (PSObject csResult in CTenant.Current.Invoke(csCommand, m_csRunspace.UserName))
                {
                    lstResults.Add(csResult);
                }
            }
            return lstResults;
        }
        public void Stop()
        {
        }
        public void Dispose()
        {
        }
    }

    public class Command
    {
        public Command(string strCommandText)
        {
            CommandText = strCommandText;
        }
        public string CommandText { get; }
        public Dictionary<string, object> Parameters { get; } = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
    }
}
