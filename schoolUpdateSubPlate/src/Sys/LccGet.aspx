<%@ Page Language="C#" AutoEventWireup="true" Inherits="schoolUpdateSubPlate.Sys.LccGet" %>
<!DOCTYPE html>
<html>
<head><meta charset="utf-8" /><title>获取授权</title><link rel="stylesheet" href="Lcc.css" /></head>
<body>
<form id="form1" runat="server">
<div class="top">单位：<asp:Label ID="lbUnitFullName" runat="server" />　序列号：<asp:Label ID="lbSN" runat="server" />　操作员：<asp:Label ID="lbUserName" runat="server" />　<asp:HyperLink ID="hlIndex" runat="server" Text="首页" />　<asp:LinkButton ID="lbnLogout" runat="server" Text="退出" OnClick="lbnLogout_Click" /></div>
<input id="hdSubPlateCount" runat="server" type="hidden" />
<h2>已授权子平台</h2>
<asp:Repeater ID="rpSubPlate" runat="server" OnItemCommand="rpSubPlate_ItemCommand">
<ItemTemplate><p><asp:Label ID="lbSubPlateID" runat="server" Text='<%# Eval("ID") %>' />. <asp:LinkButton ID="lbnSubPlate" runat="server" Text='<%# Eval("Name") %>' CommandName="Detail" /></p></ItemTemplate>
</asp:Repeater>
<asp:Xml ID="xmlSubPlateDetail" runat="server" TransformSource="SubPlateDetail.xslt" Visible="false" />
<p><asp:LinkButton ID="lbnGet" runat="server" Text="获取授权" OnClick="lbnGet_Click" /> <asp:Label ID="lbGetMsg" runat="server" /></p>
</form>
</body>
</html>
