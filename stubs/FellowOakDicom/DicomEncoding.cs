// Stand-in for fo-dicom (not served by NuGet here): text decoding per Specific Character Set.
using System.Text;

namespace FellowOakDicom;

/// <summary>Decodes text values by the terms of Specific Character Set (0008,0005).</summary>
internal static class DicomEncoding
{
    private static readonly Encoding Jis;
    private static readonly Encoding ShiftJis;

    static DicomEncoding()
    {
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        Jis = Encoding.GetEncoding(50222);
        ShiftJis = Encoding.GetEncoding(932);
    }

    /// <summary>The decoder for a dataset; without terms the default repertoire (ASCII).</summary>
    public static Func<byte[], string> For(string[] terms)
    {
        if (terms.Any(t => t is "ISO 2022 IR 87" or "ISO 2022 IR 13")) return Iso2022Japanese;
        return terms.FirstOrDefault() switch
        {
            "ISO_IR 100" or "ISO 2022 IR 100" => Encoding.Latin1.GetString,
            "ISO_IR 192" => Encoding.UTF8.GetString,
            "ISO_IR 13" => ShiftJis.GetString,
            _ => Encoding.ASCII.GetString,
        };
    }

    /// <summary>
    /// JIS X 0208 through escape sequences, and half-width katakana as bytes 0xA1-0xDF. ESC ) I,
    /// which designates that katakana, is dropped: the decoder reads those bytes so already.
    /// </summary>
    private static string Iso2022Japanese(byte[] data)
    {
        var bytes = new List<byte>(data.Length);
        for (int i = 0; i < data.Length; i++)
        {
            if (data[i] == 0x1B && i + 2 < data.Length && data[i + 1] == (byte)')' && data[i + 2] == (byte)'I')
                i += 2;
            else
                bytes.Add(data[i]);
        }
        return Jis.GetString(bytes.ToArray());
    }
}
