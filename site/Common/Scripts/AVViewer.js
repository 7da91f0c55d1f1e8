// Audio/video viewer (Common/Controls/WebAVViewr.ascx): the media of WebPageView.aspx (f=101) in a
// player, from its start or from a start time in seconds.

var WAV = { Signature: "" };

// A video player for a movie, an audio player for a sound (the control's detail kind), playing from
// the start.
function WAVInit(ASignature) {
    WAV.Signature = ASignature;
    var kind = document.querySelector("[id$='HiddenDetailKind']").value;
    var player = document.createElement(kind == "3" ? "audio" : "video");
    player.id = "wavPlayer";
    player.controls = true;
    document.querySelector("[id$='PlayerTD']").appendChild(player);
    WAVPlay(0);
}

function WAVPlay(AStart) {
    var player = document.getElementById("wavPlayer");
    var start = Number(AStart) > 0 ? "&start=" + Number(AStart) : "";
    player.src = "WebPageView.aspx?f=101&s=" + WAV.Signature + start;
    if (start)
        player.play();
}
