<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="QQLogin.aspx.cs" Inherits="OauthWeb.OAuth.QQ.QQLogin" %>
<!DOCTYPE html>
<html>
<head>
<meta charset="utf-8" />
<title>QQ登录</title>
<%=myCss%>
</head>
<body>
<div>QQ登录启动失败：<%: INFO %></div>
</body>
</html>
