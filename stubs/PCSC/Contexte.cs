// Stand-in for the PC/SC library (pcsc-sharp) and a card reader. It simulates a single reader
// holding a card image: the environment variable PCSC_CARTE names a folder whose files, named by
// their EF id in hex (0520, 0504, 0505, 0503 ...), hold each elementary file's bytes.
using System;
using System.IO;
using System.Linq;

namespace PCSC
{
    public enum SCardScope { System }

    public enum SCardShareMode { Shared = 2 }

    [Flags]
    public enum SCardProtocol { T0 = 1, T1 = 2, Any = T0 | T1 }

    [Flags]
    public enum SCRState { Unaware = 0, Empty = 16, Present = 32 }

    public class SCardReaderState
    {
        public string ReaderName { get; set; } = string.Empty;
        public SCRState CurrentState { get; set; }
        public SCRState EventState { get; set; }
    }

    public interface ICardReader : IDisposable { }

    public interface ISCardContext : IDisposable
    {
        string[] GetReaders();
        ICardReader ConnectReader(string readerName, SCardShareMode mode, SCardProtocol preferredProtocols);
        void GetStatusChange(IntPtr timeout, SCardReaderState[] readerStates);
    }

    public class ContextFactory
    {
        public static ContextFactory Instance { get; } = new ContextFactory();

        public ISCardContext Establish(SCardScope scope) => new LecteurSimule();
    }

    /// <summary>
    /// The simulated reader: present while the PCSC_CARTE folder exists, with a card while that
    /// folder holds at least one EF file.
    /// </summary>
    internal class LecteurSimule : ISCardContext, ICardReader
    {
        public const string NomLecteur = "Lecteur simulé PCSC_CARTE 0";

        public static string? DossierCarte
        {
            get
            {
                var dossier = Environment.GetEnvironmentVariable("PCSC_CARTE");
                return !string.IsNullOrEmpty(dossier) && Directory.Exists(dossier) ? dossier : null;
            }
        }

        public static string? CheminFichier(ushort fileId)
        {
            var dossier = DossierCarte;
            if (dossier == null) return null;
            var chemin = Path.Combine(dossier, fileId.ToString("X4"));
            return File.Exists(chemin) ? chemin : null;
        }

        public static bool CartePresente()
        {
            var dossier = DossierCarte;
            return dossier != null && Directory.GetFiles(dossier)
                .Any(f => Path.GetFileName(f).Length == 4 && ushort.TryParse(Path.GetFileName(f), System.Globalization.NumberStyles.HexNumber, null, out _));
        }

        public static void VerifierLecteur(string readerName)
        {
            if (DossierCarte == null || readerName != NomLecteur)
                throw new InvalidOperationException($"Lecteur inconnu : {readerName}");
        }

        public string[] GetReaders() => DossierCarte == null ? Array.Empty<string>() : new[] { NomLecteur };

        public ICardReader ConnectReader(string readerName, SCardShareMode mode, SCardProtocol preferredProtocols)
        {
            VerifierLecteur(readerName);
            return this;
        }

        public void GetStatusChange(IntPtr timeout, SCardReaderState[] readerStates)
        {
            foreach (var etat in readerStates)
            {
                VerifierLecteur(etat.ReaderName);
                etat.EventState = CartePresente() ? SCRState.Present : SCRState.Empty;
            }
        }

        public void Dispose() { }
    }
}
