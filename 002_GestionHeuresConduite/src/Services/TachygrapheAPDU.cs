using System.Linq;
using PCSC;
using PCSC.Iso7816;

namespace GestionHeuresConduite.Services
{
    /// <summary>
    /// Codes APDU pour les cartes chronotachygraphe numériques
    /// Basé sur le standard ISO 7816-4
    /// </summary>
    public static class TachygrapheAPDU
    {
        /// <summary>AID pour application carte conducteur</summary>
        public static readonly byte[] AID_TACHOGRAPHE = new byte[] { 0xFF, 0x54, 0x41, 0x43, 0x48, 0x4F };

        /// <summary>Codes de fichiers</summary>
        public static class FileIds
        {
            /// <summary>IC Identification</summary>
            public const ushort IC = 0x0005;

            /// <summary>Application Identification</summary>
            public const ushort APPLICATION_IDENTIFICATION = 0x0501;

            /// <summary>Card Certificate</summary>
            public const ushort CARD_CERTIFICATE = 0xC100;

            /// <summary>CA Certificate</summary>
            public const ushort CA_CERTIFICATE = 0xC108;

            /// <summary>Identification conducteur</summary>
            public const ushort IDENTIFICATION = 0x0520;

            /// <summary>Card Download</summary>
            public const ushort CARD_DOWNLOAD = 0x050E;

            /// <summary>Driving Licence Info</summary>
            public const ushort DRIVING_LICENSE_INFO = 0x0521;

            /// <summary>Events Data</summary>
            public const ushort EVENTS_DATA = 0x0502;

            /// <summary>Faults Data</summary>
            public const ushort FAULTS_DATA = 0x0503;

            /// <summary>Driver Activity Data</summary>
            public const ushort DRIVER_ACTIVITY_DATA = 0x0504;

            /// <summary>Vehicles Used</summary>
            public const ushort VEHICLES_USED = 0x0505;

            /// <summary>Places</summary>
            public const ushort PLACES = 0x0506;

            /// <summary>Current Usage</summary>
            public const ushort CURRENT_USAGE = 0x0507;

            /// <summary>Control Activity Data</summary>
            public const ushort CONTROL_ACTIVITY_DATA = 0x0508;

            /// <summary>Specific Conditions</summary>
            public const ushort SPECIFIC_CONDITIONS = 0x0522;
        }

        /// <summary>
        /// Construit la commande SELECT pour le Master File (MF)
        /// </summary>
        public static CommandApdu SelectMasterFile()
        {
            // Case 3 sends data and expects no response body. P2 0x0C asks the card to return no
            // FCI, which matches that case.
            var apdu = new CommandApdu(IsoCase.Case3Short, SCardProtocol.Any)
            {
                CLA = 0x00,  // Interindustry
                INS = 0xA4,  // SELECT
                P1 = 0x00,   // Select by file ID
                P2 = 0x0C,   // First or only occurrence
                Data = new byte[] { 0x3F, 0x00 }  // MF ID
            };

            return apdu;
        }

        /// <summary>
        /// Construit la commande SELECT pour la DF Tachographe
        /// </summary>
        public static CommandApdu SelectTachographeDF()
        {
            // Same SELECT as the MF, but on file ID 0x0500 under the current directory, so the MF
            // should be selected first.
            var apdu = new CommandApdu(IsoCase.Case3Short, SCardProtocol.Any)
            {
                CLA = 0x00,
                INS = 0xA4,
                P1 = 0x00,
                P2 = 0x0C,
                Data = new byte[] { 0x05, 0x00 }  // DF Tacho ID
            };

            return apdu;
        }

        /// <summary>
        /// Construit la commande SELECT pour un fichier élémentaire
        /// </summary>
        public static CommandApdu SelectEF(ushort fileId)
        {
            // P1 0x02 selects an EF under the current DF, so SelectTachographeDF must come first.
            // The file ID is sent big-endian: 0x0504 gives bytes 05 04.
            var apdu = new CommandApdu(IsoCase.Case3Short, SCardProtocol.Any)
            {
                CLA = 0x00,
                INS = 0xA4,
                P1 = 0x02,
                P2 = 0x0C,
                Data = new byte[] { (byte)(fileId >> 8), (byte)(fileId & 0xFF) }
            };

            return apdu;
        }

        /// <summary>
        /// Construit la commande READ BINARY pour lire un fichier
        /// </summary>
        /// <param name="offset">Offset en octets depuis le début du fichier</param>
        /// <param name="length">Nombre d'octets à lire</param>
        public static CommandApdu ReadBinary(ushort offset, byte length)
        {
            // The offset is split across P1 and P2, high byte first. Example: offset 0x0123 gives
            // P1 0x01 and P2 0x23.
            var apdu = new CommandApdu(IsoCase.Case2Short, SCardProtocol.Any)
            {
                CLA = 0x00,
                INS = 0xB0,  // READ BINARY
                P1 = (byte)(offset >> 8),     // Offset high byte
                P2 = (byte)(offset & 0xFF)    // Offset low byte
            };
            // In a short APDU, Le 0 means 256 bytes, so a length of 0 is mapped to 256 to read the
            // full maximum.
            apdu.Le = (length == 0) ? 256 : length;

            return apdu;
        }
    }
}
