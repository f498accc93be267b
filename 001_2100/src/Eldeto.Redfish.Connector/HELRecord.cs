using System.Collections.Generic;

namespace Eldeto.Redfish.Connector
{
    /// <summary>
    /// One host event log entry, with every field kept as the string text it arrives as, so Created
    /// is never parsed into a date.
    /// </summary>
    public class HELRecord
    {
        public string Id;               //-- 1
        public string Severity;         //-- "OK"
        public string Created;          //-- "Created":"07/21/2022, 15:53:32"
        public string Message;          //-- "Sensor 'FAN1' reading has reached the normal state.',"
        public string EntryCode;        //-- "EntryCode":"Assertion",
        public string SensorNumber;     //-- "SensorNumber":"33"
        public string SensorType;       //-- "SensorType":"Fan"
        public string EventData;        //-- "EventData":"ff58a525800000000000000000"
    }

    /// <summary>
    /// One page of host event log entries; page starts at 1 and count at 0 until a read fills them.
    /// </summary>
    public class HELTable
    {
        public string dt;  //q-- update time
        public int count = 0;
        public int page = 1;
        public int numPages = 10;
        public List<HELRecord> records = new List<HELRecord>();
    }
}
