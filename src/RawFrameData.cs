/*
 * Wraps one frame's decoded pixel data with its grayscale render options. It renders the frame to
 * WPF bitmaps or copies it into an integer buffer. Rescale slope and intercept start as 1 and 0
 * and are copied from the render options when those exist; after that they are independent values
 * a provider may adjust. Bitmap rendering builds a lookup table, either from a window center and
 * width or from a color palette, and passes it with the pixel data to an ImageGraphic.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using DM;

namespace BL {
    public class RawFrameData : IRawFrameData {
        double mRescaleIntercept = 0.0;
        double mRescaleSlope = 1.0;
        /// <summary>
        /// _red_palette_color_lookup_table_data is only stored, and is later handed to
        /// RawFrameDataCommon.CreatePipeline together with the DICOM pixel data.
        /// </summary>
        public RawFrameData(Dicom.Imaging.Render.IPixelData _pixel_data, Dicom.Imaging.GrayscaleRenderOptions _render_option, Dicom.Imaging.DicomPixelData _dicom_pixel_data, Boolean _red_palette_color_lookup_table_data) {
            PixelData = _pixel_data;
            RenderOptions = _render_option;
            DicomPixelData = _dicom_pixel_data;
            RedPaletteColorLookupTableData = _red_palette_color_lookup_table_data;

            if (RenderOptions != null)
                RescaleSlope = RenderOptions.RescaleSlope;
            if (RenderOptions != null)
                RescaleIntercept = RenderOptions.RescaleIntercept;
        }

        /// <summary>
        /// Returns 0 when no pixel data was supplied; Height follows the same rule.
        /// </summary>
        public int Width {
            get {
                if (PixelData == null)
                    return 0;

                return PixelData.Width;
            }
        }

        public int Height {
            get {
                if (PixelData == null)
                    return 0;

                return PixelData.Height;
            }
        }

        /// <summary>
        /// Changing this value leaves RenderOptions untouched, and the bitmap paths take their
        /// settings from RenderOptions.
        /// </summary>
        public double RescaleSlope {
            get {
                return mRescaleSlope;
            }

            set {
                if (value != mRescaleSlope) {
                    mRescaleSlope = value;
                }
            }
        }

        public double RescaleIntercept {
            get {
                return mRescaleIntercept;
            }

            set {
                if (value != mRescaleIntercept) {
                    mRescaleIntercept = value;
                }
            }
        }

        public bool GetBitmapData(double _window_center, double _window_width, out BitmapSource _bitmap, out ErrorCode _error) {
            _error = ErrorCode.NoError;

            // The window values are written into RenderOptions itself, so they persist for later
            // calls on this object.
            RenderOptions.WindowCenter = _window_center;
            RenderOptions.WindowWidth = _window_width;

            Dicom.Imaging.LUT.ILUT lut = RawFrameDataCommon.CreatePipeline(RenderOptions, DicomPixelData, RedPaletteColorLookupTableData).LUT;

            _bitmap = RenderBitmap(lut, out _error);
            // Returns true even when rendering produced no bitmap; the caller must check _error
            // for NotEnoughMemory.
            return true;
        }


        public bool GetBitmapData(IColorPallete _pallete, out BitmapSource _bitmap) {
            ErrorCode error = ErrorCode.NoError;
            // Builds the lookup table through ColorTools from RenderOptions and the palette's
            // color table, not through the windowing pipeline.
            var lut = ColorTools.CreateFromDataset(RenderOptions, ColorTools.GetLUT(_pallete.ColorPallete));

            _bitmap = RenderBitmap(lut, out error);

            return true;
        }

        public double GetPixel(int _x, int _y) {
            return PixelData.GetPixel(_x, _y);
        }

        public bool GetRawData(int _width, int _height, Int32[] _data) {
            if (PixelData == null)
                return false;

            double magnification_factor = 1.0;

            // Width alone sets the scale, and the same factor is applied to both axes: 512x512
            // pixels requested as 256x256 gives 0.5, and a matching size keeps 1.0.
            if (_width != PixelData.Width || _height != PixelData.Height) {
                // resize pixel data
                magnification_factor = (double)_width / (double)PixelData.Width;
            }

            // Renders with no lookup table into the caller's buffer, which is filled in place.
            PixelData.Rescale(magnification_factor).Render(null,_data);

            return true;
        }

        private Dicom.Imaging.Render.IPixelData PixelData { get; set; }
        private Dicom.Imaging.GrayscaleRenderOptions RenderOptions { get; set; }
        private Dicom.Imaging.DicomPixelData DicomPixelData { get; set; }
        private Boolean RedPaletteColorLookupTableData { get; set; }

        /// <summary>
        /// A null result from the conversion is reported as NotEnoughMemory, and the null bitmap is
        /// still returned.
        /// </summary>
        private BitmapSource RenderBitmap(Dicom.Imaging.LUT.ILUT lut, out ErrorCode _error) {
            _error = ErrorCode.NoError;

            var image_graphic = new Dicom.Imaging.Render.ImageGraphic(PixelData);
            var bitmap_image = image_graphic.RenderImage(lut).As<BitmapSource>();

            if (bitmap_image == null) {
                _error = ErrorCode.NotEnoughMemory;
            }

            return bitmap_image;
        }
    }
}
