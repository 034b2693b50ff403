<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="CallBack.aspx.cs" Inherits="OauthWeb.OAuth.QQ.CallBack" %>
<!DOCTYPE html>
<html>
<head>
<meta charset="utf-8" />
<title>QQ登录</title>
<%=myCss%>
</head>
<body>
<% if (stateINFO != "") { %><div><%: stateINFO %></div><% } %>
<% if (state == "2") { %>
<div>QQ昵称：<%: nickname %></div>
<div><a href="CallBack.aspx?action=reg">注册成为新会员</a>（初始密码：<%: defaultPW %>）</div>
<% if (showQQBin == "1") { %>
<form method="post" action="CallBack.aspx">
<div>已是本站会员？绑定此QQ：</div>
<input type="hidden" name="action" value="bind" />
<div>会员ID：<input type="text" name="touid" /></div>
<div>密码：<input type="password" name="topw" /></div>
<input type="submit" value="绑定并登录" />
</form>
<% } %>
<% } %>
</body>
</html>
