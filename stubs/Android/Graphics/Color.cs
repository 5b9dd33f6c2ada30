// Stand-in for Android.Graphics.Color: a packed ARGB value.
namespace Android.Graphics;

public readonly struct Color
{
    readonly int argb;

    public Color(int argb) => this.argb = argb;

    /// <summary>
    /// Unlike Android, only three named colors exist.
    /// </summary>
    public static Color Red => new(unchecked((int)0xFFFF0000));
    public static Color Black => new(unchecked((int)0xFF000000));
    public static Color White => new(unchecked((int)0xFFFFFFFF));

    public int ToArgb() => argb;

    public static implicit operator int(Color color) => color.argb;
}
