/*
 * Shared helpers: an MD5 digest in hex and a lookup of a named connection string in the config.
 */
using System;
using System.Configuration;
using System.Security.Cryptography;
using System.Text;

namespace BralaRia.ClassManager
{
    public static class PubConstant
    {
        public static string md5(string str)
        {
            using (MD5 md5 = MD5.Create())
            {
                // A null input is hashed as the empty string; the result is 32 uppercase hex
                // digits, with BitConverter's dashes removed.
                return BitConverter.ToString(md5.ComputeHash(Encoding.UTF8.GetBytes(str ?? ""))).Replace("-", "");
            }
        }

        public static string GetConnectionString(string name)
        {
            return ConfigurationManager.ConnectionStrings[name].ConnectionString;
        }
    }
}
