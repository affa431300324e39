<%@ Application Language="C#" %>
<%@ Import Namespace="System.Web.Routing" %>
<script runat="server">
    // orders/{action} is served by Orders.aspx with the controller "Orders": the agent names such a
    // request's transaction "Orders.<action>".
    void Application_Start(object sender, EventArgs e)
    {
        RouteTable.Routes.MapPageRoute("orders", "orders/{action}", "~/Orders.aspx", false,
            new RouteValueDictionary { { "controller", "Orders" } });
    }
</script>
