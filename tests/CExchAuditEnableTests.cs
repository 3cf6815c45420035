/*
 * Exercises each public job of CExchAuditEnable through Connect, which builds it with the tenant
 * admin and either the right or a wrong password. The tests check both results and how each
 * failure surfaces: a false return with m_CExchAuditError set, an empty list, or a thrown
 * exception. Changes made by one test, such as audit flags and new log entries, stay in the shared
 * tenant. Assertions therefore filter by address or time range instead of counting the whole log.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management.Automation;
using ExchMailAuditCS;
using Xunit;

namespace ExchMailAuditCS.Tests
{
    /// <summary>
    /// Runs each job of CExchAuditEnable against the tenant of the stand-in in stubs/. The tests
    /// share that tenant for the life of the process, so they stay in one class and one collection.
    /// </summary>
    public class CExchAuditEnableTests
    {
        private const string strAdmin = "admin@audittenant.onmicrosoft.com";
        private const string strPassword = "Audit2026pass";

        private static CExchAuditEnable Connect(string strPwd)
        {
            return new CExchAuditEnable(strAdmin, strPwd, "Office365", "");
        }

        [Fact]
        public void ValidateCredentials_ChecksTheLoginAndClearsAnEarlierError()
        {
            CExchAuditEnable csAudit = Connect(strPassword);
            Assert.True(csAudit.ValidateCredentials());
            Assert.Null(csAudit.m_CExchAuditError);

            CExchAuditEnable csWrong = Connect("wrong");
            Assert.False(csWrong.ValidateCredentials());
            Assert.True(csWrong.m_CExchAuditError.HasError);
            Assert.Contains("Access is denied", csWrong.m_CExchAuditError.Error.Message);

            // Copying the failed instance's error in shows that a later successful check resets it
            // to null.
            csAudit.m_CExchAuditError = csWrong.m_CExchAuditError;
            Assert.True(csAudit.ValidateCredentials());
            Assert.Null(csAudit.m_CExchAuditError);
        }

        [Fact]
        public void GetExchEmails_ListsEveryMailboxOrReportsTheError()
        {
            List<Tuple<string, string, string>> lstMailboxes = Connect(strPassword).GetExchEmails();
            // Seven is the number of mailboxes in tenant.json; other tests change only audit
            // flags, not the count.
            Assert.Equal(7, lstMailboxes.Count);
            Assert.Contains(Tuple.Create("Adele Vance", "adele@audittenant.onmicrosoft.com", "True"), lstMailboxes);

            CExchAuditEnable csWrong = Connect("wrong");
            // A bad login gives an empty list plus the error, rather than an exception.
            Assert.Empty(csWrong.GetExchEmails());
            Assert.True(csWrong.m_CExchAuditError.HasError);
        }

        [Fact]
        public void Get5ExchMailbox_CountsAtMostFive()
        {
            Assert.Equal(5, Connect(strPassword).Get5ExchMailbox());
            // Unlike the two calls above, this one throws on a bad login.
            Assert.ThrowsAny<Exception>(() => Connect("wrong").Get5ExchMailbox());
        }

        [Fact]
        public void IsExchAuditEnableSingleMail_TurnsAuditingOn()
        {
            CExchAuditEnable csAudit = Connect(strPassword);
            Assert.True(csAudit.IsExchAuditEnableSingleMail("ben@audittenant.onmicrosoft.com"));
            // The flag comes back as the string True, the text form of the tenant's bool.
            Assert.Contains(Tuple.Create("Ben Walters", "ben@audittenant.onmicrosoft.com", "True"), csAudit.GetExchEmails());
            Assert.ThrowsAny<Exception>(() => csAudit.IsExchAuditEnableSingleMail("nobody@audittenant.onmicrosoft.com"));
        }

        [Fact]
        public void GetExchAuditLogReports_ReturnsTheEntriesInTheRange()
        {
            CExchAuditEnable csAudit = Connect(strPassword);
            csAudit.IsExchAuditEnableSingleMail("dan@audittenant.onmicrosoft.com");

            string strFrom = DateTime.Now.AddHours(-1).ToString(CultureInfo.InvariantCulture);
            string strTo = DateTime.Now.AddHours(1).ToString(CultureInfo.InvariantCulture);
            // Single demands exactly one entry for this address, which holds only while no other
            // test changes that mailbox.
            PSObject csEntry = csAudit.GetExchAuditLogReports(strAdmin, strPassword, strFrom, strTo)
                .Single(csItem => (string)csItem.Properties["ObjectModified"].Value == "dan@audittenant.onmicrosoft.com");
            Assert.Equal("Set-Mailbox", csEntry.Properties["CmdletName"].Value);
            Assert.Equal(strAdmin, csEntry.Properties["Caller"].Value);

            // Only the entry stored in tenant.json falls in this past month; entries written today
            // lie outside it.
            List<PSObject> lstPast = csAudit.GetExchAuditLogReports(strAdmin, strPassword, "2026-01-01", "2026-02-01");
            Assert.Equal("adele@audittenant.onmicrosoft.com", Assert.Single(lstPast).Properties["ObjectModified"].Value);

            // A failed search closes its session, so the tenant's three sessions stay free.
            for (int nTry = 0; nTry < 3; nTry++)
            {
                // With three sessions allowed, one leaked session per failure would make the
                // fourth open, in the check below, throw.
                Assert.ThrowsAny<Exception>(() => csAudit.GetExchAuditLogReports(strAdmin, strPassword, "not a date", strTo));
            }
            Assert.True(csAudit.ValidateCredentials());
        }

        [Fact]
        public void WriteErrorLog_AppendsBesideTheEntryAssembly()
        {
            CExchAuditEnable csAudit = Connect(strPassword);
            string strLine = "test line " + Guid.NewGuid();
            csAudit.WriteErrorLog(strLine);
            string strLog = CExchAuditEnable.AlterUrlToFileName(CExchAuditEnable.ExecutionPath) + @"\ExchvalidLog.txt";
            Assert.Contains(strLine, File.ReadAllText(strLog));

            string strFile = Path.GetTempFileName();
            using (FileStream csStream = File.OpenWrite(strFile))
            {
                // 15728640 bytes is 15 × 1048576, so the size in MB is 15.
                csStream.SetLength(15728640);
            }
            Assert.Equal(15, csAudit.GetFileSizeInMB(strFile));
            File.Delete(strFile);
            // A file that no longer exists reports 0 rather than throwing.
            Assert.Equal(0, csAudit.GetFileSizeInMB(strFile));

            Assert.Equal(@"C:\Audit\bin", CExchAuditEnable.AlterUrlToFileName(@"C:\Audit\bin\app.exe"));
            // A path with forward slashes comes back unchanged, so only backslash-separated paths
            // are cut to their folder.
            Assert.Equal("/audit/bin/app.dll", CExchAuditEnable.AlterUrlToFileName("/audit/bin/app.dll"));
        }
    }
}
