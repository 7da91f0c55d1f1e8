<%@ Page Language="C#" AutoEventWireup="true" MasterPageFile="ReposMasterPage.master" CodeFile="Login.aspx.cs" Inherits="WebUI_LogIn" %>
<%@ Assembly Name="ReposWeb" %>
<asp:Content ContentPlaceHolderID="MainContent" runat="server">
  <table class="form">
    <tr><th colspan="2"><asp:Literal runat="server" Text="<%$ Resources:Resource, lblLogin %>" /></th></tr>
    <tr><td colspan="2"><asp:Label ID="lbMessage" runat="server" CssClass="message" /></td></tr>
    <tr><td colspan="2"><asp:CheckBox ID="cbAnonymous" runat="server" AutoPostBack="true" Text="<%$ Resources:Resource, AnonymousLogin %>" /></td></tr>
    <tr><td><asp:Literal runat="server" Text="<%$ Resources:Resource, lblUserName %>" /></td><td><asp:TextBox ID="edName" runat="server" /></td></tr>
    <tr><td><asp:Literal runat="server" Text="<%$ Resources:Resource, lblPassword %>" /></td><td><asp:TextBox ID="edPass" runat="server" TextMode="Password" /></td></tr>
    <tr><td></td><td><asp:Button ID="btn_login" runat="server" OnClick="btn_login_Click" Text="<%$ Resources:Resource, btnLogin %>" /></td></tr>
  </table>
</asp:Content>
