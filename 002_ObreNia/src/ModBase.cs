/*
 * Holds the shared parts behind the embedded HTML view. HomePage builds the page from embedded CSS
 * and script resources, and ModManager keeps static name-keyed registries of modules. ModBase and
 * its subclass ModIPBased each wrap a page-side JavaScript object. Building a ModBase declares
 * that object through the runJS callback and registers it in ModManager.mods, and ModIPBased also
 * registers in ModManager.ipmods. Later calls reach the page by building script strings that name
 * the object, with values passed through escapeJS.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using System.IO;
using System.Reflection;

using com.Eldeto.Log;

namespace ObreNia
{
    public class HomePage
    {
        /// <summary>
        /// Shared by all HomePage instances; supplies the Bootstrap markup that getHtml inserts.
        /// </summary>
        public static ModLibs mLibs = new ModLibs("Bootstrap","","");
        public HomePage(string name, string longname = "", string img = "")
        {

        }

        /// <summary>
        /// Finds the one manifest resource whose name ends with filename; Single throws when none
        /// or several match. The content is returned wrapped in a style tag.
        /// </summary>
        public string loadCSS(string filename)
        {
            Assembly _assembly = Assembly.GetExecutingAssembly();
            var resourceName = _assembly.GetManifestResourceNames().Single(str => str.EndsWith(filename));

            using (Stream stream = _assembly.GetManifestResourceStream(resourceName))
            using (StreamReader reader = new StreamReader(stream))
            {
                return "" + "<style>" + reader.ReadToEnd() + "</style>";
            }
        }
        /// <summary>
        /// Same lookup as loadCSS, but the content is wrapped in a script tag.
        /// </summary>
        public string loadJS(string filename)
        {
            Assembly _assembly = Assembly.GetExecutingAssembly();
            var resourceName = _assembly.GetManifestResourceNames().Single(str => str.EndsWith(filename));

            using (Stream stream = _assembly.GetManifestResourceStream(resourceName))
            using (StreamReader reader = new StreamReader(stream))
            {
                return "" + "<script>" + reader.ReadToEnd() + "</script>";
            }
        }

        /// <summary>
        /// Builds the whole page as one string in this order: styles, Bootstrap, module scripts,
        /// then inline helpers, so the inline script can use classes such as DISCOVERY defined
        /// earlier. The page calls back into C# through window.external.runCS, for onDocumentReady
        /// and for removeHost on each row marked info. myModal is the dialog the discovery page
        /// renders into.
        /// </summary>
        public string getHtml()
        {
            return ""+
@"
<!DOCTYPE html>
<Html>
<Head>
<meta charset=""utf-8"" />
<meta name = ""viewport"" content=""width=device-width,initial-scale=1.0, min-scale=1, max-scale=1, shrink-to-fit=no"">

<meta http-equiv=""X-UA-Compatible"" content=""IE=11"" />
<title></title>
            "+
loadCSS("COMMON.css")+
loadCSS("ASSETLIST.css")+
loadCSS("TABLIST.css")+
            mLibs.getBS3()+
loadJS("COMMON.js")+
loadJS("ASSETLIST.js")+
loadJS("FRU.js")+
loadJS("COMINFO.js")+
loadJS("PSS.js")+
loadJS("TABLIST.js")+
loadJS("SENSOR.js")+
loadJS("HEL.js")+
loadJS("MEL.js")+
loadJS("TABLIST.js")+
loadJS("DISCOVERY.js")+
@"
<script>
//var discovery=new DISCOVERY('myModal');
var discovery=null;
var discoveryTmer=0;
function fnDiscoveryPage(ip) {
    //if (discovery===null){
        window.clearTimeout(discoveryTmer);
        discovery=new DISCOVERY('myModal');
        discovery.render();
    //}
    discovery.showModal();
}

function fnRemoveHosts() {
    if (confirm('Are you sure you want to remove host from list?')) {
        $('.table-row').each(function () {
            if ($(this).hasClass('info')) {
                //alert($(this).data('key'));
                var param = {
                    'ip': $(this).data('key')
                };
                _data = window.external.runCS('removeHost', JSON.stringify(param));

            }
        });

        //var param = {
        //};
        //_data = window.external.runCS('removeHost', JSON.stringify(param));
    } else {
        debugShow('Cancelled: remove asset');
    }
    return false;
}

</script>
            "+
@"
</Head>
<script>
    $(document).ready(function(){
        var param = {
        };
        _data = window.external.runCS('onDocumentReady', JSON.stringify(param));

    });
</script>
<Body ondragover=""window.event.returnValue=false;"">
<div class=""container"">
    <div class=""row"" id=""navbar"" style=""margin:5px"">
        <img id=""imgLogo""></img>
    </div>
    <div class=""row"" id=""master""></div>
    <div class=""row"" id=""detail""></div>

    <div class=""modal fade"" id=""myModal"" role=""dialog"">
      <div class=""modal-dialog"">
        <div class=""modal-content"">
          <div class=""modal-header"">
          </div>
          <div class=""modal-body"">
          </div>
          <div class=""modal-footer"">
          </div>
        </div>
      </div>
    </div>



</div>

</Body>
</Html>
            ";
        }
    }

    /// <summary>
    /// Process-wide registries keyed by module name; the ModBase and ModIPBased constructors add
    /// themselves here.
    /// </summary>
    public class ModManager
    {
        public static Dictionary<string, ModBase> mods = new Dictionary<string, ModBase>();
        public static Dictionary<string, ModIPBased> ipmods = new Dictionary<string, ModIPBased>();
        /// <summary>
        /// Keeps the first module registered under a name. A later module with the same name is not
        /// stored, and false is returned.
        /// </summary>
        public static bool addMod(string name, ModBase mod)
        {
            try
            {
                if (mods.ContainsKey(name)) return false;
                mods.Add(name, mod);
                return true;
            }
            catch (Exception ex)
            {
                com.Eldeto.Log.MyLog.writeLog("IHtmlModule.addMod", ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Same first-wins rule for IP-based modules.
        /// </summary>
        public static bool addIPMod(string name, ModIPBased mod)
        {
            try
            {
                if (ipmods.ContainsKey(name)) return false;
                ipmods.Add(name, mod);
                return true;
            }
            catch (Exception ex)
            {
                com.Eldeto.Log.MyLog.writeLog("IHtmlModule.addIPMod", ex.Message);
                return false;
            }
        }
    }

    public class ModBase : IHtmlModule
    {
        private string _target = "";
        private string _name = "";
        private string _jsModel = "";
        private AssetManagementControl.RunJSCallback _runJSCallback;
        public AssetManagementControl.DebugMessageCallback _debugMessageCallback;
        /// <summary>
        /// Asks the page how many elements match the target id; only a result of exactly "0" counts
        /// as missing.
        /// </summary>
        public bool targetExists
        {
            get
            {
                string script = "return $('#" + _target + "').length;";
                string result = runJS("runJS", script);
                if (result == "0") {
                    return false;
                }
                else {
                    return true;
                }
            }
        }
        public string target
        {
            get
            {
                return _target;
            }
        }

        public string name
        {
            get
            {
                return _name;
            }
        }

        /// <summary>
        /// Creates the page object before registering, so a module whose name is already taken
        /// still declares its JavaScript variable.
        /// </summary>
        public ModBase(AssetManagementControl.RunJSCallback runJSCallback, string target, string name, string jsModel)
        {            
            _runJSCallback = runJSCallback;
            _target = target;            
            _name = name;
            _jsModel = jsModel;            
            Create(jsModel);            
            ModManager.addMod(_name, this);
        }

        /// <summary>
        /// Backslashes are doubled first so the backslashes added for quotes and line breaks are
        /// not doubled again. Example: a'b becomes a\'b. Null or empty input returns an empty
        /// string.
        /// </summary>
        public static string escapeJS(object value)
        {
            string str = Convert.ToString(value);
            if (string.IsNullOrEmpty(str)) return "";
            return str.Replace("\\", "\\\\").Replace("'", "\\'").Replace("\r", "\\r").Replace("\n", "\\n");
        }

        /// <summary>
        /// func and script go unchanged to the callback; with no callback set, nothing runs and the
        /// result is an empty string.
        /// </summary>
        public string runJS(string func,string script)
        {
            if (_runJSCallback != null)
            {
                return _runJSCallback(func, script);
            }
            else
            {
                return "";
            }
        }

        /// <summary>
        /// Messages are dropped while _debugMessageCallback is unset.
        /// </summary>
        public void debugMessage(string str)
        {
            if (_debugMessageCallback != null)
            {
                _debugMessageCallback(str);
            }
        }

        private void setModel(string name)
        {
            string script = "$('#" + _target + "').data('model','" + name + "');";
            runJS("runJS", script);
        }

        /// <summary>
        /// Declares a global variable named after the module through geval, building jsModel with
        /// the target id and module name. It then stores the module name as the target element's
        /// model data. Exceptions are logged and the method returns false.
        /// </summary>
        public bool Create(string jsModel)
        {
            try
            {
                string script = "";

                script = "var "+ _name + " = new "+jsModel+"('" + target + "','" + _name + "');";
                runJS("geval", script);                

                script = "$('#" + _target + "').data('model','" + name + "');";
                runJS("runJS", script);
                return true;
            }
            catch(Exception ex)
            {
                MyLog.writeLog("IHtmlModule.Create", ex.Message);
                return false;
            }
        }

        public void test()
        {
            System.Windows.MessageBox.Show(_name);
        }


        /// <summary>
        /// Returns false without running any script when the target element is missing.
        /// </summary>
        public bool render()
        {
            try
            {
                if (!targetExists) { return false; }
                string script = "";

                script = script + _name + ".render();";
                runJS("runJS", script);
                return true;
            }
            catch(Exception ex)
            {
                MyLog.writeLog("IHtmlModule.render", ex.Message);
                return false;
            }
        }
    }

    public class ModIPBased: ModBase, IHtmlIPBasedModule
    {
        /// <summary>
        /// IP last passed to render(ip); it is null until then, so onUpdated ignores every update
        /// before the first render.
        /// </summary>
        private string _ip;
        public string ip {
            get {
                return _ip;
            }
        }
        /// <summary>
        /// Resource types that make this module re-render when they change for its current IP.
        /// </summary>
        public List<string> relatedTypes = new List<string>();
        private System.Threading.Mutex mutUpdate = new System.Threading.Mutex();

        public ModIPBased(AssetManagementControl.RunJSCallback runJSCallback, string target, string name, string jsModel) :
            base(runJSCallback,target,name,jsModel)
        {
            ModManager.addIPMod(name, this);
        }

        /// <summary>
        /// Records ip before rendering so later onUpdated calls compare against it; if the target
        /// is missing, the stored IP stays unchanged.
        /// </summary>
        public bool render(string ip)
        {
            try
            {
                if (!targetExists) { return false; }
                _ip = ip;
                string script = name + ".render('" + escapeJS(ip) + "');";
                runJS("runJS", script);
                return true;
            }
            catch(Exception ex)
            {
                MyLog.writeLog("IHtmlIPBasedModule.render", ex.Message);
                return false;
            }
        }
        /// <summary>
        /// Re-renders once for each entry in relatedTypes equal to otype, and only when toUpdateIP
        /// matches the current IP. Example: with relatedTypes {"FAN"} and current IP a, an update
        /// (a, "FAN") renders, while (b, "FAN") or (a, "PSU") does nothing.
        /// </summary>
        public void onUpdated(string toUpdateIP, string otype)
        {
            mutUpdate.WaitOne();
            try
            {
                if (toUpdateIP.Equals(_ip))
                {
                    foreach (var type in relatedTypes)
                    {
                        if (otype.Equals(type))
                        {
                            render(toUpdateIP);
                        }
                    }
                }
            }
            finally
            {
                mutUpdate.ReleaseMutex();
            }
        }
    }


}
