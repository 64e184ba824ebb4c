/*
 * Holds a serializable host record that pairs a host name with a DNS name, both empty strings by
 * default; the static outer class only contains the nested type.
 */
using System;

namespace TLPPService
{
    public static class DefinitionHostInfoList
    {
        /// <summary>
        /// Both constructors and both setters store the given strings as they are, so a null passed
        /// in stays null.
        /// </summary>
        [Serializable]
        public class HostInfoObject
        {
            private string _HostName;
            private string _DNSName;

            public HostInfoObject()
            {
                this._HostName = "";
                this._DNSName = "";
            }
            public HostInfoObject(string HostName, string DNSName)
            {
                this._HostName = HostName;
                this._DNSName = DNSName;
            }

            public string HostName
            {
                get { return (this._HostName); }
                set
                {
                    this._HostName = value;
                }
            }
            public string DNSName
            {
                get { return (this._DNSName); }
                set
                {
                    this._DNSName = value;
                }
            }
        }
        
    }
    
}
