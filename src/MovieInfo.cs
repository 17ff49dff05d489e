/*
 * Holds the full paths of a movie file and its thumbnail, exposes two shared temp image paths, and
 * hands itself to a new FFMpeg object.
 */
namespace POPCORN
{
    public class MovieInfo
    {
        /// <summary>
        /// Movie Filename
        /// </summary>
        public string AbsMovieFileName { get; set; }
        /// <summary>
        /// Movie's Thumbnail Filename
        /// </summary>
        public string AbsThumbFileName { get; set; }

        public MovieInfo(string absMovieFileName, string absThumbFileName)
        {
            AbsMovieFileName = absMovieFileName;
            AbsThumbFileName = absThumbFileName;
        }

        /// <summary>
        /// Both note paths come from Global.GetPopcornTempFileName and are the same for every
        /// instance, not per movie.
        /// </summary>
        public static string AbsNoteName
        {
            get { return Global.GetPopcornTempFileName("note.jpg"); }
        }

        public static string AbsTmpNoteName
        {
            get { return Global.GetPopcornTempFileName("tmp_note.jpg"); }
        }

        /// <summary>
        /// Each call creates a new FFMpeg bound to this instance.
        /// </summary>
        public FFMpeg GetFFMpeg()
        {
            return new FFMpeg(this);
        }
    }
}
