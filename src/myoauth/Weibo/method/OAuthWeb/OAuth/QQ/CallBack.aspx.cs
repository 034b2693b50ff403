/*
 * Handles the return from the OAuth provider and turns it into a site login. It relies on session
 * values that QQLogin writes before redirecting: the request state, the site id and the empty
 * sid2. On the first return with a matching state, it exchanges the code for the user's openid and
 * profile and caches them in session. It then either logs in the member already bound to that
 * openid, or stores an unbound record and sets state "2". A later "bind" form post or "reg" query
 * request uses the cached profile to attach an existing or newly created member, and both paths
 * end in toLogin, which redirects.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.SessionState;
using System.Text;
using System.Data;
using System.Data.SqlClient;
using BralaRia.ClassManager.Model;
using BralaRia.ClassManager.BLL;
using BralaRia.ClassManager.Tool;
using BralaRia.ClassManager.ExUtility;
using BralaRia.ClassManager;
using QConnectSDK;
using QConnectSDK.Models;
using QConnectSDK.Tool;


namespace OauthWeb.OAuth.QQ
{
    public partial class CallBack : System.Web.UI.Page
    {
        /// <summary>
        /// Page outcome code: "0" marks a failure and "2" means the openid still needs a member
        /// bound (also set after a failed bind), with stateINFO carrying the message text.
        /// </summary>
        public string state = "";
        public string stateINFO = "";
        public string siteid = "";
        public string sid2 = "";
        /// <summary>
        /// Overwritten with the last four characters of the openid in each branch that has one, and
        /// used as the password of members created by toReg.
        /// </summary>
        public string defaultPW = "8888";
        public string IP = "";
        /// <summary>
        /// Site CSS template; Page_Load rewrites its placeholders before the page uses it.
        /// </summary>
        public StringBuilder myCss = new StringBuilder();

        public user_BLL sitebll = null;
        public user_Model siteVo = null;
        /// <summary>
        /// Numeric site setting taken from position 52 of the site's Version string, forced to "0"
        /// when it is not a number.
        /// </summary>
        public string showQQBin = "";

        public string nickname = "";

        #region process

        protected void Page_Load(object sender, EventArgs e)
        {
            // Falls back to X-Forwarded-For only when REMOTE_ADDR is null or empty; toReg stores
            // the result as the new member's last login IP.
            IP = Request.ServerVariables["REMOTE_ADDR"];
            if (IP == null || IP == "")
                IP = Request.ServerVariables["HTTP_X_FORWARDED_FOR"];

            // A missing site id means the session did not survive the round trip, so the default
            // site "1000" styles the error and all OAuth work is skipped.
            if (Session["Oauth_siteid"] != null)
            {
                myCss = WapTool.getSiteCSS(Session["Oauth_siteid"].ToString(), "0");
            }
            else
            {
                myCss = WapTool.getSiteCSS("1000", "0");
                stateINFO = "抱歉，取不session参数，请将浏览器开启cookies功能，并返回重新尝试！";
                return;
            }

            // Fixes the width at 320 and wraps show/noshow blocks in HTML comments, so
            // "[show]x[/show]" becomes "<!--[show]x[/show]-->" and is not rendered.
            myCss = myCss.Replace("[width]", "320");
            myCss = myCss.Replace("[show", "<!--[show");
            myCss = myCss.Replace("[/show]", "[/show]-->");
            myCss = myCss.Replace("[noshow", "<!--[noshow");
            myCss = myCss.Replace("[/noshow]", "[/noshow]-->");

            sitebll = new user_BLL(WapTool._InstanceName);
            // siteVo also supplies toReg's defaults: starting money, profile remark and welcome
            // message.
            siteVo = sitebll.getSiteInfo(Session["Oauth_siteid"].ToString());

            if (siteVo != null)
            {
                showQQBin = WapTool.GetSiteDefault(siteVo.Version,52);
                if (!WapTool.IsNumeric(showQQBin))
                    showQQBin = "0";
            }

            if (Session["requeststate"] != null && Session["Oauth_siteid"] != null)
            {
                string request_state = Session["requeststate"].ToString();
                siteid = Session["Oauth_siteid"].ToString();
                sid2 = Session["Oauth_sid2"].ToString();
                // Forced to "0" because siteid is later spliced into SQL filters and passed to
                // long.Parse.
                if (!WapTool.IsNumeric(siteid))
                    siteid = "0";
  
                // Bind arrives as a form post and reg as a query parameter; both read
                // Session["Oauth_openid"], which only the code-exchange branch below sets, so they
                // work only after a successful first callback.
                if (Request.Form.Get("action") == "bind")
                {
                    string openid = Session["Oauth_openid"].ToString();
                    defaultPW = WapTool.right(openid, 4);
                    user_BLL userbll = new user_BLL(WapTool._InstanceName);
                    string userid = Request.Form.Get("touid");
                    string password = Request.Form.Get("topw");
                    // A non-numeric member id becomes 0 so long.Parse cannot throw on it.
                    if (!WapTool.IsNumeric(userid))
                        userid = "0";

                    user_Model myVo = userbll.GetModel(long.Parse(userid));

                    if (myVo == null)
                    {
                        state = "2";
                        stateINFO = "会员ID:" + userid + " 在本网站不存在！";
                    }
                    else if (myVo.password.ToLower() != PubConstant.md5(password).ToLower())
                    {
                        state = "2";
                        stateINFO = "*密码错误！";
                    }
                    else
                    {
                        BralaRia.ClassManager.BLL.wap_Oauth_BLL obc = new wap_Oauth_BLL(WapTool._InstanceName);
                        // Takes the newest record for this site and openid with typeid 0, the one
                        // the code-exchange branch created, and moves it to the entered member
                        // before logging in.
                        BralaRia.ClassManager.Model.wap_Oauth_Model obcm = obc.GetModel_strWhere("siteid=" + siteid + " and openid='" + openid.Replace("'", "") + "' and typeid=0 order by id desc");
                        obcm.userid = long.Parse(userid);
                        obc.Update(obcm);
                        toLogin(obcm.userid);
                    }
                }
                else if (Request.QueryString.Get("action") == "reg")
                {
                    string openid = Session["Oauth_openid"].ToString();

                    string gender = Session["Oauth_gender"].ToString();
                    nickname = Session["Oauth_Nickname"].ToString();
                    string headimg = Session["Oauth_Figureurl"].ToString();
                    defaultPW = WapTool.right(openid, 4);
                    string sex = "0";
                    if (gender == "男")
                        sex = "1";

                    toReg(siteid, nickname, headimg,sex, defaultPW, openid);
                }
                else if (Request.Params["state"] != request_state)
                {
                    state = "0";
                    stateINFO = "登录失败，state参数与本次登录不符，请返回重新登录！";
                }
                else
                {

                    //获取回调参数code
                    string code = Request.Params["code"];
                    //根据code和requestState获取QOpenClient类的一个对象
                    QOpenClient qzContext = new QOpenClient(code, request_state);
                    //获取current_user对象并返回
                    User QUser = qzContext.GetCurrentUser();
                    string openid2 = qzContext.OAuthToken.OpenId;
                    // The profile is cached because the later bind and reg requests no longer
                    // carry the code.
                    Session["Oauth_openid"] = openid2;
                    Session["Oauth_gender"] = QUser.Gender;
                    Session["Oauth_Nickname"] = QUser.Nickname;
                    Session["Oauth_Figureurl"] = QUser.Figureurl;
                    nickname = QUser.Nickname;
                    defaultPW = WapTool.right(openid2, 4);

                    if (null != QUser)
                    {
                        // Ret 0 is treated as success; any other value shows the provider's Msg.
                        if (QUser.Ret == 0)
                        {
                            BralaRia.ClassManager.BLL.wap_Oauth_BLL obc = new wap_Oauth_BLL(WapTool._InstanceName);
                            BralaRia.ClassManager.Model.wap_Oauth_Model obcm = obc.GetModel_strWhere("siteid=" + siteid + " and openid='" + openid2.Replace("'","") + "' and typeid=0 order by id desc");
                            // Three outcomes: with no record, an unbound one (userid 0) is
                            // inserted; with an unbound record, the bind step is offered; with a
                            // bound record, toLogin redirects.
                            if (obcm == null)
                            {
                                //如果没有记录，先插入1条记录
                                obcm = new wap_Oauth_Model();
                                obcm.siteid = long.Parse(siteid);
                                obcm.OpenId = openid2;
                                obcm.userid = 0;
                                obcm.typeid = 0;
                                obc.Add(obcm);
                                state = "2";
                                
                                
                            }
                            else
                            {
                                //如果尚未绑定会员，先绑定会员
                                if (obcm.userid == 0)
                                {
                                    state = "2";
                                }
                                else
                                {
                                    //如果有记录，直接登录
                                    toLogin(obcm.userid);
                                }
                            }
                        }
                        else
                        {
                            request_state = "0";
                            stateINFO = "登录失败，原因:" + QUser.Msg;

                        }
                    }
                    else
                    {
                        request_state = "0";
                        stateINFO = "登录失败，获取不到信息。";

                    }
                    Session["QzoneOauth"] = qzContext;


                }

            }
            else
            {
                state = "0";
                stateINFO = "登录失败，获取不到信息。确保您的浏览器开启cookies功能，也有可能你登录QQ链接地址中的域名和返回的域名不一样。";

            }

        }


        #endregion

        /// <summary>
        /// Logs in a member by id: missing or locked members only set a failure message, and any
        /// other member is redirected with a new session token.
        /// </summary>
        public void toLogin(long userid)
        {
            user_BLL bll = new user_BLL(WapTool._InstanceName);
            user_Model myVo = bll.GetModel(userid);

            if (myVo != null)
            {
                if (myVo.LockUser == 1)
                {
                    state = "0";
                    stateINFO = "登录失败，当前绑定的会员ID:" + userid + "已被锁定！";
                }
                else
                {
                    string userCode = "";

                    string cookieurl = "0";

                    string cssWidth = "320";

                    Random random = new Random();

                    int i = random.Next(5000, 99999);
                    // userCode is the MD5 of the user id followed by the first 6 characters of the
                    // stored hash, or the first 4 when it is shorter than five. For example, id
                    // 123 and hash "ab12cd…" give md5("123ab12cd").
                    if (myVo.password.Length < 5)
                    {
                        userCode = PubConstant.md5(myVo.userid + myVo.password.Substring(0, 4));
                    }
                    else
                    {
                        userCode = PubConstant.md5(myVo.userid + myVo.password.Substring(0, 6));
                    }
                    // The token encodes siteid_random_userid_0_userCode; the random 5000–99998
                    // part makes each login's string differ.
                    string cookiestr = WapTool.EnCode_KL(siteid + "_" + i + "_" + myVo.userid + "_0_" + userCode);

                    // Records userCode for this member and site so the token has a server-side
                    // counterpart.
                    bll.SetUserSID(long.Parse(siteid), myVo.userid, userCode);

                    // When MailServerUserName is numeric, the matching mobile UA record's id and
                    // pixel width are picked up.
                    if (WapTool.IsNumeric(myVo.MailServerUserName))
                    {
                        BralaRia.ClassManager.BLL.wap2_mobile_UA_BLL mdBLL = new wap2_mobile_UA_BLL(BralaRia.ClassManager.Tool.WapTool._InstanceName);
                        wap2_mobile_UA_Model wapAgent = mdBLL.GetModel(long.Parse(myVo.MailServerUserName));
                        if (wapAgent != null)
                        {
                            cookieurl = myVo.MailServerUserName;
                            cssWidth = wapAgent.widthpx.ToString();
                        }
                    }


                    // Response.End stops the page here, so nothing after a successful login runs.
                    Response.Redirect("/myfile.aspx?siteid=" + siteid + "&sid=" + cookiestr);

                    Response.End();


                }

            }
            else
            {
                state = "0";
                stateINFO = "登录失败，当前绑定的会员ID:" + userid + "不存在！";
            }


        }

        /// <summary>
        /// Creates a member from the cached profile, attaches it to the openid record, then logs it
        /// in.
        /// </summary>
        public void toReg(string siteid, string nickname, string headimg, string sex, string pw, string openid)
        {

            // If this session already registered a member, that member is logged in instead of
            // inserting another, which guards against reloads.
            if (Session["QzoneOauth_uid"] != null)
            {
                string temp_uid = Session["QzoneOauth_uid"].ToString();
                if (WapTool.IsNumeric(temp_uid))
                {
                    toLogin(long.Parse(temp_uid));
                }
            }

            string username = "";
            string nickname2 = nickname;
            try
            {
                // The nickname is cut to 16 characters, and quotes and angle brackets become
                // full-width lookalikes.
                nickname2 = WapTool.left(nickname2, 16);
                nickname2 = nickname2.Replace("'", "’").Replace("<", "《").Replace(">", "》");


                // Username is "QQ", then the time as MMddHHmmss, then pw. For example, 14:05:09 on
                // 3 March with pw "a1b2" gives "QQ0303140509a1b2".
                username = "QQ" + string.Format("{0:MMddHHmmss}", System.DateTime.Now) + pw;
                // The remark comes from field 29 of the site's Version string, with a fixed
                // default text when it is empty.
                string Interest = WapTool.getArryString(siteVo.Version, '|', 29);
                if (Interest == "")
                    Interest = "这家伙很懒，什么都没留下！";

                string strSql = "insert into [user] (siteid,username,nickname,password,managerlvl,sex,mobile,email,money,lastloginip,maxperpage_content,remark,headimg)";
                // The parameterized insert fixes managerlvl at '02' and ends with select
                // @@IDENTITY, so ExecuteScalar returns the new row's id.
                strSql += "values(@siteid,@username,@nickname,@password,'02',@sex,@mobile,@email,@money,@lastloginip,@maxperpage_content,@remark,@headimg);select @@IDENTITY";
                SqlParameter[] parameters = {
                    new SqlParameter("@siteid", "" + siteid),
                    new SqlParameter("@username", "" + username),
                    new SqlParameter("@nickname", "" + nickname2),
                    new SqlParameter("@password", "" + PubConstant.md5(pw)),
                    new SqlParameter("@sex", "" + sex),
                    new SqlParameter("@mobile", ""),
                    new SqlParameter("@email", "@"),
                    new SqlParameter("@money", "" + siteVo.MailServerPassWord),
                    new SqlParameter("@lastloginip", "" + IP),
                    new SqlParameter("@maxperpage_content", "" + siteVo.MaxPerPage_Content),
                    new SqlParameter("@remark", "" + Interest),
                    new SqlParameter("@headimg", "" + WapTool.left(headimg,100))
                };
                long newuserid = 0;
                object newuserid2 = DbHelperSQL.ExecuteScalar(PubConstant.GetConnectionString(WapTool._InstanceName), CommandType.Text, strSql, parameters);

                if (newuserid2 == null)
                {
                    state = "0";
                    stateINFO = "注册新会员失败！";
                }
                else
                {
                    newuserid = Convert.ToInt64(newuserid2);
                }

                // A welcome message is sent only when the site's MailServer text is non-blank; the
                // site id is used as the sender id, and the text values are escaped with SqlText.
                if (siteVo.MailServer.Trim() != "")
                {
                    WapTool.UpdateSQL("insert into wap_message(siteid,userid,nickname,title,content,touserid,issystem)values(" + siteid + "," + siteid + ",'" + SqlText(siteVo.nickname) + "','" + SqlText(siteVo.sitename) + " 欢迎您！','" + SqlText(siteVo.MailServer) + "'," + newuserid + ",1)");
                }

                BralaRia.ClassManager.BLL.wap_Oauth_BLL obc = new wap_Oauth_BLL(WapTool._InstanceName);
                BralaRia.ClassManager.Model.wap_Oauth_Model obcm = obc.GetModel_strWhere("siteid=" + this.siteid + " and openid='" + openid.Replace("'", "") + "' and typeid=0 order by id desc");
                obcm.userid = newuserid;
                obc.Update(obcm);

                // Remembered so a repeated reg request in this session logs in rather than
                // registering again.
                Session["QzoneOauth_uid"] = newuserid;
                toLogin(newuserid);
            }
            catch (Exception ee)
            {
                // Any exception ends registration with state "0" and the exception text as the
                // message.
                state = "0";
                stateINFO = " failed:" + ee + '\n';
            }
        }

        /// <summary>
        /// Doubles single quotes for embedding in T-SQL string literals; null becomes an empty
        /// string.
        /// </summary>
        private static string SqlText(string value)
        {
            return value == null ? "" : value.Replace("'", "''");
        }



    }
}
