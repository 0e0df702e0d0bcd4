namespace Microsoft.Office.Interop.PowerPoint
{
    using System.Runtime.InteropServices;

    /// <summary>
    /// Embedded interop type, equivalent by GUID to the PowerPoint slide show window interface.
    /// </summary>
    [ComImport, Guid("91493453-5A91-11CF-8700-00AA0060263B"), TypeIdentifier]
    public interface SlideShowWindow
    {
    }
}
