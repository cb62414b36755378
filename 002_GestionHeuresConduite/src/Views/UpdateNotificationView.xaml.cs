using System.Windows.Controls;

namespace GestionHeuresConduite.Views
{
    /// <summary>
    /// Vue pour afficher les notifications de mise à jour
    /// </summary>
    public partial class UpdateNotificationView : UserControl
    {
        /// <summary>
        /// InitializeComponent builds the controls declared in the XAML before the view is shown.
        /// </summary>
        public UpdateNotificationView()
        {
            InitializeComponent();
        }
    }
}
