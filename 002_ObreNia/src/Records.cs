/*
 * Plain field holders for the detail tabs: board and system identity, processors and memory, power
 * supplies, and sensors. Nearly every field is a string, so readings and sizes travel as text.
 * Each container pairs a dt update time with a list that is created empty, so callers can Add at
 * once and the list is not null before it is filled.
 */
using System.Collections.Generic;

namespace ObreNia
{
    //-- data of the detail tabs, filled by Host and AssetManagementControl and serialized for the page
    public class FRU
    {
        public string ChassisType;
        public string ChassisSerialNumber;
        public string ChassisPartNumber;
        public string BoardSerialNum;
        public string GUID;
        public string FirmwareType;
        public string BoardID;
        public string BoardProductName;
        public string UUID;
        public string RedfishVersion;
        public string FirmwareVersion;
        public string BoardManufacturer;
        public string SystemManufacturer;
        public string SystemModel;
        public string SystemSerialNum;
        public string SystemPartNum;
        public string BiosVersion;
        public string dt;   //-- update time
    }

    public class Processor
    {
        public string State;
        public string Health;
        public string Name;
        public string Model;
        public string OperatingSpeedMHz;
        public string TotalCores;
        public string TotalThreads;
        public string Manufacturer;
    }

    public class Memory
    {
        public string State;
        public string Health;
        public string Name;
        public string MemoryDeviceType;
        public string ErrorCorrection;
        /// <summary>
        /// This field is spelled OperatingSpeedMhz, while Processor spells it OperatingSpeedMHz;
        /// code that looks fields up by name with case counting must use each spelling as it
        /// stands.
        /// </summary>
        public string OperatingSpeedMhz;
        public string CapacityMiB;
        public string SerialNumber;
        public string PartNumber;
        public string Manufacturer;
    }

    public class ComponentInfo
    {
        public string dt;   //-- update time
        /// <summary>
        /// Both lists start empty here, so a ComponentInfo with no parts still gives two empty
        /// lists rather than null.
        /// </summary>
        public List<Processor> processors = new List<Processor>();
        public List<Memory> memory = new List<Memory>();
    }

    public class PSU
    {
        public string State;
        public string Health;
        public string SerialNumber;
        public string Model;
        public string PowerSupplyType;
        public string PartNumber;
        public string Manufacturer;
        public string SensorNumber;
        public string LineInputVoltage;
        public string PowerCapacityWatts;
        public string LastPowerOutputWatts;
        public string FirmwareVersion;
    }

    public class PSUList
    {
        public string dt;   //-- update time
        /// <summary>
        /// Starts empty, so a host with no power supplies gives an empty list next to dt.
        /// </summary>
        public List<PSU> psus = new List<PSU>();
    }

    /// <summary>
    /// One row of SensorTable; only SensorCategory is held as a number, while Reading and the four
    /// limit fields are strings.
    /// </summary>
    public class SensorRecord
    {
        public string Name;
        public string SensorNumber;
        public string State;
        public string Health;
        public string Reading;
        /// <summary>
        /// Being an int, this defaults to 0 when nothing assigns it, while the string fields
        /// default to null.
        /// </summary>
        public int SensorCategory;
        public string LowNR;
        public string HighNR;
        public string LowCT;
        public string HighCT;
    }

    public class SensorTable
    {
        public string dt;   //-- update time
        public List<SensorRecord> sensors = new List<SensorRecord>();
    }
}
