// Module of TrimMovieDialog (imported as ./js/TrimMovieDialog.js): the preview <video> of a local file.
// The element can be null (not rendered yet, or gone from the page): every function then does nothing.

// video -> { url: blob URL now shown, handler: timeupdate listener }
const state = new WeakMap();
function slot(video) {
    let s = state.get(video);
    if (!s) { s = { url: null, handler: null }; state.set(video, s); }
    return s;
}

// Shows the file's bytes (a Uint8Array from .NET) through a blob URL in place of the last one.
export function loadVideoWithBytes(video, bytes, contentType) {
    if (!video) return;
    revokeVideoBlobUrl(video);
    const url = URL.createObjectURL(new Blob([bytes], { type: contentType || "application/octet-stream" }));
    slot(video).url = url;
    video.src = url;
    video.load();
}

export function revokeVideoBlobUrl(video) {
    const s = video && state.get(video);
    if (s && s.url) { URL.revokeObjectURL(s.url); s.url = null; }
}

// Empties the player and frees its blob URL.
export function resetVideoSource(video) {
    if (!video) return;
    video.pause();
    revokeVideoBlobUrl(video);
    video.removeAttribute("src");
    video.load();
}

// Reports the play position to the dialog's [JSInvokable] UpdateSeekBarFromVideo; replaces any earlier listener.
export function addVideoTimeUpdateListener(video, dotNetRef) {
    if (!video || !dotNetRef) return;
    removeVideoTimeUpdateListener(video);
    const handler = () => dotNetRef.invokeMethodAsync("UpdateSeekBarFromVideo", video.currentTime).catch(() => { });
    video.addEventListener("timeupdate", handler);
    slot(video).handler = handler;
}

export function removeVideoTimeUpdateListener(video) {
    const s = video && state.get(video);
    if (s && s.handler) { video.removeEventListener("timeupdate", s.handler); s.handler = null; }
}

export function getVideoCurrentTime(video) { return video ? video.currentTime || 0 : 0; }
export function setVideoTime(video, seconds) { if (video) video.currentTime = seconds; }
export function playVideo(video) { if (video) return video.play(); }
