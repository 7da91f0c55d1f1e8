// Tree browse (TreeBrowse.aspx): a node's children from the dispatcher's request 8, shown as nested lists.

// Loads the children of node ANodeValue (0: the top level) into the page's tree, or with
// AUnderNode into that node's own item; with AToggle a node already loaded is shown or hidden.
function ExpandNode(ANodeValue, AUnderNode, AToggle, ANodeValueType) {
    var holder = AUnderNode ? document.getElementById("node_" + ANodeValue) : document.getElementById("tree");
    var loaded = AUnderNode ? holder.getElementsByTagName("ul")[0] : null;
    if (loaded) {
        if (AToggle)
            loaded.style.display = (loaded.style.display == "none") ? "" : "none";
        return;
    }
    var req = new XMLHttpRequest();
    req.open("GET", "RequestDispatcher.ashx?ReqId=8&_NV=" + encodeURIComponent(ANodeValue) + "&_NVT=" + encodeURIComponent(ANodeValueType || ""), true);
    req.onreadystatechange = function () {
        if (req.readyState != 4)
            return;
        // errors come back as text/html: read the text
        var resp = new DOMParser().parseFromString(req.responseText, "text/xml");
        if (resp.getElementsByTagName("parsererror").length > 0)
            resp = null;
        var list = document.createElement("ul");
        var error = resp ? resp.getElementsByTagName("Error")[0] : null;
        if (!resp || error) {
            var li = document.createElement("li");
            li.className = "error";
            li.appendChild(document.createTextNode(error ? error.textContent : req.statusText));
            list.appendChild(li);
        }
        else {
            var order = (resp.documentElement.getAttribute("outputOrder") || "").split(",");
            var items = resp.getElementsByTagName("Item");
            for (var i = 0; i < items.length; i++)
                list.appendChild(TreeItem(items[i], order, ANodeValueType));
        }
        if (!AUnderNode)
            holder.innerHTML = "";
        holder.appendChild(list);
    };
    req.send(null);
}

// One child: a node with children expands on click, a leaf opens its full record (and its file).
function TreeItem(AItem, AOrder, ANodeValueType) {
    var id = AItem.getAttribute("Id");
    var childCount = parseInt(AItem.getAttribute("ChildCount") || "0", 10);
    var li = document.createElement("li");
    li.id = "node_" + id;
    var link = document.createElement("a");
    link.appendChild(document.createTextNode(AItem.getAttribute("Description") || AItem.getAttribute("FileName") || id));
    if (childCount > 0) {
        li.className = "folder";
        link.href = "javascript:void(0)";
        link.onclick = function () { ExpandNode(id, true, true, ANodeValueType); return false; };
    }
    else {
        li.className = "leaf";
        link.href = "FullRecord.aspx?doID=" + id;
    }
    li.appendChild(link);

    // the other fields of the tree's template, in its order
    var values = [];
    for (var i = 0; i < AOrder.length; i++) {
        var name = AOrder[i].replace(/^\s*do_/i, "").replace(/\s+$/, "").toLowerCase();
        for (var j = 0; j < AItem.attributes.length; j++) {
            var attr = AItem.attributes[j];
            if (attr.name.toLowerCase() == name && name != "description" && attr.value != "" && attr.value != "0")
                values.push(attr.value);
        }
    }
    if (childCount > 0)
        values.push("(" + childCount + ")");
    li.appendChild(document.createTextNode(" " + values.join(" ")));

    if (childCount == 0 && AItem.getAttribute("FileName")) {
        var file = document.createElement("a");
        file.href = "../GetFile.aspx?FileID=" + id;
        file.className = "file";
        file.appendChild(document.createTextNode(" [" + (Doc_Resource.Lang == 1 ? "دریافت فایل" : "Get file") + "]"));
        li.appendChild(file);
    }
    return li;
}
