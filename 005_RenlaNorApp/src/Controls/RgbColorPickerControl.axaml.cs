/*
 * Draws a color picker's hue strip and its saturation/brightness plane as Bgra8888 bitmaps
 * computed pixel by pixel. It turns pointer drags on the strip, the plane and two horizontal
 * sliders into values written to the view model taken from DataContext. The control listens to
 * that model's PropertyChanged, so a change of PickerHueNormalized redraws the plane, and dragging
 * the hue strip also redraws it directly. Each press handler captures the pointer, and each move
 * handler updates only while the left button is held. The popup border gets a chamfered clip,
 * rebuilt on every size change.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using RenlaNor.App.ViewModels;

namespace RenlaNor.App.Controls;

internal partial class RgbColorPickerControl : UserControl
{
	/// <summary>
	/// Pixel sizes of the rendered bitmaps; they are fixed and do not follow the laid-out size of
	/// the images.
	/// </summary>
	private const int HueStripW = 216;
	private const int HueStripH = 22;
	private const int PlaneW    = 216;
	private const int PlaneH    = 160;

	/// <summary>
	/// Held so the PropertyChanged handler can be detached from this same instance when DataContext
	/// changes.
	/// </summary>
	private RgbEffectSettingsViewModel? _vm;

	public RgbColorPickerControl()
	{
		InitializeComponent();
		DataContextChanged += OnDataContextChanged;
	}

	private void OnDataContextChanged(object? sender, EventArgs e)
	{
		// Detach from the previous model first, otherwise its hue changes would keep redrawing
		// this control's plane.
		if (_vm is not null)
			_vm.PropertyChanged -= OnVmPropertyChanged;

		// Any other DataContext type leaves this null, and the pointer handlers then change
		// nothing.
		_vm = DataContext as RgbEffectSettingsViewModel;

		if (_vm is not null)
			_vm.PropertyChanged += OnVmPropertyChanged;
	}

	private void OnVmPropertyChanged(object? sender, PropertyChangedEventArgs e)
	{
		// The model keeps hue as a 0..1 fraction; multiplying by 360 gives degrees, e.g. 0.5
		// becomes 180°.
		if (e.PropertyName == nameof(RgbEffectSettingsViewModel.PickerHueNormalized))
			RefreshColorPlane(_vm!.PickerHueNormalized * 360.0);
	}

	/// <summary>
	/// Apply a chamfer clip shape to the picker popup border whenever it is laid out.
	/// </summary>
	private void OnPickerPopupSizeChanged(object? sender, SizeChangedEventArgs e)
	{
		if (sender is not Border border) return;
		ApplyChamferClip(border, e.NewSize.Width, e.NewSize.Height);
	}

	/// <summary>
	/// The polygon cuts the top-right and bottom-left corners diagonally by 16 units and leaves the
	/// other two square; a zero or negative size leaves the clip unchanged.
	/// </summary>
	private static void ApplyChamferClip(Border border, double w, double h)
	{
		if (w <= 0 || h <= 0) return;
		const double c = 16.0;

		var geo = new StreamGeometry();
		using var ctx = geo.Open();
		ctx.BeginFigure(new Point(0, 0), isFilled: true);
		ctx.LineTo(new Point(w - c, 0));
		ctx.LineTo(new Point(w, c));
		ctx.LineTo(new Point(w, h));
		ctx.LineTo(new Point(c, h));
		ctx.LineTo(new Point(0, h - c));
		ctx.EndFigure(isClosed: true);

		border.Clip = geo;
	}

	// ── Sprite rendering ───────────────────────────────────────────────────────

	private void OnHueStripImageLoaded(object? sender, RoutedEventArgs e)
	{
		if (sender is not Image img) return;
		img.Source = RenderHueStrip(HueStripW, HueStripH);
	}

	private void OnColorPlaneImageLoaded(object? sender, RoutedEventArgs e)
	{
		if (sender is not Image img) return;
		// Before a view model is attached the plane is drawn for hue 0, the red end.
		double hue = (_vm?.PickerHueNormalized ?? 0.0) * 360.0;
		img.Source = RenderColorPlane(PlaneW, PlaneH, hue);
	}

	/// <summary>Renders a WriteableBitmap of the hue spectrum strip (w × h px).</summary>
	private static WriteableBitmap RenderHueStrip(int w, int h)
	{
		// Positions are not spread evenly over hue, e.g. t = 0.2 lies between 0.13 (60°) and 0.27
		// (120°), giving frac 0.5 and hue 90°.
		var stops = new[]
		{
			(0.00f,   0f, 1f, 1f),
			(0.13f,  60f, 1f, 1f),
			(0.27f, 120f, 1f, 1f),
			(0.42f, 150f, 1f, 1f),
			(0.57f, 195f, 1f, 1f),
			(0.69f, 240f, 1f, 1f),
			(0.81f, 270f, 1f, 1f),
			(0.91f, 315f, 1f, 1f),
			(1.00f, 360f, 1f, 1f),
		};

		var bmp = new WriteableBitmap(
			new PixelSize(w, h),
			new Avalonia.Vector(96, 96),
			PixelFormat.Bgra8888,
			AlphaFormat.Premul);

		// Disposing the lock at the end of the method releases the framebuffer; RowBytes is the
		// stride and may exceed w × 4, so the row buffer uses it.
		using var fb = bmp.Lock();
		int    rowBytes = fb.RowBytes;
		byte[] row      = new byte[rowBytes];

		// Every row of the strip is identical, so one row is computed once and copied h times.
		for (int x = 0; x < w; x++)
		{
			// t runs from 0 at the first column to 1 at the last, e.g. x = 215 of 216 gives 1.
			float t = (float)x / (w - 1);
			var (r, g, b) = InterpolateHueStops(stops, t);
			int px = x * 4;
			row[px]     = b;
			row[px + 1] = g;
			row[px + 2] = r;
			row[px + 3] = 255;
		}

		for (int y = 0; y < h; y++)
			Marshal.Copy(row, 0, fb.Address + y * rowBytes, rowBytes);

		return bmp;
	}

	/// <summary>Renders a WriteableBitmap of the saturation × brightness color plane for the given hue.</summary>
	private WriteableBitmap RenderColorPlane(int w, int h, double hue)
	{
		var bmp = new WriteableBitmap(
			new PixelSize(w, h),
			new Avalonia.Vector(96, 96),
			PixelFormat.Bgra8888,
			AlphaFormat.Premul);

		using var fb = bmp.Lock();
		int    rowBytes = fb.RowBytes;
		byte[] row      = new byte[rowBytes];

		for (int py = 0; py < h; py++)
		{
			// v = 1 at top, 0 at bottom
			float v = 1f - (float)py / (h - 1);
			for (int px = 0; px < w; px++)
			{
				// s = 0 at left, 1 at right
				float s = (float)px / (w - 1);
				var (r, g, b) = HsvToRgbBytes(hue, s, v);
				int p = px * 4;
				row[p]     = b;
				row[p + 1] = g;
				row[p + 2] = r;
				row[p + 3] = 255;
			}
			// The row buffer is reused, so each finished row is copied out before the next
			// overwrites it.
			Marshal.Copy(row, 0, fb.Address + py * rowBytes, rowBytes);
		}

		return bmp;
	}

	/// <summary>Linearly interpolate a set of (position, hue, s, v) color stops.</summary>
	private static (byte r, byte g, byte b) InterpolateHueStops(
		(float pos, float hue, float s, float v)[] stops, float t)
	{
		// Takes the first pair whose range contains t, so a t exactly on a stop uses the earlier
		// segment.
		for (int i = 0; i < stops.Length - 1; i++)
		{
			var (p0, h0, _, _) = stops[i];
			var (p1, h1, _, _) = stops[i + 1];
			if (t >= p0 && t <= p1)
			{
				float frac = (t - p0) / (p1 - p0);
				// stops in the hue strip are full S/V; only hue varies
				return HsvToRgbBytes(h0 + frac * (h1 - h0), 1.0, 1.0);
			}
		}
		// Reached only when t lies outside every stop range, i.e. below 0 or above 1.
		return HsvToRgbBytes(stops[stops.Length - 1].hue, 1.0, 1.0);
	}

	/// <summary>HSV → RGB bytes. h in [0,360), s and v in [0,1].</summary>
	private static (byte r, byte g, byte b) HsvToRgbBytes(double h, double s, double v)
	{
		// Wraps any hue into [0,360), e.g. -30 becomes 330 and 360 becomes 0.
		h = ((h % 360.0) + 360.0) % 360.0;
		s = Math.Clamp(s, 0, 1);
		v = Math.Clamp(v, 0, 1);

		// Worked case h = 90, s = 1, v = 1: c = 1, x = 1 − |1.5 − 1| = 0.5, m = 0; the < 120
		// branch gives (0.5, 1, 0), i.e. bytes (128, 255, 0).
		double c = v * s;
		double x = c * (1 - Math.Abs((h / 60.0) % 2 - 1));
		double m = v - c;

		(double rf, double gf, double bf) = h switch
		{
			< 60  => (c, x, 0.0),
			< 120 => (x, c, 0.0),
			< 180 => (0.0, c, x),
			< 240 => (0.0, x, c),
			< 300 => (x, 0.0, c),
			_     => (c, 0.0, x),
		};

		return ((byte)Math.Round((rf + m) * 255),
				(byte)Math.Round((gf + m) * 255),
				(byte)Math.Round((bf + m) * 255));
	}

	// ── Refresh entire color plane sprite (called when hue changes) ─

	private void RefreshColorPlane(double hue)
	{
		// If no control of that name is found, the plane stays as it was.
		if (this.FindControl<Image>("PickerColorPlaneImage") is { } img)
			img.Source = RenderColorPlane(PlaneW, PlaneH, hue);
	}

	// ── Brightness / Speed slider pointer handling ─

	private void OnBrightnessSliderPointerPressed(object? sender, PointerPressedEventArgs e)
	{
		if (sender is not Grid grid) return;
		// Capture keeps move events coming to the grid while dragging past its edges.
		e.Pointer.Capture(grid);
		UpdateBrightnessFromPointer(grid, e.GetPosition(grid));
		e.Handled = true;
	}

	private void OnBrightnessSliderPointerMoved(object? sender, PointerEventArgs e)
	{
		if (sender is not Grid grid) return;
		// Moves without the left button (plain hovering) are ignored.
		if (!e.GetCurrentPoint(grid).Properties.IsLeftButtonPressed) return;
		UpdateBrightnessFromPointer(grid, e.GetPosition(grid));
		e.Handled = true;
	}

	private void UpdateBrightnessFromPointer(Grid grid, Avalonia.Point position)
	{
		double trackW = grid.Bounds.Width;
		if (trackW <= 0) return;
		// X maps to a percentage of the track width, e.g. 50 on a 200-wide track gives 25; points
		// past either end clamp to 0 or 100.
		double pct = Math.Clamp(position.X / trackW * 100.0, 0, 100);
		if (_vm is not null) _vm.Brightness = pct;
	}

	private void OnSpeedSliderPointerPressed(object? sender, PointerPressedEventArgs e)
	{
		if (sender is not Grid grid) return;
		e.Pointer.Capture(grid);
		UpdateSpeedFromPointer(grid, e.GetPosition(grid));
		e.Handled = true;
	}

	private void OnSpeedSliderPointerMoved(object? sender, PointerEventArgs e)
	{
		if (sender is not Grid grid) return;
		if (!e.GetCurrentPoint(grid).Properties.IsLeftButtonPressed) return;
		UpdateSpeedFromPointer(grid, e.GetPosition(grid));
		e.Handled = true;
	}

	private void UpdateSpeedFromPointer(Grid grid, Avalonia.Point position)
	{
		double trackW = grid.Bounds.Width;
		if (trackW <= 0) return;
		// Same mapping as brightness: the X fraction of the track width as 0..100, clamped.
		double pct = Math.Clamp(position.X / trackW * 100.0, 0, 100);
		if (_vm is not null) _vm.Speed = pct;
	}

	// ── Hue strip pointer handling (PickerHueStrip named in picker popup XAML) ─

	private void OnHueStripPointerPressed(object? sender, PointerPressedEventArgs e)
	{
		if (sender is not Grid grid) return;
		e.Pointer.Capture(grid);
		UpdateHueFromPointer(grid, e.GetPosition(grid));
		e.Handled = true;
	}

	private void OnHueStripPointerMoved(object? sender, PointerEventArgs e)
	{
		if (sender is not Grid grid) return;
		if (!e.GetCurrentPoint(grid).Properties.IsLeftButtonPressed) return;
		UpdateHueFromPointer(grid, e.GetPosition(grid));
		e.Handled = true;
	}

	private void UpdateHueFromPointer(Grid grid, Avalonia.Point position)
	{
		double trackW = grid.Bounds.Width;
		if (trackW <= 0) return;
		// Hue is the X fraction of the strip, 0 at the left edge and 1 at the right.
		double hue = Math.Clamp(position.X / trackW, 0, 1);
		if (_vm is not null)
		{
			_vm.UpdateHueFromStripPosition(hue);
			// Redraws the plane here with the same hue that was just passed to the model.
			RefreshColorPlane(hue * 360.0);
		}
	}

	// ── Color plane pointer handling (PickerColorPlane named in picker popup XAML) ──

	private void OnColorPlanePointerPressed(object? sender, PointerPressedEventArgs e)
	{
		if (sender is not Grid grid) return;
		e.Pointer.Capture(grid);
		UpdateColorPlaneFromPointer(grid, e.GetPosition(grid));
		e.Handled = true;
	}

	private void OnColorPlanePointerMoved(object? sender, PointerEventArgs e)
	{
		if (sender is not Grid grid) return;
		if (!e.GetCurrentPoint(grid).Properties.IsLeftButtonPressed) return;
		UpdateColorPlaneFromPointer(grid, e.GetPosition(grid));
		e.Handled = true;
	}

	private void UpdateColorPlaneFromPointer(Grid grid, Avalonia.Point position)
	{
		double pw = grid.Bounds.Width;
		double ph = grid.Bounds.Height;
		if (pw <= 0 || ph <= 0) return;
		double s = Math.Clamp(position.X / pw, 0, 1);
		// v is the fraction down from the top edge, 0 at the top and 1 at the bottom; how it
		// becomes a brightness is left to UpdateColorFromPlanePosition.
		double v = Math.Clamp(position.Y / ph, 0, 1);
		_vm?.UpdateColorFromPlanePosition(s, v);
	}

}
