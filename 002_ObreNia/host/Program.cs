//-- Example host: does the operations console's part in loading the plug-in and no more.
using System;
using System.ComponentModel.Composition.Hosting;
using System.Windows;
using ObreNia;

namespace ObreNiaHost
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            using (CompositionContainer container = new CompositionContainer(new AssemblyCatalog(typeof(AssetManagementControl).Assembly)))
            {
                AssetManagementControl control = container.GetExportedValue<AssetManagementControl>();
                new Application().Run(new Window() { Title = "Eldeto Redfish Connector", Width = 1280, Height = 800, Content = control });
            }
        }
    }
}
