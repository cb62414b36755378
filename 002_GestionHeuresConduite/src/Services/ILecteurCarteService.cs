/*
 * Asynchronous contract for a card reader reached through a COM port. It lists the available
 * ports, connects and disconnects, checks whether a card is present, and reads the driver's
 * identity, activities, daily distances, events and vehicles used. Two events report a detected
 * card and reading progress. EstConnecte and ConducteurActuel expose the current state.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using GestionHeuresConduite.Models;

namespace GestionHeuresConduite.Services
{
    public interface ILecteurCarteService
    {
        event EventHandler<CarteDetecteeEventArgs>? CarteDetectee;
        event EventHandler<ProgressionLectureEventArgs>? ProgressionLecture;

        Task<List<string>> ObtenirPortsDisponiblesAsync();

        Task<bool> ConnecterAsync(string portCOM);

        Task DeconnecterAsync();

        Task<bool> VerifierPresenceCarteAsync();
        Task<Conducteur?> LireIdentificationConducteurAsync();
        /// <summary>
        /// Both bounds are optional and default to null.
        /// </summary>
        Task<List<Activite>> LireActivitesAsync(DateTime? dateDebut = null, DateTime? dateFin = null);
        Task<List<DistanceQuotidienne>> LireDistancesQuotidiennesAsync();
        Task<List<Evenement>> LireEvenementsAsync();
        Task<List<Vehicule>> LireVehiculesUtilisesAsync();

        bool EstConnecte { get; }
        Conducteur? ConducteurActuel { get; }
    }
}
