/*
 * Starts the OAuth login by building the provider's authorization URL with a fresh random state
 * and the requested scopes. It records that state, the site id and an empty sid2 in session, where
 * CallBack reads them, and then redirects the browser. On an exception, the error text goes into
 * INFO and the site's CSS is loaded so the page can show it.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.SessionState;
using System.Text;
using BralaRia.ClassManager.Model;
using BralaRia.ClassManager.BLL;
using BralaRia.ClassManager.Tool;
using BralaRia.ClassManager.ExUtility;
using BralaRia.ClassManager;
using QConnectSDK;
using QConnectSDK.Models;
using QConnectSDK.Context;
using QConnectSDK.Tool;


namespace OauthWeb.OAuth.QQ
{
    public partial class QQLogin : System.Web.UI.Page
    {
        public string INFO = "";
        protected void Page_Load(object sender, EventArgs e)
        {
            try
            {
                QzoneContext qzoneContext = new QzoneContext();
                // A GUID without dashes gives 32 hex characters; CallBack rejects any return whose
                // state differs.
                string state = Guid.NewGuid().ToString().Replace("-", "");

                //QQ登录要求授权的权限范围
                string scope = "get_user_info,add_share,list_album,upload_pic,check_page_fans,add_t,add_pic_t,del_t,get_repost_list,get_info,get_other_info,get_fanslist,get_idolist,add_idol,del_idol,add_one_blog,add_topic,get_tenpay_addr";

                //作用为拼凑一个url，完成之后点击该url，出来一个QQ登录认证界面,返回客户端授权请求码Code和客户端回传过来的State状态参数
                string authorizationUrl = qzoneContext.GetAuthorizationUrl(state, scope);

                // These must be stored before Response.Redirect, which ends the response.
                Session["requeststate"] = state;
                Session["Oauth_siteid"] = Request.QueryString.Get("siteid");
                Session["Oauth_sid2"] = "";
                Response.Redirect(authorizationUrl);

            }
            catch (Exception ee)
            {
                INFO = ee.ToString();
                // Error path only: styles the page for the requested site at width 320.
                myCss = BralaRia.ClassManager.Tool.WapTool.getSiteCSS(Request.QueryString.Get("siteid"), "0");
                myCss = myCss.Replace("[width]", "320");

            }



        }

        public StringBuilder myCss = new StringBuilder();

    }
}
