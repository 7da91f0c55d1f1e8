<%@ Page Language="C#" AutoEventWireup="true" MasterPageFile="ReposMasterPage.master" CodeFile="FullRecord.aspx.cs" Inherits="WebUI_FullRecord" %>
<%@ Assembly Name="ReposWeb" %>
<asp:Content ContentPlaceHolderID="MainContent" runat="server">
  <script type="text/javascript" src="../Common/Scripts/FullRecord.js"></script>
  <script type="text/javascript">var FullRecordParams = { doID: <%= _do_id %>, hk: <%= _holderkey %>, mode: "<%= HttpUtility.JavaScriptStringEncode(_mode) %>" };</script>
  <% if (_mode == "1") { %><p class="message"><%= GetGlobalResourceObject("Resource", "lblnoFile") %></p><% } %>
  <div id="srchNav" style="display: none">
    <asp:LinkButton ID="Lnk_srchResult" runat="server" OnClick="Lnk_srchResult_Click" Text="<%$ Resources:Resource, lblSearchResult %>" />
    | <asp:LinkButton ID="Lnk_newSrch" runat="server" OnClick="Lnk_newSrch_Click" Text="<%$ Resources:Resource, lblNewSrch %>" />
    | <asp:LinkButton ID="Lnk_History" runat="server" OnClick="Lnk_History_Click" Text="<%$ Resources:Resource, lblHistory %>" />
    <div id="srchQuery" class="query"></div>
    <div id="recNav"></div>
  </div>
  <div id="parents" class="parents"></div>
  <table id="fields" class="form"></table>
  <div id="fileLinks" class="files"></div>
  <div id="children" class="children"></div>
</asp:Content>
