// Stand-in for the PC/SC library (pcsc-sharp) and a card reader: the ISO 7816 command, response
// and reader types, answering the APDUs as a tachograph card holding the PCSC_CARTE image would.
using System;
using System.IO;
using System.Linq;

namespace PCSC.Iso7816
{
    /// <summary>
    /// Answers SELECT and READ BINARY from the PCSC_CARTE files, with reads coming from the last
    /// selected file; any other instruction gets 0x6D00.
    /// </summary>
    public enum IsoCase { Case2Short, Case3Short }

    public class CommandApdu
    {
        /// <summary>
        /// Case and protocol are dropped here, unlike pcsc-sharp, whose command keeps them.
        /// </summary>
        public CommandApdu(IsoCase isoCase, SCardProtocol protocol) { }

        public byte CLA { get; set; }
        public byte INS { get; set; }
        public byte P1 { get; set; }
        public byte P2 { get; set; }
        public byte[]? Data { get; set; }
        public int Le { get; set; }
    }

    public class Response
    {
        private readonly byte[] _data;

        public Response(byte[] data, byte sw1, byte sw2)
        {
            _data = data;
            SW1 = sw1;
            SW2 = sw2;
        }

        public byte SW1 { get; }
        public byte SW2 { get; }

        public byte[] GetData() => _data;
    }

    public class IsoReader : IDisposable
    {
        private static readonly byte[] AidTachygraphe = { 0xFF, 0x54, 0x41, 0x43, 0x48, 0x4F };
        private string? _fichierSelectionne;

        /// <summary>
        /// Only the reader name is checked, where pcsc-sharp's IsoReader connects to the card.
        /// </summary>
        public IsoReader(ISCardContext context, string readerName, SCardShareMode mode, SCardProtocol protocol, bool releaseContextOnDispose)
        {
            LecteurSimule.VerifierLecteur(readerName);
        }

        public Response Transmit(CommandApdu commande)
        {
            switch (commande.INS)
            {
                case 0xA4 when commande.P1 == 0x04:
                    return commande.Data != null && commande.Data.SequenceEqual(AidTachygraphe) ? Statut(0x90, 0x00) : Statut(0x6A, 0x82);
                case 0xA4 when commande.P1 == 0x02 && commande.Data?.Length == 2:
                    var chemin = LecteurSimule.CheminFichier((ushort)((commande.Data[0] << 8) | commande.Data[1]));
                    if (chemin == null) return Statut(0x6A, 0x82);
                    _fichierSelectionne = chemin;
                    return Statut(0x90, 0x00);
                case 0xA4:
                    return Statut(0x6A, 0x86);
                case 0xB0:
                    if (_fichierSelectionne == null) return Statut(0x69, 0x86);
                    var contenu = File.ReadAllBytes(_fichierSelectionne);
                    int offset = commande.P1 * 256 + commande.P2;
                    if (offset >= contenu.Length) return Statut(0x6B, 0x00);
                    int longueur = Math.Min(commande.Le == 0 ? 256 : commande.Le, contenu.Length - offset);
                    return new Response(contenu.Skip(offset).Take(longueur).ToArray(), 0x90, 0x00);
                default:
                    return Statut(0x6D, 0x00);
            }
        }

        private static Response Statut(byte sw1, byte sw2) => new Response(Array.Empty<byte>(), sw1, sw2);

        public void Dispose() { }
    }
}
