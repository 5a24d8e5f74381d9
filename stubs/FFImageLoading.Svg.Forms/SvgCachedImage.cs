// Stand-in for FFImageLoading.Svg.Forms: an SVG image is a CachedImage whose source is the SVG's URI.
using System;
using FFImageLoading.Forms;
using Xamarin.Forms;

namespace FFImageLoading.Svg.Forms
{
    public class SvgCachedImage : CachedImage
    {
    }

    public class SvgImageSource
    {
        public static ImageSource FromUri(Uri uri) => new UriImageSource { Uri = uri };
    }
}
