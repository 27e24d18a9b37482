<%@ Page Language="C#" AutoEventWireup="true" Inherits="schoolUpdateSubPlate.Sys.LccUpdate4" %>
<!DOCTYPE html>
<html>
<head><meta charset="utf-8" /><title>请求验证设置</title><link rel="stylesheet" href="Lcc.css" /></head>
<body>
<form id="form1" runat="server">
<div class="top">单位：<asp:Label ID="lbUnitFullName" runat="server" />　序列号：<asp:Label ID="lbSN" runat="server" />　操作员：<asp:Label ID="lbUserName" runat="server" />　<asp:HyperLink ID="hlIndex" runat="server" Text="首页" />　<asp:LinkButton ID="lbnLogout" runat="server" Text="退出" OnClick="lbnLogout_Click" /></div>
<h2>请求验证设置</h2>
<p>把根目录 web.config 的 httpRuntime 设为 requestValidationMode="2.0"。</p>
<p><asp:LinkButton ID="lbnUpdate4" runat="server" Text="设置" OnClick="lbnUpdate4_Click" /> <asp:Label ID="lbUpdate4Msg" runat="server" /></p>
</form>
</body>
</html>
