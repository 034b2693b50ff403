//Stand-in for QQ's sign-in server, for trying and testing on this machine: its page takes a QQ number, nickname and gender,
//and every answer is computed from them; one QQ number always gets one openid; a code is good once.
using System;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using System.Web.Script.Serialization;

public class QQServer : IHttpHandler
{
    //"code:…" or "token:…" → QQ number, nickname, gender
    static readonly ConcurrentDictionary<string, string[]> accounts = new ConcurrentDictionary<string, string[]>();

    public bool IsReusable { get { return true; } }

    public void ProcessRequest(HttpContext context)
    {
        HttpRequest request = context.Request;
        HttpResponse response = context.Response;
        string path = request.Path, uri = request["redirect_uri"], token = Guid.NewGuid().ToString("N");
        string[] account;
        object answer;
        response.ContentType = "text/html; charset=utf-8";
        if (path.EndsWith("/authorize") && request.HttpMethod == "POST")
        {
            accounts["code:" + token] = new string[] { request["qq"], request["nickname"], request["gender"] };
            response.Redirect(uri + (uri.Contains("?") ? "&" : "?") + "code=" + token + "&state=" + HttpUtility.UrlEncode(request["state"]));
            return;
        }
        if (path.EndsWith("/authorize"))
        {
            response.Write("<form method=\"post\"><input type=\"hidden\" name=\"redirect_uri\" value=\"" + HttpUtility.HtmlAttributeEncode(uri)
                + "\" /><input type=\"hidden\" name=\"state\" value=\"" + HttpUtility.HtmlAttributeEncode(request["state"])
                + "\" />QQ号：<input name=\"qq\" /> 昵称：<input name=\"nickname\" /> 性别：<select name=\"gender\"><option>男</option><option>女</option></select> <input type=\"submit\" /></form>");
            return;
        }
        // Only the code is checked; client_id, client_secret and redirect_uri are ignored, whereas
        // QQ's server rejects a wrong app ID or key.
        if (path.EndsWith("/token") && accounts.TryRemove("code:" + request["code"], out account))
        {
            accounts["token:" + token] = account;
            // Sends only access_token and expires_in; QQ's server also returns a refresh_token.
            response.Write("access_token=" + token + "&expires_in=7776000");
            return;
        }
        if (path.EndsWith("/token"))
            answer = new { error = 100019, error_description = "code无效或已用过" };
        else if (!accounts.TryGetValue("token:" + request["access_token"], out account))
            answer = new { ret = 100016, msg = "access_token无效" };
        else if (path.EndsWith("/me"))
            answer = new { openid = OpenId(account[0]) };
        else
            answer = new { ret = 0, msg = "", nickname = account[1], gender = account[2], figureurl = request.ApplicationPath + "/figure/" + OpenId(account[0]) + ".png" };
        response.Write(new JavaScriptSerializer().Serialize(answer));
    }

    static string OpenId(string qq)
    {
        using (MD5 md5 = MD5.Create())
            return BitConverter.ToString(md5.ComputeHash(Encoding.UTF8.GetBytes("openid:" + qq))).Replace("-", "");
    }
}
