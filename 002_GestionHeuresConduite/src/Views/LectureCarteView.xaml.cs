/*
 * Code-behind that only loads the XAML layout through InitializeComponent.
 */
using System.Windows.Controls;

namespace GestionHeuresConduite.Views
{
    public partial class LectureCarteView : UserControl
    {
        public LectureCarteView()
        {
            InitializeComponent();
        }
    }
}
