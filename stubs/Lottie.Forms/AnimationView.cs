// Stand-in for Lottie.Forms: the animation view keeps its animation file and flags; nothing is drawn.
using Xamarin.Forms;

namespace Lottie.Forms
{
    public class AnimationView : View
    {
        public object Animation { get; set; }
        public bool Loop { get; set; }
        public bool AutoPlay { get; set; }
    }
}
