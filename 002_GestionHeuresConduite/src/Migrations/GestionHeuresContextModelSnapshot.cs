/*
 * Records the database model that the EF Core migrations were built against: the same five
 * entities as GestionHeuresContext, with each column's SQLite type, length, default, index and
 * foreign key. Migration tooling compares the context's current model with this one to work out
 * what the next migration must change. Entities are named by string, so this model does not depend
 * on the model classes. A first pass lists each entity's columns, and a second pass adds the
 * relationships and navigations.
 */
using System;
using GestionHeuresConduite.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

#nullable disable

namespace GestionHeuresConduite.Migrations
{
    [DbContext(typeof(GestionHeuresContext))]
    partial class GestionHeuresContextModelSnapshot : ModelSnapshot
    {
        protected override void BuildModel(ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            modelBuilder.HasAnnotation("ProductVersion", "8.0.0");

            modelBuilder.Entity("GestionHeuresConduite.Models.Activite", b =>
            {
                // Integer keys with ValueGeneratedOnAdd are assigned by SQLite on insert, so an
                // entity saved with Id 0 receives the database's value.
                b.Property<int>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("INTEGER");

                // A nullable bool is stored as INTEGER 0 or 1, and as NULL when unset.
                b.Property<bool?>("CarteRetiree")
                    .HasColumnType("INTEGER");

                b.Property<int>("ConducteurId")
                    .HasColumnType("INTEGER");

                // When DateCreation is still default(DateTime), EF leaves it out of the INSERT and
                // SQLite writes datetime('now') instead.
                b.Property<DateTime>("DateCreation")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("TEXT")
                    .HasDefaultValueSql("datetime('now')");

                // DateTime columns are TEXT in SQLite, and EF writes them in a sortable year-first
                // form, so the (ConducteurId, DateHeureDebut) index orders rows by time.
                b.Property<DateTime>("DateHeureDebut")
                    .HasColumnType("TEXT");

                // Besides DateHeureDebut, an activity keeps its start and end in both local time
                // and UTC as separate columns, and nothing here ties their values together.
                b.Property<DateTime>("DateHeureDebutLocale")
                    .HasColumnType("TEXT");

                b.Property<DateTime>("DateHeureDebutUtc")
                    .HasColumnType("TEXT");

                b.Property<DateTime>("DateHeureFinLocale")
                    .HasColumnType("TEXT");

                b.Property<DateTime>("DateHeureFinUtc")
                    .HasColumnType("TEXT");

                // REAL and nullable, so an activity may have no distance, unlike
                // DistanceQuotidienne, where DistanceKm is a required integer.
                b.Property<double?>("DistanceKm")
                    .HasColumnType("REAL");

                b.Property<bool>("EstConforme")
                    .HasColumnType("INTEGER");

                // SQLite does not enforce the length of TEXT columns, so these maximums describe
                // the model rather than limit what is stored.
                b.Property<string>("ImmatriculationVehicule")
                    .HasMaxLength(20)
                    .HasColumnType("TEXT");

                b.Property<string>("LieuDebut")
                    .HasMaxLength(200)
                    .HasColumnType("TEXT");

                b.Property<string>("LieuFin")
                    .HasMaxLength(200)
                    .HasColumnType("TEXT");

                b.Property<string>("MessageNonConformite")
                    .HasMaxLength(500)
                    .HasColumnType("TEXT");

                b.Property<string>("Remarques")
                    .HasMaxLength(500)
                    .HasColumnType("TEXT");

                b.Property<int>("TypeActivite")
                    .HasColumnType("INTEGER");

                b.HasKey("Id");

                b.HasIndex("ConducteurId", "DateHeureDebut");

                b.ToTable("Activites");
            });

            modelBuilder.Entity("GestionHeuresConduite.Models.Conducteur", b =>
            {
                b.Property<int>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("INTEGER");

                // Conducteur carries both DateCreation and DateModification with the
                // datetime('now') default, and both are generated only on insert.
                b.Property<DateTime>("DateCreation")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("TEXT")
                    .HasDefaultValueSql("datetime('now')");

                b.Property<DateTime>("DateDelivranceCarte")
                    .HasColumnType("TEXT");

                b.Property<DateTime>("DateExpirationCarte")
                    .HasColumnType("TEXT");

                b.Property<DateTime>("DateModification")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("TEXT")
                    .HasDefaultValueSql("datetime('now')");

                b.Property<DateTime>("DateNaissance")
                    .HasColumnType("TEXT");

                // IsRequired makes these columns NOT NULL, so saving a driver with a null name,
                // first name, card number or country fails.
                b.Property<string>("Nom")
                    .IsRequired()
                    .HasMaxLength(100)
                    .HasColumnType("TEXT");

                b.Property<string>("NumeroCarteConduite")
                    .IsRequired()
                    .HasMaxLength(50)
                    .HasColumnType("TEXT");

                b.Property<string>("PaysEmission")
                    .IsRequired()
                    .HasMaxLength(3)
                    .HasColumnType("TEXT");

                b.Property<string>("Prenom")
                    .IsRequired()
                    .HasMaxLength(100)
                    .HasColumnType("TEXT");

                b.HasKey("Id");

                // This unique index keeps any two drivers from sharing a card number.
                b.HasIndex("NumeroCarteConduite")
                    .IsUnique();

                b.ToTable("Conducteurs");
            });

            modelBuilder.Entity("GestionHeuresConduite.Models.DistanceQuotidienne", b =>
            {
                b.Property<int>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("INTEGER");

                b.Property<int>("ConducteurId")
                    .HasColumnType("INTEGER");

                b.Property<DateTime>("Date")
                    .HasColumnType("TEXT");

                b.Property<DateTime>("DateCreation")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("TEXT")
                    .HasDefaultValueSql("datetime('now')");

                // Whole kilometres, with at most one row per driver and Date because of the unique
                // index below.
                b.Property<int>("DistanceKm")
                    .HasColumnType("INTEGER");

                b.HasKey("Id");

                b.HasIndex("ConducteurId", "Date")
                    .IsUnique();

                b.ToTable("DistancesQuotidiennes");
            });

            modelBuilder.Entity("GestionHeuresConduite.Models.Evenement", b =>
            {
                b.Property<int>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("INTEGER");

                // A byte property stored as INTEGER, so its values run from 0 to 255.
                b.Property<byte>("CodeEvenement")
                    .HasColumnType("INTEGER");

                b.Property<int>("ConducteurId")
                    .HasColumnType("INTEGER");

                b.Property<DateTime>("DateHeureDebut")
                    .HasColumnType("TEXT");

                b.Property<DateTime>("DateHeureDebutLocale")
                    .HasColumnType("TEXT");

                b.Property<DateTime>("DateHeureDebutUtc")
                    .HasColumnType("TEXT");

                b.Property<DateTime>("DateHeureFinLocale")
                    .HasColumnType("TEXT");

                b.Property<DateTime>("DateHeureFinUtc")
                    .HasColumnType("TEXT");

                b.Property<string>("DonneesComplementaires")
                    .HasMaxLength(500)
                    .HasColumnType("TEXT");

                // Among the event's text columns only TypeEvenement is required, so
                // DonneesComplementaires may be NULL.
                b.Property<string>("TypeEvenement")
                    .IsRequired()
                    .HasMaxLength(100)
                    .HasColumnType("TEXT");

                b.HasKey("Id");

                b.HasIndex("ConducteurId", "DateHeureDebut");

                b.ToTable("Evenements");
            });

            modelBuilder.Entity("GestionHeuresConduite.Models.Vehicule", b =>
            {
                b.Property<int>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("INTEGER");

                // A nullable foreign key, so a vehicle row can exist without a driver, and the
                // relation below is not marked IsRequired.
                b.Property<int?>("ConducteurId")
                    .HasColumnType("INTEGER");

                b.Property<DateTime?>("DateDerniereUtilisation")
                    .HasColumnType("TEXT");

                b.Property<DateTime?>("DatePremiereUtilisation")
                    .HasColumnType("TEXT");

                b.Property<string>("Immatriculation")
                    .IsRequired()
                    .HasMaxLength(20)
                    .HasColumnType("TEXT");

                b.Property<string>("NomConstructeur")
                    .IsRequired()
                    .HasMaxLength(50)
                    .HasColumnType("TEXT");

                b.Property<string>("TypeApprobation")
                    .IsRequired()
                    .HasMaxLength(10)
                    .HasColumnType("TEXT");

                b.Property<string>("TypeVehicule")
                    .IsRequired()
                    .HasMaxLength(50)
                    .HasColumnType("TEXT");

                b.HasKey("Id");

                // Not unique, so the same registration can be stored more than once for one
                // driver.
                b.HasIndex("ConducteurId", "Immatriculation");

                b.ToTable("Vehicules");
            });

            modelBuilder.Entity("GestionHeuresConduite.Models.Activite", b =>
            {
                // A required link: an activity needs a ConducteurId, and deleting the driver
                // removes its activities with it.
                b.HasOne("GestionHeuresConduite.Models.Conducteur", "Conducteur")
                    .WithMany("Activites")
                    .HasForeignKey("ConducteurId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();

                b.Navigation("Conducteur");
            });

            modelBuilder.Entity("GestionHeuresConduite.Models.DistanceQuotidienne", b =>
            {
                b.HasOne("GestionHeuresConduite.Models.Conducteur", "Conducteur")
                    .WithMany()
                    .HasForeignKey("ConducteurId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();

                b.Navigation("Conducteur");
            });

            modelBuilder.Entity("GestionHeuresConduite.Models.Evenement", b =>
            {
                b.HasOne("GestionHeuresConduite.Models.Conducteur", "Conducteur")
                    .WithMany("Evenements")
                    .HasForeignKey("ConducteurId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();

                b.Navigation("Conducteur");
            });

            modelBuilder.Entity("GestionHeuresConduite.Models.Vehicule", b =>
            {
                // Optional yet cascading: vehicles with no driver are kept, while those linked to
                // a deleted driver are removed with it.
                b.HasOne("GestionHeuresConduite.Models.Conducteur", "Conducteur")
                    .WithMany()
                    .HasForeignKey("ConducteurId")
                    .OnDelete(DeleteBehavior.Cascade);

                b.Navigation("Conducteur");
            });

            // Only Activites and Evenements are collections on Conducteur, so distances and
            // vehicles reach their driver in one direction only.
            modelBuilder.Entity("GestionHeuresConduite.Models.Conducteur", b =>
            {
                b.Navigation("Activites");

                b.Navigation("Evenements");
            });
#pragma warning restore 612, 618
        }
    }
}
