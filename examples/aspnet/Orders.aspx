<%@ Page Language="C#" %>
<!DOCTYPE html>
<html>
<head><title>Orders</title></head>
<body>
  <p>Orders: <%= Page.RouteData.Values["action"] %></p>
</body>
</html>
