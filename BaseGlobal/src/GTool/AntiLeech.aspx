<%@ Page Language="C#" %>
<!DOCTYPE html>
<html>
<head><meta charset="utf-8" /><title>禁止盗链</title></head>
<body><p>对不起，本站文件不能从外部链接，请从本站页面访问。</p></body>
</html>
