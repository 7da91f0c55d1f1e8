// Page viewer (Common/Controls/WebPageViewer.ascx): the pages of WebPageView.aspx shown one or two at a
// time, zoomed, fitted and turned; content and keyword search with the found words marked on their
// pages; hint labels over the pages; bookmarks.

// Width, Height, PageCount: the document's pages (f=1); Page: the first page shown, from 0;
// ViewWidth: the width asked for each page image; Boxes: the found words of each page.
var WPV = { Width: 0, Height: 0, PageCount: 0, Signature: "", Page: 0, Two: false, RTL: false, ViewWidth: 600, FitWidth: true, Boxes: {} };

// The control's elements carry the ids ASP.NET gives them: found by the end of their id.
function WPVElement(AName) {
    return document.querySelector("[id$='" + AName + "']");
}

function WPVGet(AQuery, ADone) {
    var req = new XMLHttpRequest();
    req.open("GET", "WebPageView.aspx?" + AQuery, true);
    req.onload = function () { ADone(req.responseText); };
    req.send();
}

// Reads the document's page size and count, shows the first page fitted to the width and runs the
// search that the viewer was opened with.
function WPVInit() {
    WPVGet("f=1", function (AText) {
        var v = AText.split(",");
        WPV.Width = Number(v[0]);
        WPV.Height = Number(v[1]);
        WPV.PageCount = Number(v[2]);
        WPV.RTL = v[3] == "1";
        WPV.Signature = v[4];
        WPVFit(true);
        var content = WPVElement("search_from_input"), keyword = WPVElement("KeywordSearchIL");
        if ((content && content.value) || (keyword && keyword.value))
            WPVSearch();
    });
}

// Page APage as an image of the asked width (with its found words marked when it has any) and its
// hint labels over it.
function WPVPageElement(APage) {
    var scale = WPV.ViewWidth / WPV.Width;
    var holder = document.createElement("div");
    holder.className = "viewerPage";
    holder.id = "wpvPage" + APage;
    var img = document.createElement("img");
    var query = "&p=" + APage + "&w=" + WPV.ViewWidth + "&s=" + WPV.Signature;
    if (WPV.Boxes[APage])
        query = "f=4" + query + "&h=" + Math.round(WPV.Height * scale) + "&x=0&r=" + WPV.Boxes[APage].join(",");
    else
        query = "f=2" + query;
    img.src = "WebPageView.aspx?" + query;
    img.alt = String(APage + 1);
    holder.appendChild(img);
    WPVGet("f=6&p=" + APage, function (AText) {
        // width, height, count, then x0, y0, x1, y1, word of each label in page pixels
        var v = AText.split(",");
        for (var i = 0; i < Number(v[2]); i++) {
            var hint = document.createElement("div");
            var at = 3 + i * 5;
            hint.className = "viewerHint";
            hint.style.left = Math.round(v[at] * scale) + "px";
            hint.style.top = Math.round(v[at + 1] * scale) + "px";
            hint.style.width = Math.round((v[at + 2] - v[at]) * scale) + "px";
            hint.style.height = Math.round((v[at + 3] - v[at + 1]) * scale) + "px";
            hint.title = v[at + 4];
            holder.appendChild(hint);
        }
    });
    return holder;
}

// Shows the current page, or it and the next one side by side in the reading direction.
function WPVShow() {
    var pages = WPVElement("_Div1");
    pages.innerHTML = "";
    pages.dir = WPV.RTL ? "rtl" : "ltr";
    pages.appendChild(WPVPageElement(WPV.Page));
    if (WPV.Two && WPV.Page + 1 < WPV.PageCount)
        pages.appendChild(WPVPageElement(WPV.Page + 1));
    document.getElementById("wpvPageNo").value = WPV.Page + 1;
}

function WPVGo(APage) {
    APage = Math.floor(Number(APage));
    if (isNaN(APage) || APage < 0 || APage >= WPV.PageCount)
        APage = WPV.Page;
    WPV.Page = APage;
    WPVShow();
}

// Turns one page forward (1) or back (-1), two in the two-page view.
function WPVTurn(ADirection) {
    var next = WPV.Page + ADirection * (WPV.Two ? 2 : 1);
    if (next < 0) next = 0;
    if (next < WPV.PageCount)
        WPVGo(next);
}

function WPVZoom(AFactor) {
    WPV.ViewWidth = Math.min(4096, Math.max(100, Math.round(WPV.ViewWidth * AFactor)));
    WPVShow();
}

// Fits the pages to the width of the page area, or a page to its height.
function WPVFit(AToWidth) {
    var pages = WPVElement("_Div1");
    WPV.FitWidth = AToWidth;
    if (AToWidth)
        WPV.ViewWidth = Math.floor((pages.clientWidth - 24) / (WPV.Two ? 2 : 1)) - 8;
    else
        WPV.ViewWidth = Math.floor((pages.clientHeight - 16) * WPV.Width / WPV.Height);
    WPVZoom(1);
}

function WPVPages(ATwo) {
    WPV.Two = ATwo;
    WPVFit(WPV.FitWidth);
}

function WPVDirection(ARTL) {
    WPV.RTL = ARTL;
    WPVShow();
}

// The page area alone on the whole screen, fitted again when it comes and goes.
function WPVFullScreen() {
    var pages = WPVElement("_Div1");
    if (!pages.requestFullscreen)
        return;
    pages.onfullscreenchange = function () { WPVFit(WPV.FitWidth); };
    pages.requestFullscreen();
}

// Searches the page words for AContent (the content box when not given) and the labels' notes for
// the keyword box's text; lists the pages found and marks the words on them.
function WPVSearch(AContent) {
    var content = WPVElement("search_from_input"), keyword = WPVElement("KeywordSearchIL"), kw = "";
    if (AContent === undefined) {
        AContent = content ? content.value : "";
        kw = keyword ? keyword.value : "";
    }
    WPVGet("f=3&ct=" + encodeURIComponent(AContent) + "&kw=" + encodeURIComponent(kw), function (AText) {
        // width, height, then page, x0, y0, x1, y1, word of each place found
        var v = AText.split(",");
        var counts = {};
        WPV.Boxes = {};
        for (var i = 2; i + 5 < v.length; i += 6) {
            var page = Number(v[i]);
            (WPV.Boxes[page] = WPV.Boxes[page] || []).push(v[i + 1], v[i + 2], v[i + 3], v[i + 4]);
            counts[page] = (counts[page] || 0) + 1;
        }
        var list = document.getElementById("wpvSearchResult");
        var label = document.getElementById("wpvPageLabel").textContent;
        list.innerHTML = "";
        var first = -1;
        for (var p in counts) {
            var link = document.createElement("a");
            link.href = "javascript:WPVGo(" + p + ");";
            link.appendChild(document.createTextNode(label + " " + (Number(p) + 1) + " (" + counts[p] + ")"));
            list.appendChild(link);
            list.appendChild(document.createElement("br"));
            if (first < 0) first = Number(p);
        }
        if (first < 0)
            list.appendChild(document.createTextNode("0"));
        WPVGo(first < 0 ? WPV.Page : first);
    });
}

// A bookmark's page, scrolled to its top (AY in 4096ths of the page width).
function Jump2Bookmark(APage, AY) {
    WPVGo(APage);
    var pages = WPVElement("_Div1");
    pages.scrollTop = document.getElementById("wpvPage" + APage).offsetTop + Math.round(AY * WPV.ViewWidth / 4096);
}
