<%@ Page Language="C#" AutoEventWireup="true" MasterPageFile="ReposMasterPage.master" CodeFile="Preferences.aspx.cs" Inherits="WebUI_Preferences" %>
<%@ Assembly Name="ReposWeb" %>
<asp:Content ContentPlaceHolderID="MainContent" runat="server">
  <table class="form">
    <tr><th colspan="2"><asp:Literal runat="server" Text="<%$ Resources:Resource, Preferences %>" /></th></tr>
    <tr><td><asp:Literal runat="server" Text="<%$ Resources:Resource, lblCount %>" /></td>
      <td><asp:DropDownList ID="cbResCount" runat="server"><asp:ListItem>5</asp:ListItem><asp:ListItem>10</asp:ListItem><asp:ListItem>20</asp:ListItem><asp:ListItem>50</asp:ListItem><asp:ListItem>100</asp:ListItem></asp:DropDownList></td></tr>
    <tr><td><asp:Literal runat="server" Text="<%$ Resources:Resource, lblChildCount %>" /></td>
      <td><asp:DropDownList ID="cbContentCount" runat="server"><asp:ListItem>5</asp:ListItem><asp:ListItem>10</asp:ListItem><asp:ListItem>20</asp:ListItem><asp:ListItem>50</asp:ListItem><asp:ListItem>100</asp:ListItem></asp:DropDownList></td></tr>
    <tr><td colspan="2"><asp:CheckBox ID="chbShowFilter" runat="server" Text="<%$ Resources:Resource, lblRedefineSrch %>" /></td></tr>
    <tr><td colspan="2"><asp:Literal runat="server" Text="<%$ Resources:Resource, lblPrefNote %>" /></td></tr>
    <tr><td></td><td><asp:HiddenField ID="pre_page" runat="server" /><asp:LinkButton ID="lnk_save" runat="server" OnClick="lnk_save_Click" Text="<%$ Resources:Resource, btnSave %>" /></td></tr>
  </table>
  <script type="text/javascript">setActiveMenu();</script>
</asp:Content>
