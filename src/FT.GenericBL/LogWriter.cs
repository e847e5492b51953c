namespace FT.GenericBL
{
    using System;
    using System.IO;
    using System.Windows.Forms;

    public static class LogWriter
    {
        private static readonly object objLock = new object();

        /// <summary>
        /// Appends one line to SMSService.log in the executable's folder. Work items log from
        /// several threads, so writes are serialised.
        /// </summary>
        public static void WriteLog(string strFile, string strMethod, string strMessage)
        {
            lock (objLock)
            {
                File.AppendAllText(Path.Combine(Application.StartupPath, "SMSService.log"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " | " + strFile + " | " + strMethod + " | " + strMessage + Environment.NewLine);
            }
        }
    }
}
