/*
 * Packs and unpacks 32-bit colors as extension methods on UInt32, with alpha in the top byte, then
 * red, green and blue. Getters shift and mask one byte out. Setters clear that byte's slot and OR
 * the new value in, leaving the other three bytes untouched. SetV scales only red, green and blue,
 * for brightness.
 */
using System;

namespace BraveRia.Helpers;

public static class ArgbHelper
{
	public const UInt32 Red75Alpha    = 0xd0d50000;
	public const UInt32 Maroon75Alpha = 0xd0b71c1c;
	public const UInt32 Orange75Alpha = 0xd0ff5722;
	public const UInt32 Yellow75Alpha = 0xd0f57c00;
	public const UInt32 Pink75Alpha   = 0xd0c51162;
	public const UInt32 Violet75Alpha = 0xd09c27b0;
	public const UInt32 Blue75Alpha   = 0xd0304ffe;
	public const UInt32 Teal75Alpha   = 0xd000acc1;
	public const UInt32 Green75Alpha  = 0xd0388e3c;
	public const UInt32 Brown75Alpha  = 0xd08d6e63;
	public const UInt32 Gray75Alpha   = 0xd09e9e9e;
	public const UInt32 Black75Alpha  = 0xd0546e7a;

	public static UInt32 CreateColor (byte alpha, byte red, byte green, byte blue) =>
		((UInt32)alpha << 24) | ((UInt32)red << 16) | ((UInt32)green << 8) | blue;

	/// <summary>
	/// Alpha is forced to 0xff, so the result is fully opaque.
	/// </summary>
	public static UInt32 CreateColor (byte red, byte green, byte blue) =>
		0xff000000 | ((UInt32)red << 16) | ((UInt32)green << 8) | blue;

	public static byte Alpha (this UInt32 color) =>
		(byte)(color >> 24);

	public static byte Red (this UInt32 color) =>
		(byte)((color & 0xff0000) >> 16);

	public static byte Green (this UInt32 color) =>
		(byte)((color & 0xff00) >> 8);

	public static byte Blue (this UInt32 color) =>
		(byte)(color & 0xff);

	/// <summary>
	/// Multiplies in long before dividing by 100, which truncates. For example, alpha 208 at 50
	/// gives 104.
	/// </summary>
	public static byte Alpha (this UInt32 color, int transparencyPercent) =>
		(byte)((long)(color >> 24) * transparencyPercent / 100);

	public static byte Red (this UInt32 color, int transparencyPercent) =>
		(byte)((long)((color & 0xff0000) >> 16) * transparencyPercent / 100);

	public static byte Green (this UInt32 color, int transparencyPercent) =>
		(byte)((long)((color & 0xff00) >> 8) * transparencyPercent / 100);

	public static byte Blue (this UInt32 color, int transparencyPercent) =>
		(byte)((long)(color & 0xff) * transparencyPercent / 100);

	public static (byte alpha, byte red, byte green, byte blue) Argb (this UInt32 color)
	{
		byte alpha = (byte)(color >> 24);
		byte red = (byte)((color & 0xff0000) >> 16);
		byte green = (byte)((color & 0xff00) >> 8);
		byte blue = (byte)(color & 0xff);

		return (alpha, red, green, blue);
	}

	public static UInt32 SetAlpha (this UInt32 color, byte alpha) =>
		(color & 0xffffff) | ((UInt32)alpha << 24);

	public static UInt32 SetRed (this UInt32 color, byte red) =>
		(color & 0xff00ffff) | ((UInt32)red << 16);

	public static UInt32 SetGreen (this UInt32 color, byte green) =>
		(color & 0xffff00ff) | ((UInt32)green << 8);

	public static UInt32 SetBlue (this UInt32 color, byte blue) =>
		(color & 0xffffff00) | blue;

	/// <summary>
	/// A v of 1 or more returns the color unchanged. A negative v keeps only alpha, giving black.
	/// Otherwise each of red, green and blue is multiplied by v and truncated, so red 200 at 0.5
	/// becomes 100, while alpha is kept.
	/// </summary>
	public static UInt32 SetV (this UInt32 color, Single v)
	{
		if (v >= 1)
			return color;

		if (v < 0)
			return color & 0xff000000;

		var (alpha, red, green, blue) = color.Argb();

		return ArgbHelper.CreateColor(alpha, (byte)(red * v), (byte)(green * v), (byte)(blue * v));
	}
}
