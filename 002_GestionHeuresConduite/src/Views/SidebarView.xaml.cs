using System.Windows.Controls;

namespace GestionHeuresConduite.Views
{
    /// <summary>
    /// Logique d'interaction pour SidebarView.xaml
    /// </summary>
    public partial class SidebarView : UserControl
    {
        /// <summary>
        /// InitializeComponent builds the controls declared in the XAML and must run first.
        /// </summary>
        public SidebarView()
        {
            InitializeComponent();
        }
    }
}
