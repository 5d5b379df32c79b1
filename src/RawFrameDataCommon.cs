/*
 * Turns one frame of a DICOM image into RawFrameData and chooses the fo-dicom render pipeline for
 * it. CreateRawFrameData reads grayscale render options from the dataset and loads the frame's
 * pixels, first decoding a compressed frame into a single uncompressed frame. CreatePipeline then
 * picks grayscale, RGB or palette rendering from the photometric interpretation, after correcting
 * a few inconsistent cases.
 */
using System.Collections.Immutable;
using System.Linq;
using DM;

namespace BL
{
	public class RawFrameDataCommon
	{
		public RawFrameDataCommon()
		{

		}

		/// <summary>
		/// The number of loaded frames must correspond to the number of frames in DICOM object 
		/// and is set when Dicom object is loaded.
		/// </summary>
		public IRawFrameData CreateRawFrameData(Dicom.Imaging.DicomImage _dicom_image, int _frame, out ErrorCode _error)
		{
			// Errors are reported through _error with a null result rather than by exception; a
			// negative frame index reaches the same null path through LoadPixelData.
			_error = ErrorCode.EOK;
			if (_dicom_image == null)
			{
				_error = ErrorCode.ENullArgument;
				return null;
			}
			Dicom.Imaging.GrayscaleRenderOptions dicom_render_option = Dicom.Imaging.GrayscaleRenderOptions.FromDataset(_dicom_image.Dataset);
			Dicom.Imaging.DicomPixelData dicom_pixel_data = _dicom_image.PixelData;
			Dicom.Imaging.Render.IPixelData render_pixel_data = LoadPixelData(dicom_pixel_data, _frame);

			if (dicom_render_option == null || render_pixel_data == null)
			{
				_error = ErrorCode.ECollectionResizeWithSelectedValueFailed;
				return null;
			}

			// The last argument records whether the dataset carries red palette lookup table data,
			// the same kind of flag CreatePipeline takes for images without a photometric
			// interpretation.
			return new RawFrameData(
				render_pixel_data,
				dicom_render_option,
				dicom_pixel_data,
				dicom_pixel_data.Dataset.Contains(Dicom.DicomTag.RedPaletteColorLookupTableData)
			);
		}

		public static Dicom.Imaging.Render.IPipeline CreatePipeline(Dicom.Imaging.GrayscaleRenderOptions _render_option, Dicom.Imaging.DicomPixelData _dicom_pixel_data, bool _red_palette_color_lookup_table_data)
		{
			Dicom.Imaging.Render.IPipeline result = null;
			// The corrections below change only this local copy; the pixel data object itself
			// keeps its declared interpretation.
			Dicom.Imaging.PhotometricInterpretation photometricInterpretation = _dicom_pixel_data.PhotometricInterpretation;

			ushort samplesPerPixel = _dicom_pixel_data.SamplesPerPixel;
			// Three-sample frames in JPEG baseline or extended syntax are treated as RGB whatever
			// they declare. This matches LoadPixelData, which asks the JPEG codec to convert their
			// colour space to RGB.
			if ((_dicom_pixel_data.Dataset.InternalTransferSyntax == Dicom.DicomTransferSyntax.JPEGProcess1 ||
				_dicom_pixel_data.Dataset.InternalTransferSyntax == Dicom.DicomTransferSyntax.JPEGProcess2_4))
			{
				// workaround for incorrect photometric interpretation given in some caneras
				if (samplesPerPixel == 3)
					photometricInterpretation = Dicom.Imaging.PhotometricInterpretation.Rgb;
			}
			if (photometricInterpretation == Dicom.Imaging.PhotometricInterpretation.YbrIct || photometricInterpretation == Dicom.Imaging.PhotometricInterpretation.YbrRct)
			{
				// color ycbcr needs to be transformed into RGB
				photometricInterpretation = Dicom.Imaging.PhotometricInterpretation.Rgb;
			}
			// With no photometric interpretation, zero or one samples per pixel means palette
			// colour if red LUT data exists and Monochrome2 otherwise; more samples are assumed
			// RGB.
			if (photometricInterpretation == null)
			{
				// workaround for incorrectly formated palette color image
				if (samplesPerPixel == 0 || samplesPerPixel == 1)
				{
					if (_red_palette_color_lookup_table_data)
						photometricInterpretation = Dicom.Imaging.PhotometricInterpretation.PaletteColor;
					else
						photometricInterpretation = Dicom.Imaging.PhotometricInterpretation.Monochrome2;
				}
				else
					photometricInterpretation = Dicom.Imaging.PhotometricInterpretation.Rgb;
			}
			// Only the grayscale pipeline uses the render options; the palette pipeline is built
			// from the pixel data, and any other interpretation throws DicomImagingException.
			if (photometricInterpretation == Dicom.Imaging.PhotometricInterpretation.Monochrome1 ||
				 photometricInterpretation == Dicom.Imaging.PhotometricInterpretation.Monochrome2)
			{
				result = new Dicom.Imaging.Render.GenericGrayscalePipeline(_render_option);
			}
			else if (photometricInterpretation == Dicom.Imaging.PhotometricInterpretation.Rgb ||
				photometricInterpretation == Dicom.Imaging.PhotometricInterpretation.YbrFull ||
				photometricInterpretation == Dicom.Imaging.PhotometricInterpretation.YbrFull422 ||
				photometricInterpretation == Dicom.Imaging.PhotometricInterpretation.YbrPartial422)
			{
				result = new Dicom.Imaging.Render.RgbColorPipeline();
			}
			else if (photometricInterpretation == Dicom.Imaging.PhotometricInterpretation.PaletteColor)
			{
				result = new Dicom.Imaging.Render.PaletteColorPipeline(_dicom_pixel_data);
			}
			else
			{
				throw new Dicom.Imaging.DicomImagingException("Unsupported pipeline photometric interpretation: {0}", photometricInterpretation.Value);
			}

			return result;
		}

		private Dicom.Imaging.Render.IPixelData LoadPixelData(Dicom.Imaging.DicomPixelData _dicom_pixel_data, int _frame)
		{
			// A negative frame returns null without touching the dataset.
			if (_frame < 0) return null;

			Dicom.Imaging.Render.IPixelData pixelData = null;
			Dicom.DicomDataset d = _dicom_pixel_data.Dataset;
			// Encapsulated (compressed) frames are decoded one at a time into Explicit VR Little
			// Endian; JPEG baseline and extended frames get codec parameters asking for RGB
			// output.
			if (d.InternalTransferSyntax.IsEncapsulated)
			{
				Dicom.Imaging.Codec.DicomCodecParams parameters = null;
				if (d.InternalTransferSyntax == Dicom.DicomTransferSyntax.JPEGProcess1 || d.InternalTransferSyntax == Dicom.DicomTransferSyntax.JPEGProcess2_4)
				{
					// workaround to ignore YBR color space
					parameters = new Dicom.Imaging.Codec.DicomJpegParams { ConvertColorspaceToRGB = true };
				}

				Dicom.IO.Buffer.IByteBuffer buffer = new Dicom.Imaging.Codec.DicomTranscoder(d.InternalTransferSyntax, Dicom.DicomTransferSyntax.ExplicitVRLittleEndian, parameters, parameters).DecodeFrame(d, _frame);
				// The dataset is cloned with the uncompressed syntax and new pixel data holding
				// only the decoded frame, so the frame is read back at index 0 rather than at
				// _frame.
				Dicom.Imaging.DicomPixelData pixelClone = Dicom.Imaging.DicomPixelData.Create(Dicom.Imaging.Codec.DicomCodecExtensions.Clone(d, Dicom.DicomTransferSyntax.ExplicitVRLittleEndian, null), true);
				pixelClone.AddFrame(buffer);

				// The clone's photometric interpretation gets the same corrections as in
				// CreatePipeline, since the decoded samples of these frames are already RGB.
				if (d.InternalTransferSyntax == Dicom.DicomTransferSyntax.JPEGProcess1 || d.InternalTransferSyntax == Dicom.DicomTransferSyntax.JPEGProcess2_4)
				{
					// workaround for incorrect photometric interpretation given in some caneras

					if (pixelClone.SamplesPerPixel == 3)
						pixelClone.PhotometricInterpretation = Dicom.Imaging.PhotometricInterpretation.Rgb;
				}
				if (pixelClone.PhotometricInterpretation == Dicom.Imaging.PhotometricInterpretation.YbrIct || pixelClone.PhotometricInterpretation == Dicom.Imaging.PhotometricInterpretation.YbrRct)
				{
					// color ycbcr needs to be transformed into RGB
					pixelClone.PhotometricInterpretation = Dicom.Imaging.PhotometricInterpretation.Rgb;
				}

				pixelData = Dicom.Imaging.Render.PixelDataFactory.Create(pixelClone, 0);
			}
			else
			{
				// Uncompressed data is read in place at the requested frame index.
				pixelData = Dicom.Imaging.Render.PixelDataFactory.Create(_dicom_pixel_data, _frame);
			}
			return pixelData;
		}
	}
}
