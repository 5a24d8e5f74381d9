// Stand-in for FFImageLoading.Forms: CachedImage is a plain Xamarin.Forms Image that keeps the
// transformations the app gives it; the phone stand-in shows its source.
using System.Collections.Generic;
using FFImageLoading.Work;
using Xamarin.Forms;

namespace FFImageLoading.Work
{
    public interface ITransformation
    {
        string Key { get; }
    }
}

namespace FFImageLoading.Forms
{
    public class CachedImage : Image
    {
        public List<ITransformation> Transformations { get; set; } = new List<ITransformation>();

        public double DownsampleHeight { get; set; }
    }
}
