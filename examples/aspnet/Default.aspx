<%@ Page Language="C#" %>
<!DOCTYPE html>
<html>
<head><title>ValvaVio classic ASP.NET example</title></head>
<body>
  <p>Traced by the ValvaVio module. Try orders/show, Fail.aspx and logo.png.</p>
  <p>RUM id: <%= ValvaVio.Agent.RUM.GetRumId() %></p>
</body>
</html>
