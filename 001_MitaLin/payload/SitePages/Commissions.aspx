<%@ Page Language="C#" %>
<html>
<head><title>Commissions</title></head>
<body><h1>Commissions</h1></body>
</html>
