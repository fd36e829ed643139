<%@ Page Language="C#" %>
<% int n; int.TryParse(Request["n"], out n); %>
<html>
<head><title>WelveVo <%= Request.ApplicationPath %></title></head>
<body>
<form method="post"><input name="n" value="<%= n %>" /> <input type="submit" value="平方" /></form>
<p><%= n %> × <%= n %> = <%= n * n %></p>
</body>
</html>
