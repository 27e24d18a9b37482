<%@ Page Language="C#" AutoEventWireup="true" Inherits="schoolUpdateSubPlate.Sys.UpdateInfo" %>
<!DOCTYPE html>
<html>
<head id="Head1" runat="server"><meta charset="utf-8" /><title>更新进度</title>
<link id="Link1" runat="server" rel="stylesheet" href="Lcc.css" /><link id="Link2" runat="server" rel="icon" href="images/blank.png" /><link id="Link3" runat="server" rel="shortcut icon" href="images/blank.png" />
<script type="text/javascript">
// 更新结束（hdIsOver 为 1）之前每 3 秒刷新一次
window.onload = function () {
    if (document.getElementById("hdIsOver").value != "1") setTimeout(function () { location.reload(); }, 3000);
};
</script>
</head>
<body>
<form id="form1" runat="server">
<input id="hdIsOver" runat="server" type="hidden" value="0" />
<h3>下载</h3><p><asp:Label ID="lbDown" runat="server" /></p>
<h3>解压</h3><p><asp:Label ID="lbUnZip" runat="server" /></p>
<h3>数据库备份</h3><p><asp:Label ID="lbBak" runat="server" /></p>
<h3>脚本执行</h3><p><asp:Label ID="lbSql" runat="server" /></p>
<h3>文件整理</h3><p><asp:Label ID="lbClear" runat="server" /></p>
</form>
</body>
</html>
