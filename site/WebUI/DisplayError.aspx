<%@ Page Language="C#" AutoEventWireup="true" MasterPageFile="ReposMasterPage.master" CodeFile="DisplayError.aspx.cs" Inherits="WebUI_DisplayError" %>
<%@ Assembly Name="ReposWeb" %>
<asp:Content ContentPlaceHolderID="MainContent" runat="server">
  <table class="form">
    <tr><th colspan="2"><asp:Literal runat="server" Text="<%$ Resources:Resource, lblError %>" /></th></tr>
    <tr><td colspan="2"><asp:Label ID="lbErr" runat="server" CssClass="message" /></td></tr>
    <asp:PlaceHolder ID="lblErrDetail" runat="server">
      <tr><td><asp:Literal runat="server" Text="<%$ Resources:Resource, lblErrID %>" /></td><td><asp:Label ID="_lblErrID" runat="server" /></td></tr>
      <tr><td><asp:Literal runat="server" Text="<%$ Resources:Resource, lblErrMsg %>" /></td><td><asp:Label ID="_lblErrMsg" runat="server" /></td></tr>
      <tr><td><asp:Literal runat="server" Text="<%$ Resources:Resource, lblErrDesc %>" /></td><td><asp:Label ID="_lblErrDesc" runat="server" /></td></tr>
    </asp:PlaceHolder>
    <tr><td colspan="2"><asp:Button ID="btn_ok" runat="server" OnClick="btn_ok_Click" Text="<%$ Resources:Resource, btnOK %>" /></td></tr>
    <tr><td id="DisconnectTD" runat="server" visible="false" colspan="2"><asp:Label ID="lbl_logout" runat="server" /><br /><asp:Button ID="btn_logout" runat="server" OnClick="btn_logout_Click" Text="<%$ Resources:Resource, Disconnect %>" /></td></tr>
  </table>
</asp:Content>
