<%-- Stands in for OWA's sign-out page. --%>
<%@ Page Language="C#" %>
<script runat="server">
void Page_Load(object sender, EventArgs e)
{
    FormsAuthentication.SignOut();
    Response.Redirect("login.aspx");
}
</script>
