using System;
using System.Collections.Generic;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Security;

namespace WebHook2019
{
    /// <summary>
    /// Checks an admin login and lists mailboxes through a remote PowerShell session to Exchange
    /// Online. Neither call throws: a failure returns false with its message in strErrorMessage.
    /// The first parameter of each is taken as the callers pass it and selects nothing.
    /// </summary>
    public class CMailboxEnumerator
    {
        public bool CheckCredential(string strDomainType, string strUserName, string strPassword, ref string strErrorMessage)
        {
            try
            {
                // Opening the runspace is where the login is checked.
                using (Runspace csRunspace = RunspaceFactory.CreateRunspace(GetConnectionInfo(strUserName, strPassword)))
                {
                    csRunspace.Open();
                    csRunspace.Close();
                }
            }
            catch (Exception csException)
            {
                strErrorMessage = csException.Message;
                return false;
            }
            return true;
        }

        public bool GetMailboxList(string strDomainType, string strUserName, string strPassword, ref List<Tuple<string, string, string>> lstMailboxes, ref string strErrorMessage)
        {
            try
            {
                using (Runspace csRunspace = RunspaceFactory.CreateRunspace(GetConnectionInfo(strUserName, strPassword)))
                {
                    csRunspace.Open();
                    using (Pipeline csPipeline = csRunspace.CreatePipeline())
                    {
                        Command csCommand = new Command("Get-Mailbox");
                        csCommand.Parameters.Add("ResultSize", "Unlimited");
                        csPipeline.Commands.Add(csCommand);

                        foreach (PSObject csMailbox in csPipeline.Invoke())
                        {
                            lstMailboxes.Add(new Tuple<string, string, string>(
                                Convert.ToString(csMailbox.Properties["DisplayName"].Value),
                                Convert.ToString(csMailbox.Properties["PrimarySmtpAddress"].Value),
                                Convert.ToString(csMailbox.Properties["AuditEnabled"].Value)));
                        }
                    }
                    csRunspace.Close();
                }
            }
            catch (Exception csException)
            {
                strErrorMessage = csException.Message;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Builds the connection as CExchAuditEnable.IsExchAuditEnableSingleMail does: the cloud
        /// endpoint with Basic authentication and up to 40 redirects.
        /// </summary>
        private WSManConnectionInfo GetConnectionInfo(string strUserName, string strPassword)
        {
            SecureString csPassword = new SecureString();
            foreach (char c in strPassword)
            {
                csPassword.AppendChar(c);
            }
            PSCredential csCredential = new PSCredential(strUserName, csPassword);
            Uri csUri = new Uri("https://ps.outlook.com/PowerShell-LiveID?PSVersion=2.0");
            WSManConnectionInfo csWSMan = new WSManConnectionInfo(csUri, "http://schemas.microsoft.com/powershell/Microsoft.Exchange", csCredential);
            csWSMan.AuthenticationMechanism = AuthenticationMechanism.Basic;
            csWSMan.MaximumConnectionRedirectionCount = 40;
            return csWSMan;
        }
    }
}
