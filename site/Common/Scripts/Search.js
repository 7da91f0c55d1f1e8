// The search page (SearchFile.aspx): the form's lists (dispatcher request 4), the search and its
// result pages (request 5, paged by holder key _hk and start _start) and earlier searches (request 9).
var SearchPage = { HolderKey: 0, Params: null };

// Sends a request to the dispatcher (ARXml: the request XML, posted as form field RXML) and hands
// the response's root to ADone; an Error response is shown instead.
function sendRequest(AReqId, AQuery, ARXml, ADone) {
    var req = new XMLHttpRequest();
    req.open(ARXml == null ? "GET" : "POST", "RequestDispatcher.ashx?ReqId=" + AReqId + AQuery, true);
    req.onreadystatechange = function () {
        if (req.readyState != 4)
            return;
        // errors come back as text/html: read the text
        var resp = new DOMParser().parseFromString(req.responseText, "text/xml");
        var error = resp.getElementsByTagName("Error")[0];
        if (error)
            showError(error.getAttribute("Id") + ": " + error.textContent);
        else if (resp.getElementsByTagName("parsererror").length > 0)
            showError(req.status + " " + req.statusText);
        else
            ADone(resp.documentElement);
    };
    if (ARXml == null)
        req.send(null);
    else {
        req.setRequestHeader("Content-Type", "application/x-www-form-urlencoded");
        req.send("RXML=" + encodeURIComponent(ARXml));
    }
}

function showError(AText) {
    document.getElementById("srch_error").textContent = AText ? label("error") + " " + AText : "";
}

function label(AName) {
    var item = document.getElementById("L_" + AName);
    return item ? item.textContent : AName;
}

function val(AId) {
    return document.getElementById(AId).value.trim();
}

// The text of list AId's item with value AValue (a name from the base parameters).
function optionText(AId, AValue) {
    var options = document.getElementById(AId).options;
    for (var i = 0; i < options.length; i++)
        if (options[i].value == AValue)
            return options[i].text;
    return AValue;
}

function xmlText(AText) {
    return String(AText).replace(/&/g, "&amp;").replace(/</g, "&lt;").replace(/"/g, "&quot;");
}

// Fills the form's lists from the base parameters, names in the session's language.
function getContents() {
    sendRequest(4, "", null, function (AResp) {
        SearchPage.Params = AResp;
        fillList("f_ContentType", AResp, "ContentType", "EngName");
        fillList("f_ContentGroups", AResp, "ContentTypeGroup", "EngName");
        fillList("f_ContentKind", AResp, "ContentKind", "EngName");
        fillList("f_Dept", AResp, "Dept", "EngName");
        fillList("f_Level", AResp, "LevelName", "EName");
        fillList("f_Note", AResp, "NoteType", "EngName");
    });
}

function fillList(AId, AResp, ATag, AEngName) {
    var list = document.getElementById(AId);
    var nodes = AResp.getElementsByTagName(ATag);
    for (var i = 0; i < nodes.length; i++)
        list.add(new Option(nodes[i].getAttribute(Doc_Resource.Lang == 1 ? "Name" : AEngName), nodes[i].getAttribute("ID")));
}

// Lists the earlier searches; a page opened with _hk shows that search again.
function loadSearchPage() {
    loadHistory();
    if (SearchPage.HolderKey > 0)
        showPage(SearchPage.HolderKey, -1);
}

// A value for LIKE: * is any text, ? one letter; without them the value may stand anywhere.
function likeValue(AValue) {
    AValue = AValue.replace(/\*/g, "%");
    return /[%?]/.test(AValue) ? AValue : "%" + AValue + "%";
}

// The content types of group AGroup, as an IN list.
function groupTypes(AGroup) {
    var types = SearchPage.Params.getElementsByTagName("ContentType"), keys = [];
    for (var i = 0; i < types.length; i++)
        if (types[i].getAttribute("group") == AGroup)
            keys.push(types[i].getAttribute("ID"));
    return "(" + (keys.length ? keys.join(",") : "0") + ")";
}

// Builds the request XML from the form and sends it.
function doSearch() {
    var terms = "", v;
    function term(AField, AOp, AValue) {
        terms += '<Term FieldName="' + AField + '" Op="' + xmlText(AOp) + '" Value="' + xmlText(AValue) + '"/>';
    }
    if (v = val("f_Description")) term("Description", "LIKE", likeValue(v));
    if (v = val("f_FileName")) term("FileName", "LIKE", likeValue(v));
    if (v = val("f_Extension")) term("Extension", v.indexOf(",") >= 0 ? "IN" : "=", v);
    if (v = val("f_Code")) term("Code", "LIKE", likeValue(v));
    if (v = val("f_Tag")) term("Tag", "", v.replace(/\*/g, "%"));
    if (v = val("f_ContentType")) term("ContentType", "=", v);
    if (v = val("f_ContentGroups")) term("ContentGroups", "IN", groupTypes(v));
    if (v = val("f_ContentKind")) term("ContentKind", "=", v);
    if (v = val("f_Dept")) term("Dept", "=", v);
    if (v = val("f_Level")) term("Level", "IN", "(" + v + ")");
    if (v = val("f_NoteText")) term("Note", "", val("f_Note") + "_" + v);
    if (v = val("f_SizeFrom")) term("Size", ">=", Math.round(v * 1024));
    if (v = val("f_SizeTo")) term("Size", "<=", Math.round(v * 1024));
    if (v = val("f_CreateDateFrom")) term("CreateDate", ">=", v);
    if (v = val("f_CreateDateTo")) term("CreateDate", "<=", v);
    if (v = val("f_ModifiedDateFrom")) term("ModifiedDate", ">=", v);
    if (v = val("f_ModifiedDateTo")) term("ModifiedDate", "<=", v);
    if (v = val("f_Content")) term("Content", "", v);
    if (v = val("f_PublicTerm")) term("PublicTerm", "", v);
    if (!terms)
        return;
    showError("");
    if (v = val("f_Sort"))
        terms += "<SortFields>" + v + "</SortFields>";
    // brief results carry the web template's fields in its order, full ones every field and the child count
    var request = '<Request ResultKind="' + (document.getElementById("f_Full").checked ? 0 : 1) + '" Start="0" Count="' + SearchResult.ResCountPerPage +
        '" OutputOrder="' + xmlText(SearchResult.OutputOrder) + '" DescKind="' + SearchResult.DescKind + '" GetChildCount="1">' + terms + "</Request>";
    sendRequest(5, "", request, showResult);
}

// Shows page AStart (-1: the page the search was left on) of the search held under AHolderKey.
function showPage(AHolderKey, AStart) {
    showError("");
    sendRequest(5, "&_hk=" + AHolderKey + (AStart >= 0 ? "&_start=" + AStart : ""), null, showResult);
}

var HiddenFields = { do_id: 1, do_guid: 1, do_score: 1, do_parentkey: 1, do_braincenterid: 1, do_url: 1 };

function showResult(AResp) {
    var holderKey = AResp.getAttribute("srchHolderKey"), total = parseInt(AResp.getAttribute("totalCount"), 10);
    var request = new DOMParser().parseFromString(AResp.getElementsByTagName("ReqXML")[0].getAttribute("val"), "text/xml").documentElement;
    var start = parseInt(request.getAttribute("Start"), 10) || 0;
    var count = parseInt(request.getAttribute("Count"), 10) || SearchResult.ResCountPerPage;
    document.getElementById("srch_count").textContent = "(" + total + ")";

    var list = document.getElementById("srch_list");
    list.innerHTML = "";
    list.start = start + 1;
    for (var item = AResp.firstChild; item; item = item.nextSibling) {
        if (item.nodeName != "ItemFields" && item.nodeName != "Item")
            continue;
        var fields = [];
        if (item.nodeName == "ItemFields")
            for (var f = item.firstChild; f; f = f.nextSibling)
                fields.push([f.getAttribute("FN"), f.getAttribute("FV")]);
        else
            for (var a = 0; a < item.attributes.length; a++)
                fields.push(["do_" + item.attributes[a].name.toLowerCase(), item.attributes[a].value]);
        list.appendChild(resultItem(item.getAttribute(item.nodeName == "Item" ? "Id" : "Key"), fields, holderKey));
    }

    var pages = document.getElementById("srch_pages");
    pages.innerHTML = "";
    if (total > 0)
        pages.appendChild(document.createTextNode(label("page") + " " + (Math.floor(start / count) + 1) + " " + label("of") + " " + Math.ceil(total / count) + " "));
    if (start > 0)
        pages.appendChild(pageLink(label("prev"), holderKey, Math.max(0, start - count)));
    if (start + count < total)
        pages.appendChild(pageLink(label("next"), holderKey, start + count));
    loadHistory();
}

function pageLink(AText, AHolderKey, AStart) {
    var link = document.createElement("a");
    link.href = "javascript:void(0)";
    link.textContent = " " + AText + " ";
    link.onclick = function () { showPage(AHolderKey, AStart); return false; };
    return link;
}

// One result: its thumbnail, its fields (a note's field is its qualifier), links to its full record (with the
// search's holder key AHolderKey) and its file.
function resultItem(AKey, AFields, AHolderKey) {
    var li = document.createElement("li");
    var table = document.createElement("table");
    var hasFile = false;
    for (var i = 0; i < AFields.length; i++) {
        var name = AFields[i][0], value = AFields[i][1];
        if (HiddenFields[name] || !value)
            continue;
        if (name == "do_filename")
            hasFile = true;
        if (name == "do_contenttype" || name == "do_contentkind" || name == "do_dept")
            value = optionText(name == "do_contenttype" ? "f_ContentType" : name == "do_contentkind" ? "f_ContentKind" : "f_Dept", value);
        var row = table.insertRow(-1);
        row.insertCell(-1).textContent = /^\d+$/.test(name) ? optionText("f_Note", name) : label(name);
        row.insertCell(-1).textContent = value;
    }
    if (hasFile) {
        var thumb = document.createElement("img");
        thumb.src = "GetFile.aspx?FileID=" + AKey + "&cmd=THUMB&thmMode=UPTO&thmMaxSize=64";
        thumb.onerror = function () { this.style.display = "none"; };
        li.appendChild(thumb);
    }
    li.appendChild(table);
    var record = document.createElement("a");
    record.href = "FullRecord.aspx?doID=" + AKey + "&_hk=" + AHolderKey;
    record.textContent = label("display");
    li.appendChild(record);
    if (hasFile) {
        var file = document.createElement("a");
        file.href = "GetFile.aspx?FileID=" + AKey;
        file.textContent = " " + label("download");
        li.appendChild(file);
    }
    return li;
}

// The session's earlier searches, each with its terms and result count, reopened by holder key.
function loadHistory() {
    sendRequest(9, "", null, function (AResp) {
        var list = document.getElementById("srch_history");
        list.innerHTML = "";
        var nodes = AResp.getElementsByTagName("HistoryNode");
        for (var i = 0; i < nodes.length; i++) {
            var terms = new DOMParser().parseFromString(nodes[i].getAttribute("Value"), "text/xml").getElementsByTagName("Term"), text = "";
            for (var j = 0; j < terms.length; j++)
                text += (j > 0 ? "; " : "") + terms[j].getAttribute("FieldName") + " " + (terms[j].getAttribute("Op") || "=") + " " + terms[j].getAttribute("Value");
            var link = document.createElement("a");
            link.href = "SearchFile.aspx?_hk=" + nodes[i].getAttribute("HolderKey");
            link.textContent = text + " (" + nodes[i].getAttribute("Count") + ")";
            list.appendChild(document.createElement("li")).appendChild(link);
        }
    });
}
