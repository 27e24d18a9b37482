<%@ Page Language="C#" AutoEventWireup="true" Inherits="schoolUpdateSubPlate.Sys.LccLogin" %>
<!DOCTYPE html>
<html>
<head><meta charset="utf-8" /><title>授权与更新管理 - 登录</title><link rel="stylesheet" href="Lcc.css" /></head>
<body>
<form id="form1" runat="server">
<h1>授权与更新管理</h1>
<input id="tbLoginID" runat="server" type="text" style="display:none" /><input id="tbPassword" runat="server" type="text" style="display:none" />
<p>登录名：<input id="tbLoginID2" runat="server" type="text" /></p>
<p>密　码：<input id="tbPassword2" runat="server" type="password" /></p>
<p><asp:ImageButton ID="imgLogin" runat="server" ImageUrl="images/login.png" AlternateText="登录" OnClick="imgLogin_Click" /> 登录</p>
<p><asp:Label ID="lbMsg" runat="server" ForeColor="Red" /></p>
</form>
</body>
</html>
