<%@ Page Language="C#" %>
<%-- Sample content: who the request runs as. --%>
User: <%= HttpUtility.HtmlEncode(User.Identity.Name) %>
OriginalUserName: <%= HttpUtility.HtmlEncode(Request.Headers["OriginalUserName"]) %>
