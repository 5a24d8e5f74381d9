// The resource ids that the Xamarin.Android build generates from Resources/.
namespace Calsafen.B2B.Droid
{
    public partial class Resource
    {
        public partial class Drawable
        {
            public const int FastDrip = 0x7f020000;
        }
    }
}
