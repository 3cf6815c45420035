/*
 * Runs a one-shot console check of CExchAuditEnable. It validates the admin login first and stops
 * with exit code 1 if that fails. It then prints every mailbox with its audit flag, the
 * Get5ExchMailbox count, the optional single-address result, and admin audit log entries from 30
 * days back to tomorrow. Failures from validation and the single-address call are printed and
 * passed to WriteErrorLog before returning 1.
 */
using System;
using System.Globalization;
using System.Management.Automation;
using ExchMailAuditCS;

namespace ExchMailAuditExample
{
    /// <summary>
    /// Runs each job of CExchAuditEnable once: example ADMIN PASSWORD [ADDRESS].
    /// </summary>
    public class Program
    {
        public static int Main(string[] args)
        {
            // Fewer than two arguments prints usage and returns 2, kept apart from the 1 used for
            // login or audit failures.
            if (args.Length < 2)
            {
                Console.WriteLine("usage: example ADMIN PASSWORD [ADDRESS]");
                return 2;
            }
            CExchAuditEnable csAudit = new CExchAuditEnable(args[0], args[1], "Office365", "");

            // Validation comes before any listing, so a bad login ends the run here with its
            // message instead of reaching the later calls.
            if (!csAudit.ValidateCredentials())
            {
                Console.WriteLine(csAudit.m_CExchAuditError.Error.Message);
                csAudit.WriteErrorLog(csAudit.m_CExchAuditError.Error.Message);
                return 1;
            }

            foreach (Tuple<string, string, string> csMailbox in csAudit.GetExchEmails())
            {
                Console.WriteLine(csMailbox.Item1 + "  " + csMailbox.Item2 + "  AuditEnabled=" + csMailbox.Item3);
            }
            Console.WriteLine("Get5ExchMailbox: " + csAudit.Get5ExchMailbox());

            if (args.Length > 2)
            {
                try
                {
                    Console.WriteLine("IsExchAuditEnableSingleMail(" + args[2] + "): " + csAudit.IsExchAuditEnableSingleMail(args[2]));
                }
                catch (Exception csException)
                {
                    Console.WriteLine(csException.Message);
                    csAudit.WriteErrorLog(csException.Message);
                    return 1;
                }
            }

            // The window runs one day ahead so that entries written today still fall inside it,
            // and the invariant culture keeps both strings in one fixed format.
            string strStart = DateTime.Now.AddDays(-30).ToString(CultureInfo.InvariantCulture);
            string strEnd = DateTime.Now.AddDays(1).ToString(CultureInfo.InvariantCulture);
            foreach (PSObject csEntry in csAudit.GetExchAuditLogReports(args[0], args[1], strStart, strEnd))
            {
                Console.WriteLine(csEntry.Properties["CmdletName"].Value + "  " + csEntry.Properties["ObjectModified"].Value
                    + "  " + csEntry.Properties["Caller"].Value + "  " + csEntry.Properties["RunDate"].Value);
            }
            return 0;
        }
    }
}
