/*
 * Checks plugin behaviour through its public entry points: ID lookups, the not-available marker in
 * chained JSON lookups, asset-list bookkeeping, maintenance-log parsing and the assembled home
 * page. The asset-list tests pass a script callback that records every script and returns "1".
 * That lets an assertion inspect exactly the JavaScript the list asked the page to run.
 */
using System.Collections.Generic;
using System.Linq;
using com.Eldeto.JsonObject;
using Eldeto.Redfish.Connector;
using ObreNia;
using Xunit;

namespace ObreNia.Tests
{
    public class PluginTests
    {
        [Fact]
        public void BoardModelAndFirmwareTypeLookups()
        {
            Assert.Equal("X14SDV-20C-SP3F", IPMIOEMCommand.getBoardModel("1D88"));
            Assert.Equal("X7DB8", IPMIOEMCommand.getBoardModel("8080"));
            // An unknown ID and the "N/A" marker itself both answer "N/A" without throwing.
            // getFWType falls back to "IPMI" for an unrecognised GUID and for the marker.
            Assert.Equal("N/A", IPMIOEMCommand.getBoardModel("FFFF"));
            Assert.Equal("N/A", IPMIOEMCommand.getBoardModel("N/A"));

            Assert.Equal("AMD H12", IPMIOEMCommand.getFWType("50504849-0000-0000-0000-000000000000"));
            Assert.Equal("IPMI", IPMIOEMCommand.getFWType("12345678-0000-0000-0000-000000000000"));
            Assert.Equal("IPMI", IPMIOEMCommand.getFWType("N/A"));
        }

        [Fact]
        public void ChainedJsonLookupOfAMissingKeyANullOrAStringAnswersTheMarker()
        {
            JsonObject record = new JsonObject(new Dictionary<string, object> { { "Status", null }, { "Name", "VBAT" } });
            // A missing key, a null value and a plain string each give something that can be
            // indexed again, and the final cast yields "N/A". This one record covers all three
            // cases.
            Assert.Equal("N/A", (string)record["Thresholds"]["LowerCritical"]);
            Assert.Equal("N/A", (string)record["Status"]["State"]);
            Assert.Equal("N/A", (string)record["Name"]["State"]);
        }

        [Fact]
        public void TabChangeAfterTheSelectedHostIsRemovedKeepsTheListWorking()
        {
            List<string> scripts = new List<string>();
            ModAssetList assetList = new ModAssetList((func, script) => { scripts.Add(script); return "1"; }, "assetlist", "assetList");
            Assert.True(assetList.addHost("127.0.0.2", "127.0.0.2"));
            // The host is marked as refreshing before it is removed, so it is still selected when
            // it disappears. The later call with an empty address must still store its third
            // argument as _tabIndex.
            assetList.setRefreshing("127.0.0.2", 1, -1);
            assetList.removeHost("127.0.0.2");
            assetList.setRefreshing("", -1, 2);
            Assert.Equal(2, assetList._tabIndex);
            // The removal reaches the page as a removeRow call on the object name passed to the
            // constructor.
            Assert.Contains("assetList.removeRow('127.0.0.2');", scripts);
        }

        [Fact]
        public void MaintenanceLogEntryKeepsItsSourceWhenItHasNoAddress()
        {
            List<string> scripts = new List<string>();
            ModAssetList assetList = new ModAssetList((func, script) => { scripts.Add(script); return "1"; }, "assetlist", "assetList");
            assetList.addHost("127.0.0.2", "127.0.0.2");
            Host host = assetList.hosts["127.0.0.2"];
            // The order monitor, FetchCallback, maintenance is the path under test. The LogEntry
            // carries an Oem Source of "Console" but no address, and that Source must end up on
            // the single melTable record.
            host.monitor();
            host.FetchCallback(new SELLEZOResult { type = "#LogEntry.LogEntry", state = 2, code = 200, data =
                "{\"Id\":\"1\",\"EntryType\":\"Oem\",\"Message\":\"Session logged in.\",\"Oem\":{\"Eldeto\":{\"Interface\":\"Web\",\"User\":\"admin\",\"Source\":\"Console\",\"Severity\":\"OK\"}}}" });
            host.maintenance();
            Assert.Equal("Console", host.melTable.records.Single().Source);
        }

        [Fact]
        public void HomePageInlinesEveryViewOnceWithBootstrapAndJQuery()
        {
            // Each view must be embedded exactly once, and the page must inline the view
            // constructors and both libraries. Scripts run in page order, so jQuery's banner has
            // to come before the ASSETLIST function.
            string html = new HomePage("MainPage").getHtml();
            string[] names = typeof(HomePage).Assembly.GetManifestResourceNames();
            foreach (string view in new[] { "COMMON.css", "ASSETLIST.css", "TABLIST.css", "COMMON.js", "ASSETLIST.js", "FRU.js", "COMINFO.js",
                "PSS.js", "TABLIST.js", "SENSOR.js", "HEL.js", "MEL.js", "DISCOVERY.js" })
            {
                Assert.Single(names, n => n.EndsWith(view));
            }
            Assert.Contains("function ASSETLIST(target, name)", html);
            Assert.Contains("function DISCOVERY(modalId)", html);
            Assert.Contains("jQuery v1.12.4", html);
            Assert.Contains("<style>/*!\n * Bootstrap v3.4.1", html);
            Assert.Contains("<script>/*!\n * Bootstrap v3.4.1", html);
            Assert.True(html.IndexOf("jQuery v1.12.4") < html.IndexOf("function ASSETLIST("));
        }
    }
}
