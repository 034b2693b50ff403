/*
 * Data access for three tables: members in [user], third-party sign-in bindings in wap_Oauth and a
 * wap2_mobile_UA lookup. Each class takes a connection-string name from the config and hands
 * parameterised SQL to DbHelperSQL. A site is read as the member row whose userid equals the site
 * ID, so getSiteInfo and GetModel end in the same query. Each call opens and closes its own
 * connection, so the objects hold nothing but the connection string.
 */
using System.Data;
using System.Data.SqlClient;
using BralaRia.ClassManager.ExUtility;
using BralaRia.ClassManager.Model;
using BralaRia.ClassManager.Tool;

namespace BralaRia.ClassManager.BLL
{
    public abstract class BaseBLL
    {
        /// <summary>
        /// Resolved once, in the constructor; a name absent from the config's connection strings
        /// makes the indexer give null, so construction throws NullReferenceException.
        /// </summary>
        protected readonly string connectionString;

        protected BaseBLL(string instanceName)
        {
            connectionString = PubConstant.GetConnectionString(instanceName);
        }
    }

    public class user_BLL : BaseBLL
    {
        public user_BLL(string instanceName) : base(instanceName) { }

        //网站ID即站长的会员ID
        public user_Model getSiteInfo(string siteid)
        {
            // Only digit-only strings reach long.Parse, so "12a", "" or null give null without
            // throwing; a digit string too long for a long, such as twenty digits, still throws
            // OverflowException.
            return WapTool.IsNumeric(siteid) ? GetModel(long.Parse(siteid)) : null;
        }

        public user_Model GetModel(long userid)
        {
            return DbHelperSQL.GetModel<user_Model>(connectionString, "select * from [user] where userid=@userid", new SqlParameter("@userid", userid));
        }

        public void SetUserSID(long siteid, long userid, string sid)
        {
            // Both siteid and userid must match, so the same userid under another site is left
            // unchanged; the scalar result is discarded.
            DbHelperSQL.ExecuteScalar(connectionString, CommandType.Text, "update [user] set sid=@sid where siteid=@siteid and userid=@userid",
                new SqlParameter("@sid", sid), new SqlParameter("@siteid", siteid), new SqlParameter("@userid", userid));
        }
    }

    public class wap_Oauth_BLL : BaseBLL
    {
        public wap_Oauth_BLL(string instanceName) : base(instanceName) { }

        public wap_Oauth_Model GetModel_strWhere(string strWhere)
        {
            return DbHelperSQL.GetModel<wap_Oauth_Model>(connectionString, "select * from wap_Oauth where " + strWhere);
        }

        public void Add(wap_Oauth_Model model)
        {
            DbHelperSQL.ExecuteScalar(connectionString, CommandType.Text, "insert into wap_Oauth(siteid,userid,OpenId,typeid)values(@siteid,@userid,@OpenId,@typeid)", Parameters(model));
        }

        public void Update(wap_Oauth_Model model)
        {
            // Rows are matched by id, so the model must carry the row's id, as one read through
            // GetModel_strWhere does; every other column is overwritten from the model.
            DbHelperSQL.ExecuteScalar(connectionString, CommandType.Text, "update wap_Oauth set siteid=@siteid,userid=@userid,OpenId=@OpenId,typeid=@typeid where id=@id", Parameters(model));
        }

        /// <summary>
        /// One array serves both Add and Update; each statement uses the names it needs from it.
        /// </summary>
        private static SqlParameter[] Parameters(wap_Oauth_Model model)
        {
            return new SqlParameter[] {
                new SqlParameter("@id", model.id),
                new SqlParameter("@siteid", model.siteid),
                new SqlParameter("@userid", model.userid),
                new SqlParameter("@OpenId", model.OpenId),
                new SqlParameter("@typeid", model.typeid)
            };
        }
    }

    public class wap2_mobile_UA_BLL : BaseBLL
    {
        public wap2_mobile_UA_BLL(string instanceName) : base(instanceName) { }

        public wap2_mobile_UA_Model GetModel(long id)
        {
            return DbHelperSQL.GetModel<wap2_mobile_UA_Model>(connectionString, "select * from wap2_mobile_UA where id=@id", new SqlParameter("@id", id));
        }
    }
}
