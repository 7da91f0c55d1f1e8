<%@ Page Language="C#" AutoEventWireup="true" MasterPageFile="ReposMasterPage.master" CodeFile="Index.aspx.cs" Inherits="Index" %>
<%@ Assembly Name="ReposWeb" %>
<asp:Content ContentPlaceHolderID="MainContent" runat="server">
  <ul class="home">
    <li><a href="<%: _url_SrchFile %>"><asp:Literal runat="server" Text="<%$ Resources:Resource, lblSimpleSrch %>" /></a></li>
    <li><a href="<%: _url_BrowseTree %>"><asp:Literal runat="server" Text="<%$ Resources:Resource, btnSrchTree %>" /></a></li>
  </ul>
</asp:Content>
