namespace GenericDBManipulation
{
    using System;
    using System.Data;
    using System.Data.SqlClient;

    public class DataFetcher
    {
        private SqlConnection objConnection;

        public DataFetcher(string strConnectionString)
        {
            this.objConnection = new SqlConnection(strConnectionString);
        }

        public bool IsConnected
        {
            get { return this.objConnection.State == ConnectionState.Open; }
        }

        /// <summary>
        /// Opens the connection when it is not open and fills one table a result set. On failure it
        /// returns null, sets iRet to -1 and puts the error's message in strErrDesc.
        /// </summary>
        public DataSet ExecuteDataSet(string strSql, ref int iRet, ref string strErrDesc)
        {
            try
            {
                if (!this.IsConnected)
                {
                    this.objConnection.Open();
                }
                DataSet dsData = new DataSet();
                new SqlDataAdapter(strSql, this.objConnection).Fill(dsData);
                iRet = 0;
                return dsData;
            }
            catch (Exception ex)
            {
                iRet = -1;
                strErrDesc = ex.Message;
                return null;
            }
        }

        public void CloseConnection()
        {
            this.objConnection.Close();
        }
    }
}
