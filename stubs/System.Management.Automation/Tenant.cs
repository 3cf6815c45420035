// Stand-in for the Exchange Online side of PowerShell remoting: a small tenant read once from
// tenant.json beside this assembly and kept, with its changes, for the life of the process.
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.Json;

namespace System.Management.Automation.Runspaces
{
    internal class CTenant
    {
        internal static readonly CTenant Current = JsonSerializer.Deserialize<CTenant>(
            File.ReadAllText(Path.Combine(Path.GetDirectoryName(typeof(CTenant).Assembly.Location), "tenant.json")));

        public List<CAdmin> Admins { get; set; }
        public List<CMailbox> Mailboxes { get; set; }
        public List<CAuditEntry> AdminAuditLog { get; set; }

        // Remote sessions open now. Exchange Online lets an admin hold three at once, and this
        // tenant has one admin, so a session that is never closed takes one of the three.
        private int m_nOpenSessions;

        internal void CheckLogin(string strHost, PSCredential csCredential)
        {
            string strPassword = new NetworkCredential("", csCredential.Password).Password;
            if (!Admins.Any(csAdmin => string.Equals(csAdmin.UserName, csCredential.UserName, StringComparison.OrdinalIgnoreCase) && csAdmin.Password == strPassword))
            {
                throw new InvalidOperationException("Connecting to remote server " + strHost + " failed: Access is denied.");
            }
        }

        internal void OpenSession(string strHost)
        {
            if (m_nOpenSessions >= 3)
            {
                throw new InvalidOperationException("Connecting to remote server " + strHost + " failed: the maximum of 3 open sessions is reached.");
            }
            m_nOpenSessions++;
        }

        internal void CloseSession()
        {
            m_nOpenSessions--;
        }

        /// <summary>
        /// Only these three cmdlets are known, matched by their text alone, and any other name
        /// throws, while the real service runs many more.
        /// </summary>
        internal List<PSObject> Invoke(Command csCommand, string strCaller)
        {
            switch (csCommand.CommandText.ToLowerInvariant())
            {
                case "get-mailbox":
                    return GetMailbox(csCommand);
                case "set-mailbox":
                    return SetMailbox(csCommand, strCaller);
                case "search-adminauditlog":
                    return SearchAdminAuditLog(csCommand);
            }
            throw new InvalidOperationException("The term '" + csCommand.CommandText + "' is not recognized as the name of a cmdlet.");
        }

        private List<PSObject> GetMailbox(Command csCommand)
        {
            int nSize = Mailboxes.Count;
            object csSize;
            if (csCommand.Parameters.TryGetValue("ResultSize", out csSize) && !string.Equals(Convert.ToString(csSize), "Unlimited", StringComparison.OrdinalIgnoreCase))
            {
                nSize = Convert.ToInt32(csSize, CultureInfo.InvariantCulture);
            }
            // Each result carries just these three properties, where a real Get-Mailbox object
            // carries many more.
            return Mailboxes.Take(nSize).Select(csMailbox => new PSObject()
                .Add("DisplayName", csMailbox.DisplayName)
                .Add("PrimarySmtpAddress", csMailbox.PrimarySmtpAddress)
                .Add("AuditEnabled", csMailbox.AuditEnabled)).ToList();
        }

        private List<PSObject> SetMailbox(Command csCommand, string strCaller)
        {
            string strIdentity = Convert.ToString(csCommand.Parameters["Identity"]);
            CMailbox csMailbox = Mailboxes.FirstOrDefault(csItem => string.Equals(csItem.PrimarySmtpAddress, strIdentity, StringComparison.OrdinalIgnoreCase)
                || string.Equals(csItem.DisplayName, strIdentity, StringComparison.OrdinalIgnoreCase));
            if (csMailbox == null)
            {
                throw new InvalidOperationException("The operation couldn't be performed because object '" + strIdentity + "' couldn't be found.");
            }
            csMailbox.AuditEnabled = Convert.ToBoolean(csCommand.Parameters["AuditEnabled"]);
            AdminAuditLog.Add(new CAuditEntry { CmdletName = "Set-Mailbox", ObjectModified = csMailbox.PrimarySmtpAddress, Caller = strCaller, RunDate = DateTime.Now });
            return new List<PSObject>();
        }

        private List<PSObject> SearchAdminAuditLog(Command csCommand)
        {
            DateTime dtStart = DateTime.Parse(Convert.ToString(csCommand.Parameters["StartDate"]), CultureInfo.InvariantCulture);
            DateTime dtEnd = DateTime.Parse(Convert.ToString(csCommand.Parameters["EndDate"]), CultureInfo.InvariantCulture);
            return AdminAuditLog.Where(csEntry => csEntry.RunDate >= dtStart && csEntry.RunDate <= dtEnd).Select(csEntry => new PSObject()
                .Add("CmdletName", csEntry.CmdletName)
                .Add("ObjectModified", csEntry.ObjectModified)
                .Add("Caller", csEntry.Caller)
                .Add("RunDate", csEntry.RunDate)).ToList();
        }
    }

    internal class CAdmin
    {
        public string UserName { get; set; }
        public string Password { get; set; }
    }

    internal class CMailbox
    {
        public string DisplayName { get; set; }
        public string PrimarySmtpAddress { get; set; }
        public bool AuditEnabled { get; set; }
    }

    internal class CAuditEntry
    {
        public string CmdletName { get; set; }
        public string ObjectModified { get; set; }
        public string Caller { get; set; }
        public DateTime RunDate { get; set; }
    }
}
