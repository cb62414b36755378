/*
 * Code-behind for the activities view that only loads its XAML layout.
 */
using System.Windows.Controls;

namespace GestionHeuresConduite.Views;

public partial class ActivitesView : UserControl
{
    public ActivitesView()
    {
        InitializeComponent();
    }
}
