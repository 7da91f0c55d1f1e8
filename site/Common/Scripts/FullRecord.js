// Full record (FullRecord.aspx): one object's fields, notes, parents, children and file links from the
// dispatcher's request 7 (FullRecordParams: doID, hk the search it came from, mode 1 when GetFile found no data).

var FullRecordLabels = {
    fa: { do_description: "توضیحات", do_processdesc: "مسیر", do_filename: "اسم فایل", do_extension: "پسوند فایل", do_size: "اندازه فایل",
          do_contenttype: "نوع محتوا", do_contentkind: "نوع", do_dept: "بخش", do_code: "کد", do_levelname: "سطح", do_tag: "کلید واژه",
          do_createdate: "تاریخ تایپ", do_modifieddate: "تاریخ ویرایش", do_version: "نسخه", do_versiondesc: "شرح نسخه",
          do_wpvpagecount: "تعداد صفحه", do_wpvduration: "مدت", do_url: "نشانی", parent: "بالاتر", children: "زیر شاخه ها",
          getFile: "دریافت فایل", pageViewer: "نمایش صفحه", query: "جستجو", prev: "قبلی", next: "بعدی",
          prevPage: "صفحه عقب تر", nextPage: "صفحه جلوتر", error: "خطا" },
    en: { do_description: "Description", do_processdesc: "Path", do_filename: "File name", do_extension: "Extension", do_size: "Size",
          do_contenttype: "Content type", do_contentkind: "Content kind", do_dept: "Department", do_code: "Code", do_levelengname: "Level", do_tag: "Keywords",
          do_createdate: "Created", do_modifieddate: "Modified", do_version: "Version", do_versiondesc: "Version note",
          do_wpvpagecount: "Pages", do_wpvduration: "Duration", do_url: "Address", parent: "Parent", children: "Children",
          getFile: "Get file", pageViewer: "Page viewer", query: "Search", prev: "Previous", next: "Next",
          prevPage: "Previous page", nextPage: "Next page", error: "Error" }
};

var FullRecordChildStart = 0;

function FullRecordLabel(AName) {
    var labels = (Doc_Resource.Lang == 1) ? FullRecordLabels.fa : FullRecordLabels.en;
    return labels[AName] || AName;
}

function FullRecordLink(AHref, AText) {
    var a = document.createElement("a");
    a.href = AHref;
    a.appendChild(document.createTextNode(AText));
    return a;
}

// Asks for the record (AFirst: from its first child on) and shows it.
function GetFullRecord(AFirst) {
    if (AFirst)
        FullRecordChildStart = 0;
    var p = FullRecordParams;
    var req = new XMLHttpRequest();
    req.open("POST", "RequestDispatcher.ashx?ReqId=7&doID=" + p.doID + "&_mode=" + encodeURIComponent(p.mode) + "&_hk=" + p.hk, true);
    req.setRequestHeader("Content-Type", "application/x-www-form-urlencoded");
    req.onreadystatechange = function () {
        if (req.readyState != 4)
            return;
        // errors come back as text/html: read the text
        var resp = new DOMParser().parseFromString(req.responseText, "text/xml");
        ShowFullRecord(resp.getElementsByTagName("parsererror").length > 0 ? null : resp, req.statusText);
    };
    req.send("RXML=" + encodeURIComponent("<Request Start=\"" + FullRecordChildStart + "\" Count=\"" + SearchResult.ChildCountPerPage + "\"/>"));
}

function ShowFullRecord(AResp, AStatus) {
    var p = FullRecordParams;
    var fields = document.getElementById("fields");
    fields.innerHTML = "";
    var error = AResp ? AResp.getElementsByTagName("Error")[0] : null;
    if (!AResp || error) {
        fields.insertRow(-1).insertCell(-1).appendChild(document.createTextNode(FullRecordLabel("error") + ": " + (error ? error.textContent : AStatus)));
        return;
    }
    var root = AResp.documentElement;

    // fields in the order the server sorted them by the web template; those the template does not name are left out
    var template = "," + (root.getAttribute("outputStr") || "").toLowerCase().replace(/\s/g, "") + ",";
    var levelField = (Doc_Resource.Lang == 1) ? "do_levelname" : "do_levelengname";
    var values = {};
    var list = AResp.getElementsByTagName("Field");
    for (var i = 0; i < list.length; i++) {
        var name = list[i].getAttribute("FN"), value = list[i].getAttribute("FV");
        values[name] = value;
        var isNote = name.indexOf("do_") != 0;
        var shown = isNote || template.indexOf("," + name + ",") >= 0 || (name == levelField && template.indexOf(",do_level,") >= 0) ||
                    (name == "do_processdesc" && template.indexOf(",do_description,") >= 0);
        if (!shown)
            continue;
        var row = fields.insertRow(-1);
        row.className = isNote ? "note" : "field";
        row.insertCell(-1).appendChild(document.createTextNode(isNote ? name : FullRecordLabel(name)));
        row.insertCell(-1).appendChild(document.createTextNode(value));
    }

    // parents: the path from the top when the server sends it, else the parent node
    var parents = document.getElementById("parents");
    parents.innerHTML = "";
    var parentNodes = AResp.getElementsByTagName("ParentNode");
    for (var i = 0; i < parentNodes.length; i++) {
        if (parentNodes[i].getAttribute("AnID") == String(p.doID))
            continue;
        if (parents.childNodes.length > 0)
            parents.appendChild(document.createTextNode(" / "));
        parents.appendChild(FullRecordLink("FullRecord.aspx?doID=" + parentNodes[i].getAttribute("AnID"), parentNodes[i].getAttribute("ADesc")));
    }
    if (parentNodes.length == 0 && parseInt(values["do_parentkey"] || "0", 10) > 0)
        parents.appendChild(FullRecordLink("FullRecord.aspx?doID=" + values["do_parentkey"], FullRecordLabel("parent")));

    // the file, its thumbnail and the page viewer, unless the user's access is denied
    var files = document.getElementById("fileLinks");
    files.innerHTML = "";
    var security = AResp.getElementsByTagName("SecurityInfo")[0];
    if (values["do_filename"] && !(security && security.getAttribute("AccessType") == "1")) {
        var thumb = document.createElement("img");
        thumb.src = "../GetFile.aspx?FileID=" + p.doID + "&cmd=THUMB&thmMode=UPTO&thmMaxSize=128";
        thumb.onerror = function () { this.style.display = "none"; };
        files.appendChild(thumb);
        files.appendChild(FullRecordLink("../GetFile.aspx?FileID=" + p.doID, FullRecordLabel("getFile")));
        if (parseInt(values["do_wpvpagecount"] || "0", 10) > 0) {
            files.appendChild(document.createTextNode(" | "));
            files.appendChild(FullRecordLink("../GetFile.aspx?FileId=" + p.doID + "&cmd=WPV", FullRecordLabel("pageViewer")));
        }
    }

    // children, a page at a time
    var children = document.getElementById("children");
    children.innerHTML = "";
    var childNodes = AResp.getElementsByTagName("ChildNode");
    var total = parseInt(root.getAttribute("TotalCount") || "0", 10);
    if (childNodes.length > 0) {
        children.appendChild(document.createTextNode(FullRecordLabel("children") + " (" + total + ")"));
        var ul = document.createElement("ul");
        for (var i = 0; i < childNodes.length; i++) {
            var code = childNodes[i].getAttribute("Code");
            var li = document.createElement("li");
            li.appendChild(FullRecordLink("FullRecord.aspx?doID=" + childNodes[i].getAttribute("ID"), childNodes[i].getAttribute("Desc") + (code ? " (" + code + ")" : "")));
            ul.appendChild(li);
        }
        children.appendChild(ul);
        if (FullRecordChildStart > 0)
            children.appendChild(FullRecordPageLink("prevPage", -1));
        if (FullRecordChildStart + childNodes.length < total)
            children.appendChild(FullRecordPageLink("nextPage", 1));
    }

    // the search the record came from, and its neighbours in that search's results
    var query = AResp.getElementsByTagName("SearchQuery")[0];
    if (query) {
        document.getElementById("srchNav").style.display = "";
        var text = [];
        var terms = new DOMParser().parseFromString(query.getAttribute("value"), "text/xml").getElementsByTagName("Term");
        for (var i = 0; i < terms.length; i++)
            text.push(terms[i].getAttribute("FieldName") + " " + (terms[i].getAttribute("Op") || "=") + " " + terms[i].getAttribute("Value"));
        document.getElementById("srchQuery").textContent = FullRecordLabel("query") + ": " + text.join(" ; ");
        var nav = document.getElementById("recNav");
        nav.innerHTML = "";
        var prev = root.getAttribute("PrevObjKey"), next = root.getAttribute("NextObjKey");
        if (prev && prev != "0")
            nav.appendChild(FullRecordLink("FullRecord.aspx?doID=" + prev + "&_hk=" + p.hk, FullRecordLabel("prev")));
        nav.appendChild(document.createTextNode(" " + root.getAttribute("CurObjIdx") + " / " + root.getAttribute("TotalResCount") + " "));
        if (next && next != "0")
            nav.appendChild(FullRecordLink("FullRecord.aspx?doID=" + next + "&_hk=" + p.hk, FullRecordLabel("next")));
    }
}

function FullRecordPageLink(ALabel, ADirection) {
    var a = FullRecordLink("javascript:void(0)", " " + FullRecordLabel(ALabel) + " ");
    a.onclick = function () {
        FullRecordChildStart = Math.max(0, FullRecordChildStart + ADirection * SearchResult.ChildCountPerPage);
        GetFullRecord(false);
        return false;
    };
    return a;
}
