/*
 * Holds the title, message, type and two optional button labels of a notification for binding. Its
 * three commands do nothing but raise CloseRequested, Button1Clicked or Button2Clicked. The code
 * that subscribes to these events decides what closing or clicking actually does.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Windows.Input;

namespace GestionHeuresConduite.ViewModels
{
    /// <summary>
    /// ViewModel pour les notifications personnalisées moderne
    /// </summary>
    public partial class CustomNotificationViewModel : ViewModelBase
    {
        private string _title;
        private string _message;
        private string _type = "info";
        private bool _showButtons = false;
        private string _button1Text = "";
        private string _button2Text = "";

        public string Title
        {
            get => _title;
            set => SetProperty(ref _title, value);
        }

        public string Message
        {
            get => _message;
            set => SetProperty(ref _message, value);
        }

        public string Type
        {
            get => _type;
            set => SetProperty(ref _type, value);
        }

        public bool ShowButtons
        {
            get => _showButtons;
            set => SetProperty(ref _showButtons, value);
        }

        public string Button1Text
        {
            get => _button1Text;
            set => SetProperty(ref _button1Text, value);
        }

        public string Button2Text
        {
            get => _button2Text;
            set => SetProperty(ref _button2Text, value);
        }

        public ICommand CloseCommand { get; }
        public ICommand Button1Command { get; }
        public ICommand Button2Command { get; }

        /// <summary>
        /// Événement déclenché quand l'utilisateur ferme la notification
        /// </summary>
        public event EventHandler CloseRequested;

        /// <summary>
        /// Événement déclenché quand l'utilisateur clique sur le bouton 1
        /// </summary>
        public event EventHandler Button1Clicked;

        /// <summary>
        /// Événement déclenché quand l'utilisateur clique sur le bouton 2
        /// </summary>
        public event EventHandler Button2Clicked;

        /// <summary>
        /// Fields are assigned directly, so construction raises no change notifications; Type
        /// defaults to info and the labels to empty.
        /// </summary>
        public CustomNotificationViewModel(string title, string message, string type = "info",
            bool showButtons = false, string button1Text = "", string button2Text = "")
        {
            _title = title;
            _message = message;
            _type = type;
            _showButtons = showButtons;
            _button1Text = button1Text;
            _button2Text = button2Text;

            // These commands can always execute; with no subscriber attached, a click has no
            // effect.
            CloseCommand = new RelayCommand(() =>
            {
                CloseRequested?.Invoke(this, EventArgs.Empty);
            });

            Button1Command = new RelayCommand(() =>
            {
                Button1Clicked?.Invoke(this, EventArgs.Empty);
            });

            Button2Command = new RelayCommand(() =>
            {
                Button2Clicked?.Invoke(this, EventArgs.Empty);
            });
        }
    }
}
