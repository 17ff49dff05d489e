namespace POPCORN
{
    /// <summary>One page of a SCORM package as MakeScorm lists it: its subject, body and movie file.</summary>
    public class SlideJson
    {
        public string Subject { get; set; }
        public string Body { get; set; }
        public string FileName { get; set; }
    }
}
