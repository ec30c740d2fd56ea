using System;

namespace BrideFen.Models;

/// <summary>
/// A rectangle in physical virtual-screen pixels.
/// </summary>
public readonly record struct PixelRect(int X, int Y, int Width, int Height)
{
    public bool IsEmpty => Width <= 0 || Height <= 0;

    /// <summary>
    /// The part that lies inside bounds; empty when the two do not overlap.
    /// </summary>
    public PixelRect ClampTo(PixelRect bounds)
    {
        int left = Math.Max(X, bounds.X);
        int top = Math.Max(Y, bounds.Y);
        int right = Math.Min(X + Width, bounds.X + bounds.Width);
        int bottom = Math.Min(Y + Height, bounds.Y + bounds.Height);
        return new PixelRect(left, top, Math.Max(0, right - left), Math.Max(0, bottom - top));
    }

    /// <summary>
    /// Width and height rounded down to even numbers, as the H.264 encoder needs.
    /// </summary>
    public PixelRect MakeEven() => this with { Width = Width & ~1, Height = Height & ~1 };
}
