// Module of MuteMovieDialog (imported as ./js/MuteMovieDialog.js): the same preview player as TrimMovieDialog, and pause.
export * from "./TrimMovieDialog.js";

export function pauseVideo(video) { if (video) video.pause(); }
