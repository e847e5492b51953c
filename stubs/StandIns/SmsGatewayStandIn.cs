// Stand-in for the SMS gateway's HTTP API: an HttpListener on 127.0.0.1:8089 that prints each SMS
// and answers 200, or 400 when mobile or message is missing. Nothing is sent to a phone.
namespace StandIns
{
    using System;
    using System.Collections.Specialized;
    using System.IO;
    using System.Net;
    using System.Web;

    public static class SmsGatewayStandIn
    {
        public static void Run()
        {
            HttpListener objListener = new HttpListener();
            objListener.Prefixes.Add("http://127.0.0.1:8089/");
            objListener.Start();
            while (true)
            {
                HttpListenerContext objContext = objListener.GetContext();
                string strData = objContext.Request.Url.Query.TrimStart('?');
                if (objContext.Request.HasEntityBody)
                {
                    strData = new StreamReader(objContext.Request.InputStream).ReadToEnd();
                }
                NameValueCollection colData = HttpUtility.ParseQueryString(strData);
                string strMobileNo = colData["mobile"];
                string strMessage = colData["message"];
                if (strMobileNo == null || strMessage == null)
                {
                    objContext.Response.StatusCode = 400;
                }
                else
                {
                    Console.WriteLine("SMS to " + strMobileNo + ": " + strMessage);
                }
                objContext.Response.Close();
            }
        }
    }
}
