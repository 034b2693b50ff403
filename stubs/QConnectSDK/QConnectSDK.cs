//Replaces the QQ Connect .NET SDK (not on NuGet) with what the pages call; asks the server at Web.config's QQServer.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration;
using System.Net;
using System.Text;
using System.Web;
using System.Web.Script.Serialization;
using QConnectSDK.Context;
using QConnectSDK.Models;
using QConnectSDK.Tool;

namespace QConnectSDK.Context
{
    public class QzoneContext
    {
        public string AppId = ConfigurationManager.AppSettings["QQAppID"];
        public string AppKey = ConfigurationManager.AppSettings["QQAppKey"];
        public string CallBackURI = HttpUtility.UrlEncode(ConfigurationManager.AppSettings["QQCallBack"]);
        public string Server = ConfigurationManager.AppSettings["QQServer"];

        public string GetAuthorizationUrl(string state, string scope)
        {
            return Server + "/oauth2.0/authorize?response_type=code&client_id=" + AppId + "&redirect_uri=" + CallBackURI
                + "&state=" + HttpUtility.UrlEncode(state) + "&scope=" + HttpUtility.UrlEncode(scope);
        }
    }
}

namespace QConnectSDK.Models
{
    public class OAuthToken
    {
        public string AccessToken { get; set; }
        public string OpenId { get; set; }
    }

    public class User
    {
        public int Ret { get; set; }
        public string Msg { get; set; }
        public string Nickname { get; set; }
        public string Gender { get; set; }
        public string Figureurl { get; set; }
    }
}

namespace QConnectSDK.Tool
{
    public static class RestTool
    {
        //the answer: JSON, bare or in callback( … );, else a=1&b=2
        public static NameValueCollection Get(string url)
        {
            string body;
            using (WebClient client = new WebClient { Encoding = Encoding.UTF8 })
                body = client.DownloadString(url);
            int start = body.IndexOf('{');
            if (start < 0)
                return HttpUtility.ParseQueryString(body);
            NameValueCollection result = new NameValueCollection();
            foreach (KeyValuePair<string, object> pair in new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(body.Substring(start, body.LastIndexOf('}') - start + 1)))
                result[pair.Key] = Convert.ToString(pair.Value);
            return result;
        }
    }
}

namespace QConnectSDK
{
    public class QOpenClient
    {
        private readonly QzoneContext context = new QzoneContext();
        private readonly string error;

        public OAuthToken OAuthToken { get; private set; }

        //code → access_token → openid; a refusal does not throw: GetCurrentUser reports it
        public QOpenClient(string code, string state)
        {
            NameValueCollection token = RestTool.Get(context.Server + "/oauth2.0/token?grant_type=authorization_code&client_id=" + context.AppId
                + "&client_secret=" + context.AppKey + "&code=" + HttpUtility.UrlEncode(code) + "&redirect_uri=" + context.CallBackURI);
            OAuthToken = new OAuthToken { AccessToken = token["access_token"] ?? "", OpenId = "" };
            error = token["error_description"];
            if (OAuthToken.AccessToken != "")
                OAuthToken.OpenId = RestTool.Get(context.Server + "/oauth2.0/me?access_token=" + OAuthToken.AccessToken)["openid"] ?? "";
        }

        public User GetCurrentUser()
        {
            NameValueCollection info = OAuthToken.AccessToken == "" ? new NameValueCollection { { "ret", "-1" }, { "msg", error } }
                : RestTool.Get(context.Server + "/user/get_user_info?access_token=" + OAuthToken.AccessToken + "&oauth_consumer_key=" + context.AppId + "&openid=" + OAuthToken.OpenId);
            return new User { Ret = int.Parse(info["ret"] ?? "-1"), Msg = info["msg"], Nickname = info["nickname"], Gender = info["gender"], Figureurl = info["figureurl"] };
        }
    }
}
