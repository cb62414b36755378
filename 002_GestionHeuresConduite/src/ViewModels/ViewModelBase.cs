using CommunityToolkit.Mvvm.ComponentModel;

namespace GestionHeuresConduite.ViewModels;

// Classe de base pour tous les ViewModels
// Hérite d'ObservableObject qui fournit INotifyPropertyChanged
public abstract class ViewModelBase : ObservableObject
{
    private bool _estEnChargement;
    public bool EstEnChargement
    {
        get => _estEnChargement;
        set
        {
            SetProperty(ref _estEnChargement, value);
        }
    }

    private string _messageErreur = string.Empty;
    public string MessageErreur
    {
        get => _messageErreur;
        set
        {
            if (SetProperty(ref _messageErreur, value))
                OnPropertyChanged(nameof(AUneErreur));
        }
    }

    /// <summary>
    /// This value is computed from MessageErreur, and announced with it. Both null and an empty
    /// string mean there is no error.
    /// </summary>
    public bool AUneErreur => !string.IsNullOrEmpty(MessageErreur);

    /// <summary>
    /// Clearing sets an empty string rather than null, which keeps the string non-null.
    /// </summary>
    public void EffacerErreur()
    {
        MessageErreur = string.Empty;
    }
}
