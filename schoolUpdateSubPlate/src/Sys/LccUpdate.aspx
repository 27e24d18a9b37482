<%@ Page Language="C#" AutoEventWireup="true" Inherits="schoolUpdateSubPlate.Sys.LccUpdate" %>
<!DOCTYPE html>
<html>
<head><meta charset="utf-8" /><title>子平台更新</title><link rel="stylesheet" href="Lcc.css" />
<script type="text/javascript">
// 生成服务查找的任务目录名：yyyyMMdd.<SubPlate_ID>.<PublishNo>.<HID>.<4个字符>.0
function lccTask(subPlate) {
    var d = new Date(), p = function (n) { return (n < 10 ? "0" : "") + n; }, r = "";
    for (var i = 0; i < 4; i++) r += "abcdefghijklmnopqrstuvwxyz0123456789".charAt(Math.floor(Math.random() * 36));
    document.getElementById("hdBD").value = d.getFullYear() + p(d.getMonth() + 1) + p(d.getDate()) + "." + subPlate + "."
        + document.getElementById("ddlVersion").value + ".<%= schoolUpdateSubPlate.LccMethod.SetupHID %>." + r + ".0";
    return true;
}
window.onload = function () {
    if (document.getElementById("hdState").value == "1") {
        var f = document.getElementById("ifStepInfo");
        f.src = "UpdateInfo.aspx?BD=" + encodeURIComponent(document.getElementById("hdBD").value);
        f.style.display = "block";
    }
};
</script>
</head>
<body>
<form id="form1" runat="server">
<div class="top">单位：<asp:Label ID="lbUnitFullName" runat="server" />　序列号：<asp:Label ID="lbSN" runat="server" />　操作员：<asp:Label ID="lbUserName" runat="server" />　<asp:HyperLink ID="hlIndex" runat="server" Text="首页" />　<asp:LinkButton ID="lbnLogout" runat="server" Text="退出" OnClick="lbnLogout_Click" /></div>
<input id="hdWebSitePath" runat="server" type="hidden" /><input id="hdBD" runat="server" type="hidden" /><input id="hdState" runat="server" type="hidden" />
<h2>子平台更新</h2>
<p>子平台：<asp:DropDownList ID="ddlSubPlate" runat="server" AutoPostBack="true" OnSelectedIndexChanged="ddlSubPlate_SelectedIndexChanged" /></p>
<p>版本：<asp:DropDownList ID="ddlVersion" runat="server" AutoPostBack="true" OnSelectedIndexChanged="ddlVersion_SelectedIndexChanged" /></p>
<p><asp:ImageButton ID="btnDownAndDO" runat="server" ImageUrl="images/update.png" AlternateText="下载并更新" OnClientClick="return lccTask(document.getElementById('ddlSubPlate').value);" OnClick="btnDownAndDO_Click" /> 下载并更新</p>
<p><asp:Label ID="lbLog" runat="server" /></p>
<iframe id="ifStepInfo" runat="server" style="display:none;width:100%;height:480px;border:0"></iframe>
</form>
</body>
</html>
