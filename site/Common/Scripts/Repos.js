// Client state of the pages; the master pages fill it in (Lang, HomePageUrl, HideMenu, SearchResult).
var Doc_Resource = { Lang: 1, PageID: 0, HomePageUrl: "", HideMenu: false };

var PageKinds = { Search: 1, BrowseTree: 2, FullRecord: 3, Login: 4, Error: 5, WebPageViewer: 6 };

var SearchResult = { ResCountPerPage: 10, ChildCountPerPage: 10, DoPlayFilter: false, OutputOrder: "", DescKind: 0 };

// Sets the page direction by language, hides the menu when asked and marks the current page's menu item.
function setActiveMenu() {
    document.documentElement.dir = (Doc_Resource.Lang == 1) ? "rtl" : "ltr";
    var menu = document.getElementById("menu_tr");
    if (!menu)
        return;
    if (Doc_Resource.HideMenu)
        menu.style.display = "none";
    var item = document.getElementById("menu_" + Doc_Resource.PageID);
    if (item)
        item.className = "active";
}
