/*
 * A WPF user control that draws one day's activities as coloured bars and its infractions as icons
 * on a 24-hour horizontal canvas. A change to Date, Activites or Infractions, or a resize of the
 * control or of TimelineCanvas, calls MettreAJourActivites. That method empties HeuresPositions,
 * ActivitesVisuelles and InfractionsVisuelles and refills them with pixel positions taken from the
 * canvas's current ActualWidth. Helper methods pick each item's fill, outline, label, tooltip and
 * icon key. While the canvas width is zero the collections stay empty, so the first real rebuild
 * is queued at Loaded priority after the control loads.
 */
using GestionHeuresConduite.Models;
using GestionHeuresConduite.ViewModels;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace GestionHeuresConduite.Controls
{
    public partial class TimelineActiviteJour : UserControl
    {
        /// <summary>
        /// Set from the static counter in the constructor, so the first control created gets 1, the
        /// next 2, and so on.
        /// </summary>
        private readonly int _instanceId;
        private static int _instanceCounter = 0;
        /// <summary>
        /// Guards the one-time subscription to TimelineCanvas.SizeChanged, because Loaded can fire
        /// again when the control is taken out of the visual tree and put back.
        /// </summary>
        private bool _canvasSizeChangedAbonne;
        /// <summary>
        /// The default DateTime.Today is evaluated once, when the static field is initialised, so
        /// it is the day the type was first used, not the current day.
        /// </summary>
        public static readonly DependencyProperty DateProperty =
            DependencyProperty.Register("Date", typeof(DateTime), typeof(TimelineActiviteJour),
                new PropertyMetadata(DateTime.Today, OnDateChanged));

        public DateTime Date
        {
            get { return (DateTime)GetValue(DateProperty); }
            set { SetValue(DateProperty, value); }
        }

        /// <summary>
        /// Only assigning a different list triggers OnActivitesChanged; adding to or removing from
        /// the same List instance does not redraw anything.
        /// </summary>
        public static readonly DependencyProperty ActivitesProperty =
            DependencyProperty.Register("Activites", typeof(List<Activite>), typeof(TimelineActiviteJour),
                new PropertyMetadata(null, OnActivitesChanged));

        public List<Activite> Activites
        {
            get { return (List<Activite>)GetValue(ActivitesProperty); }
            set { SetValue(ActivitesProperty, value); }
        }

        public static readonly DependencyProperty InfractionsProperty =
            DependencyProperty.Register("Infractions", typeof(List<Evenement>), typeof(TimelineActiviteJour),
                new PropertyMetadata(null, OnInfractionsChanged));

        public List<Evenement> Infractions
        {
            get { return (List<Evenement>)GetValue(InfractionsProperty); }
            set { SetValue(InfractionsProperty, value); }
        }

        public static readonly DependencyProperty ShowHeuresProperty =
            DependencyProperty.Register("ShowHeures", typeof(bool), typeof(TimelineActiviteJour),
                new PropertyMetadata(true));

        public bool ShowHeures
        {
            get { return (bool)GetValue(ShowHeuresProperty); }
            set { SetValue(ShowHeuresProperty, value); }
        }

        /// <summary>
        /// Computed on every read with the French culture, e.g. "lundi"; no change notification is
        /// raised when Date changes.
        /// </summary>
        public string NomJour => new System.Globalization.CultureInfo("fr-FR").DateTimeFormat.GetDayName(Date.DayOfWeek);
        public int NombreActivites => Activites?.Count ?? 0;

        /// <summary>
        /// All three property callbacks do a full rebuild, so setting Date, Activites and
        /// Infractions one after another rebuilds three times.
        /// </summary>
        private static void OnDateChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is TimelineActiviteJour control)
            {
                control.MettreAJourActivites();
            }
        }

        private static void OnActivitesChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is TimelineActiviteJour control)
            {
                control.MettreAJourActivites();
            }
        }

        private static void OnInfractionsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is TimelineActiviteJour control)
            {
                control.MettreAJourActivites();
            }
        }

        /// <summary>
        /// These collections are created once in the constructor and then cleared and refilled in
        /// place by MettreAJourActivites rather than replaced.
        /// </summary>
        public ObservableCollection<string> Heures { get; set; }
        public ObservableCollection<HeurePosition> HeuresPositions { get; set; }
        public ObservableCollection<ActiviteVisuelle> ActivitesVisuelles { get; set; }
        public ObservableCollection<InfractionVisuelle> InfractionsVisuelles { get; set; }

        public TimelineActiviteJour()
        {
            _instanceId = ++_instanceCounter;
            InitializeComponent();

            Heures = new ObservableCollection<string>();
            HeuresPositions = new ObservableCollection<HeurePosition>();
            // Heures is filled once with "00 h" to "23 h" and is not touched by later rebuilds,
            // unlike HeuresPositions.
            for (int i = 0; i < 24; i++)
            {
                Heures.Add($"{i:D2} h");
            }

            ActivitesVisuelles = new ObservableCollection<ActiviteVisuelle>();
            InfractionsVisuelles = new ObservableCollection<InfractionVisuelle>();

            // Deferred to Loaded priority so the canvas has an ActualWidth before the first layout
            // pass; the canvas SizeChanged handler is attached only after that, once.
            this.Loaded += (s, e) =>
            {
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    MettreAJourActivites();

                    if (_canvasSizeChangedAbonne) return;
                    _canvasSizeChangedAbonne = true;
                    TimelineCanvas.SizeChanged += (sender, args) =>
                    {
                        MettreAJourActivites();
                    };
                }), System.Windows.Threading.DispatcherPriority.Loaded);
            };

            // Together with the canvas handler, one resize can trigger two rebuilds; each rebuild
            // starts from empty collections, so the result is the same.
            this.SizeChanged += (s, e) =>
            {
                MettreAJourActivites();
            };
        }

        /// <summary>
        /// Rebuilds every visual collection from scratch. The three Clear calls come before the
        /// width check, so a canvas with no width yet leaves all three collections empty instead of
        /// showing positions from an old size.
        /// </summary>
        private void MettreAJourActivites()
        {
            ActivitesVisuelles.Clear();
            InfractionsVisuelles.Clear();

            HeuresPositions.Clear();

            if (TimelineCanvas.ActualWidth <= 0)
                return;

            double canvasWidth = TimelineCanvas.ActualWidth;
            // Pixels per hour, e.g. a 720 px canvas gives 30 px per hour.
            double heureWidth = canvasWidth / 24.0;

            for (int heure = 0; heure < 24; heure++)
            {
                double x = heure * heureWidth;

                HeuresPositions.Add(new HeurePosition
                {
                    Heure = $"{heure:D2} h",
                    PositionX = x
                });
            }

            if (Activites == null || Activites.Count == 0)
                return;

            var groupesPositions = new Dictionary<double, int>(); // Position X -> compteur

            foreach (var activite in Activites)
            {
                var heureDebut = activite.DateHeureDebutLocale;
                var heureFin = activite.DateHeureFinLocale;

                // Seconds are dropped: 13:45:50 becomes 13.75 hours, which is x = 412.5 px at 30
                // px per hour.
                double debutHeures = heureDebut.Hour + heureDebut.Minute / 60.0;
                double finHeures = heureFin.Hour + heureFin.Minute / 60.0;

                // An activity that crosses midnight, at either end, is clipped to this day; one
                // that does not touch it is skipped.
                if (heureDebut.Date > Date.Date || heureFin.Date < Date.Date) continue;
                // Example: a rest from 22:00 the previous day to 06:30 on Date is drawn from hour
                // 0 to hour 6.5.
                if (heureDebut.Date < Date.Date) debutHeures = 0;
                if (heureFin.Date > Date.Date) finHeures = 24;

                double posX = debutHeures * heureWidth;
                double largeur = (finHeures - debutHeures) * heureWidth;

                // Bars under one pixel wide are skipped; at 30 px per hour that is anything
                // shorter than 2 minutes.
                if (largeur < 1) continue;

                // Activities with exactly the same start x, compared as doubles, are fanned out:
                // the n-th repeat moves 2n px right and loses 2n px of width, down to a 4 px
                // minimum. For example, the third bar at x = 90 is drawn at 94.
                int decalageCount = 0;
                if (groupesPositions.ContainsKey(posX))
                {
                    decalageCount = groupesPositions[posX] + 1;
                    groupesPositions[posX] = decalageCount;

                    posX = posX + (decalageCount * 2);
                    largeur = Math.Max(4, largeur - (decalageCount * 2));
                }
                else
                {
                    groupesPositions[posX] = 0;
                }

                // Every bar shares y = 4, so overlapping activities are separated only by the
                // horizontal offset above.
                double posY = 4;
                var couleur = ObtenirCouleurActivite(activite);

                var activiteVisuelle = new ActiviteVisuelle
                {
                    PositionX = posX,
                    PositionY = posY,
                    Largeur = largeur,
                    Couleur = couleur,
                    CouleurContour = ObtenirCouleurContour(activite),
                    TypeText = ObtenirTexteActivite(activite.TypeActivite),
                    Tooltip = ObtenirTooltipActivite(activite, heureDebut, heureFin),
                    Immatriculation = activite.ImmatriculationVehicule
                };

                ActivitesVisuelles.Add(activiteVisuelle);
            }

            if (Infractions != null && Infractions.Count > 0)
            {
                var groupesPositionsInfractions = new Dictionary<double, int>();

                foreach (var infraction in Infractions)
                {
                    var heureDebut = infraction.DateHeureDebutLocale;
                    var heureFin = infraction.DateHeureFinLocale;

                    // Each infraction is placed at its end time, and only infractions whose local
                    // end falls on Date are shown.
                    double finHeures = heureFin.Hour + heureFin.Minute / 60.0;

                    if (heureFin.Date != Date.Date) continue;

                    double posX = finHeures * heureWidth;

                    double iconeLargeur = 24;
                    // An icon that would overflow the right edge is pulled back to canvasWidth −
                    // 54. On a 720 px canvas, an infraction ending at 23:30 (x = 705) is drawn at
                    // 666.
                    if (posX + iconeLargeur > canvasWidth)
                    {
                        posX = canvasWidth - iconeLargeur - 30;
                    }

                    // The duplicate key is rounded to 0.1 px. Each repeat is pushed 26 px further
                    // right, which is the 24 px icon width plus 2.
                    double posXArrondi = Math.Round(posX, 1);

                    int decalageCount = 0;
                    if (groupesPositionsInfractions.ContainsKey(posXArrondi))
                    {
                        decalageCount = groupesPositionsInfractions[posXArrondi] + 1;
                        groupesPositionsInfractions[posXArrondi] = decalageCount;
                        posX = posX + (decalageCount * 26);
                    }
                    else
                    {
                        groupesPositionsInfractions[posXArrondi] = 0;
                    }

                    double posY = 8;

                    var infractionVisuelle = new InfractionVisuelle
                    {
                        PositionX = posX,
                        PositionY = posY,
                        TypeInfraction = infraction.TypeEvenement,
                        Tooltip = ObtenirTooltipInfraction(infraction, heureDebut, heureFin),
                        Icone = ObtenirIconeInfraction(infraction.TypeEvenement)
                    };

                    InfractionsVisuelles.Add(infractionVisuelle);
                }
            }
        }

        /// <summary>
        /// Fills use an alpha of 110 out of 255, so bars are semi-transparent. A rest of 9 hours or
        /// more, measured on the local times, gets the striped brush instead of the blue fill.
        /// </summary>
        private Brush ObtenirCouleurActivite(Activite activite)
        {
            switch (activite.TypeActivite)
            {
                case TypeActivite.Conduite:
                    return new SolidColorBrush(Color.FromArgb(110, 76, 175, 80));
                case TypeActivite.Repos:
                    var dureeRepos = activite.DateHeureFinLocale - activite.DateHeureDebutLocale;
                    if (dureeRepos.TotalHours >= 9)
                        return CreerMotifRayé();
                    return new SolidColorBrush(Color.FromArgb(110, 33, 150, 243));
                case TypeActivite.Disponibilite:
                    return new SolidColorBrush(Color.FromArgb(110, 255, 193, 7));
                case TypeActivite.AutreTravail:
                    return new SolidColorBrush(Color.FromArgb(110, 156, 39, 176));
                default:
                    return new SolidColorBrush(Color.FromArgb(110, 128, 128, 128));
            }
        }

        /// <summary>
        /// Absolute mapping with a 4×4 px gradient vector that repeats gives diagonal stripes. Each
        /// period is about 5.66 px along the diagonal: 75% transparent, then 25% dark grey. The two
        /// stops at 0.75 make the edge hard instead of blended.
        /// </summary>
        private Brush CreerMotifRayé()
        {
            var brush = new LinearGradientBrush();
            brush.MappingMode = BrushMappingMode.Absolute;
            brush.StartPoint = new Point(0, 0);
            brush.EndPoint = new Point(4, 4);
            brush.SpreadMethod = GradientSpreadMethod.Repeat;

            brush.GradientStops.Add(new GradientStop(Colors.Transparent, 0));
            brush.GradientStops.Add(new GradientStop(Colors.Transparent, 0.75));
            brush.GradientStops.Add(new GradientStop(Color.FromRgb(37, 37, 37), 0.75));
            brush.GradientStops.Add(new GradientStop(Color.FromRgb(37, 37, 37), 1));

            return brush;
        }

        /// <summary>
        /// A rest of 9 hours or more gets no visible outline, so that only the stripes show. Here
        /// the duration comes from DateHeureFin and DateHeureDebut, not from the local properties.
        /// </summary>
        private Brush ObtenirCouleurContour(Activite activite)
        {
            switch (activite.TypeActivite)
            {
                case TypeActivite.Conduite:
                    return new SolidColorBrush(Color.FromRgb(56, 142, 60));
                case TypeActivite.Repos:
                    var dureeRepos = activite.DateHeureFin - activite.DateHeureDebut;
                    if (dureeRepos.TotalHours >= 9)
                        return Brushes.Transparent;
                    return new SolidColorBrush(Color.FromRgb(25, 118, 210));
                case TypeActivite.Disponibilite:
                    return new SolidColorBrush(Color.FromRgb(245, 124, 0));
                case TypeActivite.AutreTravail:
                    return new SolidColorBrush(Color.FromRgb(123, 31, 162));
                default:
                    return new SolidColorBrush(Color.FromRgb(96, 96, 96));
            }
        }

        private string ObtenirTexteActivite(TypeActivite type)
        {
            return type switch
            {
                TypeActivite.Conduite => "Conduite",
                TypeActivite.Repos => "Repos",
                TypeActivite.Disponibilite => "Disponibilité",
                TypeActivite.AutreTravail => "Travail",
                _ => "Autre"
            };
        }

        /// <summary>
        /// Builds three lines: the type, the start and end times as HH:mm, and DureeFormatee. The
        /// times passed in are not clipped, so an activity that crosses midnight shows its real
        /// start time. Types other than those overridden show the enum name as written, e.g.
        /// "Disponibilite".
        /// </summary>
        private string ObtenirTooltipActivite(Activite activite, DateTime heureDebut, DateTime heureFin)
        {
            var duree = activite.DateHeureFin - activite.DateHeureDebut;
            string typeDescription = activite.TypeActivite.ToString();
            if (activite.TypeActivite == TypeActivite.Repos && duree.TotalHours >= 9)
                typeDescription = "Repos > 9h";
            if (activite.TypeActivite == TypeActivite.AutreTravail)
                typeDescription = "Travail";

            return $"{typeDescription}\n{heureDebut:HH:mm} - {heureFin:HH:mm}\n{activite.DureeFormatee}";
        }

        /// <summary>
        /// Joins the start, the end and the duration with "|", e.g. "…|…|26h 30min". The hours come
        /// from an int cast of TotalHours, so they can go past 24.
        /// </summary>
        private string ObtenirTooltipInfraction(Evenement infraction, DateTime heureDebut, DateTime heureFin)
        {
            var duree = infraction.DateHeureFin - infraction.DateHeureDebut;
            string dureeFormatee = $"{(int)duree.TotalHours}h {duree.Minutes:D2}min";
            return $"{heureDebut:dd/MM/yyyy HH:mm}|{heureFin:dd/MM/yyyy HH:mm}|{dureeFormatee}";
        }

        /// <summary>
        /// Only types containing a lowercase "repos" (the check is case-sensitive) get
        /// "Exclamation"; every other type, matched or not, gets "Alert".
        /// </summary>
        private string ObtenirIconeInfraction(string typeInfraction)
        {
            return typeInfraction switch
            {
                "Conduite continue" => "Alert",
                var t when t.Contains("repos") => "Exclamation",
                var t when t.Contains("Travail") => "Alert",
                var t when t.Contains("Amplitude") => "Alert",
                _ => "Alert"
            };
        }
    }

    /// <summary>
    /// One hour tick: its "HH h" label and its x offset in pixels on the canvas.
    /// </summary>
    public class HeurePosition
    {
        public string Heure { get; set; } = "";
        public double PositionX { get; set; }
    }

    /// <summary>
    /// A bar ready for display: its position and width in pixels, its brushes, label, tooltip text
    /// and the vehicle registration, which may be null.
    /// </summary>
    public class ActiviteVisuelle
    {
        public double PositionX { get; set; }
        public double PositionY { get; set; }
        public double Largeur { get; set; }
        public Brush Couleur { get; set; } = Brushes.Gray;
        public Brush CouleurContour { get; set; } = Brushes.Transparent;
        public string TypeText { get; set; } = "";
        public string Tooltip { get; set; } = "";
        public string? Immatriculation { get; set; }
    }

    /// <summary>
    /// An infraction icon: its pixel position, raw type, "|"-separated tooltip and icon key.
    /// </summary>
    public class InfractionVisuelle
    {
        public double PositionX { get; set; }
        public double PositionY { get; set; }
        public string TypeInfraction { get; set; } = "";
        public string Tooltip { get; set; } = "";
        public string Icone { get; set; } = "Alert";
    }
}
