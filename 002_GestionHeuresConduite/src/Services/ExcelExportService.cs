/*
 * Builds Excel workbooks with EPPlus from activity records and returns the path of the file saved
 * in the system temp folder. Each public export reads an optional version.txt beside the
 * executable, draws a four-row title block through its own header helper, writes a styled header
 * row at row 7, fills data from row 8 and ends with an italic footer. The detail export writes one
 * row per activity. The summary export writes one row per day, totalled through
 * CalculerTotalActivite and FormaterDuree, then a period-total row. Nothing is awaited, so all
 * work, the file write included, finishes before the task is returned.
 */
using GestionHeuresConduite.Models;
using OfficeOpenXml;
using OfficeOpenXml.Style;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System;

namespace GestionHeuresConduite.Services
{
    public class ExcelExportService
    {
        /// <summary>
        /// Writes activities in the given list order, one row each, with no sorting or grouping; an
        /// empty list still produces the title block, header row and footer, and the info line then
        /// reads 0 activité(s).
        /// </summary>
        public static async Task<string> ExporterActivitesAsync(List<Activite> activites, string? periode = null, string? conducteurNom = null)
        {
            using var package = new ExcelPackage();
            var worksheet = package.Workbook.Worksheets.Add("Activités");

            // En-tête Talsanex
            var currentDirectory = AppDomain.CurrentDomain.BaseDirectory;
            var versionFilePath = Path.Combine(currentDirectory, "version.txt");
            // Falls back to the built-in label when version.txt is absent beside the executable;
            // when present, its trimmed text is shown with a v in front.
            string version = "v1.0.8";
            if (File.Exists(versionFilePath))
            {
                version = "v" + File.ReadAllText(versionFilePath).Trim();
            }

            // The header helper fills rows 1 to 4 and shrinks rows 5 and 6 into spacers, which is
            // why the column headers start at row 7.
            CreerEnTeteTalsanex(worksheet, version, periode, conducteurNom, activites.Count);

            // En-têtes du tableau de données (ligne 7)
            var currentRow = 7;
            // Each tuple pairs a header caption with the column width applied in the loop below;
            // the order must match the eight value columns written per activity.
            var headers = new[] { 
                ("Date début", 15), 
                ("Heure début", 12), 
                ("Date fin", 15), 
                ("Heure fin", 12), 
                ("Type", 20), 
                ("Durée", 12), 
                ("Immatriculation", 18),
                ("Remarques", 30)
            };

            for (int i = 0; i < headers.Length; i++)
            {
                var cell = worksheet.Cells[currentRow, i + 1];
                cell.Value = headers[i].Item1;
                cell.Style.Font.Bold = true;
                cell.Style.Fill.PatternType = ExcelFillStyle.Solid;
                cell.Style.Fill.BackgroundColor.SetColor(System.Drawing.Color.FromArgb(68, 114, 196));
                cell.Style.Font.Color.SetColor(System.Drawing.Color.White);
                cell.Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
                cell.Style.Border.BorderAround(ExcelBorderStyle.Thin);
                
                // Définir la largeur de colonne
                worksheet.Column(i + 1).Width = headers[i].Item2;
            }
            
            // Données
            var dataStartRow = currentRow + 1;
            // Data starts right under the header row, at row 8.
            int row = dataStartRow;
            foreach (var activite in activites)
            {
                // The / in these custom formats is replaced by the current culture's date
                // separator and : by its time separator, so the text can differ from the pattern
                // on machines with other regional settings.
                worksheet.Cells[row, 1].Value = activite.DateHeureDebutLocale.ToString("dd/MM/yyyy");
                worksheet.Cells[row, 2].Value = activite.DateHeureDebutLocale.ToString("HH:mm");
                worksheet.Cells[row, 3].Value = activite.DateHeureFinLocale.ToString("dd/MM/yyyy");
                worksheet.Cells[row, 4].Value = activite.DateHeureFinLocale.ToString("HH:mm");
                worksheet.Cells[row, 5].Value = ObtenirLibelleTypeActivite(activite.TypeActivite);
                // Duration is taken as the activity's own formatted text, unlike the summary
                // export, which formats TimeSpan totals through FormaterDuree.
                worksheet.Cells[row, 6].Value = activite.DureeFormatee;
                // Missing registration and remarks become empty strings rather than null cell
                // values.
                worksheet.Cells[row, 7].Value = activite.ImmatriculationVehicule ?? "";
                worksheet.Cells[row, 8].Value = activite.Remarques ?? "";
                
                for (int col = 1; col <= 8; col++)
                {
                    worksheet.Cells[row, col].Style.Border.BorderAround(ExcelBorderStyle.Thin);
                }

                // Styles alternés pour les lignes
                if (row % 2 == 0)
                {
                    // Even rows are shaded, and with data starting at row 8 this gives the grey
                    // fill to the first, third, fifth and later odd-numbered activities.
                    for (int col = 1; col <= 12; col++)
                    {
                        worksheet.Cells[row, col].Style.Fill.PatternType = ExcelFillStyle.Solid;
                        worksheet.Cells[row, col].Style.Fill.BackgroundColor.SetColor(System.Drawing.Color.FromArgb(248, 248, 248));
                    }
                }
                
                row++;
            }

            // Pied de page
            var footerRow = row + 2;
            // The footer sits two blank rows below the last data row: with three activities in
            // rows 8 to 10, row ends at 11 and the footer lands on row 13.
            worksheet.Cells[footerRow, 1, footerRow, 12].Merge = true;
            var footerCell = worksheet.Cells[footerRow, 1];
            footerCell.Value = $"Généré par Talsanex {version} - https://heures-conduite.example - {DateTime.Now:dd/MM/yyyy HH:mm}";
            footerCell.Style.Font.Size = 10;
            footerCell.Style.Font.Italic = true;
            footerCell.Style.Font.Color.SetColor(System.Drawing.Color.Gray);
            footerCell.Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;

            // The file name includes the minute, so a unique prefix keeps two exports with the same
            // period and driver in the same minute apart.
            string nomFichier = GenererNomFichier(periode, conducteurNom);
            // Guid format N gives 32 hex digits without hyphens, placed before the readable name;
            // the full path is returned so the caller can open or move the file.
            var filePath = Path.Combine(Path.GetTempPath(), $"{Guid.NewGuid():N}_{nomFichier}");
            package.SaveAs(new FileInfo(filePath));
            return filePath;
        }

        /// <summary>
        /// Writes the detail export's title block: title, subtitle with version, an info line built
        /// from the optional period and driver, and the export timestamp, each in its own merged
        /// band on rows 1 to 4.
        /// </summary>
        private static void CreerEnTeteTalsanex(ExcelWorksheet worksheet, string version, string? periode, string? conducteurNom, int nombreActivites)
        {
            // Titre principal
            worksheet.Cells[1, 1, 1, 6].Merge = true;
            var titleCell = worksheet.Cells[1, 1];
            titleCell.Value = "🚛 Talsanex";
            titleCell.Style.Font.Size = 24;
            titleCell.Style.Font.Bold = true;
            titleCell.Style.Font.Color.SetColor(System.Drawing.Color.FromArgb(68, 114, 196));
            titleCell.Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
            titleCell.Style.VerticalAlignment = ExcelVerticalAlignment.Center;

            // Sous-titre avec version
            worksheet.Cells[2, 1, 2, 5].Merge = true;
            var subtitleCell = worksheet.Cells[2, 1];
            subtitleCell.Value = $"{version} - Gestion des heures de conduite - https://heures-conduite.example";
            subtitleCell.Style.Font.Size = 12;
            subtitleCell.Style.Font.Color.SetColor(System.Drawing.Color.FromArgb(100, 100, 100));
            subtitleCell.Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;

            // Informations du rapport
            worksheet.Cells[3, 1, 3, 7].Merge = true;
            var infoCell = worksheet.Cells[3, 1];
            string infoText = "Rapport d'activités";
            // Null or empty period and driver are simply left out, so with neither given and five
            // activities the line reads Rapport d'activités - 5 activité(s).
            if (!string.IsNullOrEmpty(periode))
                infoText += $" - Période : {periode}";
            if (!string.IsNullOrEmpty(conducteurNom))
                infoText += $" - Conducteur : {conducteurNom}";
            infoText += $" - {nombreActivites} activité(s)";
            
            infoCell.Value = infoText;
            infoCell.Style.Font.Size = 11;
            infoCell.Style.Font.Bold = true;
            infoCell.Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;

            // Date d'export
            worksheet.Cells[4, 1, 4, 8].Merge = true;
            var dateExportCell = worksheet.Cells[4, 1];
            // dddd and MMMM spell out the day and month names in the current culture, and the
            // quoted à is copied literally.
            dateExportCell.Value = $"Exporté le {DateTime.Now:dddd dd MMMM yyyy 'à' HH:mm}";
            dateExportCell.Style.Font.Size = 10;
            dateExportCell.Style.Font.Italic = true;
            dateExportCell.Style.Font.Color.SetColor(System.Drawing.Color.Gray);
            dateExportCell.Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;

            // Ligne de séparation
            worksheet.Row(5).Height = 5;
            // Rows 5 and 6 are kept at height 5 to form a thin gap between the title block and the
            // table header on row 7.
            worksheet.Row(6).Height = 5;
        }

        /// <summary>
        /// Builds the readable part of the export file name: fixed prefix, optional cleaned period,
        /// optional cleaned driver name, then a minute-precision timestamp.
        /// </summary>
        private static string GenererNomFichier(string? periode, string? conducteurNom)
        {
            string nomBase = "Talsanex_Activites";
            
            if (!string.IsNullOrEmpty(periode))
            {
                // Nettoyer la période pour le nom de fichier
                string periodeNettoyee = periode.Replace("/", "-").Replace(" ", "_").Replace(":", "");
                nomBase += $"_{periodeNettoyee}";
            }
            
            if (!string.IsNullOrEmpty(conducteurNom))
            {
                // Nettoyer le nom du conducteur
                string conducteurNettoye = conducteurNom.Replace(" ", "_").Replace("/", "-");
                nomBase += $"_{conducteurNettoye}";
            }
            
            // Hyphens and underscores in this format are plain literals, not culture separators;
            // with no period or driver the name is Talsanex_Activites_ followed by the
            // yyyy-MM-dd_HH-mm stamp and .xlsx.
            nomBase += $"_{DateTime.Now:yyyy-MM-dd_HH-mm}";
            return nomBase + ".xlsx";
        }

        /// <summary>
        /// Maps the four known activity types to display labels; any other value falls back to the
        /// enum's own ToString, which is its number when no member matches.
        /// </summary>
        private static string ObtenirLibelleTypeActivite(TypeActivite type)
        {
            return type switch
            {
                TypeActivite.Conduite => "Conduite",
                TypeActivite.Repos => "Repos",
                TypeActivite.Disponibilite => "Disponibilité",
                TypeActivite.AutreTravail => "Autre travail",
                _ => type.ToString()
            };
        }

        /// <summary>
        /// Same layout as the detail header, but titled Résumé par jour, counting days instead of
        /// activities, with every band merged across the seven summary columns.
        /// </summary>
        private static void CreerEnTeteTalsanexResume(ExcelWorksheet worksheet, string version, string? periode, string? conducteurNom, int nombreJours)
        {
            // Titre principal
            worksheet.Cells[1, 1, 1, 7].Merge = true;
            var titleCell = worksheet.Cells[1, 1];
            titleCell.Value = "🚛 Talsanex";
            titleCell.Style.Font.Size = 24;
            titleCell.Style.Font.Bold = true;
            titleCell.Style.Font.Color.SetColor(System.Drawing.Color.FromArgb(68, 114, 196));
            titleCell.Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
            titleCell.Style.VerticalAlignment = ExcelVerticalAlignment.Center;

            // Sous-titre avec version
            worksheet.Cells[2, 1, 2, 7].Merge = true;
            var subtitleCell = worksheet.Cells[2, 1];
            subtitleCell.Value = $"{version} - Gestion des heures de conduite - https://heures-conduite.example";
            subtitleCell.Style.Font.Size = 12;
            subtitleCell.Style.Font.Color.SetColor(System.Drawing.Color.FromArgb(100, 100, 100));
            subtitleCell.Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;

            // Informations du rapport
            worksheet.Cells[3, 1, 3, 7].Merge = true;
            var infoCell = worksheet.Cells[3, 1];
            string infoText = "Résumé par jour";
            if (!string.IsNullOrEmpty(periode))
                infoText += $" - Période : {periode}";
            if (!string.IsNullOrEmpty(conducteurNom))
                infoText += $" - Conducteur : {conducteurNom}";
            infoText += $" - {nombreJours} jour(s)";
            
            infoCell.Value = infoText;
            infoCell.Style.Font.Size = 11;
            infoCell.Style.Font.Bold = true;
            infoCell.Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;

            // Date d'export
            worksheet.Cells[4, 1, 4, 7].Merge = true;
            var dateExportCell = worksheet.Cells[4, 1];
            dateExportCell.Value = $"Exporté le {DateTime.Now:dddd dd MMMM yyyy 'à' HH:mm}";
            dateExportCell.Style.Font.Size = 10;
            dateExportCell.Style.Font.Italic = true;
            dateExportCell.Style.Font.Color.SetColor(System.Drawing.Color.Gray);
            dateExportCell.Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;

            // Ligne de séparation
            worksheet.Row(5).Height = 5;
            worksheet.Row(6).Height = 5;
        }

        /// <summary>
        /// Sums end minus start, in local time, over every activity of the given type. For rest
        /// only, each single period of 9 hours or more is left out, so rests of 45 min, 10 h and 2
        /// h add up to 2 h 45 min; other types are summed in full.
        /// </summary>
        private static TimeSpan CalculerTotalActivite(List<Activite> activites, TypeActivite type)
        {
            return activites.Where(a => a.TypeActivite == type)
                          .Where(a => type != TypeActivite.Repos || (a.DateHeureFinLocale - a.DateHeureDebutLocale).TotalHours < 9)
                          .Aggregate(TimeSpan.Zero, (total, activite) => total + (activite.DateHeureFinLocale - activite.DateHeureDebutLocale));
        }

        /// <summary>
        /// Formats a total as hours and zero-padded minutes, dropping seconds. Anything under a
        /// minute, including any negative total, gives 0min; 45 min gives 45min; 26 h 5 min gives
        /// 26h 05min, because hours come from the truncated TotalHours and keep whole days folded
        /// in.
        /// </summary>
        private static string FormaterDuree(TimeSpan duree)
        {
            if (duree.TotalMinutes < 1)
                return "0min";
            
            int heures = (int)duree.TotalHours;
            int minutes = duree.Minutes;
            
            if (heures > 0)
                return $"{heures}h {minutes:D2}min";
            else
                return $"{minutes}min";
        }

        /// <summary>
        /// Expects one JourActivites per day; rows are written in date order, each with per-type
        /// totals and distance, followed by a period-total row computed over all days.
        /// </summary>
        public static async Task<string> ExporterResumeAsync(List<JourActivites> activitesParJour, string? periode = null, string? conducteurNom = null)
        {
            using var package = new ExcelPackage();
            var worksheet = package.Workbook.Worksheets.Add("Résumé");

            // En-tête Talsanex
            var currentDirectory = AppDomain.CurrentDomain.BaseDirectory;
            var versionFilePath = Path.Combine(currentDirectory, "version.txt");
            string version = "v1.0.8";
            if (File.Exists(versionFilePath))
            {
                version = "v" + File.ReadAllText(versionFilePath).Trim();
            }

            CreerEnTeteTalsanexResume(worksheet, version, periode, conducteurNom, activitesParJour.Count);

            // En-têtes du tableau de données (ligne 7)
            var currentRow = 7;
            // Seven columns, matching the seven values written per day and the seven-column merges
            // in the header and footer.
            var headers = new[] { 
                ("Date", 20), 
                ("Total Conduite", 18), 
                ("Total Travail", 18), 
                ("Total Travail + Conduite", 25), 
                ("Total Repos", 18), 
                ("Total Disponibilité", 20), 
                ("Distance (km)", 15) 
            };

            for (int i = 0; i < headers.Length; i++)
            {
                var cell = worksheet.Cells[currentRow, i + 1];
                cell.Value = headers[i].Item1;
                cell.Style.Font.Bold = true;
                cell.Style.Fill.PatternType = ExcelFillStyle.Solid;
                cell.Style.Fill.BackgroundColor.SetColor(System.Drawing.Color.FromArgb(68, 114, 196));
                cell.Style.Font.Color.SetColor(System.Drawing.Color.White);
                cell.Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
                cell.Style.Border.BorderAround(ExcelBorderStyle.Thin);
                
                worksheet.Column(i + 1).Width = headers[i].Item2;
            }

            // Données
            var dataStartRow = currentRow + 1;
            int row = dataStartRow;
            // OrderBy leaves the caller's list unchanged; only the row order follows the date.
            foreach (var jour in activitesParJour.OrderBy(j => j.Date))
            {
                var totalConduite = CalculerTotalActivite(jour.Activites, TypeActivite.Conduite);
                var totalTravail = CalculerTotalActivite(jour.Activites, TypeActivite.AutreTravail);
                // Work plus driving is the sum of the two totals, so rest and availability stay
                // out of it.
                var totalTravailConduite = totalConduite + totalTravail;
                var totalRepos = CalculerTotalActivite(jour.Activites, TypeActivite.Repos);
                var totalDisponibilite = CalculerTotalActivite(jour.Activites, TypeActivite.Disponibilite);
                var distance = jour.DistanceKm;

                worksheet.Cells[row, 1].Value = jour.Date.ToString("dd/MM/yyyy");
                worksheet.Cells[row, 2].Value = FormaterDuree(totalConduite);
                worksheet.Cells[row, 3].Value = FormaterDuree(totalTravail);
                worksheet.Cells[row, 4].Value = FormaterDuree(totalTravailConduite);
                worksheet.Cells[row, 5].Value = FormaterDuree(totalRepos);
                worksheet.Cells[row, 6].Value = FormaterDuree(totalDisponibilite);
                // Distance is written as text with one decimal in the current culture, like the
                // durations, so these cells hold strings rather than numbers.
                worksheet.Cells[row, 7].Value = distance.ToString("F1");

                // Styles alternés pour les lignes
                for (int col = 1; col <= 7; col++)
                {
                    worksheet.Cells[row, col].Style.Border.BorderAround(ExcelBorderStyle.Thin);
                    // Even rows get the light grey fill, the same alternation as in the detail
                    // sheet, while every cell gets a thin border.
                    if (row % 2 == 0)
                    {
                        worksheet.Cells[row, col].Style.Fill.PatternType = ExcelFillStyle.Solid;
                        worksheet.Cells[row, col].Style.Fill.BackgroundColor.SetColor(System.Drawing.Color.FromArgb(248, 248, 248));
                    }
                }

                row++;
            }

            // Ligne de totaux
            row++; // Une ligne libre
            
            // The period totals are recomputed from each day's activities rather than carried over
            // from the row loop; the list is walked unsorted, which leaves the sums the same.
            var totalGeneralConduite = TimeSpan.Zero;
            var totalGeneralTravail = TimeSpan.Zero;
            var totalGeneralTravailConduite = TimeSpan.Zero;
            var totalGeneralRepos = TimeSpan.Zero;
            var totalGeneralDisponibilite = TimeSpan.Zero;
            var totalGeneralDistance = 0.0;

            foreach (var jour in activitesParJour)
            {
                totalGeneralConduite += CalculerTotalActivite(jour.Activites, TypeActivite.Conduite);
                totalGeneralTravail += CalculerTotalActivite(jour.Activites, TypeActivite.AutreTravail);
                totalGeneralRepos += CalculerTotalActivite(jour.Activites, TypeActivite.Repos);
                totalGeneralDisponibilite += CalculerTotalActivite(jour.Activites, TypeActivite.Disponibilite);
                totalGeneralDistance += jour.DistanceKm;
            }

            // As in the per-day column, the combined total is driving plus other work.
            totalGeneralTravailConduite = totalGeneralConduite + totalGeneralTravail;

            // Ligne de totaux avec style spécial
            var totalRow = row;
            // With three days in rows 8 to 10, row reaches 11 after the loop, the increment above
            // skips it and the totals land on row 12.
            worksheet.Cells[totalRow, 1].Value = "TOTAUX PÉRIODE";
            worksheet.Cells[totalRow, 1].Style.Font.Bold = true;
            worksheet.Cells[totalRow, 1].Style.Font.Size = 12;
            worksheet.Cells[totalRow, 1].Style.Fill.PatternType = ExcelFillStyle.Solid;
            worksheet.Cells[totalRow, 1].Style.Fill.BackgroundColor.SetColor(System.Drawing.Color.FromArgb(68, 114, 196));
            worksheet.Cells[totalRow, 1].Style.Font.Color.SetColor(System.Drawing.Color.Black);
            worksheet.Cells[totalRow, 1].Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
            
            worksheet.Cells[totalRow, 2].Value = FormaterDuree(totalGeneralConduite);
            worksheet.Cells[totalRow, 3].Value = FormaterDuree(totalGeneralTravail);
            worksheet.Cells[totalRow, 4].Value = FormaterDuree(totalGeneralTravailConduite);
            worksheet.Cells[totalRow, 5].Value = FormaterDuree(totalGeneralRepos);
            worksheet.Cells[totalRow, 6].Value = FormaterDuree(totalGeneralDisponibilite);
            worksheet.Cells[totalRow, 7].Value = totalGeneralDistance.ToString("F1");
            
            // Every total cell gets bold text, grey fill and a border; columns 2 to 7 are also
            // centred in the header blue.
            for (int col = 1; col <= 7; col++)
            {
                var cell = worksheet.Cells[totalRow, col];
                cell.Style.Font.Bold = true;
                cell.Style.Fill.PatternType = ExcelFillStyle.Solid;
                cell.Style.Fill.BackgroundColor.SetColor(System.Drawing.Color.FromArgb(248, 248, 248));
                cell.Style.Border.BorderAround(ExcelBorderStyle.Thin);
                
                if (col > 1)
                {
                    cell.Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
                    cell.Style.Font.Color.SetColor(System.Drawing.Color.FromArgb(68, 114, 196));
                }
            }

            // Pied de page
            row = totalRow + 1;
            // The footer goes two rows below the totals row, for example row 14 for totals on row
            // 12, merged over the seven columns.
            var footerRow = row + 2;
            worksheet.Cells[footerRow, 1, footerRow, 7].Merge = true;
            var footerCell = worksheet.Cells[footerRow, 1];
            // The unquoted à in this format string is no format specifier, so it is copied as is.
            footerCell.Value = $"Généré par Talsanex {version} le {DateTime.Now:dd/MM/yyyy à HH:mm}";
            footerCell.Style.Font.Size = 10;
            footerCell.Style.Font.Italic = true;
            footerCell.Style.Font.Color.SetColor(System.Drawing.Color.Gray);
            footerCell.Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;

            // The summary file name carries a timestamp to the second and, unlike the detail
            // export, no GUID prefix.
            var tempFilePath = Path.Combine(Path.GetTempPath(), $"Talsanex_Resume_{DateTime.Now:yyyyMMddHHmmss}.xlsx");
            package.SaveAs(new FileInfo(tempFilePath));
            return tempFilePath;
        }
    }
}
