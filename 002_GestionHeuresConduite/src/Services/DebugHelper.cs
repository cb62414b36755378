using GestionHeuresConduite.Models;
using System.Linq;
using System.Text;

namespace GestionHeuresConduite.Services;

/// <summary>
/// Helper pour le debugging des données brutes
/// </summary>
public static class DebugHelper
{
    /// <summary>
    /// Construire un dump hexadécimal des données brutes, ligne par ligne
    /// </summary>
    public static void HexDump(byte[] data, string titre = "Données")
    {
        // Null or empty input produces no rows.
        if (data == null || data.Length == 0)
            return;

        // Each row covers 16 bytes and is written to the log after the title, starting with its
        // offset as 4 hex digits; for example, offset 32 prints "0020:".
        for (int i = 0; i < data.Length; i += 16)
        {
            var hex = new StringBuilder();
            var ascii = new StringBuilder();

            hex.Append($"{i:X4}: ");

            for (int j = 0; j < 16; j++)
            {
                if (i + j < data.Length)
                {
                    hex.Append($"{data[i + j]:X2} ");
                    char c = (char)data[i + j];
                    // Only printable ASCII from 32 to 126 is shown as is; every other byte is
                    // shown as '.'.
                    ascii.Append(c >= 32 && c <= 126 ? c : '.');
                }
                else
                {
                    // Three spaces per missing byte keep a short last row aligned with the full
                    // rows.
                    hex.Append("   ");
                }
            }

            LogService.Log("DEBUG", $"{titre} {hex}{ascii}");
        }
    }
}
