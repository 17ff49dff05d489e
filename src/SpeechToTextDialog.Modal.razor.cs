/*
 * Gives the dialog class a field for a BlazorStrap modal, a flag that starts false, and a Dispose
 * method that does nothing.
 */
using BlazorStrap;
using log4net;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Web.WebView2.Wpf;
using POPCORN.Controls;
using POPCORN.Draw;
using POPCORN.Extensions;
using POPCORN.Forms;
using POPCORN.Models;
using POPCORN.Panels;
using POPCORN.Products.PSTextCheck;
using POPCORN.Products.STTD;
using POPCORN.Yattekudasai.DataAccess;
using System;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Web;
using System.Windows;
using static POPCORN.Common;
using static POPCORN.Panels.CompareContent;
using static POPCORN.RefreshablePanelBase;

namespace POPCORN
{
    public partial class SpeechToTextDialog : IDisposable
    {
        #region private

        /// <summary>
        /// Has no initializer, so it holds null until something assigns it.
        /// </summary>
        private BSModal bsModal;

        private bool hasInitialized { get; set; } = false;

        /// <summary>
        /// Has an empty body, so calling it once or many times has no effect.
        /// </summary>
        public void Dispose()
        {
        }
        #endregion
    }
}
