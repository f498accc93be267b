/*
 * Builds one HTML string that carries the Bootstrap 3 stylesheet and the jQuery and Bootstrap
 * scripts inline, each read whole from a resource embedded in the executing assembly.
 */
using System.IO;
using System.Linq;
using System.Reflection;

namespace ObreNia
{
    public partial class ModLibs
    {
        //-- Bootstrap 3 with jQuery, inline like HomePage.loadCSS/loadJS (embedded from the npm packages at build time)
        public string getBS3()
        {
            // jQuery goes before bootstrap.min.js because the Bootstrap 3 scripts need jQuery
            // already loaded.
            return "<style>" + load("bootstrap.min.css") + "</style>"
                + "<script>" + load("jquery.min.js") + "</script>"
                + "<script>" + load("bootstrap.min.js") + "</script>";
        }

        static string load(string filename)
        {
            Assembly _assembly = Assembly.GetExecutingAssembly();
            // Single throws if no resource name, or more than one, ends with "lib." plus the file
            // name.
            var resourceName = _assembly.GetManifestResourceNames().Single(str => str.EndsWith("lib." + filename));

            using (Stream stream = _assembly.GetManifestResourceStream(resourceName))
            using (StreamReader reader = new StreamReader(stream))
            {
                return reader.ReadToEnd();
            }
        }
    }
}
