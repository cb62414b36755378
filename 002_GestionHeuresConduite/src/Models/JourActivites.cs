/*
 * Groups one day's activities, infractions and distance for display; its date, name and totals are
 * filled in from outside.
 */
using System;
using System.Collections.Generic;

namespace GestionHeuresConduite.Models
{
    public class JourActivites
    {
        public DateTime Date { get; set; }
        public string NomJour { get; set; } = "";
        public List<Activite> Activites { get; set; } = new();
        public List<Evenement> Infractions { get; set; } = new(); // Infractions du jour
        public double DistanceKm { get; set; }
    }
}
