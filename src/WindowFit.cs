namespace Dalnerix.OptimaSaaS.Installer;

/// <summary>
/// Sizes a window to the usable area of the monitor it is launched on.
///
/// A window whose MinWidth/MinHeight are larger than the work area of the current monitor cannot be
/// shrunk below that. The minimum is therefore clamped to the area first, and the
/// requested size is clamped to [min, area].
/// </summary>
public readonly record struct FittedSize(double Width, double Height, double MinWidth, double MinHeight);

public static class WindowFit
{
	/// <param name="minWidth"/><param name="minHeight">The dialog's natural minimum SIZE (XAML MinWidth/MinHeight); it is reduced to the area — never widened beyond it</param>
	/// <param name="areaWidth"/><param name="areaHeight">Work area of the monitor the dialog opens on</param>
	public static FittedSize Fit(double width, double height, double minWidth, double minHeight, double areaWidth, double areaHeight)
	{
		// The minimum is clamped first because Math.Clamp throws when min exceeds max, e.g.
		// minWidth 900 on an 800-wide area gives min 800.
		var minW = Math.Min(minWidth, areaWidth);
		var minH = Math.Min(minHeight, areaHeight);
		// Example: width 1200, min 600, area 1000 gives Width 1000; width 400 gives 600.
		return new FittedSize(Math.Clamp(width, minW, areaWidth), Math.Clamp(height, minH, areaHeight), minW, minH);
	}
}
