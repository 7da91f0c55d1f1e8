<%@ Page Language="C#" AutoEventWireup="true" MasterPageFile="ReposMasterPage.master" CodeFile="SearchFile.aspx.cs" Inherits="WebUI_SearchFile" %>
<%@ Assembly Name="ReposWeb" %>
<asp:Content ContentPlaceHolderID="MainContent" runat="server">
  <script type="text/javascript" src="../Common/Scripts/Search.js"></script>
  <script type="text/javascript">SearchPage.HolderKey = <%= _holderkey %>;</script>
  <table class="form">
    <tr><th colspan="2"><asp:Literal runat="server" Text="<%$ Resources:Resource, lblSimpleSrch %>" /></th></tr>
    <tr><td><asp:Literal runat="server" Text="<%$ Resources:Resource, lblComment %>" /></td><td><input type="text" id="f_Description" /></td></tr>
    <tr><td><asp:Literal runat="server" Text="<%$ Resources:Resource, lblFileName %>" /></td><td><input type="text" id="f_FileName" /></td></tr>
    <tr><td><asp:Literal runat="server" Text="<%$ Resources:Resource, lblFileExtension %>" /></td><td><input type="text" id="f_Extension" /></td></tr>
    <tr><td><asp:Literal runat="server" Text="<%$ Resources:Resource, lblCode %>" /></td><td><input type="text" id="f_Code" /></td></tr>
    <tr><td><asp:Literal runat="server" Text="<%$ Resources:Resource, lblKeyWord %>" /></td><td><input type="text" id="f_Tag" /></td></tr>
    <tr><td><asp:Literal runat="server" Text="<%$ Resources:Resource, lblContentType %>" /></td><td><select id="f_ContentType"><option value=""></option></select></td></tr>
    <tr><td><asp:Literal runat="server" Text="<%$ Resources:Resource, lblContentGroup %>" /></td><td><select id="f_ContentGroups"><option value=""></option></select></td></tr>
    <tr><td><asp:Literal runat="server" Text="<%$ Resources:Resource, lblContentKind %>" /></td><td><select id="f_ContentKind"><option value=""></option></select></td></tr>
    <tr><td>بخش</td><td><select id="f_Dept"><option value=""></option></select></td></tr>
    <tr><td><asp:Literal runat="server" Text="<%$ Resources:Resource, lblLevel %>" /></td><td><select id="f_Level"><option value=""></option></select></td></tr>
    <tr><td><asp:Literal runat="server" Text="<%$ Resources:Resource, lblNote %>" /></td><td><select id="f_Note"><option value="0"></option></select> <input type="text" id="f_NoteText" /></td></tr>
    <tr><td><asp:Literal runat="server" Text="<%$ Resources:Resource, lblFileSizeFrom %>" /></td><td><input type="text" id="f_SizeFrom" size="6" /> <asp:Literal runat="server" Text="<%$ Resources:Resource, lblFileSizeTo %>" /> <input type="text" id="f_SizeTo" size="6" /> <asp:Literal runat="server" Text="<%$ Resources:Resource, lblKB %>" /></td></tr>
    <tr><td><asp:Literal runat="server" Text="<%$ Resources:Resource, lblCreateDate %>" /></td><td><asp:Literal runat="server" Text="<%$ Resources:Resource, lblFrom %>" /> <input type="text" id="f_CreateDateFrom" size="10" placeholder="1403/01/01" /> <asp:Literal runat="server" Text="<%$ Resources:Resource, lblFileSizeTo %>" /> <input type="text" id="f_CreateDateTo" size="10" /></td></tr>
    <tr><td><asp:Literal runat="server" Text="<%$ Resources:Resource, lblModifyDate %>" /></td><td><asp:Literal runat="server" Text="<%$ Resources:Resource, lblFrom %>" /> <input type="text" id="f_ModifiedDateFrom" size="10" placeholder="1403/01/01" /> <asp:Literal runat="server" Text="<%$ Resources:Resource, lblFileSizeTo %>" /> <input type="text" id="f_ModifiedDateTo" size="10" /></td></tr>
    <tr><td><asp:Literal runat="server" Text="<%$ Resources:Resource, btnSrchFileContent %>" /></td><td><input type="text" id="f_Content" /></td></tr>
    <tr><td><asp:Literal runat="server" Text="<%$ Resources:Resource, lblPublicSrch %>" /></td><td><input type="text" id="f_PublicTerm" /></td></tr>
    <tr><td><asp:Literal runat="server" Text="<%$ Resources:Resource, lblOrder %>" /></td><td><select id="f_Sort"><option value=""></option>
      <option value="do_FileName ASC"><asp:Literal runat="server" Text="<%$ Resources:Resource, lblFileAsc %>" /></option>
      <option value="do_FileName DESC"><asp:Literal runat="server" Text="<%$ Resources:Resource, lblFileDesc %>" /></option></select>
      <label><input type="checkbox" id="f_Full" /> <asp:Literal runat="server" Text="<%$ Resources:Resource, lblDisplay %>" /></label></td></tr>
    <tr><td></td><td><button type="button" id="btn_search" onclick="doSearch()"><asp:Literal runat="server" Text="<%$ Resources:Resource, btnOK %>" /></button></td></tr>
  </table>
  <div id="srch_error" class="error"></div>
  <h3><asp:Literal runat="server" Text="<%$ Resources:Resource, lblSearchResult %>" /> <span id="srch_count"></span></h3>
  <div id="srch_pages"></div>
  <ol id="srch_list"></ol>
  <h3><asp:Literal runat="server" Text="<%$ Resources:Resource, lblHistory %>" /></h3>
  <ul id="srch_history"></ul>
  <div id="srch_labels" style="display: none">
    <span id="L_do_description"><asp:Literal runat="server" Text="<%$ Resources:Resource, lblComment %>" /></span>
    <span id="L_do_filename"><asp:Literal runat="server" Text="<%$ Resources:Resource, lblFileName %>" /></span>
    <span id="L_do_extension"><asp:Literal runat="server" Text="<%$ Resources:Resource, lblFileExtension %>" /></span>
    <span id="L_do_size"><asp:Literal runat="server" Text="<%$ Resources:Resource, lblFileSize %>" /></span>
    <span id="L_do_contenttype"><asp:Literal runat="server" Text="<%$ Resources:Resource, lblContentType %>" /></span>
    <span id="L_do_contentkind"><asp:Literal runat="server" Text="<%$ Resources:Resource, lblContentKind %>" /></span>
    <span id="L_do_dept">بخش</span>
    <span id="L_do_code"><asp:Literal runat="server" Text="<%$ Resources:Resource, lblCode %>" /></span>
    <span id="L_do_level"><asp:Literal runat="server" Text="<%$ Resources:Resource, lblLevel %>" /></span>
    <span id="L_do_tag"><asp:Literal runat="server" Text="<%$ Resources:Resource, lblKeyWord %>" /></span>
    <span id="L_do_createdate"><asp:Literal runat="server" Text="<%$ Resources:Resource, lblCreateDate %>" /></span>
    <span id="L_do_modifieddate"><asp:Literal runat="server" Text="<%$ Resources:Resource, lblModifyDate %>" /></span>
    <span id="L_do_version"><asp:Literal runat="server" Text="<%$ Resources:Resource, lblVersion %>" /></span>
    <span id="L_do_childcount"><asp:Literal runat="server" Text="<%$ Resources:Resource, lblChildCount %>" /></span>
    <span id="L_do_wpvpagecount"><asp:Literal runat="server" Text="<%$ Resources:Resource, lblPage %>" /></span>
    <span id="L_download"><asp:Literal runat="server" Text="<%$ Resources:Resource, lbldownload %>" /></span>
    <span id="L_display"><asp:Literal runat="server" Text="<%$ Resources:Resource, lblDisplay %>" /></span>
    <span id="L_page"><asp:Literal runat="server" Text="<%$ Resources:Resource, lblPage %>" /></span>
    <span id="L_of"><asp:Literal runat="server" Text="<%$ Resources:Resource, lblOf %>" /></span>
    <span id="L_prev"><asp:Literal runat="server" Text="<%$ Resources:Resource, lblPrevPage %>" /></span>
    <span id="L_next"><asp:Literal runat="server" Text="<%$ Resources:Resource, lblNextPage %>" /></span>
    <span id="L_error"><asp:Literal runat="server" Text="<%$ Resources:Resource, lblError %>" /></span>
  </div>
</asp:Content>
