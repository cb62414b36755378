/*
 * Loads one driver's events from the database context into bindable collections and counts, and
 * lets the view narrow the list to a single event type. The constructor starts
 * ChargerEvenementsAsync without awaiting it. That method and FiltrerEvenementsAsync both wait on
 * the context's VerrouChargement before querying and release it in finally, so their queries on
 * the shared context take turns. A full load fills Evenements, EvenementsRecents and both counts
 * from one query, while a filter replaces only Evenements. With no driver, both commands return at
 * once and every collection stays empty.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GestionHeuresConduite.Data;
using GestionHeuresConduite.Models;
using Microsoft.EntityFrameworkCore;

namespace GestionHeuresConduite.ViewModels
{
    public partial class EvenementsViewModel : ViewModelBase
    {
        private readonly GestionHeuresContext _context;
        /// <summary>
        /// Null means no driver is selected, and both commands then return before touching the
        /// context.
        /// </summary>
        private readonly Conducteur? _conducteur;

        [ObservableProperty]
        private ObservableCollection<Evenement> _evenements = new();

        [ObservableProperty]
        private ObservableCollection<Evenement> _evenementsRecents = new();

        [ObservableProperty]
        private bool _estEnChargement;

        [ObservableProperty]
        private string? _messageErreur;

        [ObservableProperty]
        private int _nombreTotal;

        [ObservableProperty]
        private int _nombreMoisCourant;

        /// <summary>
        /// Holds the last type given to FiltrerEvenementsAsync; "Tous" means no filter and leads to
        /// a full reload.
        /// </summary>
        [ObservableProperty]
        private string _filtre = "Tous";

        public EvenementsViewModel(GestionHeuresContext context, Conducteur? conducteur)
        {
            _context = context;
            _conducteur = conducteur;

            // Charger les données au démarrage
            ChargerEvenementsAsync();
        }

        [RelayCommand]
        private async Task ChargerEvenementsAsync()
        {
            if (_conducteur == null)
                return;

            // The null check comes before this wait, so with no driver the lock is never taken and
            // finally never releases it.
            await _context.VerrouChargement.WaitAsync();
            try
            {
                EstEnChargement = true;
                MessageErreur = null;

                var evenements = await _context.Evenements
                    .Where(e => e.ConducteurId == _conducteur.Id)
                    .OrderByDescending(e => e.DateHeureDebutLocale)
                    .ToListAsync();

                // A new collection is assigned rather than refilling the old one, so the generated
                // property raises one change and bound lists rebind once instead of once per item.
                Evenements = new ObservableCollection<Evenement>(evenements);

                // Charger les événements récents (30 jours)
                var dateDebut30Jours = DateTime.Now.AddDays(-30);
                // The cutoff keeps the current time of day: run at 14:00, an event that began 30
                // days earlier at 13:00 is left out, while one at 15:00 is kept.
                EvenementsRecents = new ObservableCollection<Evenement>(
                    evenements.Where(e => e.DateHeureDebutLocale >= dateDebut30Jours));

                // Calculer les statistiques
                NombreTotal = evenements.Count;

                // Midnight on the first day of the current month; every later event counts,
                // including future ones, and the count comes from the list already in memory.
                var debutMois = new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1);
                NombreMoisCourant = evenements.Count(e => e.DateHeureDebutLocale >= debutMois);
            }
            catch (Exception ex)
            {
                // Only the message is set, so the collections keep whatever they held before the
                // failing step.
                MessageErreur = $"Erreur lors du chargement des événements : {ex.Message}";
            }
            finally
            {
                _context.VerrouChargement.Release();
                EstEnChargement = false;
            }
        }

        [RelayCommand]
        private async Task FiltrerEvenementsAsync(string typeFiltre)
        {
            if (_conducteur == null)
                return;

            // A null argument falls back to "Tous", which means the full reload.
            Filtre = typeFiltre ?? "Tous";

            if (Filtre == "Tous")
            {
                // The reload runs before this method takes VerrouChargement, because
                // ChargerEvenementsAsync waits on it itself.
                await ChargerEvenementsAsync();
                return;
            }

            // A filtered type is queried after any load still running on the shared context, and
            // only Evenements is replaced; EvenementsRecents, NombreTotal and NombreMoisCourant
            // keep their values from the last full load.
            await _context.VerrouChargement.WaitAsync();
            try
            {
                // TypeEvenement is compared for equality with Filtre, and results use the same
                // newest-first order as the full load.
                var evenementsFiltres = await _context.Evenements
                    .Where(e => e.ConducteurId == _conducteur.Id && e.TypeEvenement == Filtre)
                    .OrderByDescending(e => e.DateHeureDebutLocale)
                    .ToListAsync();

                Evenements = new ObservableCollection<Evenement>(evenementsFiltres);
            }
            finally
            {
                _context.VerrouChargement.Release();
            }
        }
    }
}
