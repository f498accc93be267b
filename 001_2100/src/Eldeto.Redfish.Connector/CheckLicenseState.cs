/*
 * Reads a host's installed license names and moves the host to its next state based on them. main
 * looks for a Redfish query-license resource, first by the standard type and then by the vendor
 * type, and queues one HTTP GET for it, or an RMCP command when neither exists. The matching
 * callback, rmcpResult or httpResult, stores the names in _host.pks and then switches the host to
 * SystemHealthState or AbsentState.
 */
using System;
using System.Linq;
using System.Web.Script.Serialization;
using com.Eldeto.JsonObject;

namespace Eldeto.Redfish.Connector
{
    class CheckLicenseState : SELLEZOHostState
    {
        public override string name()
        {
            return this.GetType().Name;
        }

        protected override void main()
        {
            var querylicense = _host.resources.getResources("#QueryLicense.QueryLicense");
            if (querylicense.Count == 0)
            {
                //For SELLEZO RackScaleManager card
                querylicense = _host.resources.getResources("#SellezoQueryLicense.SellezoQueryLicense");
            }

            // With neither resource present, the license query goes over RMCP instead, and its
            // reply comes back through rmcpResult rather than httpResult.
            if (querylicense.Count == 0)
            {
                ICommand c = CommmandFactory.GetRMCPCommand(_host.cfg.connectionString, _host.cfg.credential);
                {
                    SELLEZOTask task = new SELLEZOTask(c, OnResult, 1) { maxRetry = 1 };

                    SELLEZOQueue.AddTask(task);
                }
            }
            else
            {
                // Only the first matching resource is queried, even if several are returned.
                rfResource r = querylicense[0];
                ICommand c = CommmandFactory.HttpGetBasicCommand(_host.cfg.connectionString, r.oid, r.otypeUnversioned, _host.cfg.credential);

                SELLEZOTask task = new SELLEZOTask(c, OnResult, 1) { maxRetry = 1 };
                SELLEZOQueue.AddTask(task);

            }
        }

        /// <summary>
        /// This is a substring test, so a list such as "A, SFT-DCMS-SINGLE" passes, and so does any
        /// longer name that contains this text.
        /// </summary>
        bool validLicense(String PKs)
        {
            return PKs.Contains("SFT-DCMS-SINGLE");
        }
        protected override void rmcpResult(string ip, SELLEZOResult result)
        {
            String PKs = "";
            // On a failed command PKs stays empty, so validLicense fails and the host goes to
            // AbsentState.
            if (result.state != SELLEZOResult.SELLEZO_PAL_COMMAND_OK)
            {
            }
            else
            {
                PKs = result.data;
            }
            _host.pks = PKs;
            //Check active license
            if (validLicense(PKs))
            {
                _host.ChangeState(new SystemHealthState());
            }
            else
            {
                _host.ChangeState(new AbsentState("SFT-DCMS-SINGLE License is required"));
            }
        }

        protected override void httpResult(string ip, String method, string oid, SELLEZOResult result)
        {
            string PKs = "";
            // A failed command or any status other than 200 leaves PKs empty, so the host ends in
            // AbsentState.
            if (result.state != SELLEZOResult.SELLEZO_PAL_COMMAND_OK || result.code != 200)
            {
            }
            else {
                JavaScriptSerializer JSSerializer = new JavaScriptSerializer();
                JSSerializer.MaxJsonLength = int.MaxValue;
                JsonObject myObject = new JsonObject(JSSerializer.Deserialize<Object>(result.data));
                if (myObject.ContainsKey("Licenses") == true) {
                    foreach(JsonObject myLicense in myObject["Licenses"]) {
                        // Each entry is deserialized again so that its nested dictionaries can be
                        // checked with ContainsKey before indexing.
                        dynamic tmp = JSSerializer.Deserialize<Object>(myLicense.toDynamic());
                        if (tmp.ContainsKey("ProductKey") == true && ((tmp["ProductKey"].ContainsKey("Node")) == true) && (tmp["ProductKey"]["Node"].ContainsKey("LicenseName") == true)) { 
                            // Names are joined with ", ", so two licenses A and B give "A, B".
                            if (PKs.Equals("")) 
                            {
                                PKs += tmp["ProductKey"]["Node"]["LicenseName"];
                            }
                            else
                            {
                                PKs += ", " + tmp["ProductKey"]["Node"]["LicenseName"];
                            }
                        }
                    }
                }
            }
            // pks is stored even when empty, before the state change.
            _host.pks = PKs;
            //Check active license
            if (validLicense(PKs))
            {
                _host.ChangeState(new SystemHealthState());
            }
            else
            {
                _host.ChangeState(new AbsentState("DCMS License is required"));
            }
    
        }
    }
}
