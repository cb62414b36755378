/*
 * Records, for Entity Framework Core on SQLite, the model of five tables built from Activite,
 * Conducteur, DistanceQuotidienne, Evenement and Vehicule, while Up and Down are empty, so
 * applying or reverting this migration changes no table. BuildTargetModel works in three passes.
 * It first declares each entity's columns, key, indexes and table name. It then links the
 * ConducteurId of the four other entities to Conducteur. Last, it names the two collections on
 * Conducteur. EF compares this stored model with the current one when the next migration is added,
 * so it has to match what the database already holds.
 */
#nullable disable

using Microsoft.EntityFrameworkCore;

namespace GestionHeuresConduite.Migrations
{
    /// <inheritdoc />
    [Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(global::GestionHeuresConduite.Data.GestionHeuresContext))]
    [Microsoft.EntityFrameworkCore.Migrations.Migration("20251018141111_MigrationFinale")]
    public class MigrationFinale : global::Microsoft.EntityFrameworkCore.Migrations.Migration
    {
        /// <inheritdoc />
        protected override void Up(global::Microsoft.EntityFrameworkCore.Migrations.MigrationBuilder migrationBuilder)
        {
        }

        /// <inheritdoc />
        protected override void Down(global::Microsoft.EntityFrameworkCore.Migrations.MigrationBuilder migrationBuilder)
        {
        }

        /// <inheritdoc />
        protected override void BuildTargetModel(global::Microsoft.EntityFrameworkCore.ModelBuilder modelBuilder)
        {
            #pragma warning disable 612, 618
            // The annotation only records the EF Core version string and has no effect on the
            // schema.
            modelBuilder.HasAnnotation("ProductVersion", "8.0.0");

            // Activite's link to Conducteur through ConducteurId is declared in the relationship
            // pass further down, not in this block.
            modelBuilder.Entity("GestionHeuresConduite.Models.Activite", b =>
                {
                    // ValueGeneratedOnAdd on an INTEGER key lets SQLite assign Id on insert, so a
                    // new entity keeps Id at 0 until it is saved.
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    // A nullable bool stored as INTEGER has three states: null for no value, 0 for
                    // false and 1 for true.
                    b.Property<bool?>("CarteRetiree")
                        .HasColumnType("INTEGER");

                    b.Property<int>("ConducteurId")
                        .HasColumnType("INTEGER");

                    // ValueGeneratedOnAdd with the SQL default datetime('now') lets SQLite fill
                    // DateCreation on insert as UTC text in the form YYYY-MM-DD HH:MM:SS when EF
                    // sends no value.
                    b.Property<System.DateTime>("DateCreation")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasDefaultValueSql("datetime('now')");

                    // Three start instants sit side by side: DateHeureDebut, which is the one
                    // indexed below, and the separate Locale and Utc columns; the model enforces
                    // no relation between them, so code writing one must keep the others
                    // consistent.
                    b.Property<System.DateTime>("DateHeureDebut")
                        .HasColumnType("TEXT");

                    b.Property<System.DateTime>("DateHeureDebutLocale")
                        .HasColumnType("TEXT");

                    b.Property<System.DateTime>("DateHeureDebutUtc")
                        .HasColumnType("TEXT");

                    b.Property<System.DateTime>("DateHeureFinLocale")
                        .HasColumnType("TEXT");

                    b.Property<System.DateTime>("DateHeureFinUtc")
                        .HasColumnType("TEXT");

                    // Here DistanceKm is a nullable REAL, unlike DistanceQuotidienne's DistanceKm,
                    // which is a required INTEGER.
                    b.Property<double?>("DistanceKm")
                        .HasColumnType("REAL");

                    b.Property<bool>("EstConforme")
                        .HasColumnType("INTEGER");

                    // SQLite does not enforce a declared maximum length on TEXT, so a string
                    // longer than 20, 200 or 500 characters is stored as it is unless it is
                    // checked before saving.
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

                    // TypeActivite is stored as a plain INTEGER, and the snapshot records no value
                    // conversion for it.
                    b.Property<int>("TypeActivite")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    // This composite index is not unique, so one driver may have several
                    // activities with the same DateHeureDebut; it serves lookups filtered by
                    // ConducteurId and then by start time.
                    b.HasIndex("ConducteurId", "DateHeureDebut");

                    b.ToTable("Activites");
                });

            modelBuilder.Entity("GestionHeuresConduite.Models.Conducteur", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<System.DateTime>("DateCreation")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasDefaultValueSql("datetime('now')");

                    b.Property<System.DateTime>("DateDelivranceCarte")
                        .HasColumnType("TEXT");

                    b.Property<System.DateTime>("DateExpirationCarte")
                        .HasColumnType("TEXT");

                    // ValueGeneratedOnAdd applies only on insert, so DateModification gets
                    // datetime('now') once and is not refreshed on update unless code sets it.
                    b.Property<System.DateTime>("DateModification")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasDefaultValueSql("datetime('now')");

                    b.Property<System.DateTime>("DateNaissance")
                        .HasColumnType("TEXT");

                    b.Property<string>("Nom")
                        .IsRequired()
                        .HasMaxLength(100)
                        .HasColumnType("TEXT");

                    b.Property<string>("NumeroCarteConduite")
                        .IsRequired()
                        .HasMaxLength(50)
                        .HasColumnType("TEXT");

                    // PaysEmission is required and limited to 3 characters, a limit SQLite itself
                    // does not enforce.
                    b.Property<string>("PaysEmission")
                        .IsRequired()
                        .HasMaxLength(3)
                        .HasColumnType("TEXT");

                    b.Property<string>("Prenom")
                        .IsRequired()
                        .HasMaxLength(100)
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    // Because this index is unique, saving a second Conducteur with an existing
                    // NumeroCarteConduite makes SQLite reject the insert, and SaveChanges raises a
                    // DbUpdateException.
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

                    b.Property<System.DateTime>("Date")
                        .HasColumnType("TEXT");

                    b.Property<System.DateTime>("DateCreation")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT")
                        .HasDefaultValueSql("datetime('now')");

                    b.Property<int>("DistanceKm")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    // The unique (ConducteurId, Date) pair allows at most one row per driver for
                    // each Date value; Date is stored as TEXT that includes the time, so the same
                    // day at 00:00 and at 12:00 counts as two distinct keys.
                    b.HasIndex("ConducteurId", "Date")
                        .IsUnique();

                    b.ToTable("DistancesQuotidiennes");
                });

            modelBuilder.Entity("GestionHeuresConduite.Models.Evenement", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    // CodeEvenement is a byte, which limits it to values from 0 to 255.
                    b.Property<byte>("CodeEvenement")
                        .HasColumnType("INTEGER");

                    b.Property<int>("ConducteurId")
                        .HasColumnType("INTEGER");

                    b.Property<System.DateTime>("DateHeureDebut")
                        .HasColumnType("TEXT");

                    b.Property<System.DateTime>("DateHeureDebutLocale")
                        .HasColumnType("TEXT");

                    b.Property<System.DateTime>("DateHeureDebutUtc")
                        .HasColumnType("TEXT");

                    b.Property<System.DateTime>("DateHeureFinLocale")
                        .HasColumnType("TEXT");

                    b.Property<System.DateTime>("DateHeureFinUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("DonneesComplementaires")
                        .HasMaxLength(500)
                        .HasColumnType("TEXT");

                    // TypeEvenement is required, so an Evenement saved with a null TypeEvenement
                    // fails the NOT NULL constraint.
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

                    // ConducteurId is nullable here, so a Vehicule can exist with no Conducteur
                    // attached.
                    b.Property<int?>("ConducteurId")
                        .HasColumnType("INTEGER");

                    b.Property<System.DateTime?>("DateDerniereUtilisation")
                        .HasColumnType("TEXT");

                    b.Property<System.DateTime?>("DatePremiereUtilisation")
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

                    // This index is not unique, so the same Immatriculation may appear more than
                    // once for the same ConducteurId, or with a null ConducteurId.
                    b.HasIndex("ConducteurId", "Immatriculation");

                    b.ToTable("Vehicules");
                });

            modelBuilder.Entity("GestionHeuresConduite.Models.Activite", b =>
                {
                    // This is a required link with cascade delete: removing a Conducteur also
                    // removes all of its Activite rows.
                    b.HasOne("GestionHeuresConduite.Models.Conducteur", "Conducteur")
                        .WithMany("Activites")
                        .HasForeignKey("ConducteurId")
                        .OnDelete(global::Microsoft.EntityFrameworkCore.DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("Conducteur");
                });

            modelBuilder.Entity("GestionHeuresConduite.Models.DistanceQuotidienne", b =>
                {
                    // WithMany() takes no name, so Conducteur has no collection of
                    // DistanceQuotidienne; these rows are reached only from the child side or by
                    // querying ConducteurId, and they are still deleted with their Conducteur.
                    b.HasOne("GestionHeuresConduite.Models.Conducteur", "Conducteur")
                        .WithMany()
                        .HasForeignKey("ConducteurId")
                        .OnDelete(global::Microsoft.EntityFrameworkCore.DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("Conducteur");
                });

            modelBuilder.Entity("GestionHeuresConduite.Models.Evenement", b =>
                {
                    // This mirrors the Activite link: Evenement rows require a Conducteur, appear
                    // in its Evenements collection and are deleted along with it.
                    b.HasOne("GestionHeuresConduite.Models.Conducteur", "Conducteur")
                        .WithMany("Evenements")
                        .HasForeignKey("ConducteurId")
                        .OnDelete(global::Microsoft.EntityFrameworkCore.DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("Conducteur");
                });

            modelBuilder.Entity("GestionHeuresConduite.Models.Vehicule", b =>
                {
                    // The link is optional but still cascades, so vehicles tied to a deleted
                    // Conducteur are deleted rather than set to null, while vehicles with a null
                    // ConducteurId are unaffected.
                    b.HasOne("GestionHeuresConduite.Models.Conducteur", "Conducteur")
                        .WithMany()
                        .HasForeignKey("ConducteurId")
                        .OnDelete(global::Microsoft.EntityFrameworkCore.DeleteBehavior.Cascade);

                    b.Navigation("Conducteur");
                });

            // Activites and Evenements are the only collections declared on Conducteur;
            // DistanceQuotidienne and Vehicule have no inverse navigation.
            modelBuilder.Entity("GestionHeuresConduite.Models.Conducteur", b =>
                {
                    b.Navigation("Activites");

                    b.Navigation("Evenements");
                });
            #pragma warning restore 612, 618
        }
    }
}
