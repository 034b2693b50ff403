/*
 * Static helpers for the pages: loading a site's header template, splitting settings strings,
 * checking for digits, trimming strings, encoding a sign-in string for URLs and running raw SQL on
 * the database named by _InstanceName.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Web;
using BralaRia.ClassManager.ExUtility;

namespace BralaRia.ClassManager.Tool
{
    public static class WapTool
    {
        //Web.config 中本站数据库连接的名称
        public static string _InstanceName = "BralaRia";

        //网站的页头样式模板 ~/Template/网站ID/head类型.txt，没有时用默认的
        public static StringBuilder getSiteCSS(string siteid, string type)
        {
            // For siteid "1000" and type "2" the file is ~/Template/1000/head2.txt. A siteid that
            // is not all digits gives null, File.Exists(null) is false, and the default style is
            // used; that default keeps the literal text [width]. It needs HttpContext.Current, so
            // it works only inside a request.
            string file = IsNumeric(siteid) ? HttpContext.Current.Server.MapPath("~/Template/" + siteid + "/head" + type + ".txt") : null;
            return new StringBuilder(File.Exists(file) ? File.ReadAllText(file) : "<style type=\"text/css\">body{max-width:[width]px;margin:auto}</style>");
        }

        //网站设置串 Version 的第 index 项
        public static string GetSiteDefault(string version, int index)
        {
            return getArryString(version, '|', index);
        }

        public static string getArryString(string str, char separator, int index)
        {
            string[] arry = (str ?? "").Split(separator);
            // For "a|b|c", index 1 gives "b" and index 3 gives ""; a null string splits into one
            // empty item; a negative index throws.
            return index < arry.Length ? arry[index] : "";
        }

        public static bool IsNumeric(string str)
        {
            // Only ASCII digits count, so "-1", "1.5" and "" are false; a long digit string passes
            // even when it would overflow a long.
            return !string.IsNullOrEmpty(str) && str.All(c => c >= '0' && c <= '9');
        }

        public static string left(string str, int length)
        {
            return str == null || str.Length <= length ? str : str.Substring(0, length);
        }

        public static string right(string str, int length)
        {
            return str == null || str.Length <= length ? str : str.Substring(str.Length - length);
        }

        //登录串编成网址里可用的 sid，可还原
        public static string EnCode_KL(string str)
        {
            // Base64 with '+', '/' and '=' swapped for '-', '_' and '.'; the tests swap them back
            // to read the sid. A null str throws.
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(str)).Replace('+', '-').Replace('/', '_').Replace('=', '.');
        }

        public static void UpdateSQL(string sql)
        {
            DbHelperSQL.ExecuteScalar(PubConstant.GetConnectionString(_InstanceName), CommandType.Text, sql);
        }
    }
}
