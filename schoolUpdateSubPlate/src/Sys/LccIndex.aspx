<%@ Page Language="C#" AutoEventWireup="true" Inherits="schoolUpdateSubPlate.Sys.LccIndex" %>
<!DOCTYPE html>
<html>
<head><meta charset="utf-8" /><title>授权与更新管理</title><link rel="stylesheet" href="Lcc.css" /></head>
<body>
<form id="form1" runat="server">
<div class="top">单位：<asp:Label ID="lbUnitFullName2" runat="server" />　序列号：<asp:Label ID="lbSN2" runat="server" />　操作员：<asp:Label ID="lbUserName" runat="server" />　<asp:HyperLink ID="hlIndex" runat="server" Text="首页" />　<asp:LinkButton ID="lbnLogout" runat="server" Text="退出" OnClick="lbnLogout_Click" /></div>
<table id="tableRegInfo" runat="server" visible="false" class="info">
<tr><td>单位ID</td><td><asp:Label ID="lbUnit_ID" runat="server" /></td><td>注册日期</td><td><asp:Label ID="lbRegDate" runat="server" /></td></tr>
<tr><td>单位简称</td><td><asp:Label ID="lbUnitName" runat="server" /></td><td>注册人</td><td><asp:Label ID="lbRegUserName" runat="server" /></td></tr>
<tr><td>单位全称</td><td><asp:Label ID="lbUnitFullName" runat="server" /></td><td>授权日期</td><td><asp:Label ID="lbGetDate" runat="server" /></td></tr>
<tr><td>平台ID</td><td><asp:Label ID="lbHID" runat="server" /></td><td>授权到期</td><td><asp:Label ID="lbLicenceDate" runat="server" /></td></tr>
<tr><td>序列号</td><td colspan="3"><asp:Label ID="lbSN" runat="server" /></td></tr>
</table>
<p><asp:Label ID="lbErrorMsg" runat="server" ForeColor="Red" /></p>
<ul class="menu">
<li><a href="LccUpdateBase.aspx"><img id="imgUpdateBase" runat="server" src="images/0_02.png" alt="" /><asp:Label ID="lbUpdateBase" runat="server" Text="基础平台更新" /></a></li>
<li><a id="aReg" runat="server"><img id="imgReg" runat="server" src="images/blank.png" alt="" /><asp:Label ID="lbReg" runat="server" Text="注册平台" /></a></li>
<li><a id="aGet" runat="server"><img id="imgGet" runat="server" src="images/blank.png" alt="" />获取授权</a></li>
<li><a id="aUpdate" runat="server"><img id="imgUpdate" runat="server" src="images/blank.png" alt="" />子平台更新</a></li>
<li><a id="aMenu" runat="server"><img id="imgMenu" runat="server" src="images/blank.png" alt="" />菜单管理</a></li>
<li><a id="aProxy" runat="server"><img id="imgProxy" runat="server" src="images/blank.png" alt="" />代理设置</a></li>
<li><a id="aVolume" runat="server"><img id="imgVolume" runat="server" src="images/blank.png" alt="" />容量管理</a></li>
<li><a id="aRobot" runat="server"><img id="imgRobot" runat="server" src="images/blank.png" alt="" />自动任务</a></li>
<li><a id="aSet" runat="server"><img id="imgSet" runat="server" src="images/blank.png" alt="" />系统设置</a></li>
<li><a id="aSafe" runat="server"><img id="imgSafe" runat="server" src="images/blank.png" alt="" />安全升级</a></li>
<li><a id="a" runat="server"><img id="img1" runat="server" src="images/blank.png" alt="" />请求验证设置</a></li>
</ul>
</form>
</body>
</html>
