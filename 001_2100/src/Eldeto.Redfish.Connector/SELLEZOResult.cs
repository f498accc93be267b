/*
 * Holds the outcome of one command, and a Redfish resource record whose dotted type name is split
 * into a namespace, an optional version and a type name. The otype setter parses the string, and
 * the getters rebuild it with or without the version.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace Eldeto.Redfish.Connector
{
    public class SELLEZOResult
    {
        public string type;
        public int state;
        public int code;
        public string errorMsg = "";
        public string data = "";
        public DateTime dt = DateTime.MinValue;

        public const int SELLEZO_PAL_COMMAND_OK = 2;
    }

    public class rfResource
    {
        string _namespace = "";
        string _version = "";
        string _typename = "";

        bool _versioned = false;
        public List<string> links = null;
        public Dictionary<string, string> acts = null;

        public string oid;
        public Thread proc = null;
        public SELLEZOResult result = null;

        bool versioned
        {
            get { return _versioned; }
        }

        public string Namespace
        {
            get
            {
                if (!versioned)
                    return _namespace;
                return _namespace + "." + _version;
            }
        }

        public string NamespaceUnversioned
        {
            get { return _namespace; }
        }

        public string Typename
        {
            get { return _typename; }
        }

        public string otype
        {
            // Same text as Namespace, followed by "." and the type name.
            get { return versioned ? _namespace + "." + _version + "." + _typename : _namespace + "." + _typename; }
            set
            {
                // A null value makes this Split call throw NullReferenceException.
                string[] s = value.Split('.');

                // Three parts, e.g. "#ComputerSystem.v1_10_0.ComputerSystem": namespace
                // "#ComputerSystem", version "v1_10_0", type name "ComputerSystem", marked
                // versioned.
                if (s.Length == 3)
                {
                    _namespace = s[0];
                    _version = s[1];
                    _typename = s[2];
                    _versioned = true;
                }
                else if (s.Length == 2)
                {
                    // Two parts, e.g. "#Manager.Reset": namespace "#Manager", type name "Reset",
                    // no version.
                    _namespace = s[0];
                    _version = "";
                    _typename = s[1];
                    _versioned = false;
                }
                else
                {
                    // One part, or four or more, keeps the whole string as the namespace with an
                    // empty type name, so "a.b.c.d" gives otypeUnversioned "a.b.c.d." with a
                    // trailing dot.
                    _namespace = value;
                    _version = "";
                    _typename = "";
                    _versioned = false;
                }
            }
        }

        public string otypeUnversioned
        {
            // Drops the version, so "#ComputerSystem.v1_10_0.ComputerSystem" reads
            // "#ComputerSystem.ComputerSystem"; rfResources.getResources matches on this form.
            get { return _namespace + "." + _typename; }
        }
    }
}
