/*
 * Partial class constructed from a name, with an optional long name and image, both defaulting to
 * empty strings.
 */
namespace ObreNia
{
    public partial class ModLibs
    {
        public ModLibs(string name, string longname = "", string img = "")
        {
        }
    }
}
