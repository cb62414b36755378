/*
 * Shows one driver's events as infractions through a filtered collection view, narrowed by a date
 * range and a search text. The constructor binds InfractionsFiltrees to the default view of
 * Infractions and starts two unawaited loads: the first sets the date range from the driver's
 * earliest and latest activities, and the second refills Infractions in place so the view keeps
 * its filter. Changing the search text or either date reassigns the filter and announces the new
 * filtered count. The remaining commands set MessageErreur or pick a display colour from the event
 * type.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Data;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GestionHeuresConduite.Data;
using GestionHeuresConduite.Models;
using Microsoft.EntityFrameworkCore;

namespace GestionHeuresConduite.ViewModels
{
    public partial class InfractionsViewModel : ViewModelBase
    {
        private readonly GestionHeuresContext _context;
        private readonly Conducteur? _conducteur;
        /// <summary>
        /// Loads clear and refill this same instance, since InfractionsFiltrees is taken from it in
        /// the constructor and would not follow a replacement assigned through the setter.
        /// </summary>
        private ObservableCollection<Evenement> _infractions = new();
        private ICollectionView _infractionsFiltrees;
        private string _texteRecherche = string.Empty;
        /// <summary>
        /// These defaults, two years back and one year ahead, stay in place when the driver has no
        /// activities or the activity lookup throws.
        /// </summary>
        private DateTime _dateDebut = DateTime.Now.AddYears(-2);
        private DateTime _dateFin = DateTime.Now.AddYears(1);
        private Evenement? _infractionSelectionnee;

        public ObservableCollection<Evenement> Infractions
        {
            get => _infractions;
            set => SetProperty(ref _infractions, value);
        }

        public ICollectionView InfractionsFiltrees
        {
            get => _infractionsFiltrees;
            set => SetProperty(ref _infractionsFiltrees, value);
        }

        public string TexteRecherche
        {
            get => _texteRecherche;
            set
            {
                SetProperty(ref _texteRecherche, value);
                // Reassigning Filter makes the view re-evaluate every item, so each change of text
                // or date refreshes the visible list and its count.
                InfractionsFiltrees.Filter = FiltrerInfractions;
                OnPropertyChanged(nameof(NombreInfractionsFiltrees));
            }
        }

        public DateTime DateDebut
        {
            get => _dateDebut;
            set
            {
                SetProperty(ref _dateDebut, value);
                InfractionsFiltrees.Filter = FiltrerInfractions;
                OnPropertyChanged(nameof(NombreInfractionsFiltrees));
            }
        }

        public DateTime DateFin
        {
            get => _dateFin;
            set
            {
                SetProperty(ref _dateFin, value);
                InfractionsFiltrees.Filter = FiltrerInfractions;
                OnPropertyChanged(nameof(NombreInfractionsFiltrees));
            }
        }

        public Evenement? InfractionSelectionnee
        {
            get => _infractionSelectionnee;
            set => SetProperty(ref _infractionSelectionnee, value);
        }

        public int NombreTotalInfractions => Infractions.Count;
        /// <summary>
        /// Enumerates the view, so this counts only items that pass the current filter, and it is
        /// recomputed on every read.
        /// </summary>
        public int NombreInfractionsFiltrees => InfractionsFiltrees.Cast<Evenement>().Count();

        public InfractionsViewModel(GestionHeuresContext context, Conducteur? conducteur)
        {
            _context = context;
            _conducteur = conducteur;

            // GetDefaultView hands back the default view shared for this collection, so any other
            // binding to Infractions sees the same filter.
            InfractionsFiltrees = CollectionViewSource.GetDefaultView(Infractions);
            InfractionsFiltrees.Filter = FiltrerInfractions;

            // Both tasks run without being awaited and take turns on the shared context in this
            // order, so the dates are found before the events are added and filtered on them.
            InitialiserDatesFiltreAsync();
            ChargerInfractionsAsync();
        }

        private async Task InitialiserDatesFiltreAsync()
        {
            if (_conducteur == null)
                return;

            await _context.VerrouChargement.WaitAsync();
            try
            {
                // The start comes from the activity that begins first and the end from the one
                // that ends last, in two queries because the orderings differ; only the date part
                // of each is kept.
                var premiereActivite = await _context.Activites
                    .Where(a => a.ConducteurId == _conducteur.Id)
                    .OrderBy(a => a.DateHeureDebutLocale)
                    .FirstOrDefaultAsync();

                var derniereActivite = await _context.Activites
                    .Where(a => a.ConducteurId == _conducteur.Id)
                    .OrderByDescending(a => a.DateHeureFinLocale)
                    .FirstOrDefaultAsync();

                if (premiereActivite != null && derniereActivite != null)
                {
                    // The fields are written directly, which skips the setters' filter
                    // reassignment and count notification, so both dates are raised by name
                    // instead.
                    _dateDebut = premiereActivite.DateHeureDebutLocale.Date;
                    _dateFin = derniereActivite.DateHeureFinLocale.Date;
                    OnPropertyChanged(nameof(DateDebut));
                    OnPropertyChanged(nameof(DateFin));
                }
            }
            catch (Exception)
            {
                // Garder les valeurs par défaut
            }
            finally
            {
                _context.VerrouChargement.Release();
            }
        }

        [RelayCommand]
        private async Task ChargerInfractionsAsync()
        {
            await _context.VerrouChargement.WaitAsync();
            try
            {
                EstEnChargement = true;

                // This early return still passes through finally, so the lock is released and
                // EstEnChargement is cleared.
                if (_conducteur == null)
                {
                    MessageErreur = "Aucun conducteur sélectionné";
                    return;
                }

                var evenements = await _context.Evenements
                    .Where(e => e.ConducteurId == _conducteur.Id)
                    .OrderByDescending(e => e.DateHeureDebutLocale)
                    .ToListAsync();

                // Clearing and adding item by item keeps the same collection under the view, and
                // the view runs FiltrerInfractions on each item as it is added.
                Infractions.Clear();
                foreach (var evt in evenements)
                {
                    Infractions.Add(evt);
                }

                // Both counts are computed getters that raise nothing by themselves, so they are
                // announced after the refill.
                OnPropertyChanged(nameof(NombreTotalInfractions));
                OnPropertyChanged(nameof(NombreInfractionsFiltrees));
            }
            catch (Exception ex)
            {
                MessageErreur = $"Erreur lors du chargement des infractions : {ex.Message}";
            }
            finally
            {
                _context.VerrouChargement.Release();
                EstEnChargement = false;
            }
        }

        private bool FiltrerInfractions(object obj)
        {
            // Any object that is not an Evenement is hidden.
            var evenement = obj as Evenement;
            if (evenement == null)
                return false;

            // Filtre par date
            if (evenement.DateHeureDebutLocale.Date < DateDebut.Date ||
                evenement.DateHeureDebutLocale.Date > DateFin.Date)
                return false;

            // Filtre par texte
            if (!string.IsNullOrWhiteSpace(TexteRecherche))
            {
                // Search ignores case because both sides are lowered, and typing "/03/" matches
                // any event that starts or ends in March, since both dates are formatted as
                // day/month/year.
                var texte = TexteRecherche.ToLower();
                var match = evenement.TypeEvenement.ToLower().Contains(texte) ||
                           evenement.DateHeureDebutLocale.ToString("dd/MM/yyyy").Contains(texte) ||
                           evenement.DateHeureFinLocale.ToString("dd/MM/yyyy").Contains(texte);

                // When search text is present, the outcome rests on this match alone, once the
                // date checks have passed.
                return match;
            }

            // This is reached only when both date bounds hold; they are compared by day and are
            // inclusive, so an event at 08:00 on the start day passes even when DateDebut holds
            // 15:00.
            return true;
        }

        [RelayCommand]
        private async Task RafraichirAsync()
        {
            // Reloads the events only; the date range found at construction is not recomputed.
            await ChargerInfractionsAsync();
        }

        [RelayCommand]
        private void ExporterInfractions()
        {
            MessageErreur = "Fonctionnalité d'export en cours de développement";
        }

        [RelayCommand]
        private void AfficherDetailsInfraction()
        {
            // With nothing selected the command does nothing; otherwise only the type is shown,
            // through MessageErreur.
            if (InfractionSelectionnee == null)
                return;

            MessageErreur = $"Détails de l'infraction : {InfractionSelectionnee.TypeEvenement}";
        }

        public string GetCouleurTypeInfraction(string typeEvenement)
        {
            // Arms are tested in order and the first keyword found wins, so "Repos journalier
            // insuffisant" gets the repos colour even though it also contains "journalier"; text
            // matching no keyword gets the last colour.
            var type = typeEvenement.ToLower();
            return type switch
            {
                _ when type.Contains("repos") => "#EF4444",        // Rouge
                _ when type.Contains("conduite continue") => "#F59E0B", // Orange
                _ when type.Contains("amplitude") => "#8B5CF6",    // Violet
                _ when type.Contains("nuit") => "#1F2937",         // Gris foncé
                _ when type.Contains("hebdomadaire") => "#10B981", // Vert
                _ when type.Contains("journalier") => "#3B82F6",   // Bleu
                _ => "#6B7280"     // Gris
            };
        }
    }
}
