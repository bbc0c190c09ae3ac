// A plain stand-in for the program's hidden string table: it decodes nothing, and answers each id
// with the id's number as invariant text.
using System.Globalization;

public static class ResourceStrings
{
    public static string GetString(int id)
    {
        return id.ToString(CultureInfo.InvariantCulture);
    }
}
