/*
 * Tries to undo text whose UTF-8 bytes were decoded as code page 1251. It encodes the text back to
 * 1251 and decodes it as strict UTF-8. The result is kept only if it has fewer of the marker
 * characters than the input.
 */
using System.Text;

namespace RalvaRel.Core.Services;

public static class TextEncodingRepair
{
    public static string RepairUtf8DecodedAsWindows1251(string value)
    {
        // Text with fewer than two marker characters is returned unchanged.
        if (string.IsNullOrWhiteSpace(value) || CountMojibakeMarkers(value) < 2)
        {
            return value;
        }

        try
        {
            // Code page 1251 is available only after the code-pages provider is registered, which
            // this does on every call.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            var bytes = Encoding.GetEncoding(1251).GetBytes(value);
            // The strict decoder throws on invalid byte sequences, and the catch below then
            // returns the original text.
            var decoded = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true)
                .GetString(bytes);
            return CountMojibakeMarkers(decoded) < CountMojibakeMarkers(value) ? decoded : value;
        }
        catch
        {
            return value;
        }
    }

    private static int CountMojibakeMarkers(string value)
    {
        return value.Count(character => character is 'Р' or 'С' or 'Ѓ' or 'љ' or 'њ' or '‚' or '„');
    }
}
