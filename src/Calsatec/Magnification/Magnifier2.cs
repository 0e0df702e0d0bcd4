/*
 * Hosts a Windows Magnification API control as a child of a WPF window and keeps it showing an
 * enlarged view of the screen around the mouse cursor. The constructor initializes the API and,
 * only if that succeeds, creates the control over the window's client area with the current factor
 * and starts a 10 ms timer. Each tick builds a source rectangle centered on the cursor and clamped
 * to the screen, then passes it to the control. SizeChanged refits the control and refreshes the
 * stored client rectangle that the tick reads. Closing stops the timer, and Dispose or the
 * finalizer also unhooks the window events, destroys the control and uninitializes the API.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;

namespace Calsatec.Magnification
{
    public class Magnifier2 : IDisposable
    {
        private const int WS_EX_CLIENTEDGE = 0x00000200;
        private const int WS_CHILD = 0x40000000;
        private const int WS_VISIBLE = 0x10000000;
        private const int MS_SHOWMAGNIFIEDCURSOR = 0x0001;
        private const string WC_MAGNIFIER = "Magnifier";
        private const int SWP_NOSIZE = 0x0001;
        private const int SWP_NOMOVE = 0x0002;
        private const int SWP_NOACTIVATE = 0x0010;

        private System.Windows.Window form;
        IntPtr _Handle = IntPtr.Zero;
        /// <summary>
        /// Zero means no magnifier control exists, and the resize and update paths return early on
        /// zero.
        /// </summary>
        IntPtr hwndMag;
        float magnification = 2.0f;
        bool initialized;
        /// <summary>
        /// The window's client rectangle, shared by setup, resize and update; the update divides
        /// its size by the factor to size the source area.
        /// </summary>
        RECT magWindowRect;
        System.Windows.Forms.Timer timer;

        public Magnifier2(System.Windows.Window form)
        {
            if (form == null) throw new ArgumentNullException("form");

            this.form = form;
            this.form.SizeChanged += new System.Windows.SizeChangedEventHandler(Form_SizeChanged);
            this.form.Closing += new CancelEventHandler(Form_Closing);
            timer = new Timer();
            timer.Tick += new EventHandler(timer_Tick);
            // When this fails, no control is created and the timer is never enabled.
            initialized = NativeMethods.MagInitialize();
            if (initialized)
            {
                SetupMagnifier();
                // A WinForms timer raises Tick from the UI thread's message loop, so the updates
                // run on the same thread as the window.
                timer.Interval = 10;
                timer.Enabled = true;
            }
        }

        void Form_Closing(object sender, CancelEventArgs e)
        {
            timer.Enabled = false;
        }

        void timer_Tick(object sender, EventArgs e)
        {
            UpdateMaginifier();
        }

        void Form_SizeChanged(object sender, System.Windows.SizeChangedEventArgs e)
        {
            ResizeMagnifier();
        }

        ~Magnifier2()
        {
            Dispose(false);
        }

        private IntPtr Handle
        {
            get
            {
                // A window without a native handle yet yields zero, which is not cached, so the
                // getter retries on each call; the constructor already uses it, so the window
                // should have its handle before construction.
                if (_Handle == IntPtr.Zero)
                {
                    _Handle = new System.Windows.Interop.WindowInteropHelper(form).Handle;
                    
                }

                return _Handle;
            }
        }

        protected virtual void ResizeMagnifier()
        {
            if (initialized && hwndMag != IntPtr.Zero)
            {
                // Resize the control to fill the window.
                NativeMethods.GetClientRect(Handle, ref magWindowRect);
                // GetClientRect reports left and top as zero, so right and bottom serve as the
                // width and height here.
                NativeMethods.SetWindowPos(hwndMag, IntPtr.Zero, magWindowRect.left, magWindowRect.top, magWindowRect.right, magWindowRect.bottom, 0);
            }
        }

        public virtual void UpdateMaginifier()
        {
            if (!initialized || hwndMag == IntPtr.Zero) return;

            // Get the cursor position.
            POINT ptMouse = new POINT();
            RECT sourceRect = new RECT();
            NativeMethods.GetCursorPos(ref ptMouse);

            // Determine source rectangle.
            int width = (int)((magWindowRect.right - magWindowRect.left) / magnification);
            int height = (int)((magWindowRect.bottom - magWindowRect.top) / magnification);

            // With the cursor at (100, 50), left is -100 and top is -100; the checks below clamp
            // both to 0.
            sourceRect.left = ptMouse.x - width / 2;
            sourceRect.top = ptMouse.y - height / 2;
            // Don't scroll outside desktop area.
            if (sourceRect.left < 0)
                sourceRect.left = 0;
            // Index 0 gives the screen width and index 1 the screen height, so the right and
            // bottom edges never pass the screen edge.
            if (sourceRect.left > NativeMethods.GetSystemMetrics(0) - width)
                sourceRect.left = NativeMethods.GetSystemMetrics(0) - width;
            sourceRect.right = sourceRect.left + width;
            if (sourceRect.top < 0)
                sourceRect.top = 0;
            if (sourceRect.top > NativeMethods.GetSystemMetrics(1) - height)
                sourceRect.top = NativeMethods.GetSystemMetrics(1) - height;
            sourceRect.bottom = sourceRect.top + height;

            if (form == null)
            {
                timer.Enabled = false;
                return;
            }

            // Set the source rectangle for the magnifier control.
            NativeMethods.MagSetWindowSource(hwndMag, sourceRect);

            // Clears the current WinForms cursor.
            Cursor.Current = null;

            // Reclaim topmost status, to prevent unmagnified menus from remaining in view.
            NativeMethods.SetWindowPos(Handle, NativeMethods.HWND_TOPMOST, 0, 0, 0, 0, SWP_NOACTIVATE | SWP_NOMOVE | SWP_NOSIZE);

            // Force redraw.
            NativeMethods.InvalidateRect(hwndMag, IntPtr.Zero, true);
        }

        /// <summary>
        /// Changing the value applies a new transform at once; the next tick also uses it to shrink
        /// or grow the source area around the cursor.
        /// </summary>
        public float Magnification
        {
            get { return magnification; }
            set
            {
                // Setting the same value again skips the native call.
                if (magnification != value)
                {
                    magnification = value;
                    Transformation matrix = new Transformation(magnification);

                    // Set the magnification transformation.
                    NativeMethods.MagSetWindowTransform(hwndMag, ref matrix);
                }
            }
        }



        protected void SetupMagnifier()
        {
            if (!initialized)
                return;

            // Create a magnifier control that fills the client area.
            IntPtr hInst = NativeMethods.GetModuleHandle(null);
            NativeMethods.GetClientRect(Handle, ref magWindowRect);
            // The control is created as a visible child of the window and sized to the client
            // area, using the same right and bottom as width and height as in the resize path.
            hwndMag = NativeMethods.CreateWindow(WS_EX_CLIENTEDGE, WC_MAGNIFIER, "MagnifierWindow", WS_CHILD | MS_SHOWMAGNIFIEDCURSOR | WS_VISIBLE,
                magWindowRect.left, magWindowRect.top, magWindowRect.right, magWindowRect.bottom, Handle, IntPtr.Zero, hInst, IntPtr.Zero);
            // On failure hwndMag stays zero, so every later update and resize does nothing.
            if (hwndMag == IntPtr.Zero)
                return;

            // Set the magnification factor.
            Transformation matrix = new Transformation(magnification);
            NativeMethods.MagSetWindowTransform(hwndMag, ref matrix);
        }

        protected void RemoveMagnifier()
        {
            // The control is destroyed before the API is uninitialized. MagUninitialize is called
            // only if MagInitialize succeeded, so the two calls stay paired.
            if (hwndMag != IntPtr.Zero)
            {
                NativeMethods.DestroyWindow(hwndMag);
                hwndMag = IntPtr.Zero;
            }
            if (initialized)
                NativeMethods.MagUninitialize();
        }

        protected virtual void Dispose(bool disposing)
        {
            // The timer is stopped before uninitializing so that no tick calls the magnifier API
            // afterwards. From the finalizer the timer is not disposed, because it is a managed
            // object. A second call finds the timer gone and does nothing.
            if (timer == null)
                return;
            timer.Enabled = false;
            if (disposing)
            {
                timer.Dispose();
            }
            timer = null;

            // Fresh delegates unhook the handlers because delegates on the same target and method
            // compare equal.
            form.SizeChanged -= new System.Windows.SizeChangedEventHandler(Form_SizeChanged);
            form.Closing -= new CancelEventHandler(Form_Closing);
            RemoveMagnifier();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
