/*
 * Sends SMS through an HTTP gateway and records each send as a row in one of several mailer log
 * tables. The gateway URL, method, content type, user agent and fixed query part are public static
 * fields that must be assigned before any send. Every log writer funnels into InsertLog, which
 * builds one parameterised INSERT by pairing a comma-separated column list with values in the same
 * order. The broadcast path first reads all recipient numbers for the given codes from
 * STR_WEBADMIN_CONN, closes that connection, and then sends to and logs each number in turn. Every
 * method catches its own exceptions and writes them through LogWriter instead of throwing.
 */
namespace FT.GenericBL
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Data.SqlClient;
    using System.IO;
    using System.Net;
    using System.Text;

    public static class Function
    {
        private const string strMailerLogColumns = "iProductCode,sReferenceNo,sPasswordMailerRefNo,sTransactionNo,sApplicationNo,sMessageType,sTemplateCode,sMobileNo,sDispatched";
        /// <summary>
        /// While the API fields below stay empty, WebRequest.Create throws, and
        /// SendMessageThroughAPI logs the exception and returns false.
        /// </summary>
        public static string STR_WEBADMIN_CONN = string.Empty;
        public static string STR_API_URL = string.Empty;
        public static string STR_API_METHOD = string.Empty;
        public static string STR_API_CONTENTTYPE = string.Empty;
        public static string STR_API_USERAGENT = string.Empty;
        /// <summary>
        /// Prepended as is, with the escaped fields joined by '&amp;': "user=a&amp;key=b" with
        /// mobile "+91 98" gives "user=a&amp;key=b&amp;mobile=%2B91%2098&amp;message=...".
        /// </summary>
        public static string STR_API_MSGFIXPART = string.Empty;
        public static Hashtable htIPSender_Message;
        public static Hashtable htIPSender_UserId;
        public static Hashtable htIPSender_MobileNo;
        public static Hashtable htIPSender_UserCount;

        /// <summary>
        /// Makes one request to the gateway and returns true when it answers 200. GET puts the data
        /// in the query string, any other method sends it as the body. bOption has no effect.
        /// </summary>
        public static bool SendMessageThroughAPI(string strMobileNo, string strMessage, bool bOption)
        {
            try
            {
                string strData = STR_API_MSGFIXPART + "&mobile=" + Uri.EscapeDataString(strMobileNo) + "&message=" + Uri.EscapeDataString(strMessage);
                // The comparison is made after trimming and upper-casing, so " get" also takes the
                // query-string path.
                bool bGet = STR_API_METHOD.Trim().ToUpper().Equals("GET");
                HttpWebRequest objRequest = (HttpWebRequest)WebRequest.Create(bGet ? STR_API_URL + "?" + strData : STR_API_URL);
                objRequest.Method = STR_API_METHOD;
                objRequest.UserAgent = STR_API_USERAGENT;
                if (!bGet)
                {
                    // Non-GET methods send the same urlencoded text as a UTF-8 body, labelled with
                    // the configured content type.
                    byte[] baData = Encoding.UTF8.GetBytes(strData);
                    objRequest.ContentType = STR_API_CONTENTTYPE;
                    using (Stream objStream = objRequest.GetRequestStream())
                    {
                        objStream.Write(baData, 0, baData.Length);
                    }
                }
                // GetResponse throws WebException for 4xx and 5xx answers, so those end in the
                // catch and are logged; only another 2xx status returns false without a log line.
                using (HttpWebResponse objResponse = (HttpWebResponse)objRequest.GetResponse())
                {
                    return objResponse.StatusCode == HttpStatusCode.OK;
                }
            }
            catch (Exception ex)
            {
                LogWriter.WriteLog("Function.cs", "SendMessageThroughAPI()", ex.ToString());
                return false;
            }
        }

        /// <summary>
        /// One row in tblPasswordMailerLog; a database failure is logged and not passed back to the
        /// caller.
        /// </summary>
        public static void InsertPasswordMailerLog(int iProductCode, string strConnection, string strReferenceNo, string strPasswordMailerRefNo, string strTransactionNo, string strApplicationNo, string strMessageType, string strTemplateCode, string strMobileNo, string strDispatched)
        {
            InsertLog(strConnection, "tblPasswordMailerLog", strMailerLogColumns, iProductCode, strReferenceNo, strPasswordMailerRefNo, strTransactionNo, strApplicationNo, strMessageType, strTemplateCode, strMobileNo, strDispatched);
        }

        /// <summary>
        /// Same columns and value order as the password log, written to tblPTNMailerLog.
        /// </summary>
        public static void InsertPTNMailerLog(int iProductCode, string strConnection, string strReferenceNo, string strPasswordMailerRefNo, string strTransactionNo, string strApplicationNo, string strMessageType, string strTemplateCode, string strMobileNo, string strDispatched)
        {
            InsertLog(strConnection, "tblPTNMailerLog", strMailerLogColumns, iProductCode, strReferenceNo, strPasswordMailerRefNo, strTransactionNo, strApplicationNo, strMessageType, strTemplateCode, strMobileNo, strDispatched);
        }

        /// <summary>
        /// Thirteen names passed inline, matched position by position with the thirteen values that
        /// follow them.
        /// </summary>
        public static void InsertMessageUtilityMailerLog(string strConnection, string strCountMobileNo, string strMessageUtilityId, string strReferenceNo, string strCurProductCode, string strReceiverEMailID, string strCountEmailId, string strMobileNo, string strMessageType, string strSubject, string strMessage, string strAttachments, string strDispatched, string strGeneratingSystemCode)
        {
            InsertLog(strConnection, "tblMessageUtilityMailerLog", "sCountMobileNo,sMessageUtilityId,sReferenceNo,sCurProductCode,sReceiverEMailID,sCountEmailId,sMobileNo,sMessageType,sSubject,sMessage,sAttachments,sDispatched,sGeneratingSystemCode", strCountMobileNo, strMessageUtilityId, strReferenceNo, strCurProductCode, strReceiverEMailID, strCountEmailId, strMobileNo, strMessageType, strSubject, strMessage, strAttachments, strDispatched, strGeneratingSystemCode);
        }

        /// <summary>
        /// Sends the message to every mobile number of the comma-separated broadcast codes and logs
        /// each send as the "PR" path does for one recipient.
        /// </summary>
        public static void ProcessBroadcastMessage(string strMessageUtilityId, string strReferenceNo, string strCurProductCode, string strReceiverEMailID, string strCountEmailId, string strMobileNo, string strSubject, string strMessage, string strBroadCastCodes, string strPlainText, string strGeneratingSystemCode)
        {
            try
            {
                List<string> lstMobileNo = new List<string>();
                // Recipients are gathered first, so no database connection stays open while the
                // HTTP sends run.
                using (SqlConnection objConnection = new SqlConnection(STR_WEBADMIN_CONN))
                {
                    objConnection.Open();
                    // Each code is trimmed and queried on its own. A number found under two codes,
                    // or a code listed twice, is added twice and so is sent and logged twice.
                    foreach (string strCode in strBroadCastCodes.Split(','))
                    {
                        SqlCommand objCommand = new SqlCommand("SELECT sMobileNo FROM tblBroadcastRecipient WHERE sBroadcastCode = @sBroadcastCode", objConnection);
                        objCommand.Parameters.AddWithValue("@sBroadcastCode", strCode.Trim());
                        using (SqlDataReader objReader = objCommand.ExecuteReader())
                        {
                            while (objReader.Read())
                            {
                                lstMobileNo.Add(objReader["sMobileNo"].ToString());
                            }
                        }
                    }
                }
                foreach (string strRecipient in lstMobileNo)
                {
                    // A failed send only marks the row "N"; neither sending nor logging throws, so
                    // the loop always reaches every recipient.
                    string sDispatched = SendMessageThroughAPI(strRecipient, strMessage, false) ? "Y" : "N";
                    // sCountMobileNo gets the total number of recipients, the same on every row:
                    // three numbers give "3" on each of the three rows.
                    InsertMessageUtilityMailerLog(STR_WEBADMIN_CONN, lstMobileNo.Count.ToString(), strMessageUtilityId, strReferenceNo, strCurProductCode, strReceiverEMailID, strCountEmailId, strRecipient, "SMS", strSubject, strMessage, string.Empty, sDispatched, strGeneratingSystemCode);
                }
            }
            catch (Exception ex)
            {
                // Only failures while reading recipients land here, and in that case nothing is
                // sent.
                LogWriter.WriteLog("Function.cs", "ProcessBroadcastMessage()", ex.ToString());
            }
        }

        /// <summary>
        /// One parameterised INSERT into strTable, one parameter a column, in the columns' order.
        /// </summary>
        private static void InsertLog(string strConnection, string strTable, string strColumns, params object[] arrValues)
        {
            try
            {
                // Names are used verbatim as both column and parameter names: "a,b" gives "INSERT
                // INTO t (a,b) VALUES (@a,@b)".
                string[] arrColumns = strColumns.Split(',');
                using (SqlConnection objConnection = new SqlConnection(strConnection))
                using (SqlCommand objCommand = new SqlCommand("INSERT INTO " + strTable + " (" + strColumns + ") VALUES (@" + strColumns.Replace(",", ",@") + ")", objConnection))
                {
                    // Values past the column count are ignored; too few values throw
                    // IndexOutOfRangeException, which the catch logs together with the table name.
                    for (int i = 0; i < arrColumns.Length; i++)
                    {
                        objCommand.Parameters.AddWithValue("@" + arrColumns[i], arrValues[i]);
                    }
                    objConnection.Open();
                    objCommand.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                // The table name is added so that the log shows which insert failed; the caller
                // gets no signal.
                LogWriter.WriteLog("Function.cs", "InsertLog() " + strTable, ex.ToString());
            }
        }
    }
}
