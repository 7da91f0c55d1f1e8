<%@ Application ClassName="ReposApplication" Inherits="ASP.global_asax" Language="C#" %>
<%@ Assembly Name="ReposWeb" %>
