/*
 * Runs a service that takes SMS requests off a message queue and sends them. On start it polls the
 * database until a stored procedure returns the queue path and waits for the queue service. It
 * then loads the queue path and send settings into instance fields and static Function fields. A
 * dedicated reader thread pulls records and queues each one onto the thread pool, where a
 * fixed-width ASCII record is split into fields, sent through the API when that is enabled, and
 * logged according to its application code. OnStop clears a flag that the reader loop checks, and
 * Main ends the process once the service has stopped.
 */
namespace SMSService
{
    using FT.GenericBL;
    using GenericDBManipulation;
    using MSMQHandler;
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Data;
    using System.IO;
    using System.Security.Cryptography;
    using System.ServiceProcess;
    using System.Text;
    using System.Threading;
    using System.Windows.Forms;

    public class SMSService : ServiceBase
    {
        /// <summary>
        /// Loop flag for SMSSender. Only OnStop clears it, and the reader notices the change at its
        /// next pass through the loop.
        /// </summary>
        private bool bContinue = true;
        private IContainer components;
        /// <summary>
        /// Application codes are static so that every thread-pool work item compares against the
        /// same values, which the constructor sets once from config.
        /// </summary>
        private static string strMessagingUtilityAppCode = "";
        /// <summary>
        /// Queue that SMSSender reads. LoadConfigFile sets it, and it is non-empty whenever that
        /// method returns true.
        /// </summary>
        private string strQueuePath = string.Empty;
        /// <summary>
        /// Holds the trimmed, upper-cased config value. Only "Y" turns on sending, so a value of "
        /// y " also counts, while anything else means records are logged as not dispatched.
        /// </summary>
        private string strSMSThroughAPI = string.Empty;
        private string strConnection = string.Empty;
        private static string strPasswordMailerAppCode = "";
        private static string strPTNAppCode = "";
        /// <summary>
        /// Created as a foreground thread, which keeps the process alive while the reader loop
        /// runs.
        /// </summary>
        private Thread thSendData;
        /// <summary>
        /// Idle sleep in milliseconds between queue polls when no record is waiting.
        /// </summary>
        private int intTimer;
        /// <summary>
        /// Applied to both the worker and completion-port limits of the thread pool, which bounds
        /// how many records are processed at once.
        /// </summary>
        private static int iMaxConcurrentThreads;
        /// <summary>
        /// Filled once by the constructor. LoadConfigFile reads more keys from it later, so it must
        /// not be replaced in between.
        /// </summary>
        public static Dictionary<string, string> dConfigValue;
        /// <summary>
        /// Chooses both the stored procedure and the record layout. With its starting value "N",
        /// the WA procedure is used and the layout with the 10-byte product code.
        /// </summary>
        private string sLegacyIdentifier = "N";

        public SMSService()
        {
            this.InitializeComponent();
            // A missing key in the lines below throws KeyNotFoundException, and a non-numeric
            // timer or thread count throws FormatException. Either one stops the service object
            // from being created at all.
            dConfigValue = GenericConfigManager.PopulateConfigParamsForProduct(Application.StartupPath + @"\SingleConStrings.DAT", "30");
            this.intTimer = Convert.ToInt32(dConfigValue["SMSService_ServiceTimer"]);
            strPasswordMailerAppCode = dConfigValue["SMSService_PasswordMailerAppCode"].Trim();
            strMessagingUtilityAppCode = dConfigValue["SMSService_MessagingUtilityAppCode"].Trim();
            strPTNAppCode = dConfigValue["SMSService_PTNAppCode"].Trim();
            iMaxConcurrentThreads = Convert.ToInt32(dConfigValue["SMSService_MAX_CONCURRENT_THREADS"]);
        }

        /// <summary>
        /// Does not return until both waits below finish, so service start stays pending while the
        /// database or queue is down.
        /// </summary>
        protected override void OnStart(string[] args)
        {
            try
            {
                LogWriter.WriteLog("SMSService.cs", "OnStart()", "SMS Service started successfully");
                bool bQueueChk = true;
                this.strConnection = GenericConfigManager.WEBADMIN_CONN_STRING;
                LogWriter.WriteLog("SMSService.cs", "OnStart", "SMS Service waiting for Database to start");
                int ret = 0;
                DataSet _dsData = null;
                string errdesc = string.Empty;
                string strQueue = string.Empty;
                // Index [1] throws if the procedure returns fewer than two tables or no rows, and
                // a null data set throws as well. Each of these counts as "database not ready" and
                // is retried after 10 seconds.
                DataFetcher _objData = new DataFetcher(this.strConnection);
                while (bQueueChk)
                {
                    try
                    {
                        if (sLegacyIdentifier == "Y")
                        {
                            _dsData = _objData.ExecuteDataSet("Exec stp_MessageUtilGetSMSDetails", ref ret, ref errdesc);
                        }
                        else
                        {
                            _dsData = _objData.ExecuteDataSet("Exec stp_WAMessageUtilGetSMSDetails", ref ret, ref errdesc);
                        }
                        strQueue = _dsData.Tables[1].Rows[0]["sQueuePath"].ToString().Trim();
                        bQueueChk = false;
                        LogWriter.WriteLog("SMSService.cs", "OnStart", "Database is available now");
                    }
                    catch (Exception ex)
                    {
                        LogWriter.WriteLog("SMSService.cs", "OnStart", ex.Message);
                        Thread.Sleep(10000);
                    }
                }
                bool bChk = true;
                LogWriter.WriteLog("SMSService.cs", "OnStart()", "SMS Service waiting for Message Queue Service to start");
                while (bChk)
                {
                    try
                    {
                        // The reader is built only to test that the queue is reachable. Only an
                        // error whose message contains the unavailable text is retried, every
                        // second. Any other error ends the wait, and startup continues regardless.
                        QueueReader queueReader = new QueueReader(strQueue, QueueReader.MessageFormat.BINARY);
                        bChk = false;
                        LogWriter.WriteLog("SMSService.cs", "SMSSender", "Message Queue service is available now");

                    }
                    catch (Exception ex)
                    {
                        if (ex.Message.Trim().ToUpper().Contains("MESSAGE QUEUE SERVICE IS NOT AVAILABLE"))
                        {
                            LogWriter.WriteLog("SchedulingService.cs", "OnStart", "Message Queue service is not available");
                            Thread.Sleep(1000);
                        }
                        else
                        {
                            LogWriter.WriteLog("SchedulingService.cs", "OnStart", ex.ToString());
                            bChk = false;
                        }
                    }
                }

                // If loading fails, OnStart still returns normally. The service then stays running
                // without a reader thread, so no records are processed.
                if (this.LoadConfigFile())
                {
                    Function.STR_WEBADMIN_CONN = this.strConnection;
                    // New tables are assigned before the reader thread starts, so no work item can
                    // see the old ones.
                    Function.htIPSender_Message = new Hashtable();
                    Function.htIPSender_UserId = new Hashtable();
                    Function.htIPSender_MobileNo = new Hashtable();
                    Function.htIPSender_UserCount = new Hashtable();
                    // The return value is ignored. .NET leaves the limits unchanged and returns
                    // false when the requested count is below the processor count.
                    ThreadPool.SetMaxThreads(iMaxConcurrentThreads, iMaxConcurrentThreads);
                    this.thSendData = new Thread(new ThreadStart(this.SMSSender));
                    this.thSendData.Start();
                }
            }
            catch (Exception ex)
            {
                LogWriter.WriteLog("SMSService.cs", "OnStart()", ex.ToString());
            }
        }

        protected override void OnStop()
        {
            try
            {
                // Work items already queued on the thread pool keep running. The reader stops
                // after its current sleep or record.
                this.bContinue = false;
                LogWriter.WriteLog("SMSService.cs", "OnStop()", "SMS Service Stopped Successfully");
            }
            catch (Exception ex)
            {
                LogWriter.WriteLog("SMSService.cs", "OnStop()", ex.ToString());
            }
        }

        /// <summary>
        /// Reader loop run on its own thread. It hands each available record to the thread pool and
        /// sleeps intTimer milliseconds when the queue is empty. A record that cannot be read or
        /// handed on, such as one shorter than 22 bytes, is logged and skipped. Any other exception
        /// ends the loop, and with it all reading, until the service restarts.
        /// </summary>
        private void SMSSender()
        {
            try
            {
                // Reads strQueuePath from LoadConfigFile, not the strQueue that OnStart probed,
                // although both come from the same column of the same procedure.
                QueueReader ObjRead = new QueueReader(strQueuePath, QueueReader.MessageFormat.BINARY);
                ObjRead.SetupQueue();
                while (this.bContinue)
                {
                    if (ObjRead.IsDataAvailable)
                    {
                        try
                        {
                            // Encoding.ASCII turns any non-ASCII character into '?', so each
                            // character becomes exactly one byte and the field offsets stay
                            // aligned.
                            string strData = ObjRead.ReadToByteString();
                            // The buffer length is the byte length of the record string.
                            byte[] buffer = Encoding.ASCII.GetBytes(strData);
                            Encoding.ASCII.GetString(buffer, 10, 12).TrimEnd(new char[1]);
                            // Each record gets its own array as the work-item state, so no buffer
                            // is shared between threads.
                            ThreadPool.QueueUserWorkItem(new WaitCallback(this.ProcessReadQueueData), buffer);
                        }
                        catch (Exception ex)
                        {
                            LogWriter.WriteLog("SMSService.cs", "SMSSender", ex.ToString().Trim());
                        }
                    }
                    else
                    {
                        Thread.Sleep(this.intTimer);
                    }
                }
            }
            catch (Exception ex)
            {
                LogWriter.WriteLog("SMSService.cs", "SMSSender", ex.ToString().Trim());
            }
        }

        /// <summary>
        /// Returns true only when table 1 yields a non-empty queue path. The API settings in table
        /// 0 are optional, and sending can be enabled while they are still unset.
        /// </summary>
        private bool LoadConfigFile()
        {
            bool bLoaded = false;
            DataFetcher objData = new DataFetcher(this.strConnection);
            try
            {
                int ret = 0;
                string errdesc = string.Empty;
                string sql = "";
                
                if (sLegacyIdentifier == "Y")
                {
                    sql = "Exec stp_MessageUtilGetSMSDetails";
                }
                else
                {
                    sql = "Exec stp_WAMessageUtilGetSMSDetails";
                }

                // The connection is closed right after the query. The finally block closes it
                // again only if the query threw before this point.
                DataSet dsData = objData.ExecuteDataSet(sql, ref ret, ref errdesc);
                objData.CloseConnection();
                // Asking for Tables[1] on a data set with fewer tables throws rather than
                // returning null. The catch below turns that into false.
                if (((ret == 0) && (dsData != null)) && (dsData.Tables[1] != null))
                {
                    if (dsData.Tables[1].Rows.Count > 0)
                    {
                        this.strQueuePath = dsData.Tables[1].Rows[0]["sQueuePath"].ToString().Trim();
                        if (this.strQueuePath.Length > 0)
                        {
                            // For example, a config value of " y " trims and upper-cases to "Y",
                            // which copies the API URL, method and content type from the first row
                            // of table 0 into Function.
                            this.strSMSThroughAPI = dConfigValue["SMSService_SMS_THROUGH_API"].Trim().ToUpper();
                            if (this.strSMSThroughAPI.Equals("Y"))
                            {
                                if (dsData.Tables[0].Rows.Count > 0)
                                {
                                    Function.STR_API_URL = dsData.Tables[0].Rows[0]["sAPIURL"].ToString();
                                    Function.STR_API_METHOD = dsData.Tables[0].Rows[0]["sMethod"].ToString();
                                    Function.STR_API_CONTENTTYPE = dsData.Tables[0].Rows[0]["sContentType"].ToString();
                                    Function.STR_API_USERAGENT = dConfigValue["SMSService_API_USER_AGENT"];
                                    // Fixed parameter string set alongside the API settings loaded
                                    // from the database.
                                    Function.STR_API_MSGFIXPART = "product=1";
                                }
                            }

                            bLoaded = true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogWriter.WriteLog("SMSService.cs", "LoadConfigFile()", ex.ToString());
                bLoaded = false;
            }
            finally
            {
                if ((objData != null) && objData.IsConnected)
                {
                    objData.CloseConnection();
                }
            }
            return bLoaded;
        }

        /// <summary>
        /// Unpacks one fixed-width ASCII record taken off the queue. Every field is read at a fixed
        /// offset and length, and trailing NUL padding is trimmed. Encoding.ASCII.GetString throws
        /// if offset plus length runs past the buffer, so a short record fails this work item. Any
        /// failure is logged and ends this work item only.
        /// </summary>
        private void ProcessReadQueueData(object _baProcessedData)
        {
            try
            {
                // In both layouts, TrimEnd(new char[1]) strips only trailing NUL characters, so
                // space padding inside a field is kept.
                byte[] baProcessedData = (byte[])_baProcessedData;
                string sPasswordMailerRefNo = string.Empty;
                string sMessageUtilityId = string.Empty;
                string strAppCode = string.Empty;
                string strReferenceNo = string.Empty;
                string strTransactionNo = string.Empty;
                string strApplicationNo = string.Empty;
                string strCurProductCode = string.Empty;
                string strCountMobileNo = string.Empty;
                string strCountEmailId = string.Empty;
                string strBroadcastMessageCodeTemplateCode = string.Empty;
                string strMobileNo = string.Empty;
                string strMessage = string.Empty;
                string strSubject = string.Empty;
                string strAllAttachemtns = string.Empty;
                string strReceiverEMailID = string.Empty;
                string strProductCode = string.Empty;
                string strGeneratingSystemCode = string.Empty;
                string strBroadCastCodes = string.Empty;
                string strPlainText = string.Empty;
                string strSingleMode = string.Empty;
                bool blnSendSMSMobileNoEmailId = false;
                string sDispatched = string.Empty;
                // The legacy layout has no product code. From the reference number onward, every
                // offset is 10 lower than in the other layout, and strProductCode stays empty.
                if (sLegacyIdentifier == "Y")
				{
                    strAppCode = Encoding.ASCII.GetString(baProcessedData, 0, 10).TrimEnd(new char[1]);
                    strReferenceNo = Encoding.ASCII.GetString(baProcessedData, 10, 12).TrimEnd(new char[1]);
                    // Password-mailer and PTN records hold a 12-byte second reference at offset
                    // 22. Messaging-utility records hold a message id there. Any other code leaves
                    // both empty.
                    if ((strAppCode.Equals(SMSService.strPasswordMailerAppCode) || (strAppCode.Equals(SMSService.strPTNAppCode))))
                    {
                        sPasswordMailerRefNo = Encoding.ASCII.GetString(baProcessedData, 22, 12).TrimEnd(new char[1]);
                    }
                    else if (strAppCode.Equals(SMSService.strMessagingUtilityAppCode))
                    {
                        sMessageUtilityId = Encoding.ASCII.GetString(baProcessedData, 22, 12).TrimEnd(new char[1]);
                    }
                    // A record with any other code ends with the message at offsets 1123 to 1922,
                    // so it needs at least 1923 bytes.
                    strTransactionNo = Encoding.ASCII.GetString(baProcessedData, 34, 70).TrimEnd(new char[1]);
                    strApplicationNo = Encoding.ASCII.GetString(baProcessedData, 104, 30).TrimEnd(new char[1]);
                    strBroadcastMessageCodeTemplateCode = Encoding.ASCII.GetString(baProcessedData, 134, 50).TrimEnd(new char[1]);
                    strMobileNo = Encoding.ASCII.GetString(baProcessedData, 184, 40).TrimEnd(new char[1]);
                    strCountMobileNo = Encoding.ASCII.GetString(baProcessedData, 224, 12).TrimEnd(new char[1]);
                    strCountEmailId = Encoding.ASCII.GetString(baProcessedData, 236, 5).TrimEnd(new char[1]);
                    strReceiverEMailID = Encoding.ASCII.GetString(baProcessedData, 241, 20).TrimEnd(new char[1]);
                    strSubject = Encoding.ASCII.GetString(baProcessedData, 261, 50).TrimEnd(new char[1]);
                    strCurProductCode = Encoding.ASCII.GetString(baProcessedData, 311, 12).TrimEnd(new char[1]);
                    strAllAttachemtns = Encoding.ASCII.GetString(baProcessedData, 323, 800).TrimEnd(new char[1]);
                    strMessage = Encoding.ASCII.GetString(baProcessedData, 1123, 800).TrimEnd(new char[1]);
                    if (strAppCode.Equals(SMSService.strMessagingUtilityAppCode))
                    {
                        // Messaging-utility records re-read the message as 8000 bytes, ending at
                        // 9122. That puts the generating-system code at 9123 and the 2-byte mode
                        // at 9173, so such a record needs at least 9175 bytes.
                        strMessage = Encoding.ASCII.GetString(baProcessedData, 1123, 8000).TrimEnd(new char[1]);
                        strGeneratingSystemCode = Encoding.ASCII.GetString(baProcessedData, 9123, 50).TrimEnd(new char[1]);
                        strSingleMode = Encoding.ASCII.GetString(baProcessedData, 9173, 2).TrimEnd(new char[1]);
                        // Mode "PR", after trimming, is a single send. Any other mode also reads
                        // broadcast codes and a one-byte plain-text flag, so the record must reach
                        // 9276 bytes.
                        if (!strSingleMode.Trim().Equals("PR"))
                        {

                            strBroadCastCodes = Encoding.ASCII.GetString(baProcessedData, 9175, 100).TrimEnd(new char[1]);
                            strPlainText = Encoding.ASCII.GetString(baProcessedData, 9275, 1).TrimEnd(new char[1]);
                        }
                    }
                }
                else
				{
                    // Current layout: app code 0–9, product code 10–19, reference 20–31, second
                    // reference 32–43. The remaining fields follow at the legacy offsets plus 10.
                    strAppCode = Encoding.ASCII.GetString(baProcessedData, 0, 10).TrimEnd(new char[1]);
                    strProductCode = Encoding.ASCII.GetString(baProcessedData, 10, 10).TrimEnd(new char[1]);
                    strReferenceNo = Encoding.ASCII.GetString(baProcessedData, 20, 12).TrimEnd(new char[1]);
                    if ((strAppCode.Equals(SMSService.strPasswordMailerAppCode) || (strAppCode.Equals(SMSService.strPTNAppCode))))
                    {
                        // As in the legacy branch, only password-mailer and PTN codes fill this
                        // field. The messaging-utility code fills the message id instead.
                        sPasswordMailerRefNo = Encoding.ASCII.GetString(baProcessedData, 32, 12).TrimEnd(new char[1]);
                    }
                    else if (strAppCode.Equals(SMSService.strMessagingUtilityAppCode))
                    {
                        sMessageUtilityId = Encoding.ASCII.GetString(baProcessedData, 32, 12).TrimEnd(new char[1]);
                    }
                    strTransactionNo = Encoding.ASCII.GetString(baProcessedData, 44, 70).TrimEnd(new char[1]);
                    strApplicationNo = Encoding.ASCII.GetString(baProcessedData, 114, 30).TrimEnd(new char[1]);
                    strBroadcastMessageCodeTemplateCode = Encoding.ASCII.GetString(baProcessedData, 144, 50).TrimEnd(new char[1]);
                    strMobileNo = Encoding.ASCII.GetString(baProcessedData, 194, 40).TrimEnd(new char[1]);
                    strCountMobileNo = Encoding.ASCII.GetString(baProcessedData, 234, 12).TrimEnd(new char[1]);
                    strCountEmailId = Encoding.ASCII.GetString(baProcessedData, 246, 5).TrimEnd(new char[1]);
                    strReceiverEMailID = Encoding.ASCII.GetString(baProcessedData, 251, 20).TrimEnd(new char[1]);
                    strSubject = Encoding.ASCII.GetString(baProcessedData, 271, 50).TrimEnd(new char[1]);
                    strCurProductCode = Encoding.ASCII.GetString(baProcessedData, 321, 12).TrimEnd(new char[1]);
                    strAllAttachemtns = Encoding.ASCII.GetString(baProcessedData, 333, 800).TrimEnd(new char[1]);
                    // A record with any other code needs at least 1933 bytes (1133 + 800).
                    strMessage = Encoding.ASCII.GetString(baProcessedData, 1133, 800).TrimEnd(new char[1]);
                    if (strAppCode.Equals(SMSService.strMessagingUtilityAppCode))
                    {
                        // A messaging-utility record needs at least 9185 bytes in "PR" mode (9183
                        // + 2) and 9286 bytes otherwise (9285 + 1).
                        strMessage = Encoding.ASCII.GetString(baProcessedData, 1133, 8000).TrimEnd(new char[1]);
                        strGeneratingSystemCode = Encoding.ASCII.GetString(baProcessedData, 9133, 50).TrimEnd(new char[1]);
                        strSingleMode = Encoding.ASCII.GetString(baProcessedData, 9183, 2).TrimEnd(new char[1]);
                        if (!strSingleMode.Trim().Equals("PR"))
                        {
                            strBroadCastCodes = Encoding.ASCII.GetString(baProcessedData, 9185, 100).TrimEnd(new char[1]);
                            strPlainText = Encoding.ASCII.GetString(baProcessedData, 9285, 1).TrimEnd(new char[1]);
                        }
                    }
                }
           
                // When API sending is off, nothing is sent, blnSendSMSMobileNoEmailId stays false,
                // and the log below records "N".
                if (strSMSThroughAPI.ToUpper().Equals("Y"))
                {
                    // The checks run in order, so if the configured password-mailer and PTN codes
                    // were equal, the first branch would take the record.
                    if ((strAppCode.Equals(SMSService.strPasswordMailerAppCode) || (strAppCode.Equals(SMSService.strPTNAppCode))))
                    {
                        blnSendSMSMobileNoEmailId = Function.SendMessageThroughAPI(strMobileNo, strMessage, false);
                    }
                    else if (strAppCode.Equals(SMSService.strMessagingUtilityAppCode))
                    {
                        if (strSingleMode.Trim().Equals("PR"))
                        {
                            blnSendSMSMobileNoEmailId = Function.SendMessageThroughAPI(strMobileNo, strMessage, false);
                        }
                        else
                        {
                            Function.ProcessBroadcastMessage(sMessageUtilityId, strReferenceNo, strCurProductCode, strReceiverEMailID, strCountEmailId, strMobileNo, strSubject, strMessage, strBroadCastCodes, strPlainText, strGeneratingSystemCode);
                        }
                    }
                }

                // Converts the send result into the Y/N value passed to each log insert below.
                if (blnSendSMSMobileNoEmailId)
                {
                    sDispatched = "Y";
                }
                else
                {
                    sDispatched = "N";
                }

                // Each log insert is chosen by application code. A record whose code matches none
                // of the three configured codes is neither sent nor logged.
                if (strAppCode.Equals(SMSService.strPasswordMailerAppCode))
                {
                    // Convert.ToInt32 throws FormatException on a non-numeric product code. The
                    // catch below then logs the failure, and no mailer log row is written.
                    Function.InsertPasswordMailerLog(Convert.ToInt32(strProductCode), strConnection, strReferenceNo, sPasswordMailerRefNo, strTransactionNo, strApplicationNo, "SMS", strBroadcastMessageCodeTemplateCode, strMobileNo, sDispatched);
                    return;
                }
                else if (strAppCode.Equals(SMSService.strMessagingUtilityAppCode))
                {
                    // Only single-send records get a log row here, and it uses the same "PR" test
                    // that chose the direct API send above.
                    if (strSingleMode.Trim().Equals("PR"))
                    {
                        Function.InsertMessageUtilityMailerLog(strConnection, strCountMobileNo, sMessageUtilityId, strReferenceNo, strCurProductCode, strReceiverEMailID, strCountEmailId, strMobileNo, "SMS", strSubject, strMessage, strAllAttachemtns, sDispatched, strGeneratingSystemCode);
                    }
                }
                else if ((strAppCode.Equals(SMSService.strPTNAppCode)))
                {
                    // Takes the same fields and dispatch flag as the password-mailer insert, but
                    // goes through the PTN log call.
                    Function.InsertPTNMailerLog(Convert.ToInt32(strProductCode), strConnection, strReferenceNo, sPasswordMailerRefNo, strTransactionNo, strApplicationNo, "SMS", strBroadcastMessageCodeTemplateCode, strMobileNo, sDispatched);
                }
            }
            catch (Exception ex)
            {
                // A failure here affects only this record. The reader thread and other work items
                // carry on.
                LogWriter.WriteLog("SMSService.cs", "ProcessReadQueueData()", ex.ToString());
            }
        }

        /// <summary>
        /// Decodes Base64, runs it through a DES decryptor built from fixed ASCII key and IV
        /// strings, and reads the result as UTF-8. DES requires both byte arrays to be 8 bytes
        /// long.
        /// </summary>
        private string Decrypting(string sDatatoDecrypt)
        {
            string strDecrypted;
            try
            {
                byte[] key = Encoding.ASCII.GetBytes("KEY_HERE");
                byte[] iv = Encoding.ASCII.GetBytes("IV__HERE");
                ICryptoTransform cryptoTransform = new DESCryptoServiceProvider().CreateDecryptor(key, iv);
                // Bad Base64, wrong padding or a wrong key length each throw. The catch below
                // turns any of these into an empty string plus a log entry.
                byte[] data = Convert.FromBase64String(sDatatoDecrypt);
                MemoryStream memoryStream = new MemoryStream();
                CryptoStream cryptoStream = new CryptoStream(memoryStream, cryptoTransform, CryptoStreamMode.Write);
                cryptoStream.Write(data, 0, data.Length);
                // FlushFinalBlock processes the last padded block. Without it, the final bytes of
                // plain text would be missing from memoryStream.
                cryptoStream.FlushFinalBlock();
                cryptoStream.Close();
                strDecrypted = Encoding.UTF8.GetString(memoryStream.ToArray());

            }
            catch (Exception ex)
            {
                strDecrypted = string.Empty;
                LogWriter.WriteLog("SMSService.cs", "Decrypting()", ex.ToString());
            }
            return strDecrypted;
        }

        /// <summary>
        /// Releases the components container only when called from Dispose(), not from a finalizer,
        /// and then lets ServiceBase clean up.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (this.components != null))
            {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// ServiceName must match the name the service was installed under, or the service
        /// controller cannot start or stop it.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new Container();
            base.ServiceName = "SMSService";
        }
    }

    internal static class Program
    {
        /// <summary>
        /// Runs the single service instance. ServiceBase.Run blocks until that service has stopped.
        /// </summary>
        private static void Main()
        {
            ServiceBase.Run(new ServiceBase[] { new SMSService() });
            // Mono's queue provider keeps a foreground connection thread, so end the process once
            // the service has stopped, leaving mono-service a moment to remove its lock file.
            new Thread(() => { Thread.Sleep(1000); Environment.Exit(0); }) { IsBackground = true }.Start();
        }
    }
}
