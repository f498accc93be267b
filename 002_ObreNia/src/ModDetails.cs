/*
 * Defines the detail tab strip of a host and the page modules that can sit in it. ModTabList sends
 * each tab operation to its script object by name and keeps its own list of pages in creation
 * order, which pageGet indexes. The other classes each bind a script model name, and most also
 * list related Redfish types in the same "#Namespace.Type" form as rfResource.otypeUnversioned.
 */
using System.Collections.Generic;

namespace ObreNia
{
    //-- the detail tabs of the selected host
    public class ModTabList : ModIPBased
    {
        /// <summary>
        /// A created tab; mod starts null, and the caller must set it before pageShow can render
        /// anything for this page.
        /// </summary>
        public class TabPage
        {
            public string name;
            public ModIPBased mod;
        }

        List<TabPage> _pages = new List<TabPage>();

        public ModTabList(AssetManagementControl.RunJSCallback runJSCallback, string target, string name, string jsModel = "TABLIST") :
            base(runJSCallback, target, name, jsModel)
        {
        }

        //-- adds a tab and its page element (id = name)
        public TabPage pageCreate(string pageName, string title, string img)
        {
            // Each argument is escaped before it goes into a single-quoted script literal.
            runJS("runJS", name + ".pageCreate('" + escapeJS(pageName) + "','" + escapeJS(title) + "','" + escapeJS(img) + "');");
            TabPage page = new TabPage() { name = pageName };
            _pages.Add(page);
            return page;
        }

        public void tabIndex(int index)
        {
            // Only moves the selection on the script side; unlike pageShow, it renders no module.
            runJS("runJS", name + ".tabIndex(" + index + ");");
        }

        //-- shows tab index and renders its module for the selected host
        public void pageShow(int index)
        {
            runJS("runJS", name + ".pageShow(" + index + ");");
            TabPage page = pageGet(index);
            // Nothing is rendered when the index is out of range, the page has no module, or no
            // host is selected yet.
            if (page != null && page.mod != null && ip != null)
                page.mod.render(ip);
        }

        public TabPage pageGet(int index)
        {
            // Negative and out-of-range indexes return null instead of throwing.
            return (index >= 0 && index < _pages.Count) ? _pages[index] : null;
        }
    }

    public class ModFRU : ModIPBased
    {
        public ModFRU(AssetManagementControl.RunJSCallback runJSCallback, string target, string name, string jsModel = "FRU") :
            base(runJSCallback, target, name, jsModel)
        {
            relatedTypes.AddRange(new[] { "#ServiceRoot.ServiceRoot", "#Manager.Manager", "#ComputerSystem.ComputerSystem", "#Chassis.Chassis" });
        }
    }

    public class ModComponentInfo : ModIPBased
    {
        public ModComponentInfo(AssetManagementControl.RunJSCallback runJSCallback, string target, string name, string jsModel = "COMINFO") :
            base(runJSCallback, target, name, jsModel)
        {
            relatedTypes.AddRange(new[] { "#Processor.Processor", "#Memory.Memory" });
        }
    }

    public class ModPowerSupplySummary : ModIPBased
    {
        public ModPowerSupplySummary(AssetManagementControl.RunJSCallback runJSCallback, string target, string name, string jsModel = "PSS") :
            base(runJSCallback, target, name, jsModel)
        {
            relatedTypes.Add("#Power.Power");
        }
    }

    public class ModSensor : ModIPBased
    {
        public ModSensor(AssetManagementControl.RunJSCallback runJSCallback, string target, string name, string jsModel = "SENSOR") :
            base(runJSCallback, target, name, jsModel)
        {
            relatedTypes.AddRange(new[] { "#Sensor.Sensor", "#Power.Power", "#Thermal.Thermal" });
        }
    }

    public class ModHEL : ModIPBased
    {
        /// <summary>
        /// Unlike most of the modules here, it lists no related types; ModMEL below is the same.
        /// </summary>
        public ModHEL(AssetManagementControl.RunJSCallback runJSCallback, string target, string name, string jsModel = "HEL") :
            base(runJSCallback, target, name, jsModel)
        {
        }
    }

    public class ModMEL : ModIPBased
    {
        public ModMEL(AssetManagementControl.RunJSCallback runJSCallback, string target, string name, string jsModel = "MEL") :
            base(runJSCallback, target, name, jsModel)
        {
        }
    }
}
