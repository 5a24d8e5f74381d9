/*
 * Code-behind that loads the style resource dictionary defined in XAML.
 */
using Xamarin.Forms;

namespace Calsafen.B2B.Theme
{
    public partial class Styles : ResourceDictionary
    {

        public Styles()
        {
            InitializeComponent();
        }
    }
}
