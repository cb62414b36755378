using System.Windows.Controls;

namespace GestionHeuresConduite.Views
{
    /// <summary>
    /// Logique d'interaction pour SupportView.xaml
    /// </summary>
    public partial class SupportView : UserControl
    {
        /// <summary>
        /// InitializeComponent builds the controls declared in the XAML and must run first.
        /// </summary>
        public SupportView()
        {
            InitializeComponent();
        }
    }
}
