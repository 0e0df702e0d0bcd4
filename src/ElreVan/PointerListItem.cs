/*
 * Holds one pointer image for a list: the loaded bitmap, the file it came from, and a WPF
 * BitmapImage in Content made from that bitmap for the chosen spot size. Setting Source_image or
 * PointerSize rebuilds Content, full size for BIG, factor 0.8 for MIDDLE and 0.5 for SMALL. The
 * parameterless constructor makes the placeholder entry with the bundled add-pointer picture and
 * NewItem true; ResetPointer later turns it into a real entry.
 */
using System;
using System.Windows.Media.Imaging;

namespace ElreVan
{
    public class PointerListItem
    {
        private string filename_;
        private SPOT_SIZE pointer_size;
        private bool new_item_;
        public string Name;

        /// <summary>
        /// Each assignment builds a fresh BitmapImage for the current size; a size other than BIG,
        /// MIDDLE or SMALL leaves Content unchanged.
        /// </summary>
        private System.Drawing.Bitmap source_image_;
        public System.Drawing.Bitmap Source_image
        {
            get
            {
                return source_image_;
            }
            set
            {
                source_image_ = value;
                switch (pointer_size)
                {
                    case SPOT_SIZE.BIG:
                        Content = GraphicUtility.ToBitmapImage(source_image_);
                        break;
                    case SPOT_SIZE.MIDDLE:
                        Content = GraphicUtility.ToBitmapImage(GraphicUtility.ScaleImageContent(source_image_, 0.8));
                        break;
                    case SPOT_SIZE.SMALL:
                        Content = GraphicUtility.ToBitmapImage(GraphicUtility.ScaleImageContent(source_image_, 0.5));
                        break;
                }
            }
        }

        public BitmapImage Content { get; set; }

        public bool ReadOnly { get; set; }

        public PointerListItem()
        {
            this.new_item_ = true;
            ReadOnly = true;

            this.filename_ = "";
            // pointer_size is set before Source_image so the placeholder picture is built at the
            // 0.8 factor.
            this.pointer_size = SPOT_SIZE.MIDDLE;
            Source_image = new System.Drawing.Bitmap(System.Windows.Application.GetResourceStream(new Uri(@"./Resources/add_pointer.png", UriKind.RelativeOrAbsolute)).Stream);
        }

        public PointerListItem(string file_name)
        {
            this.filename_ = file_name;
            Source_image = GraphicUtility.LoadBitmap(this.filename_);

            this.pointer_size = SPOT_SIZE.MIDDLE;
            this.Name = file_name;
            ReadOnly = true;
        }

        /// <summary>
        /// Keeps the current PointerSize, so the new file's bitmap is scaled like the old one, and
        /// marks the entry as no longer new.
        /// </summary>
        public void ResetPointer(string file_name)
        {
            this.NewItem = false;
            this.filename_ = file_name;
            Source_image = GraphicUtility.LoadBitmap(this.filename_);

            this.Name = file_name;
        }

        /// <summary>
        /// Empty string for the placeholder until ResetPointer gives it a file.
        /// </summary>
        public string GetPointerFile()
        {
            return filename_;
        }

        public bool NewItem
        {
            get
            {
                return new_item_;
            }
            set
            {
                new_item_ = value;
            }
        }

        public SPOT_SIZE PointerSize
        {
            get
            {
                return pointer_size;
            }

            // Rebuilds Content from Source_image on each assignment with the same factors as the
            // Source_image setter.
            set
            {
                pointer_size = value;
                switch (pointer_size)
                {
                    case SPOT_SIZE.BIG:
                        Content = GraphicUtility.ToBitmapImage(this.Source_image);
                        break;
                    case SPOT_SIZE.MIDDLE:
                        Content = GraphicUtility.ToBitmapImage(GraphicUtility.ScaleImageContent(this.Source_image, 0.8));
                        break;
                    case SPOT_SIZE.SMALL:
                        Content = GraphicUtility.ToBitmapImage(GraphicUtility.ScaleImageContent(this.Source_image, 0.5));
                        break;
                }
            }
        }
    }
}
