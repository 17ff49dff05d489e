/*
 * Groups the title, body, text, action, flag and icon class a caller hands to OKDialog's matching
 * parameters, plus three shared icon class strings for info, warning and error styles.
 */
using System;

namespace POPCORN
{
    public class OKDialogProps
    {
        public string? Title { get; set; }
        public string? Body { get; set; }
        public string? Text { get; set; }
        public Action? action { get; set; }
        public bool IsGoogleTranslate { get; set; } = false;
        public string IconClass { get; set; } = "bi bi-info-circle-fill";
        public static string IconClassInfo = "bi bi-info-circle-fill text-info";
        public static string IconClassWarning = "bi bi-exclamation-triangle-fill text-warning";
        public static string IconClassError = "bi bi-x-octagon-fill text-danger";

    }
}
