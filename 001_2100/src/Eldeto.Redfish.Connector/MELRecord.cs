/*
 * Plain data holders for MEL entries and a page of them. Each MELRecord keeps one entry's fields
 * as strings. MELTable wraps a record list with an update time and paging counters.
 */
using System.Collections.Generic;

namespace Eldeto.Redfish.Connector
{
    public class MELRecord
    {
        public string Id;               //-- 1
        public string Severity;         //-- "OK"
        public string Created;          //-- "Created":"07/21/2022, 15:53:32"
        public string Message;          //-- "Session (ID: 7205) logged in."'
        public string Interface;        //-- "Interface"
        public string User;             //-- "User"
        public string Source;           //-- "Source"
    }

    public class MELTable
    {
        public string dt;  //q-- update time
        public int count = 0;
        /// <summary>
        /// Paging starts at page 1. The page count defaults to 10 until something sets it.
        /// </summary>
        public int page = 1;
        public int numPages = 10;
        public List<MELRecord> records = new List<MELRecord>();
    }
}
