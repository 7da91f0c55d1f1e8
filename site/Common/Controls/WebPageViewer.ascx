<%@ Control Language="C#" AutoEventWireup="true" Inherits="Common_Controls_WebPageViewer" %>
<%@ Assembly Name="ReposWeb" %>
<input type="hidden" id="HiddenFileID" runat="server" />
<input type="hidden" id="HiddenIsContentSearchable" runat="server" />
<input type="hidden" id="HiddenIsKeywordSearchable" runat="server" />
<input type="hidden" id="HiddenUserName" runat="server" />
<table class="viewer">
  <tr>
    <td class="viewerSide">
      <img src="<%: FDOThumbURL %>" alt="" />
      <div class="viewerDesc"><%: FDODesc %></div>
      <div id="DownloadDiv" runat="server"><a href="<%: FDODownloadURL %>"><asp:Literal ID="Literal1" runat="server" Text="<%$ Resources:Resource, lbldownload %>" /></a></div>
      <div id="SearchDiv" runat="server" class="viewerBox">
        <asp:Literal runat="server" Text="<%$ Resources:Resource, lblSrchKeyword %>" /><br />
        <input type="text" id="search_from_input" runat="server" onkeydown="if (event.keyCode == 13) { WPVSearch(); return false; }" /><br />
        <asp:Literal runat="server" Text="<%$ Resources:Resource, lblSrchBook %>" /><br />
        <input type="text" id="KeywordSearchIL" runat="server" onkeydown="if (event.keyCode == 13) { WPVSearch(); return false; }" /><br />
        <a href="javascript:WPVSearch();"><asp:Literal ID="Literal15" runat="server" Text="<%$ Resources:Resource, btnSrchFileContent %>" /></a>
        <div id="wpvSearchResult"></div>
      </div>
      <div id="ChangeUserDiv" runat="server" class="viewerBox">
        <asp:Literal ID="Literal4" runat="server" Text="<%$ Resources:Resource, lblCurUserName %>" />: <%: FUserName %><br />
        <asp:Literal ID="Literal3" runat="server" Text="<%$ Resources:Resource, lblUserName %>" /><br />
        <asp:TextBox ID="edUserName" runat="server" /><br />
        <asp:Literal ID="Literal5" runat="server" Text="<%$ Resources:Resource, lblPassword %>" /><br />
        <asp:TextBox ID="edPassword" runat="server" TextMode="Password" /><br />
        <asp:LinkButton ID="btnChangeUser" runat="server" OnClick="btnChangeUserClick"><asp:Literal ID="Literal6" runat="server" Text="<%$ Resources:Resource, btnChangeUser %>" /></asp:LinkButton>
        <asp:Label ID="lbMessage" runat="server" CssClass="message" />
      </div>
      <div id="BookmarkDiv" runat="server" class="viewerBox">
        <asp:Literal ID="Literal7" runat="server" Text="<%$ Resources:Resource, lblWPVBookmarkList %>" />
        <div id="BookmarkInnerDiv" runat="server"></div>
      </div>
    </td>
    <td class="viewerMain">
      <div class="viewerTools">
        <span id="btnZoomOut" runat="server" onclick="WPVZoom(0.8);"><asp:Literal runat="server" Text="<%$ Resources:Resource, lblZoomOut %>" /></span>
        <span id="btnZoomIn" runat="server" onclick="WPVZoom(1.25);"><asp:Literal runat="server" Text="<%$ Resources:Resource, lblZoomIn %>" /></span>
        <span id="btnOnePage" runat="server" onclick="WPVPages(false);"><asp:Literal runat="server" Text="<%$ Resources:Resource, lblOnePage %>" /></span>
        <span id="btnTwoPages" runat="server" onclick="WPVPages(true);"><asp:Literal runat="server" Text="<%$ Resources:Resource, lblTwoPage %>" /></span>
        <span id="btnFullScreen" runat="server" onclick="WPVFullScreen();"><asp:Literal runat="server" Text="<%$ Resources:Resource, lblFullPage %>" /></span>
        <span id="btnFitToWidth" runat="server" onclick="WPVFit(true);"><asp:Literal runat="server" Text="<%$ Resources:Resource, lblFitWidth %>" /></span>
        <span id="btnFitToHeight" runat="server" onclick="WPVFit(false);"><asp:Literal runat="server" Text="<%$ Resources:Resource, lblFitHeight %>" /></span>
        <span id="btnRight2Left" runat="server" onclick="WPVDirection(true);"><asp:Literal runat="server" Text="<%$ Resources:Resource, lblRTL %>" /></span>
        <span id="btnLeft2Right" runat="server" onclick="WPVDirection(false);"><asp:Literal runat="server" Text="<%$ Resources:Resource, lblLTR %>" /></span>
        <span id="wpvPageLabel"><asp:Literal ID="Literal2" runat="server" Text="<%$ Resources:Resource, lblPage %>" /></span>
        <input type="text" id="wpvPageNo" size="3" onchange="WPVGo(this.value - 1);" />
        <asp:Literal ID="FromSpan" runat="server" Text="<%$ Resources:Resource, lblOf %>" /> <%= FPageCount %>
        <span id="btnPrevPage" runat="server" onclick="WPVTurn(-1);"><asp:Literal runat="server" Text="<%$ Resources:Resource, lblPrevPage %>" /></span>
        <span id="btnNextPage" runat="server" onclick="WPVTurn(1);"><asp:Literal runat="server" Text="<%$ Resources:Resource, lblNextPage %>" /></span>
        <input type="text" id="search_from_input_toolbar" runat="server" onkeydown="if (event.keyCode == 13) { WPVSearch(this.value); return false; }" />
        <span id="btn_Search_toolbar" runat="server" onclick="WPVSearch(WPVElement('search_from_input_toolbar').value);"><asp:Literal runat="server" Text="<%$ Resources:Resource, btnSrchFileContent %>" /></span>
      </div>
      <div id="Div1" runat="server" class="viewerPages"></div>
    </td>
  </tr>
</table>
