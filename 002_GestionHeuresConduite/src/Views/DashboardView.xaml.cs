using System;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using GestionHeuresConduite.ViewModels;

namespace GestionHeuresConduite.Views;

public partial class DashboardView : UserControl
{
    /// <summary>
    /// Each day row takes this many pixels, so seven days give a 350-pixel canvas.
    /// </summary>
    private const double HAUTEUR_PAR_JOUR = 50; // Hauteur en pixels pour une journée (réduit pour écran 100%)

    public DashboardView()
    {
        InitializeComponent();
        Loaded += DashboardView_Loaded;
        DataContextChanged += DashboardView_DataContextChanged;
    }

    /// <summary>
    /// Moves the collection handler from the old view model to the new one, so a replaced view
    /// model no longer resizes this view.
    /// </summary>
    private void DashboardView_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // S'abonner et se désabonner correctement des événements
        if (e.OldValue is DashboardViewModel oldVm)
        {
            oldVm.ActivitesSemaine.CollectionChanged -= ActivitesSemaine_CollectionChanged;
        }

        if (e.NewValue is DashboardViewModel newVm)
        {
            newVm.ActivitesSemaine.CollectionChanged += ActivitesSemaine_CollectionChanged;
            // Height is refreshed at once because the new collection may already hold days.
            MettreAJourHauteurCanvas();
        }
    }

    private void ActivitesSemaine_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
    {
        MettreAJourHauteurCanvas();
    }

    private void MettreAJourHauteurCanvas()
    {
        if (DataContext is DashboardViewModel vm)
        {
            // Calculer la hauteur basée sur le nombre de jours
            var hauteurTotale = vm.ActivitesSemaine.Count * HAUTEUR_PAR_JOUR;

            // Appliquer la hauteur aux Canvas (sauf celui des heures globales)
            if (LignesVerticalesCanvas != null)
            {
                LignesVerticalesCanvas.Height = hauteurTotale;
            }

            // Utiliser Dispatcher pour s'assurer que le dessin se fait après la mise à jour du layout
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // Deferred to Loaded priority so ActualWidth reflects the new layout; a width of
                // zero means not yet measured and nothing is drawn.
                if (HeuresGlobalesCanvas != null && HeuresGlobalesCanvas.ActualWidth > 0)
                {
                    DessinerLignesVerticales(HeuresGlobalesCanvas.ActualWidth);
                }
            }), System.Windows.Threading.DispatcherPriority.Loaded);
        }
    }

    private void DashboardView_Loaded(object sender, RoutedEventArgs e)
    {
        // Mettre à jour la hauteur une fois le layout chargé
        MettreAJourHauteurCanvas();

        Dispatcher.BeginInvoke(new Action(() =>
        {
            if (HeuresGlobalesCanvas != null && HeuresGlobalesCanvas.ActualWidth > 0)
            {
                DessinerLignesVerticales(HeuresGlobalesCanvas.ActualWidth);
            }
        }), System.Windows.Threading.DispatcherPriority.Loaded);
    }

    /// <summary>
    /// On resize, the hour labels and grid lines are rebuilt from the measured width of the hour
    /// canvas.
    /// </summary>
    private void DashboardView_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (DataContext is DashboardViewModel vm)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (HeuresGlobalesCanvas != null && HeuresGlobalesCanvas.ActualWidth > 0)
                {
                    vm.MettreAJourHeuresGlobales(HeuresGlobalesCanvas.ActualWidth);
                    DessinerLignesVerticales(HeuresGlobalesCanvas.ActualWidth);
                }
                else
                {
                    // Fallback : utiliser la largeur totale en soustrayant la marge du nom
                    vm.MettreAJourHeuresGlobales(ActualWidth - 150);
                    DessinerLignesVerticales(ActualWidth - 150);
                }
            }), System.Windows.Threading.DispatcherPriority.Loaded);
        }
    }

    private void DessinerLignesVerticales(double largeurCanvas)
    {
        if (LignesVerticalesCanvas == null) return;

        // Existing lines are cleared first so repeated redraws do not pile up.
        LignesVerticalesCanvas.Children.Clear();

        var largeurHeure = largeurCanvas / 24.0;
        // Lines are offset by this name-column width, which differs from the 150 used in the
        // resize fallback.
        var margeGauche = 135; // La marge du nom de l'employé (réduit pour 100% écran)

        // Dessiner une ligne verticale à chaque heure
        for (int heure = 0; heure <= 24; heure++)
        {
            var x = margeGauche + (heure * largeurHeure);

            var ligne = new System.Windows.Shapes.Line
            {
                X1 = x,
                Y1 = 0,
                X2 = x,
                Y2 = LignesVerticalesCanvas.ActualHeight,
                Stroke = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(0xFF, 0x40, 0x40, 0x40)),
                StrokeThickness = 0.3
            };

            LignesVerticalesCanvas.Children.Add(ligne);
        }
    }
}
