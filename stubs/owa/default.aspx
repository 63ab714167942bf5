<%-- Stands in for OWA's inbox. --%>
<%@ Page Language="C#" %>
<html><body>
<h1>Inbox of <%= HttpUtility.HtmlEncode(User.Identity.Name) %></h1>
<p><a href="logoff.aspx">Sign out</a></p>
</body></html>
