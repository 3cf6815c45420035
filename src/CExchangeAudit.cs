/*
 * Talks to Exchange through remote PowerShell and a mailbox enumerator helper to check
 * credentials, list mailboxes, turn on mailbox auditing and fetch admin audit log entries. The
 * constructor keeps the user name, password and target; the remote PowerShell methods each build
 * their own credential and WSMan connection, open a runspace, run one cmdlet and dispose it, so no
 * connection is shared between calls. ValidateCredentials and GetExchEmails report failure through
 * m_CExchAuditError, which they reset to null first, while the PowerShell methods rethrow failures
 * as plain exceptions. WriteErrorLog appends timestamped lines to a size-capped text file beside
 * the entry executable.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Security;
using System.Reflection;
using WebHook2019;

namespace ExchMailAuditCS
{
    /// <summary>
    /// Holds one set of Exchange credentials and runs checks and auditing commands with them; an
    /// instance keeps its error state only for the most recent ValidateCredentials or GetExchEmails
    /// call.
    /// </summary>
    public class CExchAuditEnable
    {
        /// <summary>
        /// The third argument is kept as the domain name that is later passed to
        /// CMailboxEnumerator, and the server type field is set to an empty string; strFQDN is not
        /// checked for null and is used only to build the on-premises URI.
        /// </summary>
        public CExchAuditEnable(string strUserName, string strPassword, string strServerType, string strFQDN)
        {
            if (strUserName == null)
                throw new ArgumentNullException("UserName");
            if (strPassword == null)
                throw new ArgumentNullException("Password");
            if (strServerType == null)
                throw new ArgumentNullException("ServerType");
            m_strDomainName = strServerType;
            strServerType = "";

            m_strUserName = strUserName;
            m_strPassword = strPassword;
            m_strServerType = strServerType;
            m_strFQDN = strFQDN;
        }

        /// <summary>
        /// Returns the file length in megabytes, for example 15728640 bytes gives 15728640 / 1024 /
        /// 1024 = 15.0; any failure, such as a missing file, is swallowed and yields 0.0.
        /// </summary>
        public double GetFileSizeInMB(string str_FilePath)
        {
            double doubleFileSize = 0.0;
            try
            {
                System.IO.FileInfo csFileInfo = new System.IO.FileInfo(str_FilePath);

                long longFileLength = csFileInfo.Length;
                // 1048576  means representation of 1MB converted into byte. // Or 1 MB = 1048576 bytes
                doubleFileSize = (float)longFileLength / 1024 / 1024;


            }
            catch (Exception)
            {
            }
            return doubleFileSize;
        }

        /// <summary>
        /// Full path of the entry executable, which WriteErrorLog trims to a folder to place its
        /// log file.
        /// </summary>
        public static string ExecutionPath
        {
            get
            {
                //Gets the location of the entry executable
                return Assembly.GetEntryAssembly().Location;
            }
        }
        /// <summary>
        /// Cuts the string at its last backslash, so "C:\App\tool.exe" becomes "C:\App"; a string
        /// with no backslash comes back unchanged, and a null argument throws on Contains.
        /// </summary>
        public static string AlterUrlToFileName(string urlString)
        {
            string strFolderPath = urlString;
            if (urlString.Contains("\\"))
            {
                int nLastIndex = urlString.LastIndexOf("\\");
                strFolderPath = urlString.Substring(0, nLastIndex);
            }
            return strFolderPath;
        }

        /// <summary>
        /// Appends one timestamped line per call to ExchvalidLog.txt in the executable's folder;
        /// every exception is swallowed so logging can never break the caller.
        /// </summary>
        public void WriteErrorLog(string errLog )
        {
            try
            {
                String strFilename = AlterUrlToFileName(ExecutionPath);
                if (!string.IsNullOrEmpty(strFilename))
                {
                    strFilename = strFilename + @"\ExchvalidLog.txt";
                }

                // A log over 10 MB is deleted so the next line starts a fresh file, which keeps
                // the file from growing without bound.
                if (System.IO.File.Exists(strFilename) && ((GetFileSizeInMB(strFilename)) > 10))
                {
                    System.IO.File.Delete(strFilename);
                }

                if (!System.IO.File.Exists(strFilename))
                {
                    System.IO.File.Create(strFilename).Dispose();
                }
                // Opened in append mode, so earlier lines stay in place.
                TextWriter tsw = new StreamWriter(strFilename, true);
                tsw.WriteLine(DateTime.Now.ToString() + "   " + errLog);
                tsw.Close();
            }
            catch (Exception )
            {
            }
        }
        /// <summary>
        /// Returns true only when CMailboxEnumerator.CheckCredential succeeds; on failure or any
        /// exception it returns false and leaves the reason in m_CExchAuditError.
        /// </summary>
        public bool ValidateCredentials()
        {
            bool blnIsValidcredential = true;
            try
            {
                // Cleared first so a caller reading the property after this call sees only this
                // call's outcome.
                m_CExchAuditError = null;

                string strErrorMessage = "";

                CMailboxEnumerator mbEnumerator = new CMailboxEnumerator();
                // The enumerator fills strErrorMessage by reference; that text becomes the stored
                // exception when it reports failure.
                blnIsValidcredential = mbEnumerator.CheckCredential(m_strDomainName, m_strUserName, m_strPassword, ref strErrorMessage);
                if (!blnIsValidcredential)
                {
                    m_CExchAuditError = new CExchAuditError();
                    m_CExchAuditError.HasError = true;
                    m_CExchAuditError.Error = new System.Exception(strErrorMessage);
                }
            }
            catch (Exception ex)
            {
                m_CExchAuditError = new CExchAuditError();
                m_CExchAuditError.HasError = true;
                m_CExchAuditError.Error = ex;
                WriteErrorLog("In Catch statement :" + ex.Message.ToString());
                // Logs up to two levels of inner exception messages and the first inner
                // exception's stack trace, since the outer message alone may not name the cause.
                if (ex.InnerException != null)
                {
                    WriteErrorLog("Inner Exception : " + ex.InnerException.Message.ToString());
                    if (ex.InnerException.InnerException != null)
                        WriteErrorLog("Inner Exception message : " + ex.InnerException.InnerException.Message.ToString());
                    WriteErrorLog("Stack Trace : " + ex.InnerException.StackTrace);
                }
                blnIsValidcredential = false;
            }
            return blnIsValidcredential;
        }
        /// <summary>
        /// Null after a successful ValidateCredentials or GetExchEmails call; otherwise HasError is
        /// true and Error holds the cause.
        /// </summary>
        public CExchAuditError m_CExchAuditError { get; set; }
        private string m_strUserName { get; set; }
        private string m_strDomainName { get; set; }
        private string m_strPassword { get; set; }
        private string m_strServerType { get; set; }
        private string m_strFQDN { get; set; }

        /// <summary>
        /// Opens a local runspace and sets the PowerShell execution policy to Unrestricted; it
        /// returns true or throws, and on either failure path disposes the runspace before
        /// rethrowing.
        /// </summary>
        private bool PowerShellUnrestricted()
        {
            Runspace csRunspace = null;
            try
            {
                csRunspace = RunspaceFactory.CreateRunspace();
                if (csRunspace.RunspaceStateInfo.State != RunspaceState.Opened)
                {
                    csRunspace.Open();
                }
            }
            catch (Exception csException)
            {
                if (csRunspace.RunspaceStateInfo.State != RunspaceState.Closed)
                {
                    csRunspace.Close();
                }
                csRunspace.Dispose();
                csRunspace = null;

                // Only the message is carried over, so the original exception type and stack trace
                // are not passed to the caller.
                throw new Exception(csException.Message);
            }
            try
            {
                Pipeline csPipeline = csRunspace.CreatePipeline();
                Command csCommand = new Command("Set-ExecutionPolicy");
                csCommand.Parameters.Add("ExecutionPolicy", "Unrestricted");
                csPipeline.Commands.Add(csCommand);
                csPipeline.Invoke();

                if (csRunspace.RunspaceStateInfo.State != RunspaceState.Closed)
                {
                    csRunspace.Close();
                }
                csRunspace.Dispose();
                csRunspace = null;
                csPipeline.Stop();
                csPipeline.Dispose();
            }
            catch (Exception csException)
            {
                if (csRunspace.RunspaceStateInfo.State != RunspaceState.Closed)
                {
                    csRunspace.Close();
                }
                csRunspace.Dispose();
                csRunspace = null;

                throw new Exception(csException.Message);
            }
            return true;
        }

        /// <summary>
        /// Connects to Exchange remote PowerShell and returns how many mailboxes Get-Mailbox
        /// returns with ResultSize 5, so the result is at most five.
        /// </summary>
        public int Get5ExchMailbox()
        {
            int nMailBoxCntr = 0;
            // PSCredential needs a SecureString, so the stored plain password is copied into one
            // character by character.
            SecureString csPassword = new SecureString();
            foreach (char c in this.m_strPassword)
            {
                csPassword.AppendChar(c);
            }
            PSCredential csCredential = new PSCredential(this.m_strUserName, csPassword);
            Uri csUri;

            // Because the constructor stores an empty server type, this comparison with
            // "Exch_Server" is false and the online endpoint URI is chosen.
            if (m_strServerType == "Exch_Server")
            {
                csUri = new Uri("http://" + m_strFQDN + "/PowerShell/");
            }
            else
            {
                csUri = new Uri("https://ps.outlook.com/PowerShell-LiveID?PSVersion=2.0");
            }

            // The connection targets the Microsoft.Exchange PowerShell configuration, which
            // exposes the Exchange cmdlets such as Get-Mailbox and Set-Mailbox.
            WSManConnectionInfo csWSMan = new WSManConnectionInfo(csUri, "http://schemas.microsoft.com/powershell/Microsoft.Exchange", csCredential);

            // The on-premises branch uses Kerberos with the FQDN endpoint, while the online
            // endpoint uses Basic authentication.
            if (m_strServerType == "Exch_Server")
            {
                csWSMan.AuthenticationMechanism = AuthenticationMechanism.Kerberos;
            }
            else
            {
                csWSMan.AuthenticationMechanism = AuthenticationMechanism.Basic;
            }

            // Allows the remote endpoint to redirect the connection up to 40 times before the open
            // fails.
            csWSMan.MaximumConnectionRedirectionCount = 40;
            try
            {

                //Creates a PowerShell runspace using the connection we defined above.
                //A runspace is like an active PowerShell console

                using (Runspace csRunspace = RunspaceFactory.CreateRunspace(csWSMan))
                {
                    //Open the runspace, which means we open the connection to Exchange
                    csRunspace.Open();

                    //Creates a pipeline which we can use to issue commands
                    using (Pipeline csPipeline = csRunspace.CreatePipeline())
                    {
                        Command csCommand = new Command("Get-Mailbox");
                        csCommand.Parameters.Add("ResultSize", "5");
                        csPipeline.Commands.Add(csCommand);

                        //Execute the Get-Mailbox command
                        var results = csPipeline.Invoke();
                        // The count of returned objects is the result; the objects themselves are
                        // discarded.
                        nMailBoxCntr = results.Count;

                        //Stop the pipeline, cleanup, and close the runspace
                        csPipeline.Stop();
                    }
                    csRunspace.Close();
                }
            }
            catch (Exception csException)
            {
                throw new Exception(csException.Message);
            }
            return nMailBoxCntr;
        }

        /// <summary>
        /// Returns the mailbox tuples filled in by CMailboxEnumerator.GetMailboxList; when it
        /// reports failure the list is still returned and the reason is stored in
        /// m_CExchAuditError, and exceptions from the enumerator are not caught here.
        /// </summary>
        public List<Tuple<string, string, string>> GetExchEmails()
        {

            m_CExchAuditError = null;
            List<Tuple<string, string, string>> lstMailboxes = new List<Tuple<string, string, string>>();
            string strErrorMessage = "";

            CMailboxEnumerator mbEnumerator = new CMailboxEnumerator();
            bool retVal = mbEnumerator.GetMailboxList(m_strDomainName, m_strUserName, m_strPassword, ref lstMailboxes, ref strErrorMessage);
            if (!retVal)
            {
                m_CExchAuditError = new CExchAuditError();
                m_CExchAuditError.HasError = true;
                m_CExchAuditError.Error = new System.Exception(strErrorMessage);
            }

            return lstMailboxes;

        }

        /// <summary>
        /// Runs Set-Mailbox with AuditEnabled true for the given identity, turning auditing on for
        /// that mailbox; it returns true or throws, never false.
        /// </summary>
        public bool IsExchAuditEnableSingleMail(String Email)
        {
            try
            {

                SecureString csPassword = new SecureString();
                foreach (char c in this.m_strPassword)
                {
                    csPassword.AppendChar(c);
                }
                PSCredential csCredential = new PSCredential(this.m_strUserName, csPassword);
                // This method always connects to the online endpoint with Basic authentication,
                // whatever the stored server type.
                Uri csUri = new Uri("https://ps.outlook.com/PowerShell-LiveID?PSVersion=2.0");
                WSManConnectionInfo csWSMan = new WSManConnectionInfo(csUri, "http://schemas.microsoft.com/powershell/Microsoft.Exchange", csCredential);

                csWSMan.AuthenticationMechanism = AuthenticationMechanism.Basic;


                csWSMan.MaximumConnectionRedirectionCount = 40;
                using (Runspace csRunspace = RunspaceFactory.CreateRunspace(csWSMan))
                {
                    //Open the runspace, which means we open the connection to Exchange
                    csRunspace.Open();

                    //Creates a pipeline which we can use to issue commands
                    using (Pipeline csPipeline = csRunspace.CreatePipeline())
                    {
                        Command csCommand = new Command("Set-Mailbox");
                        csCommand.Parameters.Add("Identity", Email);
                        csCommand.Parameters.Add("AuditEnabled", true);
                        csPipeline.Commands.Add(csCommand);

                        //Execute the Set-Mailbox command
                        csPipeline.Invoke();


                        //Stop the pipeline and cleanup
                        csPipeline.Stop();
                        csPipeline.Dispose();
                    }
                }
                // Forces a garbage collection after the runspace and pipeline have been disposed.
                GC.Collect();


            }
            catch (Exception csException)
            {
                throw new Exception(csException.Message);
            }
            return true;
        }
        /// <summary>
        /// Uses the credentials passed in rather than the stored ones and returns the entries from
        /// Search-AdminAuditLog between the two dates as a list.
        /// </summary>
        public List<PSObject> GetExchAuditLogReports(string strUserName, string strPwd, String Startdate, String Enddate)
        {
            SecureString csPassword = new SecureString();
            foreach (char c in strPwd)
            {
                csPassword.AppendChar(c);
            }
            PSCredential csCredential = new PSCredential(strUserName, csPassword);
            Uri csUri = new Uri("https://ps.outlook.com/PowerShell-LiveID?PSVersion=2.0");
            WSManConnectionInfo csWSMan = new WSManConnectionInfo(csUri, "http://schemas.microsoft.com/powershell/Microsoft.Exchange", csCredential);


            csWSMan.AuthenticationMechanism = AuthenticationMechanism.Basic;


            csWSMan.MaximumConnectionRedirectionCount = 40;
            Runspace csRunspace = RunspaceFactory.CreateRunspace(csWSMan);
            try
            {
                // If Open fails, the runspace is disposed before the rethrow.
                csRunspace.Open();
            }
            catch (Exception ex)
            {
                csRunspace.Dispose();
                throw new Exception(ex.Message);
            }
            Pipeline csPipeline = csRunspace.CreatePipeline();
            //Creates a pipeline which we can use to issue commands
            Command csCommand = new Command("Search-AdminAuditLog");
            // The dates stay strings; the cmdlet converts them on the server side, so a malformed
            // date surfaces as an exception from Invoke.
            csCommand.Parameters.Add("StartDate", Startdate);
            csCommand.Parameters.Add("EndDate", Enddate);

            
            csPipeline.Commands.Add(csCommand);

            //Execute the Search-AdminAuditLog command
            Collection<PSObject> results;
            try
            {
                results = csPipeline.Invoke();
            }
            catch (Exception)
            {
                // If Invoke throws, the pipeline and runspace are disposed before the rethrow.
                csPipeline.Dispose();
                csRunspace.Dispose();
                throw;
            }
            // The results are already materialised, so disposing the runspace before using them is
            // fine.
            csRunspace.Dispose();
            csRunspace = null;
            //Stop the pipeline, cleanup, and close the runspace
            csPipeline.Stop();
            csPipeline.Dispose();
            // Copies the result collection into a new list for the caller.
            return results.ToList();


        }


    }

    /// <summary>
    /// Pairs an error flag with the exception that caused it, as stored in m_CExchAuditError.
    /// </summary>
    public class CExchAuditError
    {
        public bool HasError
        {
            get;
            set;
        }
        public System.Exception Error
        {
            get;
            set;
        }
    }
}
