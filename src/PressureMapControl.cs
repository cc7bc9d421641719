/*
 * Holds a private copy of one 32 × 32 byte frame plus display settings, and every setter stores
 * its value and invalidates so that a repaint follows. On paint, ComputeLevels turns the bytes
 * into levels from 0 to 1, over 255 or over the frame's own maximum, and in smoothed contour mode
 * fills gaps and then blurs them. The levels are sampled bilinearly into a 32 or 128 pixel square
 * bitmap, coloured by blending palette stops, and stretched into the largest centred square. The
 * byte values are written on top when ShowValues is on and cells are at least 12 pixels.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

namespace PressureSleepCapture;

/// <summary>
/// Draws a 32 × 32 frame, a colour per point. Raw mode keeps the fixed 0–255 scale. Contour mode
/// scales to the frame's own maximum and, with smoothing on, fills small gaps, smooths and draws
/// on a finer grid so that contours look smooth.
/// </summary>
public class PressureMapControl : Control
{
	private const int GridSize = 32;
	private const int FineSteps = 4;
	/// <summary>
	/// Below this share of the scale a point counts as unpressed when gaps are filled.
	/// </summary>
	private const double PressedLevel = 0.05;
	/// <summary>
	/// Stops rise in level from 0 to 1; ToColor blends the first stop at or above a level with the
	/// stop before it.
	/// </summary>
	private static readonly (double Level, Color Color)[] Palette =
	[
		(0.0, Color.FromArgb(24, 28, 38)),
		(0.2, Color.FromArgb(30, 80, 200)),
		(0.45, Color.FromArgb(40, 190, 160)),
		(0.7, Color.FromArgb(240, 210, 60)),
		(1.0, Color.FromArgb(220, 40, 40))
	];
	/// <summary>
	/// Starts all zero, so the first paint is the first palette colour throughout.
	/// </summary>
	private byte[] _data = new byte[GridSize * GridSize];
	private bool _enhanceContour;
	private bool _smoothContour = true;
	private bool _showValues = true;
	private int _smoothingStrength;
	private int _gapFillStrength;

	public PressureMapControl()
	{
		SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
		BackColor = Palette[0].Color;
	}

	public bool EnhanceContour { get => _enhanceContour; set => Change(ref _enhanceContour, value); }

	public bool SmoothContour { get => _smoothContour; set => Change(ref _smoothContour, value); }

	public bool ShowValues { get => _showValues; set => Change(ref _showValues, value); }

	/// <summary>
	/// 0–100; 0 leaves the map as it is.
	/// </summary>
	public int SmoothingStrength { get => _smoothingStrength; set => Change(ref _smoothingStrength, value); }

	/// <summary>
	/// 0–100; 0 fills no gaps.
	/// </summary>
	public int GapFillStrength { get => _gapFillStrength; set => Change(ref _gapFillStrength, value); }

	/// <summary>
	/// The clone keeps later writes to the caller's array from changing the drawn frame.
	/// </summary>
	public void SetData(byte[] data) => Change(ref _data, (byte[])data.Clone());

	/// <summary>
	/// No equality check, so setting the same value still repaints.
	/// </summary>
	private void Change<T>(ref T field, T value)
	{
		field = value;
		Invalidate();
	}

	/// <summary>
	/// The 32 × 32 levels (0 to 1 of the scale, row major) that are drawn.
	/// </summary>
	internal double[] ComputeLevels()
	{
		// The floor of 1 avoids dividing by zero on an empty frame; with a maximum of 80, a point
		// of 40 becomes level 0.5.
		var scale = _enhanceContour ? Math.Max(_data.Max(), (byte)1) : 255.0;
		var levels = _data.Select(value => value / scale).ToArray();
		if (!_enhanceContour || !_smoothContour)
		{
			return levels;
		}
		// Strengths 0–100 become fractions, and gaps are filled before the blur so that it smooths
		// the filled map.
		return Smooth(FillGaps(levels, _gapFillStrength / 100.0), _smoothingStrength / 100.0);
	}

	private static double[] FillGaps(double[] levels, double strength)
	{
		// Tests read the unchanged input, so a point filled in this pass does not count as pressed
		// for its neighbours.
		var result = (double[])levels.Clone();
		for (var index = 0; index < levels.Length; index++)
		{
			if (levels[index] >= PressedLevel)
			{
				continue;
			}
			// Edge points have 5 neighbours and corners 3, so only interior points can reach 6 and
			// be filled.
			var pressed = Neighbours(index).Where(n => levels[n] >= PressedLevel).ToArray();
			// An unpressed point with at least 6 of its 8 neighbours pressed is a small gap.
			if (pressed.Length >= 6)
			{
				// With strength 0.5, level 0.02 and a neighbour mean of 0.6, the point becomes
				// 0.02 + 0.58 × 0.5 = 0.31.
				result[index] += (pressed.Average(n => levels[n]) - levels[index]) * strength;
			}
		}
		return result;
	}

	private static double[] Smooth(double[] levels, double strength)
	{
		// Writes go to a new array, so every point is blurred from unsmoothed neighbours.
		var result = new double[levels.Length];
		for (var index = 0; index < levels.Length; index++)
		{
			// 3 × 3 binomial kernel: the point weighs 4, edge neighbours 2, corner neighbours 1.
			double sum = 4 * levels[index], weight = 4;
			foreach (var n in Neighbours(index))
			{
				// A neighbour in the same row or column weighs 2 and a diagonal one weighs 1. At a
				// corner the weight is only 4 + 2 + 2 + 1 = 9, so the kernel renormalises at
				// borders.
				var w = n / GridSize == index / GridSize || n % GridSize == index % GridSize ? 2 : 1;
				sum += w * levels[n];
				weight += w;
			}
			// The strength blends the original towards the blurred value, and 0 keeps the
			// original.
			result[index] = levels[index] + (sum / weight - levels[index]) * strength;
		}
		return result;
	}

	private static System.Collections.Generic.IEnumerable<int> Neighbours(int index)
	{
		// Yields in row order, clipped to the grid.
		int y = index / GridSize, x = index % GridSize;
		for (var ny = Math.Max(y - 1, 0); ny <= Math.Min(y + 1, GridSize - 1); ny++)
		{
			for (var nx = Math.Max(x - 1, 0); nx <= Math.Min(x + 1, GridSize - 1); nx++)
			{
				if (ny != y || nx != x)
				{
					yield return ny * GridSize + nx;
				}
			}
		}
	}

	protected override void OnPaint(PaintEventArgs e)
	{
		base.OnPaint(e);
		var cell = Math.Min(ClientSize.Width, ClientSize.Height) / (float)GridSize;
		// Returns only when the client area has no width or height.
		if (cell <= 0)
		{
			return;
		}
		var area = new RectangleF((ClientSize.Width - cell * GridSize) / 2, (ClientSize.Height - cell * GridSize) / 2, cell * GridSize, cell * GridSize);
		var levels = ComputeLevels();
		var fine = _enhanceContour && _smoothContour ? FineSteps : 1;
		using (var bitmap = new Bitmap(GridSize * fine, GridSize * fine))
		{
			for (var y = 0; y < bitmap.Height; y++)
			{
				for (var x = 0; x < bitmap.Width; x++)
				{
					// Maps pixel centres to grid coordinates where point centres are whole
					// numbers. With fine 4, pixel 0 gives −0.375, which is clamped to 0, and pixel
					// 2 gives 0.125.
					bitmap.SetPixel(x, y, ToColor(Sample(levels, (y + 0.5) / fine - 0.5, (x + 0.5) / fine - 0.5)));
				}
			}
			// Each bitmap pixel stays a sharp block when stretched, so the only blending comes
			// from Sample.
			e.Graphics.InterpolationMode = InterpolationMode.NearestNeighbor;
			e.Graphics.PixelOffsetMode = PixelOffsetMode.Half;
			e.Graphics.DrawImage(bitmap, area);
		}
		if (!_showValues || cell < 12)
		{
			return;
		}
		using var font = new Font(Font.FontFamily, cell * 0.3f, GraphicsUnit.Pixel);
		using var format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
		for (var index = 0; index < _data.Length; index++)
		{
			var cellArea = new RectangleF(area.X + index % GridSize * cell, area.Y + index / GridSize * cell, cell, cell);
			// The text colour follows the drawn level, which may be relative and smoothed, so text
			// is black over the bright end of the palette.
			e.Graphics.DrawString(_data[index].ToString(), font, levels[index] > 0.55 ? Brushes.Black : Brushes.White, cellArea, format);
		}
	}

	/// <summary>
	/// Bilinear sample between point centres, clamped at the edges.
	/// </summary>
	private static double Sample(double[] levels, double y, double x)
	{
		y = Math.Min(Math.Max(y, 0), GridSize - 1);
		x = Math.Min(Math.Max(x, 0), GridSize - 1);
		// Capping keeps the last row and column in range: at y = 31, y0 and y1 are both 31 and fy
		// is 0.
		int y0 = (int)y, x0 = (int)x, y1 = Math.Min(y0 + 1, GridSize - 1), x1 = Math.Min(x0 + 1, GridSize - 1);
		double fy = y - y0, fx = x - x0;
		double top = levels[y0 * GridSize + x0] * (1 - fx) + levels[y0 * GridSize + x1] * fx;
		double bottom = levels[y1 * GridSize + x0] * (1 - fx) + levels[y1 * GridSize + x1] * fx;
		return top * (1 - fy) + bottom * fy;
	}

	private static Color ToColor(double level)
	{
		level = Math.Min(Math.Max(level, 0), 1);
		// A level of exactly 0 matches stop 0 and takes the first colour. A level of 0.3 picks
		// stop 2, giving t = (0.3 − 0.2) / 0.25 = 0.4.
		var upper = Array.FindIndex(Palette, stop => stop.Level >= level);
		if (upper <= 0)
		{
			return Palette[0].Color;
		}
		var (lowLevel, low) = Palette[upper - 1];
		var (highLevel, high) = Palette[upper];
		var t = (level - lowLevel) / (highLevel - lowLevel);
		return Color.FromArgb((int)(low.R + (high.R - low.R) * t), (int)(low.G + (high.G - low.G) * t), (int)(low.B + (high.B - low.B) * t));
	}
}
