/*
 * Converts System.Drawing images into WPF BitmapSource objects by way of a GDI bitmap handle.
 */
using System.Windows.Media.Imaging;
using System.Windows.Interop;
using System;
using System.Windows;
using System.Drawing;
using System.ComponentModel;


namespace ElreVan
{
    public static class BitmapConversion
    {
        public static BitmapSource ToBitmapSource(this System.Drawing.Image source)
        {
            // Overload resolution sends this Bitmap copy to the Bitmap overload below, and the
            // copy is disposed once the conversion returns.
            Bitmap bitmap = new System.Drawing.Bitmap(source);
            BitmapSource result = bitmap.ToBitmapSource();
            bitmap.Dispose();

            return result;
        }

        /// <summary>
        /// Convert Bitmap to BitmapSource. Uses GDI Function DeleteObject to
        /// free resource.
        /// </summary>
        /// <param name="source">Bitmap to convert</param>
        /// <returns>Converted Bitmap</returns>
        public static BitmapSource ToBitmapSource(this System.Drawing.Bitmap source)
        {
            BitmapSource bitmapSource = null;

            // The GDI handle is created here and released in the finally block, whether or not the
            // conversion throws.
            var hBitmap = source.GetHbitmap();

            try
            {
                bitmapSource = Imaging.CreateBitmapSourceFromHBitmap(
                    hBitmap,
                    IntPtr.Zero,
                    Int32Rect.Empty,
                    BitmapSizeOptions.FromEmptyOptions());
            }
            catch (Win32Exception)
            {
                // Callers get null instead of an exception for a Win32 failure; other exceptions
                // still propagate after the handle is freed.
                bitmapSource = null;
            }
            finally
            {
                // Free the Gdi resource
                NativeMethods.DeleteObject(hBitmap);
            }

            return bitmapSource;
        }
    }
}
