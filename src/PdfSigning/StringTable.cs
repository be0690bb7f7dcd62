using System.Globalization;

namespace PdfSigning
{
    /// <summary>
    /// Stand-in for the product's hidden string table: it decodes nothing. Each id yields an
    /// opaque token made from the id alone ("S" and the id), which is unique per id and usable
    /// as an XML name, a registry name and a file name.
    /// </summary>
    internal static class StringTable
    {
        public static string GetString(int id)
        {
            return "S" + id.ToString(CultureInfo.InvariantCulture);
        }

        public static string Get(int id)
        {
            return GetString(id);
        }
    }

    /// <summary>
    /// The messages of the verifiers, read from the same table.
    /// </summary>
    internal static class Localizer
    {
        public static string GetString(int id)
        {
            return StringTable.GetString(id);
        }
    }
}
