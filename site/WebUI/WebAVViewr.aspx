<%@ Page Language="C#" AutoEventWireup="true" MasterPageFile="ReposMasterPage.master" CodeFile="WebAVViewr.aspx.cs" Inherits="WebUI_WebAVViewr" %>
<%@ Assembly Name="ReposWeb" %>
<%@ Register TagPrefix="uc" TagName="WebAVViewr" Src="~/Common/Controls/WebAVViewr.ascx" %>
<asp:Content ContentPlaceHolderID="MainContent" runat="server">
  <script type="text/javascript" src="../Common/Scripts/AVViewer.js"></script>
  <uc:WebAVViewr ID="WAV" runat="server" />
</asp:Content>
