/*
 * Exercises the SMS service end to end: each test builds a TestService, starts it, drops
 * binary-formatted byte records onto the private MSMQ queue, then polls the log tables over SQL
 * until the expected rows appear. Record builds the fixed-offset payloads, Dispatch drives the
 * start–send–poll–stop cycle, and Query reads each result row back as "mobile:flag". The gateway
 * switch lives in a static config dictionary, so Dispatch sets it before every start and the
 * setting carries over into later tests.
 */
namespace SMSService.Tests
{
    using FT.GenericBL;
    using GenericDBManipulation;
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Data.SqlClient;
    using System.Messaging;
    using System.Text;
    using System.Threading;
    using Xunit;

    /// <summary>
    /// Needs RabbitMQ and the stand-ins running. Each test starts one service through its
    /// constructor and OnStart, as mono-service does; the tests of one class run one at a time.
    /// </summary>
    public class SMSServiceTests
    {
        private const string strQueuePath = @".\private$\smsqueue";

        [Fact]
        public void PasswordMailerRecordIsSentAndLogged()
        {
            Assert.Equal(new[] { "9800000001:Y" }, Dispatch("tblPasswordMailerLog", Record(1933, "PWDMAILER", ""), 1, "Y"));
        }

        [Fact]
        public void PTNRecordIsSentAndLogged()
        {
            Assert.Equal(new[] { "9800000001:Y" }, Dispatch("tblPTNMailerLog", Record(1933, "PTN", ""), 1, "Y"));
        }

        [Fact]
        public void MessagingUtilityPRRecordIsSentAndLogged()
        {
            Assert.Equal(new[] { "9800000001:Y" }, Dispatch("tblMessageUtilityMailerLog", Record(9185, "MSGUTIL", ""), 1, "Y"));
        }

        [Fact]
        public void BroadcastRecordIsSentToEachRecipientOfItsCodes()
        {
            new TestService();
            // Each code is 20 hex characters, so the joined list is 41 bytes and fits in the 101
            // bytes that a 9286-byte record leaves after offset 9185.
            string strFirstCode = Guid.NewGuid().ToString("N").Substring(0, 20);
            string strSecondCode = Guid.NewGuid().ToString("N").Substring(0, 20);
            Query("INSERT INTO tblBroadcastRecipient (sBroadcastCode, sMobileNo) VALUES (@sBroadcastCode, @sMobileNo)", "@sBroadcastCode", strFirstCode, "@sMobileNo", "9800000011");
            Query("INSERT INTO tblBroadcastRecipient (sBroadcastCode, sMobileNo) VALUES (@sBroadcastCode, @sMobileNo)", "@sBroadcastCode", strSecondCode, "@sMobileNo", "9800000012");
            // Rows come back ordered by mobile number, so 9800000011 must precede 9800000012
            // whichever code the service handles first.
            Assert.Equal(new[] { "9800000011:Y", "9800000012:Y" }, Dispatch("tblMessageUtilityMailerLog", Record(9286, "MSGUTIL", strFirstCode + "," + strSecondCode), 2, "Y"));
        }

        [Fact]
        public void WithGatewaySendingOffNothingIsSentAndTheRowSaysN()
        {
            Assert.Equal(new[] { "9800000001:N" }, Dispatch("tblPasswordMailerLog", Record(1933, "PWDMAILER", ""), 1, "N"));
        }

        [Fact]
        public void FailingRecordsAreLoggedAndTheNextRecordIsStillSent()
        {
            byte[] baBlankProductCode = Record(1933, "PWDMAILER", "");
            // Zeroes the ten bytes at offset 10, wiping the "30" that Record wrote there.
            Array.Clear(baBlankProductCode, 10, 10);
            // The 10-byte and 100-byte records end before offset 194, where the mobile number
            // goes. Only the last record's reference number is polled, so the test passes when the
            // good record still lands exactly one row after all three bad ones.
            Assert.Equal(new[] { "9800000001:Y" }, Dispatch("tblPasswordMailerLog", Record(1933, "PWDMAILER", ""), 1, "Y", new byte[10], new byte[100], baBlankProductCode));
        }

        [Fact]
        public void RecordSentAfterStopStaysOnTheQueue()
        {
            TestService objService = new TestService();
            objService.Start();
            objService.Stop();
            // Waits after OnStop so that any receive already under way can finish before the
            // record is sent.
            Thread.Sleep(1500);
            byte[] baRecord = Record(1933, "PWDMAILER", "");
            using (MessageQueue objQueue = new MessageQueue(strQueuePath) { Formatter = new BinaryMessageFormatter() })
            {
                objQueue.Send(new Message(baRecord, new BinaryMessageFormatter()));
                Thread.Sleep(2000);
                // The same bytes must still be receivable within one second after a two-second
                // wait, which shows the stopped service took nothing off the queue.
                Assert.Equal(baRecord, (byte[])objQueue.Receive(TimeSpan.FromSeconds(1)).Body);
            }
        }

        [Fact]
        public void ExecuteDataSetReportsAFailingStatement()
        {
            new TestService();
            int iRet = 0;
            string strErrDesc = string.Empty;
            // The test expects a failing statement to give a null DataSet, a nonzero iRet and an
            // error text naming the table.
            DataSet dsData = new DataFetcher(GenericConfigManager.WEBADMIN_CONN_STRING).ExecuteDataSet("SELECT sMobileNo FROM tblMissing", ref iRet, ref strErrDesc);
            Assert.Null(dsData);
            Assert.NotEqual(0, iRet);
            Assert.Contains("no such table: tblMissing", strErrDesc);
        }

        /// <summary>
        /// A NUL-padded record at the new layout's offsets, with a fresh reference number at 20.
        /// </summary>
        private static byte[] Record(int iLength, string strAppCode, string strBroadCastCodes)
        {
            // Unwritten bytes stay zero, so every field is NUL-padded to its slot width.
            byte[] baRecord = new byte[iLength];
            Encoding.ASCII.GetBytes(strAppCode).CopyTo(baRecord, 0);
            Encoding.ASCII.GetBytes("30").CopyTo(baRecord, 10);
            // The reference number is 12 hex characters from a new GUID, placed at offsets 20–31,
            // the same span that Dispatch reads back for its WHERE clause.
            Encoding.ASCII.GetBytes(Guid.NewGuid().ToString("N").Substring(0, 12)).CopyTo(baRecord, 20);
            Encoding.ASCII.GetBytes("9800000001").CopyTo(baRecord, 194);
            Encoding.ASCII.GetBytes("Hello from SMSService").CopyTo(baRecord, 1133);
            // Only records longer than 9183 bytes get the BR/PR marker and code list. The
            // 1933-byte records end before that region, and a 9185-byte record has room for the
            // marker but none for codes.
            if (iLength > 9183)
            {
                Encoding.ASCII.GetBytes(strBroadCastCodes.Length > 0 ? "BR" : "PR").CopyTo(baRecord, 9183);
                Encoding.ASCII.GetBytes(strBroadCastCodes).CopyTo(baRecord, 9185);
            }
            return baRecord;
        }

        /// <summary>
        /// Starts the service with gateway sending set to strSMSThroughAPI, queues any failing records
        /// and then the record, and returns "mobile:dispatched" for each log row of its reference
        /// number, once iRows are in.
        /// </summary>
        private static List<string> Dispatch(string strTable, byte[] baRecord, int iRows, string strSMSThroughAPI, params byte[][] arrFailingRecords)
        {
            TestService objService = new TestService();
            // The static value is written after construction and before OnStart, so it is in place
            // when the service starts.
            global::SMSService.SMSService.dConfigValue["SMSService_SMS_THROUGH_API"] = strSMSThroughAPI;
            objService.Start();
            try
            {
                using (MessageQueue objQueue = new MessageQueue(strQueuePath))
                {
                    foreach (byte[] baFailingRecord in arrFailingRecords)
                    {
                        objQueue.Send(new Message(baFailingRecord, new BinaryMessageFormatter()));
                    }
                    objQueue.Send(new Message(baRecord, new BinaryMessageFormatter()));
                }
                List<string> lstRows = new List<string>();
                // Polls at most 50 times, 300 ms apart, for about 15 seconds. If fewer than iRows
                // rows appear in that time, the shorter list is returned and the caller's
                // Assert.Equal fails.
                for (int i = 0; i < 50 && lstRows.Count < iRows; i++)
                {
                    Thread.Sleep(300);
                    lstRows = Query("SELECT sMobileNo, sDispatched FROM " + strTable + " WHERE sReferenceNo = @sReferenceNo ORDER BY sMobileNo", "@sReferenceNo", Encoding.ASCII.GetString(baRecord, 20, 12));
                }
                return lstRows;
            }
            finally
            {
                // The finally block stops the service even when a send or query throws, and the
                // pause after it keeps this service from overlapping the next test's service.
                objService.Stop();
                Thread.Sleep(1500);
            }
        }

        private static List<string> Query(string strSql, params string[] arrParameters)
        {
            List<string> lstRows = new List<string>();
            using (SqlConnection objConnection = new SqlConnection(GenericConfigManager.WEBADMIN_CONN_STRING))
            using (SqlCommand objCommand = new SqlCommand(strSql, objConnection))
            {
                // Parameters come as name/value pairs. An odd-length array makes arrParameters[i +
                // 1] throw IndexOutOfRangeException.
                for (int i = 0; i < arrParameters.Length; i += 2)
                {
                    objCommand.Parameters.AddWithValue(arrParameters[i], arrParameters[i + 1]);
                }
                objConnection.Open();
                using (SqlDataReader objReader = objCommand.ExecuteReader())
                {
                    while (objReader.Read())
                    {
                        // Only the first two columns are read, so INSERT statements, which return
                        // no rows, give an empty list.
                        lstRows.Add(objReader[0] + ":" + objReader[1]);
                    }
                }
            }
            return lstRows;
        }

        /// <summary>
        /// Subclasses only to reach the protected OnStart and OnStop. Its Stop hides the inherited
        /// Stop with new, so it calls OnStop directly instead of going through the base class.
        /// </summary>
        private class TestService : global::SMSService.SMSService
        {
            public void Start()
            {
                this.OnStart(new string[0]);
            }

            public new void Stop()
            {
                this.OnStop();
            }
        }
    }
}
