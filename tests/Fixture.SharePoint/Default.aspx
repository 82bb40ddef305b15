<%@ Page Language="C#" Inherits="Fixture.SharePoint.TasksPage" EnableViewState="false" Buffer="false" %>
<html>
<body>
<form id="tasksForm" runat="server">
<asp:Label ID="TasksTitle" runat="server" Text="Tasks" />
<% Response.Write(System.DateTime.Now); %>
<%= TasksTitle.Text %>
</form>
</body>
</html>
