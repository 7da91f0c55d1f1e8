<%@ Control Language="C#" AutoEventWireup="true" Inherits="Common_Controls_WebAVViewr" %>
<%@ Assembly Name="ReposWeb" %>
<input type="hidden" id="HiddenFileID" runat="server" />
<input type="hidden" id="HiddenDetailKind" runat="server" />
<input type="hidden" id="HiddenIsContentSearchable" runat="server" />
<input type="hidden" id="HiddenIsKeywordSearchable" runat="server" />
<input type="hidden" id="HiddenUserName" runat="server" />
<table class="viewer">
  <tr>
    <td class="viewerSide">
      <img src="<%: FDOThumbURL %>" alt="" />
      <div class="viewerDesc"><%: FDODesc %></div>
      <div id="DownloadDiv" runat="server"><a href="<%: FDODownloadURL %>"><asp:Literal ID="Literal1" runat="server" Text="<%$ Resources:Resource, lbldownload %>" /></a></div>
      <div id="ChangeUserDiv" runat="server" class="viewerBox">
        <asp:Literal ID="Literal4" runat="server" Text="<%$ Resources:Resource, lblCurUserName %>" />: <%: FUserName %><br />
        <asp:Literal ID="Literal3" runat="server" Text="<%$ Resources:Resource, lblUserName %>" /><br />
        <asp:TextBox ID="edUserName" runat="server" /><br />
        <asp:Literal ID="Literal5" runat="server" Text="<%$ Resources:Resource, lblPassword %>" /><br />
        <asp:TextBox ID="edPassword" runat="server" TextMode="Password" /><br />
        <asp:LinkButton ID="btnChangeUser" runat="server" OnClick="btnChangeUserClick"><asp:Literal ID="Literal6" runat="server" Text="<%$ Resources:Resource, btnChangeUser %>" /></asp:LinkButton>
        <asp:Label ID="lbMessage" runat="server" CssClass="message" />
      </div>
    </td>
    <td id="PlayerTD" runat="server" class="viewerMain">
      <div class="viewerTools">
        <asp:Literal ID="Literal2" runat="server" Text="<%$ Resources:Resource, lblFrom %>" />
        <input type="text" id="wavStart" size="4" value="0" onkeydown="if (event.keyCode == 13) { WAVPlay(this.value); return false; }" />
        <span onclick="WAVPlay(document.getElementById('wavStart').value);"><asp:Literal runat="server" Text="<%$ Resources:Resource, btnOK %>" /></span>
      </div>
    </td>
  </tr>
</table>
