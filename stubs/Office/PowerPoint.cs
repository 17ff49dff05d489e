// Plain stand-in for Microsoft.Office.Interop.PowerPoint: PowerPoint is a host program, so this
// works on the .pptx file itself.
namespace Microsoft.Office.Interop.PowerPoint
{
}
