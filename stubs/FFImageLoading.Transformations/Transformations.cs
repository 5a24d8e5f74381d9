// Stand-in for FFImageLoading.Transformations: the transformations the app's views name, kept as
// data on the image (no bitmaps are drawn here).
using FFImageLoading.Work;

namespace FFImageLoading.Transformations
{
    public class TintTransformation : ITransformation
    {
        public string HexColor { get; set; }
        public bool EnableSolidColor { get; set; }
        public string Key => "Tint" + HexColor;
    }

    public class ColorSpaceTransformation : ITransformation
    {
        public ColorSpaceTransformation(float[][] rgbawMatrix)
        {
            RGBAWMatrix = rgbawMatrix;
        }

        public float[][] RGBAWMatrix { get; }
        public string Key => "ColorSpace";
    }

    public static class FFColorMatrix
    {
        public static float[][] InvertColorMatrix => new[]
        {
            new float[] { -1, 0, 0, 0, 0 },
            new float[] { 0, -1, 0, 0, 0 },
            new float[] { 0, 0, -1, 0, 0 },
            new float[] { 0, 0, 0, 1, 0 },
            new float[] { 1, 1, 1, 0, 1 },
        };
    }
}
