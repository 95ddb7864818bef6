<%@ Page Language="C#" %>
<html>
<head><title>Broker Commission Reports</title></head>
<body><h1>Broker Commission Reports</h1></body>
</html>
