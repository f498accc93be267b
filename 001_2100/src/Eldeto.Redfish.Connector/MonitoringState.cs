/*
 * Two host states drive periodic health polling of a Redfish service. SystemHealthState reads the
 * first ComputerSystem resource once and, on HTTP 200, hands the host over to MonitoringState;
 * repeated failures move the host to AbsentState instead. MonitoringState queues fetches for a
 * fixed list of resource types, then reacts to each reply in httpResult: it reschedules the
 * resource at its interval, retries or gives up on ComputerSystem, and inspects one log entry to
 * decide which host log field points at the collection. Both states use the base class retry
 * counter and read their intervals from the MonitoringState settings section.
 */
using System;
using System.Collections.Generic;
using com.Eldeto.JsonObject;
using com.Eldeto.Log;

namespace Eldeto.Redfish.Connector
{
    /// <summary>
    /// Entry check before monitoring: a single successful ComputerSystem read decides whether
    /// polling starts.
    /// </summary>
    class SystemHealthState : SELLEZOHostState
    {
        public override string name()
        {
            return GetType().Name;
        }

        /// <summary>
        /// Delay before re-requesting a failed ComputerSystem read; the constructor may replace it
        /// from settings.
        /// </summary>
        int intervalRetry = 10;
        public SystemHealthState()
        {
            try
            {
                // TryParse writes 0 when the setting is missing or not a number, so the default of
                // 10 is restored explicitly; anything below 5, for example a configured 2, is
                // raised to 5.
                if (!int.TryParse(MyLog.ReadIni("MonitoringState", "intervalRetry"), out intervalRetry)) { intervalRetry = 10; }
                if (intervalRetry < 5) { intervalRetry = 5; }
            }
            catch (Exception e)
            {
                // A failure while reading settings is only logged; the field keeps whatever value
                // it had reached, so the state still runs.
                MyLog.writeLog("SELLEZOHostStates.SystemHealthState", e.Message);
            }
        }

        protected override void main()
        {
            List<rfResource> list = _host.resources.getResources("#ComputerSystem.ComputerSystem");
            // Without any ComputerSystem resource there is nothing to probe, so the host is marked
            // absent at once and nothing is queued.
            if (list.Count == 0) { _host.ChangeState(new AbsentState("Fail to get system health(no resource)")); return; }

            // Only the first ComputerSystem is checked, even when the service lists several.
            rfResource res = list[0];

            // The GET uses the host's configured connection string and the resource's unversioned
            // type, the same form as the case label in httpResult; OnResult is the callback handed
            // to the queued task.
            ICommand cmd = CommmandFactory.HttpGetBasicCommand(_host.cfg.connectionString, res.oid, res.otypeUnversioned, _host.cfg.credential);
            SELLEZOTask task = new SELLEZOTask(cmd, OnResult, Constants.TASK_PRIORITY_HIGH);
            SELLEZOQueue.AddTask(task);
        }

        protected override void httpResult(string ip, string method, string oid, SELLEZOResult result)
        {
            switch (result.type)
            {
                case "#ComputerSystem.ComputerSystem":
                    // Success needs both a transport result of RESULT_OK and HTTP 200; any other
                    // combination counts as a failed attempt.
                    if (result.state == (int)BASIC_COMMAND_ERRORS.RESULT_OK && result.code == 200)
                    {
                        // The counter is cleared on success so only consecutive failures count
                        // toward _maxRetry.
                        _retryCount = 0;
                        _host.ChangeState(new MonitoringState());
                    }
                    else
                    {
                        _retryCount++;
                        // Example with a _maxRetry of 3: failures one and two schedule another
                        // read after intervalRetry, and the third reaches the limit and marks the
                        // host absent.
                        if (_retryCount < _maxRetry)
                        {
                            //schedule again
                            scheduleTask(oid, result.type, 1, intervalRetry);
                        }
                        else
                        {
                            // The absent reason separates a request that never completed, reported
                            // with its error message, from one that completed with a non-200 HTTP
                            // code.
                            if (result.state != (int)BASIC_COMMAND_ERRORS.RESULT_OK) { _host.ChangeState(new AbsentState("Host " + ip + " failed to " + method + " - " + oid + " (msg:" + result.errorMsg + ")")); }
                            else { _host.ChangeState(new AbsentState("Host " + ip + " response failed, " + method + " - " + oid + " (code:" + result.code + ")")); }
                        }
                    }
                    break;
            }
        }
    }

    class MonitoringState : SELLEZOHostState
    {
        public override string name()
        {
            return GetType().Name;
        }

        /// <summary>
        /// Polling intervals per resource type, in whatever unit scheduleTask uses; intervalSensor
        /// is not read from settings and stays 30.
        /// </summary>
        int intervalRetry = 10;
        int intervalComputerSystem = 30;
        int intervalSensor = 30;
        int intervalPower = 30;
        int intervalThermal = 30;
        public MonitoringState()
        {
            try
            {
                // Each setting falls back to its default when unparsable and is clamped to a
                // floor: 5 for retries and 15 for the resource intervals, so a configured power
                // interval of 10 becomes 15.
                if (!int.TryParse(MyLog.ReadIni("MonitoringState", "intervalRetry"), out intervalRetry)) { intervalRetry = 10; }
                if (intervalRetry < 5) { intervalRetry = 5; }

                if (!int.TryParse(MyLog.ReadIni("MonitoringState", "intervalComputerSystem"), out intervalComputerSystem)) { intervalComputerSystem = 30; }
                if (intervalComputerSystem < 15) { intervalComputerSystem = 15; }

                if (!int.TryParse(MyLog.ReadIni("MonitoringState", "intervalPower"), out intervalPower)) { intervalPower = 30; }
                if (intervalPower < 15) { intervalPower = 15; }

                if (!int.TryParse(MyLog.ReadIni("MonitoringState", "intervalThermal"), out intervalThermal)) { intervalThermal = 30; }
                if (intervalThermal < 15) { intervalThermal = 15; }
            }
            catch (Exception e)
            {
                // If a read throws partway, settings already parsed keep their values and the rest
                // keep their field defaults.
                MyLog.writeLog("SELLEZOHostStates.MonitoringState", e.Message);
            }
        }
        
        protected override void main()
        {
            // Queues one fetch per resource type; the boolean results are ignored, so a type that
            // cannot be fetched does not stop the others.
            if (!rfFetchByType("#ComputerSystem.ComputerSystem", 1, -1)) { }
            if (!rfFetchByType("#FanMode.FanMode")) { }
            if (!rfFetchByType("#Chassis.Chassis", 1, -1)) { }
            if (!rfFetchByType("#Manager.Manager", 1, -1)) { }
            if (!rfFetchByType("#Sensor.Sensor")) { }
            if (!rfFetchByType("#Power.Power")) { }
            if (!rfFetchByType("#Thermal.Thermal")) { }
            // The OData $top=1 query asks the service for a single member of the log collection.
            if (!rfFetchByType("#LogEntryCollection.LogEntryCollection", 0, -1, "?$top=1")) { }
            if (!rfFetchByType("#EthernetInterface.EthernetInterface")) { }
            if (!rfFetchByType("#Processor.Processor")) { }
            if (!rfFetchByType("#Memory.Memory")) { }
        }

        protected override void httpResult(string ip, string method, string oid, SELLEZOResult result)
        {
            switch (result.type)
            {
                case "#ComputerSystem.ComputerSystem":
                    if (result.state == (int)BASIC_COMMAND_ERRORS.RESULT_OK && result.code == 200)
                    {
                        _retryCount = 0;
                        // A healthy ComputerSystem is read again after intervalComputerSystem;
                        // this is the only type here whose failures can make the host absent.
                        scheduleTask(oid, result.type, 1, intervalComputerSystem);
                    }
                    else
                    {
                        _retryCount++;
                        if (_retryCount < _maxRetry)
                        {
                            //schedule again
                            scheduleTask(oid, result.type, 1, intervalRetry);
                        }
                        else
                        {
                            if (result.state != (int)BASIC_COMMAND_ERRORS.RESULT_OK) { _host.ChangeState(new AbsentState("Host " + ip + " failed to " + method + " - " + oid + " (msg:" + result.errorMsg + ")")); }
                            else { _host.ChangeState(new AbsentState("Host " + ip + " response failed, " + method + " - " + oid + " (code:" + result.code + ")")); }
                        }
                    }
                    break;

                case "#Sensor.Sensor":
                    // Sensor, power and thermal reads are rescheduled whether or not the request
                    // succeeded, so they never touch the retry counter.
                    scheduleTask(oid, result.type, 0, intervalSensor);
                    break;

                case "#Power.Power":
                    scheduleTask(oid, result.type, 0, intervalPower);
                    break;

                case "#Thermal.Thermal":
                    scheduleTask(oid, result.type, 0, intervalThermal);
                    break;

                case "#LogEntryCollection.LogEntryCollection":
                    {
                        // A non-200 log reply is dropped without rescheduling anything here.
                        if (result.code != 200) { break; }

                        // MaxJsonLength is raised to int.MaxValue so large log payloads are not
                        // rejected by the serializer's default length limit.
                        System.Web.Script.Serialization.JavaScriptSerializer ser = new System.Web.Script.Serialization.JavaScriptSerializer() { MaxJsonLength = int.MaxValue };
                        JsonObject array = new JsonObject(ser.Deserialize<dynamic>(result.data));
                        
                        if (!array.ContainsKey("Members")) { break; }

                        // Only the first member is examined: the break at the end of the loop body
                        // exits after one pass, matching the $top=1 request.
                        foreach (JsonObject entry in array["Members"])
                        {
                            // A member without Id carries only a link, so the full entry is
                            // fetched synchronously, with up to five retries, before it is
                            // classified.
                            if (!entry.ContainsKey("Id"))
                            {
                                ICommand cmd = CommmandFactory.HttpGetBasicCommand(ip, (string)entry["@odata.id"], "#LogEntry.LogEntry", _host.cfg.credential);
                                SELLEZOTask task = new SELLEZOTask(cmd, OnResult, Constants.TASK_PRIORITY_HIGH);
                                task.maxRetry = 5;
                                SELLEZOResult rst = task.runImm();

                                if(rst.state == (int)BASIC_COMMAND_ERRORS.RESULT_OK && rst.code == 200)
                                {
                                    JsonObject record = new JsonObject(ser.Deserialize<dynamic>(rst.data));
                                    string element = "";
                                    // No EntryType, Event with MessageId, Event with neither
                                    // sensor field, and Oem or OEM (both spellings, since Equals
                                    // is case-sensitive) give mel; Event with SensorType or
                                    // OemSensorType, and SEL, give hel. Any other EntryType leaves
                                    // element empty and changes nothing.
                                    if (record.ContainsKey("EntryType") == false)
                                    {
                                        element = "mel";
                                    }
                                    else if (record["EntryType"].Equals("Event") )
                                    {
                                        if(record.ContainsKey("MessageId") == true)
                                        {
                                            element = "mel";
                                        }
                                        else if (record.ContainsKey("SensorType") || record.ContainsKey("OemSensorType"))
                                        {
                                            element = "hel";
                                        }
                                        else
                                        {
                                            element = "mel";
                                        }
                                    }
                                    else if (record["EntryType"].Equals("Oem") || record["EntryType"].Equals("OEM"))
                                    {
                                        element = "mel";
                                    }
                                    else if (record["EntryType"].Equals("SEL"))
                                    {
                                        element = "hel";
                                    }

                                    if (element.Equals("mel"))
                                    {
                                        // The collection's oid, not the entry's, is stored; the
                                        // Expand flag is false because the collection listed its
                                        // members only as links.
                                        _host.melExpand = false;
                                        _host.mel = oid;
                                    }
                                    else if (element.Equals("hel"))
                                    {
                                        _host.helExpand = false;
                                        _host.hel = oid;
                                    }
                                    
                                }
                            }
                            else
                            {
                                // Same rules as for a fetched entry, applied to the member itself
                                // since the collection returned its fields inline.
                                string element = "";
                                if (entry.ContainsKey("EntryType") == false)
                                {
                                    element = "mel";
                                }
                                else if (entry["EntryType"].Equals("Event"))
                                {
                                    if (entry.ContainsKey("MessageId") == true)
                                    {
                                        element = "mel";
                                    }
                                    else if (entry.ContainsKey("SensorType") || entry.ContainsKey("OemSensorType"))
                                    {
                                        element = "hel";
                                    }
                                    else
                                    {
                                        element = "mel";
                                    }
                                }
                                else if (entry["EntryType"].Equals("Oem") || entry["EntryType"].Equals("OEM"))
                                {
                                    element = "mel";
                                }
                                else if (entry["EntryType"].Equals("SEL"))
                                {
                                    element = "hel";
                                }

                                if (element.Equals("mel"))
                                {
                                    // Expand is set true here, recording that this collection
                                    // delivered its members with their fields inline.
                                    _host.melExpand = true;
                                    _host.mel = oid;
                                }
                                else if (element.Equals("hel"))
                                {
                                    _host.helExpand = true;
                                    _host.hel = oid;
                                }
                            }
                            break;
                        }
                        break;
                    }
            }
        }

    }
}
