<%@ Page Language="C#" %>
<%@ Register TagPrefix="rx" Namespace="SelroTor" Assembly="SelroTor" %>
<%@ Register TagPrefix="rx" Namespace="Brochures_Applications" Assembly="Brochures_Applications" %>
<%@ Register TagPrefix="ex" Namespace="Example" %>
<html>
<head><title>Broker Commission Reports</title></head>
<body>
<form runat="server">
<ex:PartZone runat="server">
<rx:SelroTor ID="SelroTor" runat="server" ExcelTemplateLibraryName="LixiExcelTemplate" />
<rx:Brochures_Applications ID="Brochures" runat="server" />
</ex:PartZone>
</form>
</body>
</html>
