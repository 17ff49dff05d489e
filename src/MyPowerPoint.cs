/*
 * Loads a PowerPoint file through COM automation and keeps its speaker notes, slide images and
 * prefixed custom document properties in memory so they can be edited and written back. The
 * constructor opens the deck once and reads it: it fills Notes and a snapshot of them, exports
 * each slide as a JPEG into a fresh temp directory, and stores the images as Base64 strings.
 * SaveAllNotes writes Notes back through a temporary copy, and SaveCustomParams writes properties
 * straight into the current file. Each of the three opening paths gets or creates a PowerPoint
 * application, quits it afterwards only if it counts as owned, and always closes and releases the
 * presentation.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.PowerPoint;
using Application = Microsoft.Office.Interop.PowerPoint.Application;

namespace POPCORN
{
    public class MyPowerPoint
    {
        public string PowerPointFileName { get; private set; }
        /// <summary>
        /// Working directory for exported slide images and temporary decks, recreated empty by the
        /// constructor.
        /// </summary>
        public string TempDirName { get; private set; }
        /// <summary>
        /// True when Notes and the snapshot differ in any key or value; both are sorted by key
        /// first, so insertion order does not matter. Example: {1:"a",2:"b"} against {1:"a",2:"c"}
        /// gives true.
        /// </summary>
        public bool Changed => !Notes.OrderBy(o => o.Key).SequenceEqual(OriginNotes.OrderBy(o => o.Key));
        /// <summary>
        /// Speaker notes keyed by 1-based slide number, the same numbering PowerPoint's Slides
        /// collection uses.
        /// </summary>
        public Dictionary<int, string> Notes { get; private set; } = new Dictionary<int, string>();
        /// <summary>
        /// Snapshot of Notes as last loaded or saved; Changed compares against it and RollbackNotes
        /// restores from it.
        /// </summary>
        private Dictionary<int, string> OriginNotes = new Dictionary<int, string>();
        /// <summary>
        /// JPEG export of each slide, Base64-encoded, keyed by 1-based slide number.
        /// </summary>
        public Dictionary<int, string> ThumbnailBase64s { get; private set; } = new Dictionary<int, string>();
        /// <summary>
        /// Custom document properties whose names carry the prefix, stored with the prefix removed.
        /// </summary>
        public Dictionary<string, string> CustomParams { get; private set; } = new Dictionary<string, string>();

        /// <summary>
        /// Marks which custom document properties belong to this class; added on save and stripped
        /// on load.
        /// </summary>
        private const string settingKeyPrefix = "POPCORN";

        public MyPowerPoint(string _PowerPointFileName)
        {
            this.PowerPointFileName = _PowerPointFileName;
            // Any leftover directory at this path is deleted so old slide images cannot mix with
            // the new export.
            this.TempDirName = Global.GetPopcornTempFileName();
            if (Directory.Exists(TempDirName)) { MyFile.DeleteDirectory(TempDirName); }

            Global.Log.Info("CreateDirectory");
            Directory.CreateDirectory(TempDirName);
            Global.Log.Info("Disassembly");

            bool ownppt = false;
            Application app = null;
            Presentation pptpre = null;

            // Fails before PowerPoint is started at all if the file carries the read-only
            // attribute.
            if ((File.GetAttributes(_PowerPointFileName) & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
            {
                throw new Exception(POPCORN.Properties.Resources.PPToVideoReadPermit.Replace("file", _PowerPointFileName));
            }

            try
            {

                this.Notes = new Dictionary<int, string>();
                this.OriginNotes = new Dictionary<int, string>();

                try
                {
                    Global.Log.Info("TRY POWERPOINT BOOTING");
                    // A null result creates a new instance that is owned only when no POWERPNT
                    // process is running; an exception creates one that is always treated as
                    // owned. Only an owned instance is quit in the finally block.
                    app = (Application)Microsoft.VisualBasic.Interaction.GetObject(null, "PowerPoint.Application");
                    if (app == null)
                    {
                        app = new ApplicationClass();
                        if (System.Diagnostics.Process.GetProcessesByName("POWERPNT").Length == 0)
                        {
                            ownppt = true;
                        }
                    }
                }
                catch (Exception)
                {
                    Global.Log.Info("ALREADY POWERPOINT EXISTED");
                    app = new ApplicationClass();
                    ownppt = true;
                }

                // Opened read-write, with a title and without a window.
                pptpre = app.Presentations.Open(_PowerPointFileName, MsoTriState.msoFalse, MsoTriState.msoFalse, MsoTriState.msoFalse);

                // Runs while the presentation is still open, because the properties are read from
                // the live COM object.
                LoadCustomParams(pptpre);

                try
                {
                    // Saving the unchanged deck serves as a write test: any failure is reported as
                    // a read-only error rather than surfacing later when notes are saved.
                    pptpre.Save();
                }
                catch (Exception e)
                {
                    Global.Log.Info(e.Message);
                    throw new Exception(POPCORN.Properties.Resources.PPToVideoReadOnlyError.Replace("filename", _PowerPointFileName));
                }

                int pageCount = pptpre.Slides.Count;
                Global.Log.Info("PAGE COUNT:" + pageCount);
                if (pageCount > 0)
                {
                    int width = (int)pptpre.PageSetup.SlideWidth;
                    int height = (int)pptpre.PageSetup.SlideHeight;
                    for (int i = 1; i <= pageCount; i++)
                    {
                        string note = "";
                        Microsoft.Office.Interop.PowerPoint.Placeholders ppShapes = pptpre.Slides[i].NotesPage.Shapes.Placeholders;
                        int ppShapeCount = ppShapes.Count;
                        // When several notes placeholders have a text frame, the last one wins,
                        // because each match overwrites note.
                        for (int ippShape = 1; ippShape <= ppShapeCount; ippShape++)
                        {
                            if (ppShapes[ippShape].HasTextFrame == MsoTriState.msoTrue)
                            {
                                // Vertical tabs and carriage returns both become newlines, so
                                // "a\rb" reads as "a\nb".
                                note = ppShapes[ippShape].TextFrame.TextRange.Text.Replace("\v", "\n").Replace("\r", "\n");
                            }
                        }

                        string filename = System.IO.Path.Combine(TempDirName, i + ".jpg");
                        Notes.Add(i, note ?? "");

                        // Width and height are the slide size truncated to int, so the image size
                        // follows the deck's page setup.
                        pptpre.Slides[i].Export(filename, "jpg", width, height);
                        string thumbnailBase64 = Convert.ToBase64String(File.ReadAllBytes(filename));
                        ThumbnailBase64s.Add(i, thumbnailBase64);
                    }

                    // The snapshot is taken only after every slide is read, so Changed starts out
                    // false.
                    OriginNotes = new Dictionary<int, string>(this.Notes);
                }
                else
                {
                    // A deck with no slides is rejected as a FormatException.
                    throw new FormatException(POPCORN.Properties.Resources.PowerPointToMovieNoSlide);
                }
            }
            catch
            {
                throw;
            }
            finally
            {
                // Cleanup errors are only logged, so an exception from the try block still reaches
                // the caller unchanged.
                try
                {
                    if (pptpre != null)
                    {
                        Global.Log.Info("CLOSING pptpre");
                        pptpre.Close();
                        Global.Log.Info("CLOSING pptpre END");
                        Global.Log.Info("ReleaseComObject pptpre");
                        System.Runtime.InteropServices.Marshal.ReleaseComObject(pptpre);
                        Global.Log.Info("ReleaseComObject pptpre END");
                    }
                    if (ownppt)
                    {
                        Global.Log.Info("QUITING ppt");
                        app.Quit();
                        Global.Log.Info("QUITING ppt END");
                        Global.Log.Info("ReleaseComObject ppt");
                        System.Runtime.InteropServices.Marshal.ReleaseComObject(app);
                        Global.Log.Info("ReleaseComObject ppt END");
                    }
                }
                catch (Exception e)
                {
                    Global.Log.Warn(e.Message);
                }
            }
        }

        /// <summary>
        /// Discards every edit made to Notes since the last load or save by copying the snapshot
        /// back.
        /// </summary>
        public void RollbackNotes()
        {
            Notes = new Dictionary<int, string>(OriginNotes);
        }

        /// <summary>
        /// Writes Notes into pptFilePath, or into the current file when it is null. The work
        /// happens on a temporary .pptx in TempDirName, which is then copied over the target.
        /// </summary>
        public void SaveAllNotes(string pptFilePath = null)
        {
            
            if (pptFilePath == null) { pptFilePath = this.PowerPointFileName; }

            bool ownppt = false;
            Application app = null;
            Presentation pptpre = null;

            try
            {
                // When a different target is given, MyFile.Copy gets the current file and the
                // target before the target is opened.
                if (this.PowerPointFileName != pptFilePath) MyFile.Copy(this.PowerPointFileName, pptFilePath, true);

                try
                {
                    Global.Log.Info("TRY POWERPOINT BOOTING");
                    app = (Application)Microsoft.VisualBasic.Interaction.GetObject(null, "PowerPoint.Application");
                    if (app == null)
                    {
                        app = new ApplicationClass();
                        if (System.Diagnostics.Process.GetProcessesByName("POWERPNT").Length == 0)
                        {
                            ownppt = true;
                        }
                    }
                }
                catch (Exception)
                {
                    Global.Log.Info("ALREADY POWERPOINT EXISTED");
                    app = new ApplicationClass();
                    ownppt = true;
                }

                // open model of pptx
                Presentations pres = app.Presentations;
                try
                {
                    // The target is opened read-only and untitled, so it is only a source for the
                    // SaveAs below.
                    pptpre = pres.Open(pptFilePath, Microsoft.Office.Core.MsoTriState.msoTrue, Microsoft.Office.Core.MsoTriState.msoTrue, Microsoft.Office.Core.MsoTriState.msoFalse);
                }
                catch
                {
                    throw new Exception(POPCORN.Properties.Resources.PptCantOpenError);
                }

                // create temp
                pptpre.Password = "";
                // Only the unique name from GetTempFileName is kept; the copy is placed in
                // TempDirName with a .pptx extension.
                string tempPptFilePath = System.IO.Path.Combine(TempDirName, System.IO.Path.GetFileNameWithoutExtension(System.IO.Path.GetTempFileName()) + ".pptx");
                pptpre.SaveAs(tempPptFilePath, PpSaveAsFileType.ppSaveAsDefault, Microsoft.Office.Core.MsoTriState.msoFalse);
                pptpre.Close();
                // The temporary copy is reopened read-write so the notes can be edited and saved
                // in it.
                pptpre = pres.Open(tempPptFilePath, Microsoft.Office.Core.MsoTriState.msoFalse, Microsoft.Office.Core.MsoTriState.msoFalse, Microsoft.Office.Core.MsoTriState.msoFalse);
                pptpre.Password = "";
                int pageCount = pptpre.Slides.Count;
                for (int i = 1; i <= pageCount; i++)
                {
                    Microsoft.Office.Interop.PowerPoint.Placeholders ppShapes = pptpre.Slides[i].NotesPage.Shapes.Placeholders;
                    int ppShapeCount = ppShapes.Count;
                    // Stays 0 when no placeholder has a text frame; otherwise it holds the last
                    // one, matching the placeholder the constructor read from.
                    int ppShapeTextIndex = 0;

                    for (int ippShape = 1; ippShape <= ppShapeCount; ippShape++)
                    {
                        if (ppShapes[ippShape].HasTextFrame == MsoTriState.msoTrue)
                        {
                            ppShapeTextIndex = ippShape;
                        }
                    }

                    if (ppShapeTextIndex != 0)
                    {
                        // Notes[i] throws KeyNotFoundException if the deck now has more slides
                        // than Notes has entries.
                        pptpre.Slides[i].NotesPage.Shapes.Placeholders[ppShapeTextIndex].TextFrame.TextRange.Text = Notes[i];
                    }
                    else
                    {
                        pptpre.Slides[i].NotesPage.Shapes.AddPlaceholder(PpPlaceholderType.ppPlaceholderBody);
                        // Addresses the new body placeholder as index ppShapeCount+1, the position
                        // just past the placeholders counted before it was added.
                        pptpre.Slides[i].NotesPage.Shapes.Placeholders[ppShapeCount+1].TextFrame.TextRange.Text = Notes[i];
                    }
                }

                pptpre.Save();

                // The target is overwritten only after the temporary deck saved without error.
                MyFile.Copy(tempPptFilePath, pptFilePath, true);
                this.PowerPointFileName = pptFilePath;
                // From here on the saved file is the current one and Changed is false.
                OriginNotes = new Dictionary<int, string>(this.Notes);
            }
            catch
            {
                throw;
            }
            finally
            {
                try
                {
                    if (pptpre != null)
                    {
                        Global.Log.Info("CLOSING pptpre");
                        pptpre.Close();
                        Global.Log.Info("CLOSING pptpre END");
                        Global.Log.Info("ReleaseComObject pptpre");
                        System.Runtime.InteropServices.Marshal.ReleaseComObject(pptpre);
                        Global.Log.Info("ReleaseComObject pptpre END");
                    }
                    if (ownppt)
                    {
                        Global.Log.Info("QUITING ppt");
                        app.Quit();
                        Global.Log.Info("QUITING ppt END");
                        Global.Log.Info("ReleaseComObject ppt");
                        System.Runtime.InteropServices.Marshal.ReleaseComObject(app);
                        Global.Log.Info("ReleaseComObject ppt END");
                    }
                    
                }
                catch (Exception esc)
                {
                    Global.Log.Warn(esc.Message);
                }
            }

        }

        /// <summary>
        /// Writes each entry as a string custom document property named with the prefix, replacing
        /// any existing property of that name. The in-memory CustomParams is not updated here.
        /// </summary>
        public void SaveCustomParams(Dictionary<string, string> customParams)
        {
            Dictionary<string, string> newCustomParams = new Dictionary<string, string>();
            foreach (var item in customParams)
            {
                newCustomParams.Add(settingKeyPrefix + item.Key, item.Value);
            }

            string filename = this.PowerPointFileName;
            bool ownppt = false;
            Application app = null;
            Presentation pptpre = null;
            try
            {
                try
                {
                    Global.Log.Info("TRY POWERPOINT BOOTING");
                    app = (Application)Microsoft.VisualBasic.Interaction.GetObject(null, "PowerPoint.Application");
                    if (app == null)
                    {
                        app = new ApplicationClass();
                        if (System.Diagnostics.Process.GetProcessesByName("POWERPNT").Length == 0)
                        {
                            ownppt = true;
                        }
                    }
                }
                catch (Exception)
                {
                    Global.Log.Info("ALREADY POWERPOINT EXISTED");
                    app = new ApplicationClass();
                    ownppt = true;
                }
                Presentations pres = app.Presentations;
                try
                {
                    pptpre = pres.Open(filename, MsoTriState.msoFalse, MsoTriState.msoFalse, MsoTriState.msoFalse);
                }
                catch
                {
                    throw new Exception(POPCORN.Properties.Resources.PptCantOpenError);
                }
                // Adds a line to slide 1 and deletes it at once, leaving the shapes as they were;
                // this throws if the deck has no slides.
                pptpre.Slides[1].Shapes.AddLine(0, 0, 1, 1).Delete();

                var customProperties = pptpre.CustomDocumentProperties;
                foreach (var item in newCustomParams)
                {
                    // Removes any existing property with this name first; a failure, for example
                    // when none exists, is ignored so Add below can proceed.
                    try { customProperties[item.Key].Delete(); } catch { }
                    customProperties.Add(item.Key, false, MsoDocProperties.msoPropertyTypeString, item.Value);
                }
                pptpre.Save();
            }
            catch
            {
                throw;
            }
            finally
            {
                try
                {
                    if (pptpre != null)
                    {
                        Global.Log.Info("CLOSING pptpre");
                        pptpre.Close();
                        Global.Log.Info("CLOSING pptpre END");
                        Global.Log.Info("ReleaseComObject pptpre");
                        System.Runtime.InteropServices.Marshal.ReleaseComObject(pptpre);
                        Global.Log.Info("ReleaseComObject pptpre END");
                    }
                    if (ownppt)
                    {
                        Global.Log.Info("QUITING ppt");
                        app.Quit();
                        Global.Log.Info("QUITING ppt END");
                        Global.Log.Info("ReleaseComObject ppt");
                        System.Runtime.InteropServices.Marshal.ReleaseComObject(app);
                        Global.Log.Info("ReleaseComObject ppt END");
                    }
                }
                catch (Exception e)
                {
                    Global.Log.Warn(e.Message);
                }
            }
        }

        /// <summary>
        /// Adds every prefixed property of pptpre to CustomParams with the prefix removed, so
        /// "POPCORNSpeed" becomes the key "Speed". Properties without the prefix are skipped.
        /// </summary>
        public void LoadCustomParams(Presentation pptpre)
        {
            var customProperties = pptpre.CustomDocumentProperties;
            foreach (var item in customProperties)
            {
                try
                {
                    if (item.Name is string && ((string)item.Name).StartsWith(settingKeyPrefix))
                    {
                        // A key already present in CustomParams or a value that is not a string
                        // throws here; the catch logs it and moves on to the next property.
                        CustomParams.Add(((string)item.Name).Replace(settingKeyPrefix, ""), (string)item.Value);
                    }
                    else continue;
                }
                catch (Exception e)
                {
                    Global.Log.Warn("Failed to load custom property: " + item.Name + " - " + e.Message);
                }
            }
        }
    }
}
