<%@ Page Language="C#" AutoEventWireup="true" MasterPageFile="ReposMasterPage.master" CodeFile="TreeBrowse.aspx.cs" Inherits="WebUI_TreeBrowse" %>
<%@ Assembly Name="ReposWeb" %>
<asp:Content ContentPlaceHolderID="MainContent" runat="server">
  <script type="text/javascript" src="../Common/Scripts/Tree.js"></script>
  <h3><asp:Literal runat="server" Text="<%$ Resources:Resource, btnSrchTree %>" /></h3>
  <div id="tree" class="tree"></div>
</asp:Content>
