/*
 * Holds the state of a Blazor dialog component: a cancellation source and token,
 * semicolon-separated file-filter patterns for media, image and PDF files, and the dialog's form
 * settings and results.
 */
using System.Threading;
using BlazorStrap;
using Microsoft.AspNetCore.Components;

namespace POPCORN
{
    public partial class SpeechToTextDialog : ComponentBase, System.IDisposable
    {
        private CancellationTokenSource cts;
        private CancellationToken token;
        /// <summary>
        /// Each pattern is a wildcard such as *.mp4, and patterns are separated by semicolons with
        /// no spaces.
        /// </summary>
        private const string MovieExtensions = "*.mp4;*.m4a;*.avi;*.mov;*.wmv;*.flv;*.mpg;*.mts;*.mp3;*.flac;*.wav;*.wma";
        private const string ImageExtensions = "*.png;*.jpg;*.jpeg";
        private const string PdfExtensions = "*.pdf";
        /// <summary>
        /// The combined filters join groups with one extra semicolon, so MovieAndImageExtensions
        /// runs ...;*.wma;*.png;*.jpg;*.jpeg as a single list.
        /// </summary>
        private const string MovieAndImageExtensions = MovieExtensions + ";" + ImageExtensions;
        private const string MovieAndPdfExtensions = MovieExtensions + ";" + PdfExtensions;
        private const string ImageAndPdfExtensions = ImageExtensions + ";" + PdfExtensions;
        private const string AllExtensions = MovieExtensions + ";" + ImageExtensions + ";" + PdfExtensions;

        bool _disableInputs;
        string _selectedSoundFile;
        string _selectedTextFile;
        string _sourceLang;
        string _pdfPassword;
        string _selectedEngine;
        string _outputText;
        string _speakerCount;
        bool _setPunctuation;
        bool _useAI;
        bool _useDictionary;
        bool _canUseDictionary;
        bool _enableDiarization;
        bool _convertAsImage = false;
        private bool isSpeechFile;
        private bool isPdfFile;

        public AppInfoResponse appInfo;
        private string errorMessage;
    }
}
