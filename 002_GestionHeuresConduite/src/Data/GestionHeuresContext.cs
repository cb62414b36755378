/*
 * Entity Framework Core context for the SQLite database of drivers and the activities, daily
 * distances, events and vehicles linked to them. OnConfiguring points each instance at one file
 * under the user's local application data folder, and creates that folder first. OnModelCreating
 * declares the keys, indexes, SQL defaults and cascading deletes. InitialiserBaseDeDonneesAsync
 * turns that model into tables, so on a fresh machine it has to run before the first query.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using GestionHeuresConduite.Models;
using Microsoft.EntityFrameworkCore;

namespace GestionHeuresConduite.Data
{
    public class GestionHeuresContext : DbContext
    {
        public DbSet<Conducteur> Conducteurs { get; set; }
        public DbSet<Activite> Activites { get; set; }
        public DbSet<DistanceQuotidienne> DistancesQuotidiennes { get; set; }
        public DbSet<Evenement> Evenements { get; set; }
        public DbSet<Vehicule> Vehicules { get; set; }

        /// <summary>
        /// One context is shared by the screens, and it takes one operation at a time: each
        /// screen's load holds this lock while it queries.
        /// </summary>
        public SemaphoreSlim VerrouChargement { get; } = new SemaphoreSlim(1, 1);

        /// <summary>
        /// The path resolves to &lt;local app data&gt;/GestionHeuresConduite/gestion_heures.db, so
        /// every instance and every run for the same user opens the same file.
        /// </summary>
        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
        {
            // Base de données dans le dossier local de l'application
            var dossierBase = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            var cheminBase = Path.Combine(dossierBase, "GestionHeuresConduite", "gestion_heures.db");

            // Créer le dossier s'il n'existe pas
            var dossier = Path.GetDirectoryName(cheminBase);
            // SQLite can create the database file but not a missing parent folder, so opening the
            // connection would fail without this step.
            if (!string.IsNullOrEmpty(dossier) && !Directory.Exists(dossier))
            {
                Directory.CreateDirectory(dossier);
            }

            optionsBuilder.UseSqlite($"Data Source={cheminBase}");
        }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            base.OnModelCreating(modelBuilder);

            // Configuration des relations
            modelBuilder.Entity<Conducteur>(entity =>
            {
                entity.HasKey(e => e.Id);
                // Unique, so saving a second driver with a card number already present fails in
                // the database.
                entity.HasIndex(e => e.NumeroCarteConduite).IsUnique();

                // SQLite fills in datetime('now') as UTC text on insert whenever EF does not send
                // a value for the column.
                entity.Property(e => e.DateCreation)
                    .HasDefaultValueSql("datetime('now')");

                // This is only an insert default, so later saves leave the column as it was unless
                // code sets it.
                entity.Property(e => e.DateModification)
                    .HasDefaultValueSql("datetime('now')");
            });

            modelBuilder.Entity<Activite>(entity =>
            {
                entity.HasKey(e => e.Id);
                // Not unique, so two activities of one driver may share a start time; the index
                // speeds lookups filtered by driver and then by start time.
                entity.HasIndex(e => new { e.ConducteurId, e.DateHeureDebut });

                entity.Property(e => e.DateCreation)
                    .HasDefaultValueSql("datetime('now')");

                // Deleting a driver also deletes its activities; distances, events and vehicles
                // below get the same cascade.
                entity.HasOne(e => e.Conducteur)
                    .WithMany(c => c.Activites)
                    .HasForeignKey(e => e.ConducteurId)
                    .OnDelete(DeleteBehavior.Cascade);
            });

            modelBuilder.Entity<DistanceQuotidienne>(entity =>
            {
                entity.HasKey(e => e.Id);
                // At most one distance row per driver for each stored Date value.
                entity.HasIndex(e => new { e.ConducteurId, e.Date }).IsUnique();

                entity.Property(e => e.DateCreation)
                    .HasDefaultValueSql("datetime('now')");

                // WithMany() is given no collection because Conducteur has none for distances,
                // unlike activities and events.
                entity.HasOne(e => e.Conducteur)
                    .WithMany()
                    .HasForeignKey(e => e.ConducteurId)
                    .OnDelete(DeleteBehavior.Cascade);
            });

            modelBuilder.Entity<Evenement>(entity =>
            {
                entity.HasKey(e => e.Id);
                entity.HasIndex(e => new { e.ConducteurId, e.DateHeureDebut });

                entity.HasOne(e => e.Conducteur)
                    .WithMany(c => c.Evenements)
                    .HasForeignKey(e => e.ConducteurId)
                    .OnDelete(DeleteBehavior.Cascade);
            });

            modelBuilder.Entity<Vehicule>(entity =>
            {
                entity.HasKey(e => e.Id);
                entity.HasIndex(e => new { e.ConducteurId, e.Immatriculation });

                entity.HasOne(e => e.Conducteur)
                    .WithMany()
                    .HasForeignKey(e => e.ConducteurId)
                    .OnDelete(DeleteBehavior.Cascade);
            });
        }

        // Méthode pour créer la base de données et ses index
        public async Task InitialiserBaseDeDonneesAsync()
        {
            // EnsureCreatedAsync creates the database and every table when none exist and leaves
            // an existing schema untouched, so later model changes are not applied by this call.
            await Database.EnsureCreatedAsync();
        }
    }
}
