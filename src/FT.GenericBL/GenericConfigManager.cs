namespace FT.GenericBL
{
    using System.Collections.Generic;
    using System.IO;

    public static class GenericConfigManager
    {
        public static string WEBADMIN_CONN_STRING = string.Empty;

        /// <summary>
        /// Reads one setting a line, "product|key|value", and returns the keys of the given product.
        /// WEBADMIN_CONN_STRING is shared by all products, whatever its line's product.
        /// </summary>
        public static Dictionary<string, string> PopulateConfigParamsForProduct(string strFilePath, string strProduct)
        {
            Dictionary<string, string> dValues = new Dictionary<string, string>();
            foreach (string strLine in File.ReadAllLines(strFilePath))
            {
                string[] arrParts = strLine.Split(new char[] { '|' }, 3);
                if (arrParts.Length < 3)
                {
                    continue;
                }
                if (arrParts[1] == "WEBADMIN_CONN_STRING")
                {
                    WEBADMIN_CONN_STRING = arrParts[2];
                }
                else if (arrParts[0] == strProduct)
                {
                    dValues[arrParts[1]] = arrParts[2];
                }
            }
            return dValues;
        }
    }
}
