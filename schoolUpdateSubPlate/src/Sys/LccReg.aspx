<%@ Page Language="C#" AutoEventWireup="true" Inherits="schoolUpdateSubPlate.Sys.LccReg" %>
<!DOCTYPE html>
<html>
<head><meta charset="utf-8" /><title>注册平台</title><link rel="stylesheet" href="Lcc.css" /></head>
<body>
<form id="form1" runat="server">
<div class="top">单位：<asp:Label ID="lbUnitFullName" runat="server" />　序列号：<asp:Label ID="lbSN" runat="server" />　操作员：<asp:Label ID="lbUserName" runat="server" />　<asp:HyperLink ID="hlIndex" runat="server" Text="首页" />　<asp:LinkButton ID="lbnLogout" runat="server" Text="退出" OnClick="lbnLogout_Click" /></div>
<input id="hdTitle" runat="server" type="hidden" value="重新注册平台" />
<h2>注册平台</h2>
<table class="info">
<tr><td>序列号</td><td><input id="tbSN1" runat="server" type="text" size="5" maxlength="5" />-<input id="tbSN2" runat="server" type="text" size="5" maxlength="5" />-<input id="tbSN3" runat="server" type="text" size="5" maxlength="5" />-<input id="tbSN4" runat="server" type="text" size="5" maxlength="5" />-<input id="tbSN5" runat="server" type="text" size="5" maxlength="5" />
<asp:LinkButton ID="lbnCheck" runat="server" Text="检测序列号" OnClick="lbnCheck_Click" /> <asp:Label ID="lbCheckMsg" runat="server" /></td></tr>
<tr id="trUnitName" runat="server" visible="false"><td>单位简称</td><td><input id="tbUnitName" runat="server" type="text" /></td></tr>
<tr id="trUnitFullName" runat="server" visible="false"><td>单位全称</td><td><input id="tbUnitFullName" runat="server" type="text" /><span id="spanUnitFullName" runat="server">请填写单位全称</span></td></tr>
<tr id="trReg" runat="server" visible="false"><td></td><td><asp:LinkButton ID="lbnReg" runat="server" Text="注册" OnClick="lbnReg_Click" /> <asp:Label ID="lbRegMsg" runat="server" /></td></tr>
</table>
</form>
</body>
</html>
