/*
 * Infractions view code-behind: the second constructor runs the parameterless one, which loads the
 * XAML, and then binds the given view model.
 */
using System.Windows.Controls;
using GestionHeuresConduite.ViewModels;

namespace GestionHeuresConduite.Views;

public partial class InfractionsView : UserControl
{
    public InfractionsView()
    {
        InitializeComponent();
    }

    public InfractionsView(InfractionsViewModel viewModel) : this()
    {
        DataContext = viewModel;
    }
}
