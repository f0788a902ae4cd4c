<%@ Page Language="C#" %>
<%@ Register TagPrefix="apl" Namespace="Tutorial" Assembly="Tutorial" %>
<!DOCTYPE html>
<html>
<head><title>Tutorial</title></head>
<body>
<apl:index runat="server" Directory="tutorial" ExplanationFile="explanation.htm" PageBack="index.htm" PageFile="page1.htm" bgcolor="#ffffcc" />
</body>
</html>
