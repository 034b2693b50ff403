using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using MySqlConnector;
using Xunit;

namespace QQLogin.Tests;

// Drives the site that start.sh brings up as a browser does, through QQ's stand-in; MySqlConnector adds rows and reads what a job wrote.
public class QQLoginTests
{
    const string Login = "/OAuth/QQ/QQLogin.aspx?siteid=", CallBack = "/OAuth/QQ/CallBack.aspx", Reg = CallBack + "?action=reg";
    /// <summary>
    /// Milliseconds since year 1, modulo 10^11, so at most 11 digits; run "12345678901" with the
    /// digit 2 gives the QQ number "123456789012".
    /// </summary>
    static readonly string run = (DateTime.UtcNow.Ticks / 10000 % 100000000000).ToString(); // this run's own QQ numbers

    static HttpClient Browser() =>
        new(new HttpClientHandler { CookieContainer = new(), AllowAutoRedirect = false }) { BaseAddress = new Uri("http://127.0.0.1:8080") };

    static object? Scalar(string sql)
    {
        using var conn = new MySqlConnection("Server=127.0.0.1;Database=bralaria;User ID=bralaria;Password=bralaria");
        conn.Open();
        return new MySqlCommand(sql, conn).ExecuteScalar();
    }

    static string Md5(string s) => Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(s)));

    static string OpenId(string qq) => Md5("openid:" + qq); // as QQ's stand-in gives it

    /// <summary>
    /// Looks up the binding by the openid that the local QQ server derives from the QQ number,
    /// without asking the server.
    /// </summary>
    static object? Bound(string qq) => Scalar($"select userid from wap_Oauth where OpenId='{OpenId(qq)}'");

    // QQLogin.aspx, the stand-in's page filled in with this QQ number, then back on CallBack.aspx
    static async Task<HttpResponseMessage> SignIn(HttpClient browser, string qq, object? siteid = null)
    {
        // siteid defaults to 1000. QQLogin.aspx answers with a redirect to the authorize URL,
        // whose redirect_uri and state are posted back with the form, as the QQ page's hidden
        // fields would send them.
        var authorize = (await browser.GetAsync(Login + (siteid ?? 1000))).Headers.Location!;
        var query = HttpUtility.ParseQueryString(authorize.Query);
        var back = await browser.PostAsync(authorize, Form(("redirect_uri", query["redirect_uri"]!), ("state", query["state"]!), ("qq", qq), ("nickname", "昵称" + qq), ("gender", "男")));
        // The form POST redirects to CallBack.aspx with code and state, followed here with the
        // same cookies.
        return await browser.GetAsync(back.Headers.Location);
    }

    static FormUrlEncodedContent Form(params (string, string)[] fields) => new(fields.Select(f => KeyValuePair.Create(f.Item1, f.Item2)));

    static Task<HttpResponseMessage> Bind(HttpClient browser, object userid, string password) =>
        browser.PostAsync(CallBack, Form(("action", "bind"), ("touid", userid.ToString()!), ("topw", password)));

    static async Task<string> Page(Task<HttpResponseMessage> response) => await (await response).Content.ReadAsStringAsync();

    static string SignedIn(HttpResponseMessage response, object? siteid = null)
    {
        Assert.Equal(HttpStatusCode.Found, response.StatusCode);
        Assert.StartsWith($"/myfile.aspx?siteid={siteid ?? 1000}&sid=", response.Headers.Location!.OriginalString);
        // The encoded sign-in string after "sid=".
        return response.Headers.Location.OriginalString.Split("sid=")[1];
    }

    [Fact]
    public async Task QQLoginSendsTheVisitorToQQWithAFreshState()
    {
        var browser = Browser();
        var first = (await browser.GetAsync(Login + 1000)).Headers.Location!;
        var query = HttpUtility.ParseQueryString(first.Query);
        Assert.StartsWith("http://127.0.0.1:8080/qq/oauth2.0/authorize?response_type=code&", first.ToString());
        Assert.StartsWith("get_user_info,", query["scope"]);
        // A second visit with the same cookies must give a different state.
        Assert.NotEqual(query["state"], HttpUtility.ParseQueryString((await browser.GetAsync(Login + 1000)).Headers.Location!.Query)["state"]);
    }

    [Fact]
    public async Task ANewQQAccountIsRecordedAndOfferedBindAndRegister()
    {
        var page = await Page(SignIn(Browser(), run + 2));
        // A new openid is stored at once with userid 0 and typeid 0, before any member is chosen.
        Assert.Equal(1L, Scalar($"select count(*) from wap_Oauth where siteid=1000 and typeid=0 and userid=0 and OpenId='{OpenId(run + 2)}'"));
        Assert.Contains("昵称" + run + 2, page);
        Assert.Contains("?action=reg", page);
        Assert.Contains("name=\"touid\"", page);
    }

    [Fact]
    public async Task RegisterMakesAMemberFromTheQQProfileAndSignsIn()
    {
        var browser = Browser();
        await SignIn(browser, run + 3);
        var sid = SignedIn(await browser.GetAsync(Reg));
        var userid = Bound(run + 3);
        // The expected password is the MD5 of the openid's last four hex digits.
        var password = Md5(OpenId(run + 3)[^4..]);
        Assert.Equal($"昵称{run}3|1|{password}|新来的QQ会员", Scalar($"select concat(nickname,'|',sex,'|',password,'|',remark) from [user] where siteid=1000 and userid={userid}"));
        Assert.Equal("示例网站 欢迎您！", Scalar($"select title from wap_message where userid=1000 and touserid={userid}"));
        // The expected stored sid is the MD5 of the userid text followed by the first six
        // characters of the password hash; decoded, the URL sid must be 1000, a number, the
        // userid, 0 and this code, joined by underscores.
        var code = Md5(userid + password[..6]);
        Assert.Equal(code, Scalar($"select sid from [user] where userid={userid}"));
        sid = Encoding.UTF8.GetString(Convert.FromBase64String(sid.Replace('-', '+').Replace('_', '/').Replace('.', '=')));
        Assert.Matches($"^1000_[0-9]+_{userid}_0_{code}$", sid);
    }

    [Fact]
    public async Task BindChecksMemberAndPasswordThenSignsIn()
    {
        // select @@IDENTITY in the same batch returns the new member's userid.
        var userid = Scalar($"insert into [user](siteid,password) values(1000,'{Md5("secret")}');select @@IDENTITY")!;
        var browser = Browser();
        await SignIn(browser, run + 4);
        // Member 999999999 is expected not to exist, so binding fails before any password check.
        Assert.Contains("会员ID:999999999 在本网站不存在！", await Page(Bind(browser, 999999999, "secret")));
        Assert.Contains("*密码错误！", await Page(Bind(browser, userid, "wrong")));
        SignedIn(await Bind(browser, userid, "secret"));
        Assert.Equal(userid.ToString(), Bound(run + 4)!.ToString());
        Assert.Equal(Md5(userid + Md5("secret")[..6]), Scalar($"select sid from [user] where userid={userid}"));
    }

    [Fact]
    public async Task ABoundAccountSignsStraightInUnlessItsMemberIsLocked()
    {
        var browser = Browser();
        await SignIn(browser, run + 5);
        await browser.GetAsync(Reg);
        // A new browser with no cookies signs straight in once the openid is bound.
        SignedIn(await SignIn(Browser(), run + 5));
        Scalar($"update [user] set LockUser=1 where userid={Bound(run + 5)}");
        Assert.Contains("已被锁定", await Page(SignIn(Browser(), run + 5)));
    }

    [Fact]
    public async Task CallBackWithoutASessionOrWithAnotherStateOrARefusedCodeSaysWhy()
    {
        var browser = Browser();
        // A callback before any QQLogin.aspx visit has no session to compare against.
        Assert.Contains("请将浏览器开启cookies功能", await Page(browser.GetAsync(CallBack + "?code=x")));
        var state = HttpUtility.ParseQueryString((await browser.GetAsync(Login + 1000)).Headers.Location!.Query)["state"];
        // The state from QQLogin.aspx is in the session, so "x" must be rejected.
        Assert.Contains("state参数与本次登录不符", await Page(browser.GetAsync(CallBack + "?code=unknown&state=x")));
        // The local QQ server refuses an unknown code, so the page reports the reason and offers
        // no register link.
        var page = await Page(browser.GetAsync(CallBack + "?code=unknown&state=" + state));
        Assert.Contains("登录失败，原因:", page);
        Assert.DoesNotContain("?action=reg", page);
    }

    [Fact]
    public async Task ASiteWithoutSettingsHidesBindAndGivesNewMembersTheDefaultRemark()
    {
        // A member whose siteid is its own userid acts as a new site with no Version settings;
        // binding is hidden and a new member gets the default remark.
        var site = Scalar("insert into [user](nickname) values('站长');select @@IDENTITY");
        Scalar($"update [user] set siteid={site} where userid={site}");
        var browser = Browser();
        Assert.DoesNotContain("touid", await Page(SignIn(browser, run + 8, site)));
        SignedIn(await browser.GetAsync(Reg), site);
        Assert.Equal("这家伙很懒，什么都没留下！", Scalar($"select remark from [user] where userid={Bound(run + 8)}"));
    }
}
