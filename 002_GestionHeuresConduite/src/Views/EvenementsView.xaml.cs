/*
 * Code-behind for the events view that only loads its XAML layout.
 */
using System.Windows.Controls;

namespace GestionHeuresConduite.Views;

public partial class EvenementsView : UserControl
{
    public EvenementsView()
    {
        InitializeComponent();
    }
}
