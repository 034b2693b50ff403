/*
 * Plain entities that DbHelperSQL.GetModel fills by matching column names to these property names;
 * a column with no property here is not read.
 */
namespace BralaRia.ClassManager.Model
{
    //会员；网站也是一条会员记录，网站ID即站长的会员ID
    public class user_Model
    {
        public long userid { get; set; }
        public string nickname { get; set; }
        public string password { get; set; }
        /// <summary>
        /// The tests set this to 1 to lock a member.
        /// </summary>
        public long LockUser { get; set; }
        public string MailServerUserName { get; set; }
        public string sitename { get; set; }
        /// <summary>
        /// Site settings joined by '|', read one item at a time through WapTool.GetSiteDefault.
        /// </summary>
        public string Version { get; set; }
        public string MailServer { get; set; }
        public string MailServerPassWord { get; set; }
        public long MaxPerPage_Content { get; set; }
    }

    public class wap_Oauth_Model
    {
        public long id { get; set; }
        public long siteid { get; set; }
        public long userid { get; set; }
        public string OpenId { get; set; }
        public long typeid { get; set; }
    }

    public class wap2_mobile_UA_Model
    {
        public long id { get; set; }
        public long widthpx { get; set; }
    }
}
