// Drives ReconnectModal's dialog. The framework marks the dialog with a components-reconnect-*
// class for each reconnect state and announces every change; the stylesheet shows the matching text.
const dialog = document.getElementById("components-reconnect-modal");

dialog.addEventListener("components-reconnect-state-changed", event => {
    switch (event.detail.state) {
        case "hide":
            dialog.close();
            break;
        case "rejected":
            // The server no longer has this session: only a new page can carry on.
            location.reload();
            break;
        default:
            if (!dialog.open) dialog.showModal();
    }
});

document.getElementById("components-reconnect-button").addEventListener("click", retry);
document.getElementById("components-resume-button").addEventListener("click", resume);

async function retry() {
    try {
        // false means the server answered but has lost the session; resuming starts it again
        // from the state kept here, and a reload is the last way back.
        if (!(await Blazor.reconnect() || await Blazor.resumeCircuit())) location.reload();
    } catch {
        // The server is still out of reach: the dialog stays on its failed state.
    }
}

async function resume() {
    try {
        if (!await Blazor.resumeCircuit()) location.reload();
    } catch {
        dialog.classList.remove("components-reconnect-paused");
        dialog.classList.add("components-reconnect-resume-failed");
    }
}
