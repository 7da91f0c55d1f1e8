<%@ Page Language="C#" AutoEventWireup="true" MasterPageFile="ReposMasterPage.master" CodeFile="WebPageViewer.aspx.cs" Inherits="WebUI_WebPageViewer" %>
<%@ Assembly Name="ReposWeb" %>
<%@ Register TagPrefix="uc" TagName="WebPageViewer" Src="~/Common/Controls/WebPageViewer.ascx" %>
<asp:Content ContentPlaceHolderID="MainContent" runat="server">
  <script type="text/javascript" src="../Common/Scripts/PageViewer.js"></script>
  <uc:WebPageViewer ID="WPV" runat="server" />
</asp:Content>
