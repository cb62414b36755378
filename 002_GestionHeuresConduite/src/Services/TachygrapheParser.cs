using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using GestionHeuresConduite.Models;

namespace GestionHeuresConduite.Services
{
    public static class TachygrapheParser
    {
        // Fonction helper pour nettoyer les chaînes de caractères
        private static string NettoyerChaine(string chaine)
        {
            // Null and empty both give an empty string, so callers never receive null.
            if (string.IsNullOrEmpty(chaine))
                return string.Empty;

            // Supprimer les caractères de contrôle et garder seulement ASCII imprimables
            string resultat = new string(chaine
                .Where(c => c >= 32 && c <= 126) // ASCII imprimables seulement
                .ToArray())
                .Trim();

            // Supprimer les espaces multiples
            while (resultat.Contains("  "))
            {
                resultat = resultat.Replace("  ", " ");
            }

            return resultat;
        }

        public static Conducteur ParserIdentification(byte[] donnees)
        {
            try
            {
                // Files shorter than 143 bytes give no driver at all. Any exception while reading
                // also gives null.
                if (donnees.Length < 143)
                    return null;

                var conducteur = new Conducteur();

                // Structure Tachograph Identification:
                // cardHolderCardIdentification:
                //   cardIssuingMemberState (1 byte)
                //   cardNumber (16 bytes)
                //   cardIssuingAuthorityName (36 bytes)
                //   cardIssueDate (4 bytes)
                //   cardValidityBegin (4 bytes)
                //   cardExpiryDate (4 bytes)

                // Byte 0: cardIssuingMemberState (ne pas utiliser comme pays conducteur!)
                
                // NumeroCarteConduite (cardNumber - 16 bytes, bytes 1-16)
                conducteur.NumeroCarteConduite = Encoding.ASCII.GetString(donnees, 1, 16).Trim();

                // cardIssuingAuthorityName (36 bytes starting at offset 17)

                // Dates de la carte
                // cardIssueDate (4 bytes) at offset 53
                conducteur.DateDelivranceCarte = LireTimeReal(donnees, 53);
                // cardValidityBegin (4 bytes) at offset 57 - IGNORÉ
                
                // cardExpiryDate at offset 61
                conducteur.DateExpirationCarte = LireTimeReal(donnees, 61);
                
                // Octets 64-65 (non utilisés)

                // Lire NOM (cardHolderSurname) at offset 66 (36 bytes)
                string nom = Encoding.ASCII.GetString(donnees, 66, 36);
                conducteur.Nom = NettoyerChaine(nom);

                // cardHolderFirstNames at offset 102 (36 bytes)
                string prenom = Encoding.ASCII.GetString(donnees, 102, 36);
                conducteur.Prenom = NettoyerChaine(prenom);

                // Date de naissance BCD: bytes 141-144
                if (donnees.Length >= 145)
                {
                    int bcdOffset = 141;
                    // Each byte is decoded as two BCD digits. The first two bytes give the year,
                    // the third the month and the fourth the day. For example, 19 85 06 23 gives
                    // 1985-06-23.
                    int siecleN = ((donnees[bcdOffset] & 0xF0) >> 4) * 10 + (donnees[bcdOffset] & 0x0F);
                    int anneeDansSiecleN = ((donnees[bcdOffset + 1] & 0xF0) >> 4) * 10 + (donnees[bcdOffset + 1] & 0x0F);
                    int moisN = ((donnees[bcdOffset + 2] & 0xF0) >> 4) * 10 + (donnees[bcdOffset + 2] & 0x0F);
                    int jourN = ((donnees[bcdOffset + 3] & 0xF0) >> 4) * 10 + (donnees[bcdOffset + 3] & 0x0F);

                    int anneeN = siecleN * 100 + anneeDansSiecleN;
                    
                    // The date is set only when the year is 1900-2100, the month is 1-12 and the
                    // day is 1-31. An impossible day such as 31 in a 30-day month throws, and the
                    // whole identification then returns null.
                    if (anneeN >= 1900 && anneeN <= 2100 && moisN >= 1 && moisN <= 12 && jourN >= 1 && jourN <= 31)
                    {
                        conducteur.DateNaissance = new DateTime(anneeN, moisN, jourN);
                    }
                }
                else if (donnees.Length >= 143)
                {
                    // Fallback: bytes 137-140
                    int siecleN = ((donnees[137] & 0xF0) >> 4) * 10 + (donnees[137] & 0x0F);
                    int anneeDansSiecleN = ((donnees[138] & 0xF0) >> 4) * 10 + (donnees[138] & 0x0F);
                    int moisN = ((donnees[139] & 0xF0) >> 4) * 10 + (donnees[139] & 0x0F);
                    int jourN = ((donnees[140] & 0xF0) >> 4) * 10 + (donnees[140] & 0x0F);

                    int anneeN = siecleN * 100 + anneeDansSiecleN;
                    
                    if (anneeN >= 1900 && anneeN <= 2100 && moisN >= 1 && moisN <= 12 && jourN >= 1 && jourN <= 31)
                    {
                        conducteur.DateNaissance = new DateTime(anneeN, moisN, jourN);
                    }
                }

                // Lire PaysEmission (bytes 141-142)
                if (donnees.Length < 145)
                {
                    // Only in the 143-byte layout: from 145 bytes on, bytes 141-144 hold the BCD
                    // birth date read above.
                    conducteur.PaysEmission = Encoding.ASCII.GetString(donnees, 141, 2).Trim().ToUpper();
                }

                return conducteur;
            }
            catch (Exception)
            {
                return null;
            }
        }

        public static List<Activite> ParserActivites(byte[] data, int conducteurId, DateTime? dateDelivranceCarte = null)
        {
            // This is the same parser as the French variant. The flag differs, but it is only
            // passed down to the activity parser.
            return ParserActivitesUE(data, conducteurId, dateDelivranceCarte, avecConversionFuseauHoraire: false);
        }

        /// <summary>
        /// Parse les activites depuis une carte conducteur FRANCAISE
        /// </summary>
        public static List<Activite> ParserActivitesFrancaises(byte[] data, int conducteurId, DateTime? dateDelivranceCarte = null)
        {
            return ParserActivitesUE(data, conducteurId, dateDelivranceCarte, avecConversionFuseauHoraire: true);
        }

        /// <summary>
        /// Parse les DistanceQuotidiennes depuis une carte conducteur
        /// Structure: EF_DailyWorkPeriod (0x0501)
        /// </summary>
        public static List<DistanceQuotidienne> ParserDistancesQuotidiennes(byte[] donnees, int conducteurId, DateTime? dateDelivranceCarte = null)
        {
            var distances = new List<DistanceQuotidienne>();

            try
            {
                if (donnees.Length < 8)
                    return distances;

                int index = 0;

                // 2 premiers bytes (non utilisés)
                index += 2;

                // Pointeur vers l'enregistrement le plus récent (2 bytes)
                ushort newestPointer = (ushort)((donnees[index] << 8) | donnees[index + 1]);
                index += 2;

                // The walk starts at the pointer, counted from the start of the data area (byte
                // 4), and moves backwards through the records.
                int offset = index + newestPointer;

                int iteration = 0;
                int maxIterations = 500;
                // Every offset already visited stops the walk. Together with the 500-iteration
                // cap, this keeps a corrupt chain of lengths from looping forever.
                HashSet<int> offsets_visites = new HashSet<int>();

                while (iteration < maxIterations)
                {
                    if (offsets_visites.Contains(offset))
                        break;

                    offsets_visites.Add(offset);

                    // Each record needs 12 bytes: two lengths, the date, the presence counter and
                    // the distance.
                    if (offset + 12 > donnees.Length)
                        break;

                    // Structure AdjacentDailyWorkPeriodRecord:
                    // Offset 0-1: PreviousRecordLength (2 bytes big-endian)
                    ushort previousRecordLength = (ushort)((donnees[offset] << 8) | donnees[offset + 1]);

                    // Offset 2-3: RecordLength (2 bytes)
                    ushort recordLength = (ushort)((donnees[offset + 2] << 8) | donnees[offset + 3]);

                    // Offset 4-7: RecordDate (4 bytes, date en secondes Unix)
                    DateTime recordDate = LireTimeReal(donnees, offset + 4);

                    // Valider la date
                    if (recordDate < (dateDelivranceCarte ?? DateTime.Now.AddDays(-90)) ||
                        recordDate > DateTime.Now.AddDays(1))
                    {
                        // Date invalide, continuer
                    }
                    else
                    {
                        // Offset 8-9: dailyPresenceCounter (2 bytes)
                        // Offset 10-11: dayDistance (2 bytes, distance en km)
                        int distanceKm = (donnees[offset + 10] << 8) | donnees[offset + 11];

                        var distance = new DistanceQuotidienne
                        {
                            ConducteurId = conducteurId,
                            Date = recordDate.Date,
                            DistanceKm = distanceKm
                        };

                        distances.Add(distance);
                    }

                    iteration++;

                    // A previous length of 0 marks the oldest record, and the walk ends there.
                    if (previousRecordLength == 0)
                        break;

                    offset = offset - previousRecordLength;
                    
                    // Stepping back past the start of the data area wraps to the end of the
                    // circular buffer. With 4 header bytes, a 1000-byte file and a step landing 20
                    // bytes before the data area (offset -16), the new offset is -16 + 996 = 980.
                    if (offset < index)
                    {
                        int tailleCircularBuffer = donnees.Length - index;
                        offset = tailleCircularBuffer + offset; // Reboucler dans le buffer circulaire
                    }

                    if (offset < index || offset >= index + donnees.Length - 8)
                        break;
                }
            }
            catch (Exception)
            {
                // En cas d'erreur, retourner ce qu'on a déjà
            }

            return distances;
        }

        /// <summary>
        /// Parse les activités conducteur UE (France) avec support du seuil minimum de date
        /// Structure: EF_DriverActivityData (0x0505)
        /// Traite à la fois circulaire (lastCardIndex < firstCardIndex) et séquentiel
        /// </summary>
        public static List<Activite> ParserActivitesUE(byte[] donnees, int conducteurId, DateTime? dateDelivranceCarte = null, bool avecConversionFuseauHoraire = false)
        {
            var activites = new List<Activite>();

            try
            {
                if (donnees.Length < 8)
                    return activites;

                int index = 0;

                // Lire CyclicPointers (2 bytes + 2 bytes) des activités conducteur
                ushort oldestPointer = (ushort)((donnees[index] << 8) | donnees[index + 1]);
                index += 2;

                ushort newestPointer = (ushort)((donnees[index] << 8) | donnees[index + 1]);
                index += 2;

                // Parser selon le pointeur le plus récent
                if (index < donnees.Length)
                {
                    var activitesEnr = ParserEnregistrementsQuotidiensUE(donnees, index, oldestPointer, newestPointer, conducteurId, dateDelivranceCarte, avecConversionFuseauHoraire);
                    activites.AddRange(activitesEnr);
                }

                return activites;
            }
            catch (Exception)
            {
                return activites;
            }
        }

        /// <summary>
        /// Parse les enregistrements quotidiens UE des activités conducteur
        /// </summary>
        private static List<Activite> ParserEnregistrementsQuotidiensUE(byte[] donnees, int offset, 
            ushort oldestPointer, ushort newestPointer, int conducteurId, DateTime? dateDelivranceCarte = null, bool avecConversionFuseauHoraire = false)
        {
            var activites = new List<Activite>();

            try
            {
                // EF_DriverActivityData: buffer circulaire
                // Copier correctement les données circulaires AVANT le parsing
                int tailleBufferCirculaire = donnees.Length - offset;
                byte[] donneesCirculaires;
                
                // When the newest pointer is below the oldest, the data wraps around the end of
                // the buffer. It is rebuilt oldest-first by taking the bytes from oldestPointer to
                // the end, then the bytes from the start up to oldestPointer. For example, with
                // 100 data bytes and oldestPointer 60, bytes 60-99 come first and bytes 0-59
                // follow.
                if (newestPointer < oldestPointer)
                {
                    // BUFFER CIRCULAIRE: Reconstituer l'ordre chronologique CORRECT
                    // oldestPointer = début des données
                    // newestPointer = fin des données (avant l'index empty)
                    
                    // Partie 1: Du pointeur ancien à la fin du buffer
                    int fin = tailleBufferCirculaire - oldestPointer;
                    byte[] partie1 = new byte[fin];
                    Array.Copy(donnees, offset + oldestPointer, partie1, 0, fin);
                    
                    // Partie 2: Du début du buffer au pointeur ancien
                    int debut = oldestPointer;  // Le reste du buffer
                    byte[] partie2 = new byte[debut];
                    Array.Copy(donnees, offset, partie2, 0, debut);
                    
                    // Combiner dans l'ordre chronologique correct
                    donneesCirculaires = new byte[fin + debut];
                    Array.Copy(partie1, 0, donneesCirculaires, 0, fin);
                    Array.Copy(partie2, 0, donneesCirculaires, fin, debut);
                }
                else
                {
                    // Pas de chevauchement, copie directe
                    int tailleDepuisPlusAncien = tailleBufferCirculaire - oldestPointer;
                    donneesCirculaires = new byte[tailleDepuisPlusAncien];
                    Array.Copy(donnees, offset + oldestPointer, donneesCirculaires, 0, tailleDepuisPlusAncien);
                }
                
                int parseOffset = 0;
                int iteration = 0;
                int maxIterations = 500;

                DateTime aujourdhui = DateTime.Now;

                // Pass 1: Parser tous les enregistrements et collecter leurs dates
                var dateMaxRecords = new List<DateTime>();
                
                // Pass 1 parses every record so that it can find the latest record date. The
                // iteration cap of 500 counts successfully parsed records only, not bytes skipped.
                while (iteration < maxIterations && parseOffset < donneesCirculaires.Length)
                {
                    var record = ParserEnregistrementQuotidienUE(donneesCirculaires, parseOffset, conducteurId, dateDelivranceCarte, avecConversionFuseauHoraire, false);

                    // An unreadable position is skipped one byte at a time to resynchronise on the
                    // next record header. The loop gives up within 10 bytes of the end, because
                    // nothing shorter can hold a useful record.
                    if (record == null)
                    {
                        parseOffset++;
                        if (parseOffset >= donneesCirculaires.Length - 10)
                            break;
                        continue;
                    }

                    iteration++;

                    // Collecter les dates des enregistrements (aujourd'hui max)
                    if (record.RecordDate.Date <= aujourdhui.Date)
                    {
                        dateMaxRecords.Add(record.RecordDate);
                    }

                    activites.AddRange(record.Activites);

                    // The walk moves forward by the record's own length. A RecordLength of 0
                    // leaves parseOffset where it is, and only the iteration cap then ends the
                    // loop.
                    parseOffset += record.RecordLength;
                    if (parseOffset >= donneesCirculaires.Length)
                        break;
                }

                // Trier par date
                activites = activites.OrderBy(a => a.DateHeureDebut).ToList();

                // Pass 2: Reparser en signalant les enregistrements à la date maximale
                if (dateMaxRecords.Count > 0)
                {
                    DateTime dateMaxTarget = dateMaxRecords.Max();
                    var activitesRecentes = new List<Activite>();
                    
                    // Recommencer le parsing
                    parseOffset = 0;
                    iteration = 0;
                    
                    while (iteration < maxIterations && parseOffset < donneesCirculaires.Length)
                    {
                        // Vérifier l'avance minimale avant de lire
                        if (parseOffset + 8 > donneesCirculaires.Length)
                            break;
                        
                        // Lire juste la date SANS parser tout l'enregistrement d'abord
                        DateTime recordDate = LireTimeReal(donneesCirculaires, parseOffset + 4);
                        bool isMaxDate = recordDate.Date == dateMaxTarget.Date;

                        // Utiliser ParserEnregistrementQuotidienUE avec flag estDernierJour
                        var record = ParserEnregistrementQuotidienUE(donneesCirculaires, parseOffset, conducteurId, dateDelivranceCarte, avecConversionFuseauHoraire, isMaxDate);

                        if (record == null)
                        {
                            parseOffset++;
                            if (parseOffset >= donneesCirculaires.Length - 10)
                                break;
                            continue;
                        }

                        iteration++;

                        // Ajouter les activitees de cet enregistrement
                        activitesRecentes.AddRange(record.Activites);

                        parseOffset += record.RecordLength;
                        if (parseOffset >= donneesCirculaires.Length)
                            break;
                    }

                    // Remplacer les activités par la version recentes
                    activites = activitesRecentes.OrderBy(a => a.DateHeureDebut).ToList();
                }
            }
            catch (Exception)
            {
                // En cas d'erreur, retourner ce qu'on a déjà
            }

            return activites;
        }

        /// <summary>
        /// Parse un enregistrement quotidien DailyActivityRecord
        /// Structure selon Annexe 1B:
        ///   CardActivityDailyRecord = previousRecordLength(2) + recordLength(2) + recordDate(4) + activityDailyPresenceCounter(2) + activityDayDistance(2) + activityChangeInfo(N*2)
        /// </summary>
        private static EnregistrementQuotidienUE ParserEnregistrementQuotidienUE(byte[] donnees, int offset, int conducteurId, DateTime? dateDelivranceCarte = null, bool avecConversionFuseauHoraire = false, bool estDernierJour = false)
        {
            try
            {
                // Structure d'un AdjacentDailyWorkPeriodRecord selon Annexe 1B:
                // previousRecordLength (2 bytes) + recordLength (2 bytes) + recordDate (4 bytes) = 8 bytes minimum

                if (offset + 8 > donnees.Length)
                    return null;

                var record = new EnregistrementQuotidienUE();
                record.PreviousRecordLength = (ushort)((donnees[offset] << 8) | donnees[offset + 1]);
                offset += 2;

                record.RecordLength = (ushort)((donnees[offset] << 8) | donnees[offset + 1]);
                offset += 2;

                // Lire la date
                record.RecordDate = LireTimeReal(donnees, offset);
                offset += 4;

                // Valider la date en fonction de dateDelivranceCarte si disponible
                DateTime dateMin = dateDelivranceCarte ?? DateTime.Now.AddYears(-3);
                DateTime dateMax = DateTime.Now.AddDays(1);
                if (record.RecordDate < dateMin || record.RecordDate > dateMax)
                    return null;

                // Lire dailyPresenceCounter (2 bytes)
                // note: ignore - pas pertinent pour l'instant
                record.PresenceCounter = (ushort)((donnees[offset] << 8) | donnees[offset + 1]);
                offset += 2;

                // Lire dayDistance (2 bytes) - distance dans km pour le jour
                record.DayDistance = (ushort)((donnees[offset] << 8) | donnees[offset + 1]);
                offset += 2;

                // Parser les activités activityChangeInfo (CHAQUE 2 bytes = 1 changement d'activité)
                // Offset actuel pointe après DayDistance, dans les activityChangeInfo
                int activityDataLength = record.RecordLength - 12; // RecordLength - (2+2+4+2+2 header)

                // A record without any activity change produces a single rest activity covering
                // the whole UTC day, from 00:00:00 to 23:59:59.
                if (activityDataLength < 2)
                {
                    // Enregistrement sans activités - toute la journée en repos
                    var timeZoneRomance = TimeZoneInfo.FindSystemTimeZoneById("Romance Standard Time");
                    var debutJour = record.RecordDate.Date;
                    var finJour = debutJour.AddDays(1).AddSeconds(-1);
                    var debutLocal = TimeZoneInfo.ConvertTimeFromUtc(debutJour, timeZoneRomance);
                    var finLocal = TimeZoneInfo.ConvertTimeFromUtc(finJour, timeZoneRomance);
                    
                    record.Activites = new List<Activite>
                    {
                        new Activite
                        {
                            ConducteurId = conducteurId,
                            TypeActivite = TypeActivite.Repos,
                            DateHeureDebutUtc = debutJour,
                            DateHeureFinUtc = finJour,
                            DateHeureDebutLocale = debutLocal,
                            DateHeureFinLocale = finLocal,
                            DistanceKm = null
                        }
                    };
                    return record;
                }

                // Créer un buffer continu des activityChangeInfo
                byte[] activityData = new byte[activityDataLength];
                for (int i = 0; i < activityDataLength; i++)
                {
                    // Positions past the end of the buffer wrap to its start. This lets a record
                    // that crosses the end of the reordered buffer still be read contiguously.
                    int posCirc = offset + i;
                    if (posCirc >= donnees.Length)
                        posCirc -= donnees.Length;
                    activityData[i] = donnees[posCirc];
                }
                
                // Parser les activityChangeInfo
                record.Activites = ParserActivityChangeInfos(activityData, 0, activityDataLength, conducteurId, record.RecordDate, avecConversionFuseauHoraire, estDernierJour);
                
                return record;
            }
            catch (Exception)
            {
                return null;
            }
        }

        private class EnregistrementQuotidienUE
        {
            public ushort PreviousRecordLength { get; set; }
            public ushort RecordLength { get; set; }
            public DateTime RecordDate { get; set; }
            public ushort PresenceCounter { get; set; }
            public ushort DayDistance { get; set; }
            public List<Activite> Activites { get; set; } = new List<Activite>();
        }

        /// <summary>
        /// Parse les activityChangeInfo (CHAQUE 2 bytes = 1 changement d'activité)
        /// Structure: bits 11-12 = type activité, bits 0-10 = temps en minutes depuis minuit
        /// </summary>
        private static List<Activite> ParserActivityChangeInfos(byte[] donnees, int offset, int maxLength, int conducteurId, DateTime baseDate, bool avecConversionFuseauHoraire = false, bool estDernierJour = false)
        {
            var activites = new List<Activite>();
            // The end is clamped to the buffer so that a maxLength larger than the data cannot
            // read past it.
            int endOffset = Math.Min(offset + maxLength, donnees.Length);
            
            // Fuseau horaire Romance Standard Time (Europe)
            var timeZoneRomance = TimeZoneInfo.FindSystemTimeZoneById("Romance Standard Time");

            while (offset < endOffset)
            {
                // ActivityChangeInfo est 2 bytes:
                // bits 11-12: activity value (0=repos, 1=disponibilite, 2=autre travail, 3=conduite)
                // bits 0-10: time in minutes depuis minuit
                
                if (offset + 1 >= donnees.Length)
                    break;
                
                byte hi = donnees[offset];
                byte lo = donnees[offset + 1];
                offset += 2;
                
                // Bits 11-12 of the big-endian word hold the activity code. With hi = 0x1B, (0x1B
                // >> 3) & 0x03 gives 3, which is mapped to Conduite.
                byte activityValue = (byte)((hi >> 3) & 0x03);
                // Bits 0-10 hold minutes after midnight, from 0 to 2047. With hi = 0x1B and lo =
                // 0x2C, ((0x1B & 7) << 8) | 0x2C = 3 * 256 + 44 = 812 minutes, which is 13:32 on
                // baseDate.
                uint minutesDepuis_minuit = ((uint)(hi & 0x07) << 8) | lo;
                
                // Créer la datetime UTC du changement d'activité
                // La premiere activite commence au debut de la journee (baseDate)
                DateTime heureFin = minutesDepuis_minuit == 0 
                    ? baseDate.AddDays(1)  // 0 = 24:00 fin du jour
                    : baseDate.AddMinutes(minutesDepuis_minuit);
                
                // Convertir en heure locale (Romance Standard Time)
                DateTime heureFinLocale = TimeZoneInfo.ConvertTimeFromUtc(heureFin, timeZoneRomance);
                
                if (activites.Count > 0)
                {
                    var derniereActivite = activites[activites.Count - 1];
                    
                    // Si le changement precede le debut de la derniere activite (donnee corrompue), forcer la fin du jour
                    if (heureFin < derniereActivite.DateHeureDebutUtc)
                    {
                        // Cette journee est terminee, on cap la derniere activite à 23:59:59
                        var finJour = baseDate.Date.AddDays(1).AddSeconds(-1);
                        var finLocale = TimeZoneInfo.ConvertTimeFromUtc(finJour, timeZoneRomance);
                        
                        derniereActivite.DateHeureFinUtc = finJour;
                        derniereActivite.DateHeureFinLocale = finLocale;
                        break;
                    }
                }
                
                // Each change first closes the previous activity at the change time. Only after
                // that is it decided whether the change extends that activity or opens a new one.
                if (activites.Count > 0)
                {
                    // L'activité précédente se termine au changement
                    activites[activites.Count - 1].DateHeureFinUtc = heureFin;
                    activites[activites.Count - 1].DateHeureFinLocale = heureFinLocale;
                }
                else
                {
                    // Première activité de l'enregistrement
                    TypeActivite typeActivitePremiere = ConvertirCodeActiviteUE(activityValue);
                    DateTime baseDateLocale = TimeZoneInfo.ConvertTimeFromUtc(baseDate, timeZoneRomance);
                    
                    var premiereActivite = new Activite
                    {
                        ConducteurId = conducteurId,
                        TypeActivite = typeActivitePremiere,
                        DateHeureDebutUtc = baseDate,
                        DateHeureFinUtc = heureFin,
                        DateHeureDebutLocale = baseDateLocale,
                        DateHeureFinLocale = heureFinLocale,
                        DistanceKm = null
                    };
                    
                    activites.Add(premiereActivite);
                    continue;
                }
                
                // Merger avec l'activité précédente si c'est le même type
                var dernierActivity = activites[activites.Count - 1];
                TypeActivite typeActivite = ConvertirCodeActiviteUE(activityValue);
                
                // Two consecutive changes with the same code are merged. With 08:00 Conduite
                // followed by 09:00 Conduite, a single activity is stretched to 09:00 instead of
                // adding a zero-length entry.
                if (typeActivite == dernierActivity.TypeActivite)
                {
                    // Merger: étendre l'activité précédente jusqu'à ce changement
                    dernierActivity.DateHeureFinUtc = heureFin;
                    dernierActivity.DateHeureFinLocale = heureFinLocale;
                }
                else
                {
                    // Nouvelle activité commençant au changement
                    var activity = new Activite
                    {
                        ConducteurId = conducteurId,
                        TypeActivite = typeActivite,
                        DateHeureDebutUtc = heureFin,
                        DateHeureFinUtc = heureFin,
                        DateHeureDebutLocale = heureFinLocale,
                        DateHeureFinLocale = heureFinLocale,
                        DistanceKm = null
                    };
                    
                    activites.Add(activity);
                }
            }

            // The last change of the day lasts until 23:59:59, or until now on the card's latest day.
            if (activites.Count > 0)
            {
                var finDerniere = baseDate.Date.AddDays(1).AddSeconds(-1);
                if (estDernierJour && DateTime.UtcNow < finDerniere)
                    finDerniere = DateTime.UtcNow;
                activites[activites.Count - 1].DateHeureFinUtc = finDerniere;
                activites[activites.Count - 1].DateHeureFinLocale = TimeZoneInfo.ConvertTimeFromUtc(finDerniere, timeZoneRomance);
            }

            return activites;
        }

        public static void AssocierActivitesAuxVehicules(List<Activite> activites, List<Vehicule> vehicules)
        {
            foreach (var activite in activites)
            {
                // Rests longer than 9 hours are not linked to any vehicle.
                if (activite.TypeActivite == TypeActivite.Repos && (activite.DateHeureFinLocale - activite.DateHeureDebutLocale).TotalHours > 9)
                    continue;

                var debutActiviteUtc = activite.DateHeureDebutUtc;

                // The first vehicle in list order whose use window contains the activity start
                // wins, even when windows overlap. Only the start is compared, so an activity may
                // run past the vehicle's last use.
                var vehicule = vehicules
                    .FirstOrDefault(v =>
                        v.DatePremiereUtilisation.HasValue &&
                        v.DateDerniereUtilisation.HasValue &&
                        v.DatePremiereUtilisation.Value != DateTime.MinValue &&
                        v.DateDerniereUtilisation.Value != DateTime.MinValue &&
                        debutActiviteUtc >= v.DatePremiereUtilisation.Value &&
                        debutActiviteUtc <= v.DateDerniereUtilisation.Value);

                if (vehicule != null)
                {
                    activite.ImmatriculationVehicule = vehicule.Immatriculation;
                }
            }
        }

        /// <summary>
        /// Parse les véhicules utilisés depuis le fichier 0x0506
        /// Structure: vehicleUsedRecord (31 bytes):
        ///   vehicleOdometerBegin (3 bytes)
        ///   vehicleOdometerEnd (3 bytes)
        ///   vehicleFirstUse (4 bytes)
        ///   vehicleLastUse (4 bytes)
        ///   vehicleRegistrationNation (1 byte) + 1 byte
        ///   vehicleRegistrationNumber (13 bytes)
        ///   padding (2 bytes)
        /// </summary>
        public static List<Vehicule> ParserVehiculesUtilises(byte[] donnees)
        {
            var vehicules = new List<Vehicule>();

            try
            {
                if (donnees == null || donnees.Length < 2)
                    return vehicules;

                // Un enregistrement occupe 31 bytes
                int nbRecords = (donnees.Length - 2) / 31; // Environ
                
                // Parser les records après le pointeur
                int index = 2; // Skip: pointeur (2 bytes)
                
                for (int i = 0; i < nbRecords && index + 31 <= donnees.Length; i++)
                {
                    // Chercher d'abord si c'est du padding
                    bool isPadding = true;
                    // Only the first 10 bytes of a record are checked. If all of them are 0x00 or
                    // 0x20, the record is skipped as empty.
                    for (int j = 0; j < 31 && j < 10; j++)
                    {
                        if (donnees[index + j] != 0 && donnees[index + j] != 0x20)
                        {
                            isPadding = false;
                            break;
                        }
                    }
                    
                    if (isPadding)
                    {
                        index += 31; // Skipper ce record
                        continue;
                    }
                    
                    var vehicule = new Vehicule();

                    // vehicleOdometerBegin (3 bytes) - SKIP
                    index += 3;

                    // vehicleOdometerEnd (3 bytes) - SKIP
                    index += 3;

                    // vehicleFirstUse (4 bytes, timeReal)
                    DateTime datePremiere = LireTimeRealComplet(donnees, index);
                    index += 4;

                    // Valider et stocker dans DatePremiereUtilisation
                    if (datePremiere.Year >= 2000 && datePremiere.Year <= 2100)
                        vehicule.DatePremiereUtilisation = datePremiere;
                    else
                        vehicule.DatePremiereUtilisation = DateTime.MinValue;

                    // vehicleLastUse (4 bytes, timeReal)
                    DateTime dateDerniere = LireTimeRealComplet(donnees, index);
                    index += 4;

                    // Valider et stocker dans DateDerniereUtilisation
                    if (dateDerniere.Year >= 2000 && dateDerniere.Year <= 2100)
                        vehicule.DateDerniereUtilisation = dateDerniere;
                    else
                        vehicule.DateDerniereUtilisation = DateTime.MinValue;

                    // vehicleRegistrationNation (1 byte)
                    index++;
                    
                    // reserv (1 byte)
                    index++;
                    
                    // vehicleRegistrationNumber (13 bytes)
                    string immatriculation = Encoding.ASCII.GetString(donnees, index, 13).Trim();
                    index += 13;
                    vehicule.Immatriculation = immatriculation;
                    
                    // Padding après le record pour alignement exact (2 bytes)
                    index += 2;

                    // Ajouter si des données valides
                    if (!string.IsNullOrWhiteSpace(immatriculation))
                    {
                        vehicules.Add(vehicule);
                    }
                }

                return vehicules;
            }
            catch (Exception)
            {
                return vehicules;
            }
        }

        public static List<Evenement> ParserEvenements(byte[] donnees, int conducteurId, byte[] donneesActivites = null)
        {
            var evenements = ParserEvenementsStandard(donnees, conducteurId);
            
            // The standard event file is tried first. Events are computed from the activity data
            // only when it yields none.
            if (evenements.Count == 0 && donneesActivites != null)
            {
                evenements = RechercherEvenementsDansActivites(donneesActivites, conducteurId);
            }

            return evenements;
        }

        private static List<Evenement> ParserEvenementsStandard(byte[] donnees, int conducteurId)
        {
            var evenements = new List<Evenement>();

            try
            {
                if (donnees == null || donnees.Length < 2)
                    return evenements;

                // The first two bytes give the record count, big-endian. Reading stops early when
                // fewer than 24 bytes remain.
                int nbRecords = (donnees[0] << 8) | donnees[1];

                int index = 2;
                for (int i = 0; i < nbRecords && index + 24 <= donnees.Length; i++)
                {
                    byte typeEvenement = donnees[index];
                    // Start and end are read at offsets 1 and 5 of each 24-byte record, with their
                    // time of day. The remaining bytes are not read.
                    DateTime dateDebut = LireTimeRealComplet(donnees, index + 1);
                    DateTime dateFin = LireTimeRealComplet(donnees, index + 5);

                    string typeEvt = ConvertirCodeEvenement(typeEvenement);

                    var evenement = new Evenement
                    {
                        ConducteurId = conducteurId,
                        TypeEvenement = typeEvt,
                        CodeEvenement = typeEvenement,
                        DateHeureDebut = dateDebut,
                        DateHeureFin = dateFin
                    };

                    evenements.Add(evenement);
                    index += 24;
                }
            }
            catch (Exception)
            {
                // En cas d'erreur, retourner ce qu'on a déjà
            }

            return evenements;
        }

        /// <summary>
        /// Calcule les événements (infractions) à partir des activités
        /// </summary>
        private static List<Evenement> RechercherEvenementsDansActivites(byte[] donneesActivites, int conducteurId)
        {
            var evenements = new List<Evenement>();

            try
            {
                // Parser les activités pour trouver les événements
                var activites = ParserActivites(donneesActivites, conducteurId);

                // Les événements HEURE ne sont PAS dans les données activités sur cartes UE
                // Il faut CALCULER les infractions à partir des activités
                var evenementsDeclares = AnalyserInfractionsConformite(activites, conducteurId);
                evenements.AddRange(evenementsDeclares);
            }
            catch (Exception)
            {
                // En cas d'erreur, retourner liste vide
            }

            return evenements;
        }

        /// <summary>
        /// Analyse les activités pour détecter les infractions de conformité du temps de conduite
        /// </summary>
        private static List<Evenement> AnalyserInfractionsConformite(List<Activite> activites, int conducteurId)
        {
            var infractions = new List<Evenement>();

            try
            {
                // Trier les activités par date
                var activitesTriees = activites.OrderBy(a => a.DateHeureDebut).ToList();

                // Détecter les infractions repos 30 min pour 6 h de travail (R243-19 / R243-22)
                var reposInsuffisants30min = DetectorReposInsuffisants30min(activitesTriees, conducteurId);
                infractions.AddRange(reposInsuffisants30min);

                // Détecter les infractions repos 45 min pour 9 h de travail (R243-19)
                var reposInsuffisants45min = DetectorReposInsuffisants45min(activitesTriees, conducteurId);
                infractions.AddRange(reposInsuffisants45min);

                // Autres infractions existantes
                var conduiteContinue = DetectorConduiteContinue(activitesTriees, conducteurId);
                infractions.AddRange(conduiteContinue);

                var reposJournalier = DetectorReposJournaliersInsuffisants(activitesTriees, conducteurId);
                infractions.AddRange(reposJournalier);

                var amplitudes = DetectorAmplitudesExcessives(activitesTriees, conducteurId);
                infractions.AddRange(amplitudes);

                var travailNuit = DetectorTravailNuitExcessif(activitesTriees, conducteurId);
                infractions.AddRange(travailNuit);

                var reposHebdo = DetectorReposHebdomadairesInsuffisants(activitesTriees, conducteurId);
                infractions.AddRange(reposHebdo);
                
                // Dédupliquer les infractions pour éviter les doublons
                return DedupliquerInfractions(infractions);
            }
            catch (Exception)
            {
                // En cas d'erreur lors de l'analyse, retourner liste vide
                return new List<Evenement>();
            }
        }
        
        /// <summary>
        /// Supprime les infractions en doublon (mêmes dates début/fin et types similaires)
        /// </summary>
        private static List<Evenement> DedupliquerInfractions(List<Evenement> infractions)
        {
            // Fewer than two items are returned as they are. The same list instance is returned in
            // that case.
            if (infractions.Count <= 1) return infractions;
            
            var infractionsNettoyees = new List<Evenement>();
            
            // Grouper les infractions par type
            var groupesParType = infractions.GroupBy(i => i.TypeEvenement).ToList();
            
            foreach (var groupe in groupesParType)
            {
                // Trier par date début
                var infractionsGroupe = groupe.OrderBy(i => i.DateHeureDebut).ToList();
                
                if (infractionsGroupe.Count == 1)
                {
                    infractionsNettoyees.Add(infractionsGroupe[0]);
                    continue;
                }
                
                // Fusionner les infractions du même jour ou qui se chevauchent
                var infractionActuelle = infractionsGroupe[0];
                
                for (int i = 1; i < infractionsGroupe.Count; i++)
                {
                    var infractionSuivante = infractionsGroupe[i];
                    
                    // Ne pas fusionner les infractions d'AMPLITUDE ou de repos par chevauchement
                    bool meme_jour = infractionActuelle.DateHeureDebut.Date == infractionSuivante.DateHeureDebut.Date;
                    // Types whose text contains "Amplitude" or "repos" merge only when they start
                    // on the same day. Other types also merge when the next one starts at most 1
                    // minute after the current end.
                    bool peut_merger = !groupe.Key.Contains("Amplitude") && 
                                       !groupe.Key.Contains("repos") &&
                                       infractionSuivante.DateHeureDebut <= infractionActuelle.DateHeureFin.AddMinutes(1);
                    
                    if (meme_jour || peut_merger)
                    {
                        // Fusionner les plages
                        infractionActuelle.DateHeureDebut = infractionActuelle.DateHeureDebut < infractionSuivante.DateHeureDebut ? 
                            infractionActuelle.DateHeureDebut : infractionSuivante.DateHeureDebut;
                        infractionActuelle.DateHeureFin = infractionSuivante.DateHeureFin > infractionActuelle.DateHeureFin ? 
                            infractionSuivante.DateHeureFin : infractionActuelle.DateHeureFin;
                    }
                    else
                    {
                        // Pas de chevauchement, ajouter l'infractionActuelle et commencer une nouvelle
                        infractionsNettoyees.Add(infractionActuelle);
                        infractionActuelle = infractionSuivante;
                    }
                }
                
                // Ajouter la dernière
                infractionsNettoyees.Add(infractionActuelle);
            }
            
            return infractionsNettoyees;
        }

        /// <summary>
        /// Détecte les infractions repos 30 min pour 6 h de travail (R243-19 / R243-22)
        /// </summary>
        private static List<Evenement> DetectorReposInsuffisants30min(List<Activite> activites, int conducteurId)
        {
            var infractions = new List<Evenement>();

            // Seuil: travail consécutif >= 6h avec repos < 30min cumulatif
            var activitesTriees = activites.OrderBy(a => a.DateHeureDebut).ToList();
            
            // Détecter les périodes globales (séparées par repos >= 9h)
            var periodesGlobales = new List<(DateTime debut, DateTime fin, List<Activite> activites)>();
            var periodeActuelle = new List<Activite>();
            DateTime? debutPeriode = null;
            
            foreach (var activite in activitesTriees)
            {
                // Repos hors-période = 9h+ → nouvelle période
                if (activite.TypeActivite == TypeActivite.Repos && (activite.DateHeureFin - activite.DateHeureDebut).TotalHours >= 9)
                {
                    if (periodeActuelle.Count > 0 && debutPeriode.HasValue)
                    {
                        var finPeriode = periodeActuelle.Last().DateHeureFin;
                        periodesGlobales.Add((debutPeriode.Value, finPeriode, new List<Activite>(periodeActuelle)));
                    }
                    periodeActuelle.Clear();
                    debutPeriode = null;
                }
                else
                {
                    if (!debutPeriode.HasValue)
                        debutPeriode = activite.DateHeureDebut;
                    
                    periodeActuelle.Add(activite);
                }
            }
            
            // Ajouter la dernière période
            if (periodeActuelle.Count > 0 && debutPeriode.HasValue)
            {
                var finPeriode = periodeActuelle.Last().DateHeureFin;
                periodesGlobales.Add((debutPeriode.Value, finPeriode, new List<Activite>(periodeActuelle)));
            }
            
            // Analyser chaque période
            foreach (var (debut, fin, activitesDeLaPeriode) in periodesGlobales)
            {
                // Fusionner les repos successifs séparés de <= 1min
                var activitesNettoyees = new List<Activite>();
                
                for (int idx = 0; idx < activitesDeLaPeriode.Count; idx++)
                {
                    var act = activitesDeLaPeriode[idx];
                    
                    // Si c'est un repos et le suivant aussi est un repos
                    if (act.TypeActivite == TypeActivite.Repos && idx + 1 < activitesDeLaPeriode.Count)
                    {
                        var suivant = activitesDeLaPeriode[idx + 1];
                        if (suivant.TypeActivite == TypeActivite.Repos)
                        {
                            // Vérifier si le gap est minime (<= 1 min)
                            var gap = (suivant.DateHeureDebut - act.DateHeureFin).TotalMinutes;
                            // Consecutive rests with gaps of 1 minute or less are joined into one
                            // synthetic rest. This lets split recordings reach the 15-minute and
                            // 30-minute thresholds. The synthetic rest carries no UTC, local or
                            // vehicle fields.
                            if (gap <= 1)
                            {
                                var dureeProlongee = act.DateHeureFin;
                                while (idx + 1 < activitesDeLaPeriode.Count 
                                    && activitesDeLaPeriode[idx + 1].TypeActivite == TypeActivite.Repos
                                    && (activitesDeLaPeriode[idx + 1].DateHeureDebut - dureeProlongee).TotalMinutes <= 1)
                                {
                                    idx++;
                                    dureeProlongee = activitesDeLaPeriode[idx].DateHeureFin;
                                }
                                
                                // Créer un repos fusionné pour l'analyse
                                var reposFusionne = new Activite
                                {
                                    TypeActivite = TypeActivite.Repos,
                                    DateHeureDebut = act.DateHeureDebut,
                                    DateHeureFin = dureeProlongee,
                                    ConducteurId = act.ConducteurId
                                };
                                activitesNettoyees.Add(reposFusionne);
                                continue;
                            }
                        }
                    }
                    
                    activitesNettoyees.Add(act);
                }
                
                double minutesTravailConsecutif = 0;
                double minutesReposCumule30 = 0;
                DateTime? debutTravailConsecutif = null;
                
                foreach (var act in activitesNettoyees)
                {
                    // Accumuler le travail
                    if (act.TypeActivite == TypeActivite.Conduite || act.TypeActivite == TypeActivite.AutreTravail)
                    {
                        if (!debutTravailConsecutif.HasValue)
                            debutTravailConsecutif = act.DateHeureDebut;
                        
                        var dureeTravail = (act.DateHeureFin - act.DateHeureDebut).TotalMinutes;
                        minutesTravailConsecutif += dureeTravail;
                    }
                    // Reinitialiser sur repos cumulé >= 30 min
                    else if (act.TypeActivite == TypeActivite.Repos)
                    {
                        var dureeRepos = (act.DateHeureFin - act.DateHeureDebut).TotalMinutes;
                        // Rest shorter than 15 minutes is ignored, so it neither adds to the break
                        // total nor resets the count. Breaks of 15 minutes or more are added
                        // together until they reach 30.
                        if (dureeRepos >= 15)  // >= 15 min = repos continu ininterrompu
                        {
                            minutesReposCumule30 += dureeRepos;
                            // Réinitialiser si repos >= 30 min
                            if (minutesReposCumule30 >= 30)
                            {
                                debutTravailConsecutif = null;
                                minutesTravailConsecutif = 0;
                                minutesReposCumule30 = 0;
                            }
                        }
                    }
                    
                    // Vérifier: travail >= 6h (360 min) avec < 30min de repos cumulé
                    if (debutTravailConsecutif.HasValue && minutesTravailConsecutif >= 360 && minutesReposCumule30 < 30)
                    {
                        // Infraction detectee!
                        
                        // Calculer l'instant où les 6h de travail sont atteintes
                        TimeSpan dureeAccumulee = TimeSpan.Zero;
                        DateTime? dateMax = null;
                        
                        foreach (var actCheck in activitesNettoyees)
                        {
                            // This rescan starts from the first work activity of the block. It
                            // uses the merged list, in which rests separated by 1 minute or less
                            // are already joined.
                            if (actCheck.DateHeureDebut >= debutTravailConsecutif.Value)
                            {
                                if (actCheck.TypeActivite == TypeActivite.Conduite || actCheck.TypeActivite == TypeActivite.AutreTravail)
                                {
                                    dureeAccumulee += actCheck.DateHeureFin - actCheck.DateHeureDebut;
                                    
                                    if (dureeAccumulee.TotalMinutes >= 360) // 6h dépassé
                                    {
                                        // Calculer combien on dépasse et exclure la durée en trop
                                        double minutesExcess = (dureeAccumulee.TotalMinutes - 360);
                                        dateMax = actCheck.DateHeureFin.AddMinutes(-minutesExcess); // Soustraire l'excès pour avoir 360 min exactement
                                        break;
                                    }
                                }
                            }
                        }
                        
                        if (!dateMax.HasValue)
                            dateMax = act.DateHeureFin;
                        
                        // Crée l'événement R243-19/22
                        var infraction = new Evenement
                        {
                            ConducteurId = conducteurId,
                            TypeEvenement = "repos 30 min. pour 6 h de travail",
                            CodeEvenement = 16,
                            DateHeureDebut = debutTravailConsecutif.Value,
                            DateHeureFin = dateMax.Value
                        };
                        infractions.Add(infraction);
                        
                        // Reset pour chercher plus d'infractions dans la période
                        debutTravailConsecutif = null;
                        minutesTravailConsecutif = 0;
                        minutesReposCumule30 = 0;
                    }
                }
            }
            
            return infractions;
        }

        /// <summary>
        /// Détecte les infractions repos 45 min pour 9 h de travail (R243-19)
        /// Seuil: travail consécutif >= 9h avec repos < 45min cumulatif
        /// </summary>
        private static List<Evenement> DetectorReposInsuffisants45min(List<Activite> activites, int conducteurId)
        {
            var infractions = new List<Evenement>();

            // Seuil: travail consécutif >= 9h avec repos < 45min cumulatif
            var activitesTriees = activites.OrderBy(a => a.DateHeureDebut).ToList();
            
            // Détecter les périodes globales (séparées par repos >= 9h)
            var periodesGlobales = new List<(DateTime debut, DateTime fin, List<Activite> activites)>();
            var periodeActuelle = new List<Activite>();
            DateTime? debutPeriode = null;
            
            foreach (var activite in activitesTriees)
            {
                // Repos hors-période = 9h+ → nouvelle période
                if (activite.TypeActivite == TypeActivite.Repos && (activite.DateHeureFin - activite.DateHeureDebut).TotalHours >= 9)
                {
                    if (periodeActuelle.Count > 0 && debutPeriode.HasValue)
                    {
                        var finPeriode = periodeActuelle.Last().DateHeureFin;
                        periodesGlobales.Add((debutPeriode.Value, finPeriode, new List<Activite>(periodeActuelle)));
                    }
                    periodeActuelle.Clear();
                    debutPeriode = null;
                }
                else
                {
                    if (!debutPeriode.HasValue)
                        debutPeriode = activite.DateHeureDebut;
                    
                    periodeActuelle.Add(activite);
                }
            }
            
            // Ajouter la dernière période
            if (periodeActuelle.Count > 0 && debutPeriode.HasValue)
            {
                var finPeriode = periodeActuelle.Last().DateHeureFin;
                periodesGlobales.Add((debutPeriode.Value, finPeriode, new List<Activite>(periodeActuelle)));
            }
            
            // Analyser chaque période pour les infractions R243-19
            foreach (var (debut, fin, activitesDeLaPeriode) in periodesGlobales)
            {
                // Fusionner les repos successifs séparés de <= 1min
                var activitesNettoyees = new List<Activite>();
                
                for (int idx = 0; idx < activitesDeLaPeriode.Count; idx++)
                {
                    var act = activitesDeLaPeriode[idx];
                    
                    // Si c'est un repos et le suivant aussi est un repos
                    if (act.TypeActivite == TypeActivite.Repos && idx + 1 < activitesDeLaPeriode.Count)
                    {
                        var suivant = activitesDeLaPeriode[idx + 1];
                        if (suivant.TypeActivite == TypeActivite.Repos)
                        {
                            // Vérifier si le gap est minime (<= 1 min)
                            var gap = (suivant.DateHeureDebut - act.DateHeureFin).TotalMinutes;
                            if (gap <= 1)
                            {
                                var dureeProlongee = act.DateHeureFin;
                                while (idx + 1 < activitesDeLaPeriode.Count 
                                    && activitesDeLaPeriode[idx + 1].TypeActivite == TypeActivite.Repos
                                    && (activitesDeLaPeriode[idx + 1].DateHeureDebut - dureeProlongee).TotalMinutes <= 1)
                                {
                                    idx++;
                                    dureeProlongee = activitesDeLaPeriode[idx].DateHeureFin;
                                }
                                
                                // Créer un repos fusionné pour l'analyse
                                var reposFusionne = new Activite
                                {
                                    TypeActivite = TypeActivite.Repos,
                                    DateHeureDebut = act.DateHeureDebut,
                                    DateHeureFin = dureeProlongee,
                                    ConducteurId = act.ConducteurId
                                };
                                activitesNettoyees.Add(reposFusionne);
                                continue;
                            }
                        }
                    }
                    
                    activitesNettoyees.Add(act);
                }
                
                double minutesTravailConsecutif = 0;
                double minutesReposCumule45 = 0;
                DateTime? debutTravailConsecutif = null;
                
                foreach (var act in activitesNettoyees)
                {
                    // Accumuler le travail
                    if (act.TypeActivite == TypeActivite.Conduite || act.TypeActivite == TypeActivite.AutreTravail)
                    {
                        if (!debutTravailConsecutif.HasValue)
                            debutTravailConsecutif = act.DateHeureDebut;
                        
                        var dureeTravail = (act.DateHeureFin - act.DateHeureDebut).TotalMinutes;
                        minutesTravailConsecutif += dureeTravail;
                    }
                    // Reinitialiser sur repos >= 45 min (R243-19 threshold)
                    else if (act.TypeActivite == TypeActivite.Repos)
                    {
                        var dureeRepos = (act.DateHeureFin - act.DateHeureDebut).TotalMinutes;
                        // Breaks of 15 minutes or more add up until they reach 45, which resets
                        // the work count. For example, 15 + 30 clears the count.
                        if (dureeRepos >= 15)  // >= 15 min = repos continu ininterrompu
                        {
                            minutesReposCumule45 += dureeRepos;
                            // Réinitialiser si repos >= 45 min (règle R243-19)
                            if (minutesReposCumule45 >= 45)
                            {
                                debutTravailConsecutif = null;
                                minutesTravailConsecutif = 0;
                                minutesReposCumule45 = 0;
                            }
                        }
                    }
                    
                    // Vérifier: travail >= 9h (540 min) avec < 45min cumulatif
                    if (debutTravailConsecutif.HasValue && minutesTravailConsecutif >= 540 && minutesReposCumule45 < 45)
                    {
                        // Infraction detectee!
                        
                        // Calculer l'instant où les 9h de travail sont atteintes
                        TimeSpan dureeAccumulee = TimeSpan.Zero;
                        DateTime? dateMax = null;
                        
                        foreach (var actCheck in activitesNettoyees)
                        {
                            if (actCheck.DateHeureDebut >= debutTravailConsecutif.Value)
                            {
                                if (actCheck.TypeActivite == TypeActivite.Conduite || actCheck.TypeActivite == TypeActivite.AutreTravail)
                                {
                                    dureeAccumulee += actCheck.DateHeureFin - actCheck.DateHeureDebut;
                                    
                                    // Same cut-off as the 6-hour rule, at 540 minutes. For
                                    // example, 500 min plus a 60 min activity makes 560, so the
                                    // end is that activity's end minus 20 minutes.
                                    if (dureeAccumulee.TotalMinutes >= 540) // 9h dépassé
                                    {
                                        // Calculer combien on dépasse et exclure la durée en trop
                                        double minutesExcess = (dureeAccumulee.TotalMinutes - 540);
                                        dateMax = actCheck.DateHeureFin.AddMinutes(-minutesExcess); // Soustraire l'excès pour avoir 540 min exactement
                                        break;
                                    }
                                }
                            }
                        }
                        
                        if (!dateMax.HasValue)
                            dateMax = act.DateHeureFin;
                        
                        // Crée l'événement R243-19 (NOT R243-22)
                        var infraction = new Evenement
                        {
                            ConducteurId = conducteurId,
                            TypeEvenement = "repos 45 min. pour 9 h de travail",
                            CodeEvenement = 18,  // Code différent de 16 pour R243-19
                            DateHeureDebut = debutTravailConsecutif.Value,
                            DateHeureFin = dateMax.Value
                        };
                        infractions.Add(infraction);
                        
                        // Reset pour chercher plus d'infractions dans la période
                        debutTravailConsecutif = null;
                        minutesTravailConsecutif = 0;
                        minutesReposCumule45 = 0;
                    }
                }
            }
            
            return infractions;
        }

        /// <summary>
        /// Détecte les infractions de conduite continue > 4h 30 min (R243-19/R243-39)
        /// </summary>
        private static List<Evenement> DetectorConduiteContinue(List<Activite> activites, int conducteurId)
        {
            var infractions = new List<Evenement>();

            var activitesTriees = activites.OrderBy(a => a.DateHeureDebut).ToList();
            DateTime? debutConduiteContinue = null;
            double dureeConduiteContinu = 0;
            DateTime? debutConduiteReelle = null;  // Garder le début réel du travail

            foreach (var act in activitesTriees)
            {
                var duree = (act.DateHeureFin - act.DateHeureDebut).TotalMinutes;

                // A rest or other-work span of 9 hours or more ends any run of driving. An
                // over-long run is reported before the reset.
                if ((act.TypeActivite == TypeActivite.Repos && duree >= 540) ||
                    (act.TypeActivite == TypeActivite.AutreTravail && duree >= 540))
                {
                    // Fin de conduite continue
                    if (debutConduiteReelle.HasValue && debutConduiteContinue.HasValue && dureeConduiteContinu > 270)
                    {
                        var infraction = new Evenement
                        {
                            ConducteurId = conducteurId,
                            TypeEvenement = "Conduite continue",
                            CodeEvenement = 17,
                            DateHeureDebut = debutConduiteReelle.Value,
                            DateHeureFin = debutConduiteContinue.Value
                        };
                        infractions.Add(infraction);
                    }
                    
                    debutConduiteContinue = null;
                    dureeConduiteContinu = 0;
                    debutConduiteReelle = null;
                    continue;
                }

                // A single rest of at least 45 minutes resets the run. Shorter rests, and
                // activities of other types, do not, so those minutes are neither counted nor
                // allowed to break the run.
                if (act.TypeActivite == TypeActivite.Repos && duree >= 45)
                {
                    // Repos d'au moins 45 min: reset
                    if (debutConduiteReelle.HasValue && debutConduiteContinue.HasValue && dureeConduiteContinu > 270)
                    {
                        var infraction = new Evenement
                        {
                            ConducteurId = conducteurId,
                            TypeEvenement = "Conduite continue",
                            CodeEvenement = 17,
                            DateHeureDebut = debutConduiteReelle.Value,
                            DateHeureFin = debutConduiteContinue.Value
                        };
                        infractions.Add(infraction);
                    }
                    
                    debutConduiteContinue = null;
                    dureeConduiteContinu = 0;
                    debutConduiteReelle = null;
                    continue;
                }

                // Only TypeActivite.Conduite counts toward continuous driving here. Other types
                // leave the running total unchanged.
                if (act.TypeActivite == TypeActivite.Conduite)
                {
                    if (!debutConduiteContinue.HasValue)
                    {
                        // Début d'une période de conduite continue
                        debutConduiteContinue = act.DateHeureDebut;
                        debutConduiteReelle = act.DateHeureDebut;
                    }

                    var dureeEnCours = (act.DateHeureFin - act.DateHeureDebut).TotalMinutes;
                    dureeConduiteContinu += dureeEnCours;

                    // Once the total passes 270 minutes, the end of the event moves to the end of
                    // each new activity. For example, 200 + 90 = 290 minutes gives an event from
                    // the first start to the end of the second activity.
                    if (dureeConduiteContinu > 270)
                    {
                        // Vraie infraction: garder début réel, mettre fin au point où l'infraction s'aggrave
                        debutConduiteContinue = act.DateHeureFin;  // Fin de cette activité
                    }
                }
            }
            
            // Derniere période
            if (debutConduiteReelle.HasValue && debutConduiteContinue.HasValue && dureeConduiteContinu > 270)
            {
                var infraction = new Evenement
                {
                    ConducteurId = conducteurId,
                    TypeEvenement = "Conduite continue",
                    CodeEvenement = 17,
                    DateHeureDebut = debutConduiteReelle.Value,
                    DateHeureFin = debutConduiteContinue.Value
                };
                infractions.Add(infraction);
            }

            return infractions;
        }

        /// <summary>
        /// Détecte les infractions de repos journalier insuffisant
        /// Logique: Détecter les patterns Travail -> Repos < 9h -> Travail
        /// </summary>
        private static List<Evenement> DetectorReposJournaliersInsuffisants(List<Activite> activites, int conducteurId)
        {
            var infractions = new List<Evenement>();

            // Créer une liste merged et nettoyée (sans gaps)
            var activitesTriees = activites.OrderBy(a => a.DateHeureDebut).ToList();
            var merged = new List<(DateTime debut, DateTime fin, string type)>();

            foreach (var act in activitesTriees)
            {
                if (act.TypeActivite == TypeActivite.Repos)
                {
                    var duree = (act.DateHeureFin - act.DateHeureDebut).TotalHours;
                    // >= 1h (les repos courts >= 1h comptent pour le repos journalier)
                    if (duree >= 1)
                    {
                        merged.Add((act.DateHeureDebut, act.DateHeureFin, "repos"));
                    }
                }
                else if (act.TypeActivite == TypeActivite.Conduite || act.TypeActivite == TypeActivite.AutreTravail)
                {
                    merged.Add((act.DateHeureDebut, act.DateHeureFin, "travail"));
                }
            }

            // Fusionner les intervalles consécutifs du même type (gap < 5 min)
            var mergedClean = new List<(DateTime debut, DateTime fin, string type)>();
            if (merged.Count > 0)
            {
                var current = merged[0];
                for (int i = 1; i < merged.Count; i++)
                {
                    var next = merged[i];
                    // Neighbours of the same kind less than 5 minutes apart are merged. Two work
                    // blocks at 08:00-10:00 and 10:03-12:00 become 08:00-12:00.
                    if (current.type == next.type && (next.debut - current.fin).TotalMinutes < 5)
                    {
                        // Fusionner: étendre la fin
                        current = (current.debut, next.fin, current.type);
                    }
                    else
                    {
                        mergedClean.Add(current);
                        current = next;
                    }
                }
                mergedClean.Add(current);
            }

            // Scanner les patterns Travail -> Repos -> Travail
            for (int i = 0; i < mergedClean.Count - 1; i++)
            {
                var debut = mergedClean[i];
                var repos = mergedClean[i + 1];

                // Only a rest that has work both before and after it is checked. A rest at either
                // end of the list is never reported.
                if (debut.type == "travail" && repos.type == "repos" && i + 2 < mergedClean.Count)
                {
                    var indexFin = i + 2;
                    if (mergedClean[indexFin].type == "travail")
                    {
                        // Verifier si le repos est >= 9h
                        var dureeRepos = (mergedClean[i + 1].fin - mergedClean[i + 1].debut).TotalHours;

                        // The reported event spans the short rest itself, not the work around it.
                        if (dureeRepos < 9)
                        {
                            // Infraction: repos journalier insuffisant
                            var infraction = new Evenement
                            {
                                ConducteurId = conducteurId,
                                TypeEvenement = "Repos journalier < 9",
                                CodeEvenement = 32,
                                DateHeureDebut = mergedClean[i + 1].debut,
                                DateHeureFin = mergedClean[i + 1].fin
                            };
                            infractions.Add(infraction);
                        }
                    }
                }
            }

            return infractions;
        }

        /// <summary>
        /// Détecte les infractions d'amplitude journalière > 15h
        /// </summary>
        private static List<Evenement> DetectorAmplitudesExcessives(List<Activite> activites, int conducteurId)
        {
            var infractions = new List<Evenement>();

            // Grouper par jour
            var parJour = activites.GroupBy(a => a.DateHeureDebut.Date).ToList();

            foreach (var jour in parJour)
            {
                var activitesJour = jour.OrderBy(a => a.DateHeureDebut).ToList();
                
                // Détecter tous les repos journaliers (>= 9h)
                var reposJournalier = activitesJour.Where(a => 
                    a.TypeActivite == TypeActivite.Repos && (a.DateHeureFin - a.DateHeureDebut).TotalHours >= 9
                ).OrderBy(a => a.DateHeureDebut).ToList();
                
                // Without a 9-hour rest that day, the amplitude runs from the start of the first
                // work activity to the end of the last one. For example, 05:00 to 21:30 is 16.5
                // hours and is reported.
                if (reposJournalier.Count == 0)
                {
                    // Pas de repos journalier → traiter comme une période continue
                    var travail = activitesJour.Where(a => a.TypeActivite == TypeActivite.Conduite || a.TypeActivite == TypeActivite.AutreTravail).ToList();
                    if (travail.Count > 0)
                    {
                        var debut = travail.First();
                        var fin = travail.Last();
                        var amplitude = (fin.DateHeureFin - debut.DateHeureDebut).TotalHours;
                        
                        if (amplitude > 15)
                        {
                            var evt = new Evenement
                            {
                                ConducteurId = conducteurId,
                                TypeEvenement = "Amplitude journalière > 15H",
                                CodeEvenement = 33,
                                DateHeureDebut = debut.DateHeureDebut,
                                DateHeureFin = fin.DateHeureFin
                            };
                            infractions.Add(evt);
                        }
                    }
                }
                else
                {
                    // Il y a des repos journaliers, séparer en périodes AVANT/ENTRE/APRÈS
                    var periodesJour = new List<List<Activite>>();
                    var periodeActuelle = new List<Activite>();
                    
                    foreach (var act in activitesJour)
                    {
                        // Rests of 9 hours or more split the day into periods, and each period's
                        // amplitude is measured on its own.
                        if (act.TypeActivite == TypeActivite.Repos && (act.DateHeureFin - act.DateHeureDebut).TotalHours >= 9)
                        {
                            if (periodeActuelle.Count > 0)
                            {
                                periodesJour.Add(periodeActuelle);
                                periodeActuelle = new List<Activite>();
                            }
                        }
                        else
                        {
                            periodeActuelle.Add(act);
                        }
                    }
                    
                    if (periodeActuelle.Count > 0)
                        periodesJour.Add(periodeActuelle);
                    
                    // Vérifier amplitude de chaque période
                    foreach (var periode in periodesJour)
                    {
                        var travail = periode.Where(a => a.TypeActivite == TypeActivite.Conduite || a.TypeActivite == TypeActivite.AutreTravail).ToList();
                        if (travail.Count > 0)
                        {
                            var debut = travail.First();
                            var fin = travail.Last();
                            var amplitude = (fin.DateHeureFin - debut.DateHeureDebut).TotalHours;
                            
                            if (amplitude > 15)
                            {
                                var evt = new Evenement
                                {
                                    ConducteurId = conducteurId,
                                    TypeEvenement = "Amplitude journalière > 15H",
                                    CodeEvenement = 33,
                                    DateHeureDebut = debut.DateHeureDebut,
                                    DateHeureFin = fin.DateHeureFin
                                };
                                infractions.Add(evt);
                            }
                        }
                    }
                }
            }

            return infractions;
        }

        /// <summary>
        /// Détecte les infractions de travail de nuit effectif > 10h
        /// Nuit: 21h à 6h
        /// </summary>
        private static List<Evenement> DetectorTravailNuitExcessif(List<Activite> activites, int conducteurId)
        {
            var infractions = new List<Evenement>();

            // Grouper par jour
            var parJour = activites.GroupBy(a => a.DateHeureDebut.Date).ToList();

            foreach (var jour in parJour)
            {
                var activitesJour = jour.OrderBy(a => a.DateHeureDebut).ToList();
                // An activity qualifies when either its start or its end lies between 21:00 and
                // 06:00. Its whole duration is then counted, including any daytime part.
                var travailNuit = activitesJour.Where(a =>
                    (a.TypeActivite == TypeActivite.Conduite || a.TypeActivite == TypeActivite.AutreTravail) &&
                    (a.DateHeureDebut.Hour >= 21 || a.DateHeureDebut.Hour < 6 ||
                     a.DateHeureFin.Hour >= 21 || a.DateHeureFin.Hour < 6)
                ).ToList();

                double dureeTotaleTravailNuit = 0;
                DateTime? debutTravailNuit = null;
                DateTime? finTravailNuit = null;

                foreach (var act in travailNuit)
                {
                    // Vérifier si c'est vraiment de la nuit
                    var debutMinutes = act.DateHeureDebut.Hour + act.DateHeureDebut.Minute / 60.0;
                    var finMinutes = act.DateHeureFin.Hour + act.DateHeureFin.Minute / 60.0;

                    if ((debutMinutes >= 21 || debutMinutes < 6) || (finMinutes >= 21 || finMinutes < 6))
                    {
                        if (!debutTravailNuit.HasValue)
                            debutTravailNuit = act.DateHeureDebut;

                        finTravailNuit = act.DateHeureFin;
                        var duree = (act.DateHeureFin - act.DateHeureDebut).TotalHours;
                        dureeTotaleTravailNuit += duree;
                    }
                }

                // The total is taken per start day. For example, 22:00-02:00 plus 02:30-09:00 is 4
                // + 6.5 = 10.5 hours, which is more than 10 and is reported.
                if (dureeTotaleTravailNuit > 10 && debutTravailNuit.HasValue && finTravailNuit.HasValue)
                {
                    var evt = new Evenement
                    {
                        ConducteurId = conducteurId,
                        TypeEvenement = "Travail effectif (nuit) > 10H",
                        CodeEvenement = 34,
                        DateHeureDebut = debutTravailNuit.Value,
                        DateHeureFin = finTravailNuit.Value
                    };
                    infractions.Add(evt);
                }
            }

            return infractions;
        }

        /// <summary>
        /// Détecte les infractions de repos hebdomadaires insuffisants
        /// Deux repos réduits (24-45h) successifs doivent être compensés
        /// </summary>
        private static List<Evenement> DetectorReposHebdomadairesInsuffisants(List<Activite> activites, int conducteurId)
        {
            var infractions = new List<Evenement>();

            // Grouper les activités par repos consécutifs ininterrompus
            var activitesTriees = activites.OrderBy(a => a.DateHeureDebut).ToList();
            var reposPeriodes = new List<(DateTime debut, DateTime fin, double hours)>();
            
            DateTime? debutReposEnCours = null;
            DateTime? finReposEnCours = null;

            foreach (var act in activitesTriees)
            {
                if (act.TypeActivite == TypeActivite.Repos)
                {
                    if (!debutReposEnCours.HasValue)
                    {
                        debutReposEnCours = act.DateHeureDebut;
                        finReposEnCours = act.DateHeureFin;
                    }
                    else
                    {
                        // Continuer le repos si gap <= 2h
                        var gap = (act.DateHeureDebut - finReposEnCours.Value).TotalMinutes;
                        // Rests separated by up to 2 hours count as one rest. The non-rest
                        // activities in between cut it, because the else branch closes the rest
                        // first.
                        if (gap <= 120)
                        {
                            finReposEnCours = act.DateHeureFin;
                        }
                        else
                        {
                            // Fin du repos, vérifier s'il est de 24h+
                            // IMPORTANT: Utiliser finReposEnCours (fin du repos), PAS act.DateHeureDebut (début d'une autre activité)
                            var totalHours = (finReposEnCours.Value - debutReposEnCours.Value).TotalHours;
                            // Only rests of 24 hours or more are kept as candidate weekly rests.
                            if (totalHours >= 24)
                            {
                                reposPeriodes.Add((debutReposEnCours.Value, finReposEnCours.Value, totalHours));
                            }
                            
                            debutReposEnCours = act.DateHeureDebut;
                            finReposEnCours = act.DateHeureFin;
                        }
                    }
                }
                else
                {
                    // Fin du repos
                    if (debutReposEnCours.HasValue && finReposEnCours.HasValue)
                    {
                        var totalHours = (finReposEnCours.Value - debutReposEnCours.Value).TotalHours;
                        if (totalHours >= 24)
                        {
                            reposPeriodes.Add((debutReposEnCours.Value, finReposEnCours.Value, totalHours));
                        }
                        
                        debutReposEnCours = null;
                        finReposEnCours = null;
                    }
                }
            }
            
            // Dernier repos
            if (debutReposEnCours.HasValue && finReposEnCours.HasValue)
            {
                var totalHours = (finReposEnCours.Value - debutReposEnCours.Value).TotalHours;
                if (totalHours >= 24)
                {
                    reposPeriodes.Add((debutReposEnCours.Value, finReposEnCours.Value, totalHours));
                }
            }

            // Identifier les repos réduits (24-45h)
            var reposReduits = new List<(DateTime debut, DateTime fin, double hours)>();
            foreach (var (debut, fin, hours) in reposPeriodes)
            {
                // A rest from 24 hours up to, but not including, 45 hours counts as reduced.
                if (hours >= 24 && hours < 45)
                {
                    reposReduits.Add((debut, fin, hours));
                }
            }
            
            // Vérifier les repos réduits successifs (2 x hebdomadaire)
            for (int i = 0; i < reposReduits.Count - 1; i++)
            {
                var repos1 = reposReduits[i];
                var repos2 = reposReduits[i + 1];
                var gap = repos2.debut - repos1.fin;
                
                // Two reduced rests are checked as a pair only when the second starts within 336
                // hours, which is 14 days, of the end of the first.
                if (gap.TotalHours <= 336) // gap <= 14 jours
                {
                    var compensation_fait = false;
                    
                    DateTime limiteJour21 = repos1.debut.AddDays(21);
                    
                    foreach (var (debut, fin, hours) in reposPeriodes)
                    {
                        // Méthode 1: Repos normal (45h+) terminé avant le repos réduit
                        if (hours >= 45 && fin <= repos1.debut)
                        {
                            compensation_fait = true;
                            break;
                        }
                        
                        // Méthode 2: Repos (45h+) commencé dans les 21 jours, rallongé du déficit du repos réduit
                        if (hours >= 45 && debut >= repos1.debut && debut <= limiteJour21)
                        {
                            // For example, a reduced rest of 30 hours leaves a deficit of 15, so a
                            // rest of at least 60 hours starting within 21 days of it compensates.
                            double deficit = 45 - repos1.hours;
                            if (hours >= 45 + deficit)
                            {
                                compensation_fait = true;
                                break;
                            }
                        }
                    }
                    
                    // Si pas de compensation, c'est une infraction
                    if (!compensation_fait)
                    {
                        var evt = new Evenement
                        {
                            ConducteurId = conducteurId,
                            TypeEvenement = "Repos hebdomadaires réduits successifs 2 x",
                            CodeEvenement = 48,
                            DateHeureDebut = repos1.debut,
                            DateHeureFin = repos2.fin
                        };
                        infractions.Add(evt);
                    }
                }
            }

            return infractions;
        }

        private static string ConvertirCodeEvenement(byte code)
        {
            // Unknown codes give a readable label that includes the code in hex, for example
            // "Événement inconnu (0x1F)".
            return code switch
            {
                0x01 => "Insertion de carte invalide",
                0x02 => "Conflit de carte",
                0x03 => "Dépassement de temps",
                0x04 => "Conduite sans carte appropriée",
                0x05 => "Insertion de carte pendant la conduite",
                0x06 => "Fermeture incorrecte de la dernière session",
                0x07 => "Dépassement limite de vitesse",
                0x08 => "Interruption alimentation",
                0x09 => "Erreur de données",
                0x0A => "Tentative de violation de sécurité",
                _ => $"Événement inconnu (0x{code:X2})"
            };
        }

        /// <summary>
        /// Convertit le code d'activité du nouveau format UE
        /// 0=repos, 1=disponibilité, 2=autre_travail, 3=conduite
        /// </summary>
        private static TypeActivite ConvertirCodeActiviteUE(byte code)
        {
            // Codes outside 0-3 cannot come from a two-bit field. Any other value falls back to
            // rest.
            return code switch
            {
                0 => TypeActivite.Repos,        // repos
                1 => TypeActivite.Disponibilite, // disponibilité
                2 => TypeActivite.AutreTravail,  // autre_travail
                3 => TypeActivite.Conduite,      // conduite
                _ => TypeActivite.Repos
            };
        }

        public static DateTime LireTimeReal(byte[] donnees, int offset)
        {
            // When fewer than four bytes remain, the result is the current local time rather than
            // an exception. Date-range checks downstream then see "now", which falls inside the
            // accepted window.
            if (offset + 4 > donnees.Length)
                return DateTime.Now;

            // Les 4 bytes forment un uint32 big-endian = secondes depuis 1970-01-01 00:00:00 UTC
            uint secondsFrom1970 = ((uint)donnees[offset] << 24) |
                                   ((uint)donnees[offset + 1] << 16) |
                                   ((uint)donnees[offset + 2] << 8) |
                                   ((uint)donnees[offset + 3]);

            // Convertir depuis 1970-01-01 UTC vers DateTime UTC
            DateTime unixEpoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            // The four bytes are read as big-endian seconds since 1970-01-01 UTC. For example, 00
            // 00 0E 10 is 3600 seconds, which gives 1970-01-01 01:00 UTC.
            DateTime utcDateTime = unixEpoch.AddSeconds(secondsFrom1970);
            // IMPORTANT: Retourner UNIQUEMENT la date SANS l'heure!
            // La DATE identifie le jour, et les heures se lisent dans activityChangeInfo.
            return utcDateTime.Date;
        }

        /// <summary>
        /// Lit une date/heure complète (TimeReal 4 bytes) SANS extraire juste la date
        /// Utilisé pour vehicleFirstUse/vehicleLastUse qui peuvent avoir des heures
        /// </summary>
        private static DateTime LireTimeRealComplet(byte[] donnees, int offset)
        {
            if (offset + 4 > donnees.Length)
                return DateTime.Now;

            // Les 4 bytes forment un uint32 big-endian = secondes depuis 1970-01-01 00:00:00 UTC
            uint secondsFrom1970 = ((uint)donnees[offset] << 24) |
                                   ((uint)donnees[offset + 1] << 16) |
                                   ((uint)donnees[offset + 2] << 8) |
                                   ((uint)donnees[offset + 3]);

            // Convertir depuis 1970-01-01 UTC vers DateTime UTC
            DateTime unixEpoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            // Unlike LireTimeReal, the time of day is kept. Callers compare activity starts
            // against it.
            return unixEpoch.AddSeconds(secondsFrom1970);
        }

        private static List<Activite> SupprimerChevauchements(List<Activite> activites)
        {
            if (activites.Count == 0)
                return activites;

            var propres = new List<Activite>();
            int supprimees = 0;

            for (int i = 0; i < activites.Count; i++)
            {
                var current = activites[i];
                bool veritableDoublon = false;

                // Verifier si CETTE activité chevauche avec une activité DEJA SELECTIONNEE (pas avec les suivantes)
                foreach (var keep in propres)
                {
                    var overlapDebut = current.DateHeureDebut > keep.DateHeureDebut ? current.DateHeureDebut : keep.DateHeureDebut;
                    var overlapFin = current.DateHeureFin < keep.DateHeureFin ? current.DateHeureFin : keep.DateHeureFin;
                    var overlapDuree = (overlapFin - overlapDebut).TotalMinutes;

                    // Overlaps of 1 minute or less are tolerated, so touching neighbours are both
                    // kept. Later activities lose to earlier kept ones, so list order decides
                    // which one survives.
                    if (overlapDuree > 1) // Chevauchement réel
                    {
                        veritableDoublon = true;
                        supprimees++;
                        break;
                    }
                }

                if (!veritableDoublon)
                {
                    propres.Add(current);
                }
            }

            return propres;
        }
    }
}
