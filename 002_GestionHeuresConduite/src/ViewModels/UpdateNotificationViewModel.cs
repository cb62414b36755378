/*
 * Drives the update prompt: it shows the target version, the current version and the package size,
 * and on the download command fetches the package through UpdateService while reporting progress,
 * then passes the downloaded file to the updater. IsDownloading gates both commands, so the prompt
 * can't be closed and the download can't be started twice while one runs. After a failed or thrown
 * download it goes back to false, so the user can retry or close. The close command only raises
 * CloseRequested, and the view decides what closing means.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using CommunityToolkit.Mvvm.Input;
using GestionHeuresConduite.Services;

namespace GestionHeuresConduite.ViewModels
{
    /// <summary>
    /// ViewModel pour la notification de mise à jour
    /// Permet le téléchargement/installation automatique de la mise à jour
    /// </summary>
    public class UpdateNotificationViewModel : ViewModelBase
    {
        private string _title;
        public string Title
        {
            get => _title;
            set => SetProperty(ref _title, value);
        }

        private string _message;
        public string Message
        {
            get => _message;
            set => SetProperty(ref _message, value);
        }

        private string _version;
        public string Version
        {
            get => _version;
            set => SetProperty(ref _version, value);
        }

        private bool _isDownloading;
        public bool IsDownloading
        {
            get => _isDownloading;
            set
            {
                // The buttons follow the download: both are queried again whenever it starts or ends.
                if (SetProperty(ref _isDownloading, value))
                {
                    DownloadCommand.NotifyCanExecuteChanged();
                    CloseCommand.NotifyCanExecuteChanged();
                }
            }
        }

        private int _downloadProgress;
        public int DownloadProgress
        {
            get => _downloadProgress;
            set => SetProperty(ref _downloadProgress, value);
        }

        public IRelayCommand DownloadCommand { get; }
        public IRelayCommand CloseCommand { get; }

        private readonly UpdateInfo _updateInfo;

        public event EventHandler? CloseRequested;

        public UpdateNotificationViewModel(UpdateInfo updateInfo)
        {
            _updateInfo = updateInfo;

            // Initialiser les propriétés
            _title = "Une mise à jour est disponible";
            _version = $"v{updateInfo.Version}";
            _message = $"Version actuelle : v{UpdateService.GetCurrentVersion()} • Taille : {updateInfo.FileSize}";

            // Both CanExecute delegates read IsDownloading, and they are only re-queried when its
            // setter runs, so state changes must go through the property and not the field.
            DownloadCommand = new RelayCommand(StartDownload, () => !IsDownloading);
            CloseCommand = new RelayCommand(() => CloseRequested?.Invoke(this, EventArgs.Empty), () => !IsDownloading);
        }

        /// <summary>
        /// Anything thrown inside the try becomes an error title and message here, because nothing
        /// awaits an async void method.
        /// </summary>
        private async void StartDownload()
        {
            IsDownloading = true;
            Title = "📥 Téléchargement en cours...";
            Message = "La mise à jour sera installée automatiquement";

            // Progress<T> captures the synchronization context it is created on, so when the
            // command runs on the UI thread these bound properties are updated on that thread.
            var progress = new Progress<DownloadProgressEventArgs>(e =>
            {
                DownloadProgress = e.ProgressPercentage;
                // Bytes are divided by 1024 twice. For example, 5,242,880 received of 20,971,520
                // shows as 5.0 Mo / 20.0 Mo, with the current culture's decimal separator.
                Message = $"Téléchargement : {e.ProgressPercentage}% ({(e.BytesReceived / 1024.0 / 1024.0):F1} Mo / {(e.TotalBytes / 1024.0 / 1024.0):F1} Mo)";
            });

            try
            {
                // Télécharger
                string? zipPath = await UpdateService.DownloadUpdateAsync(_updateInfo.DownloadUrl, progress);

                // A null path is how a failed download is reported, as opposed to an exception.
                if (zipPath != null)
                {
                    Title = "✓ Téléchargement terminé !";
                    Message = "Installation en cours...";

                    await Task.Delay(1000); // Pause de 1s pour que l'utilisateur voie le message

                    // Lancer l'updater.exe qui va fermer l'application, remplacer les fichiers et redémarrer
                    UpdateService.LaunchUpdaterAndExit(zipPath, _updateInfo.Version);
                }
                else
                {
                    // Échec du téléchargement
                    Title = "❌ Erreur de téléchargement";
                    Message = "Impossible de télécharger la mise à jour. Téléchargement manuel disponible.";
                    // Setting this back to false re-enables both commands, so the user can retry
                    // or close the prompt.
                    IsDownloading = false;
                }
            }
            catch (Exception ex)
            {
                Title = "❌ Erreur de mise à jour";
                Message = $"Erreur : {ex.Message}";
                IsDownloading = false;
            }
        }
    }
}
