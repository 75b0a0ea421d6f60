/*
 * Immutable record pairing a selected background item name with an optional brush and an optional
 * bitmap image.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace MiteZo.Services;

public sealed record PresentationBackgroundPayload(
	string SelectedBackgroundItem,
	Brush? BackgroundBrush,
	BitmapSource? BackgroundImage);
