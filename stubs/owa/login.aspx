<%-- Stands in for OWA's sign-in page. --%>
<%@ Page Language="C#" %>
<script runat="server">
string message = "";
void Page_Load(object sender, EventArgs e)
{
    if (Request.HttpMethod != "POST") return;
    if (FormsAuthentication.Authenticate(Request.Form["username"], Request.Form["password"]))
        FormsAuthentication.RedirectFromLoginPage(Request.Form["username"], false);
    else
        message = "Wrong user name or password.";
}
</script>
<html><body>
<h1>Sign in</h1>
<p><%= message %></p>
<form method="post">
  <input name="username" placeholder="user name" /> <input name="password" type="password" placeholder="password" />
  <button type="submit">Sign in</button>
</form>
</body></html>
