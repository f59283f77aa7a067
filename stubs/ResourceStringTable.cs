// Stand-in for the program's hidden string table. The real table hides the engine's own
// strings from a reader: file names, paths, addresses, XPath names and keys. This project
// decodes none of them and writes none of them out as plain text, so this stand-in holds
// no strings at all and every id answers null.
namespace TeeCalc_Engine
{
    internal static class ResourceStringTable
    {
        internal static string GetString(int id)
        {
            return null;
        }
    }
}
