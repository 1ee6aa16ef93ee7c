<%@ Page Language="C#" %>
<%-- Sample content: a page where the authentication section is off. --%>
User: <%= HttpUtility.HtmlEncode(User.Identity.Name) %>
