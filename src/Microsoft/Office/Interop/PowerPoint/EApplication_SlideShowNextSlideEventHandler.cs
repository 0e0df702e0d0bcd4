/*
 * Delegate type for a COM event handler that receives the slide show window whose slide advanced.
 */
namespace Microsoft.Office.Interop.PowerPoint
{
    using System.Runtime.InteropServices;

    /// <summary>
    /// TypeIdentifier lets the runtime treat this embedded type as equivalent to others with the
    /// same scope and name.
    /// </summary>
    [TypeIdentifier("91493440-5a91-11cf-8700-00aa0060263b", "Microsoft.Office.Interop.PowerPoint.EApplication_SlideShowNextSlideEventHandler")]
    public delegate void EApplication_SlideShowNextSlideEventHandler([In, MarshalAs(UnmanagedType.Interface)] SlideShowWindow Wn);
}
