using System;
using System.Collections.Generic;
using System.Drawing;
using DM;
using Dicom.Imaging;
using Dicom.Imaging.LUT;
using System.Linq;

namespace BL
{
	public static class ColorTools
	{
		public static Color32[] GetLUT(ColorPalette _palette)
		{
			// The table always has 256 entries. Palettes other than gray and rainbow fall back to
			// gray.
			Color32[] lut = new Color32[256];
			List<Color> colors;

			if (_palette == ColorPalette.EGray)
				colors = GetGrayScaleColors(256);
			else if (_palette == ColorPalette.Rainbow)
				colors = GetRainbowColors(256);
			else
				colors = GetGrayScaleColors(256);

			for (int ind = 0; ind <= 255; ind++)
			{
				lut[ind] = new Color32(colors[ind].A, colors[ind].R, colors[ind].G, colors[ind].B);
			}

			return lut;
		}

		/// <summary> Apply rendering information from given DatSet. </summary>
		public static ILUT CreateFromDataset(GrayscaleRenderOptions _rendering_options, Color32[] colorTable)
		{
			CompositeLUT lut = new CompositeLUT();
			// The modality LUT is added only when the rescale is not identity. The order is
			// modality, VOI, output, then optional invert.
			if (_rendering_options.RescaleIntercept != 0 || _rendering_options.RescaleSlope != 1.0)
				lut.Add(new ModalityLUT(_rendering_options));
			lut.Add(VOILUT.Create(_rendering_options));
			var outputLUT = new OutputLUT(_rendering_options);
			lut.Add(outputLUT);
			if (_rendering_options.Invert)
				lut.Add(new InvertLUT(outputLUT.MinimumOutputValue, outputLUT.MaximumOutputValue));

			// Precalculated over the full range of the bit depth, so lookups outside that range
			// are not covered.
			return new PrecalculatedLUT(lut, _rendering_options.BitDepth.MinimumValue, _rendering_options.BitDepth.MaximumValue);
		}

		/// <summary>
		/// Scales the instance's value of type T to value in range (0,color_table_count). Type is given by input parameters. Returns Color32 of scaled position.
		/// </summary>
		public static Color32 GetColor32(Color32[] _color_table, double _min, double _max, double _value, double _scale, double _shift)
		{
			// Rounds to the nearest index and clamps it to 0..255, which assumes a 256-entry
			// table. With min 0, max 1000 and 256 entries, a value of 500 gives 0.255*500 - 0 +
			// 0.5 = 128.
			int scaled = (int)(_scale * _value - _shift + 0.5);

			if (scaled > 255) scaled = 255;
			if (scaled < 0) scaled = 0;

			return _color_table[scaled];
		}

		/// <summary>
		/// Returns Color of value from color table based on the value representation. Min and max MUST be set on each call.
		/// </summary>
		public static Color GetColor(ColorPalette _color_palette, double _min, double _max, double _value)
		{
			Color32[] ct = GetLUT(_color_palette);
			// The table is rebuilt on every call. Min must be below max for the scale and shift to
			// be valid; otherwise white is returned, as for the callers' other errors.
			if (!GetShiftAndScale(ct, _min, _max, out double scale, out double shift))
				return Color.White;

			Color32 color32 = GetColor32(ct, _min, _max, _value, scale, shift);

			return Color.FromArgb(color32.A, color32.R, color32.G, color32.B);
		}

		public static bool GetShiftAndScale(Color32[] _color_table, double _min, double _max, out double _scale, out double _shift)
		{
			_scale = _shift = -1;
			// An empty table or min >= max returns false and leaves scale and shift at -1.
			if (_color_table.Count() < 1 ||
				_min >= _max) return false;

			int rangeOfColors = _color_table.Count() - 1;

			// The top of the range maps to the last index. For min 100 and max 355 with 256
			// entries, scale = 1 and shift = 100.
			_scale = rangeOfColors / (_max - _min);
			_shift = _scale * _min;

			return true;
		}

		public static List<Color> GetGrayScaleColors(int colorCount)
		{
			List<Color> colorArray = new List<Color>(colorCount);
			// The step is 255/colorCount, so the last entry stays below 255. For 256 colours, i =
			// 255 gives 254.
			double colorGradient = 255.0 / colorCount;
			for (int i = 0; i < colorCount; i++)
			{
				byte shadeOfGray = Convert.ToByte((colorGradient * i));
				colorArray.Add(Color.FromArgb(255, shadeOfGray, shadeOfGray, shadeOfGray));
			}
			return colorArray;
		}

		private static List<Color> GetRainbowColors(int colorCount)
		{
			List<Color> colorArray = new List<Color>(colorCount);
			// Hue runs from 240 down toward 0. For 256 colours the step is 0.9375, so the last hue
			// is 0.9375.
			double colorGradient = 240.0 / colorCount;
			for (int i = 0; i < colorCount; i++)
			{
				colorArray.Add(HsvToRgb(240 - (i * colorGradient), 1, 1));
			}
			return colorArray;
		}

		private static Color HsvToRgb(double h, double s, double v)
		{
			// The hue sector is 0..5, and the % 6 keeps a hue of 360 in sector 0.
			int hi = (int)Math.Floor(h / 60.0) % 6;
			double f = (h / 60.0) - Math.Floor(h / 60.0);

			double p = v * (1.0 - s);
			double q = v * (1.0 - (f * s));
			double t = v * (1.0 - ((1.0 - f) * s));

			Color result;
			switch (hi)
			{
				case 0:
					result = GetRgb(v, t, p);
					break;

				case 1:
					result = GetRgb(q, v, p);
					break;

				case 2:
					result = GetRgb(p, v, t);
					break;

				case 3:
					result = GetRgb(p, q, v);
					break;

				case 4:
					result = GetRgb(t, p, v);
					break;

				case 5:
					result = GetRgb(v, p, q);
					break;

				default:
					result = Color.FromArgb(255, 0, 0, 0);
					break;
			}
			return result;
		}

		private static Color GetRgb(double r, double g, double b)
		{
			return Color.FromArgb(255, (byte)(r * 255), (byte)(g * 255), (byte)(b * 255));
		}
	}
}
