/*
 * Holds driving, rest, work and distance totals that are set from outside, and derives alerts,
 * progress percentages and remaining time from them. The percentages and remaining times use fixed
 * limits of 270 continuous, 540 daily and 3360 weekly minutes.
 */
using System;

namespace GestionHeuresConduite.Models
{
    public class StatistiquesConduite
    {
        public int TempsConduiteAujourdhui { get; set; }
        public int TempsConduiteSemaine { get; set; }
        public int TempsConduiteMois { get; set; }
        public int TempsConduiteContinu { get; set; }
        public int TempsReposAujourdhui { get; set; }
        
        // Nouveaux attributs pour la réglementation complète
        public int TempsAutreTravailAujourdhui { get; set; }
        public int TempsTravailTotal => TempsConduiteAujourdhui + TempsAutreTravailAujourdhui;
        public int TempsTravailNuit { get; set; }
        public bool ATravailDeNuit => TempsTravailNuit > 0;
        public int TempsReposRequis { get; set; }
        
        // Distance parcourue
        public double DistanceAujourdhui { get; set; }
        public double DistanceSemaine { get; set; }
        public double DistanceMois { get; set; }
        
        // Alertes de limitation
        public bool AlerteLimite4h30 => TempsConduiteContinu >= 240; // 4h = 240 min
        public bool AlerteLimite9h => TempsConduiteAujourdhui >= 480; // 8h = 480 min
        public bool AlerteLimite56h => TempsConduiteSemaine >= 3000; // 50h = 3000 min
        
        // Pourcentages pour barres de progression
        public double PourcentageLimite4h30 => Math.Min((TempsConduiteContinu / 270.0) * 100, 100);
        public double PourcentageLimite9h => Math.Min((TempsConduiteAujourdhui / 540.0) * 100, 100); // 9h = 540 min
        public double PourcentageLimite56h => Math.Min((TempsConduiteSemaine / 3360.0) * 100, 100);
        
        // Temps restant avant limite
        public int TempsRestantAvantPause => Math.Max(270 - TempsConduiteContinu, 0); // 270 min = 4h30
        public int TempsRestantAujourdhui => Math.Max(540 - TempsConduiteAujourdhui, 0); // 540 min = 9h
        public int TempsRestantSemaine => Math.Max(3360 - TempsConduiteSemaine, 0);
    }
}
