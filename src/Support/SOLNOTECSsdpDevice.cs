/*
 * Wraps one SSDP reply: it keeps the sender's address and the raw datagram text, and each named
 * property reads its header afresh from that text through Header, so nothing is parsed up front.
 */
using System;
using System.Text.RegularExpressions;

namespace SOLNOTEC.Support
{
    /// <summary>
    /// An SSDP device that reported back to a search: its source address and the raw response datagram
    ///   (a "HTTP/1.1 200 OK" status line and headers such as CACHE-CONTROL, LOCATION, SERVER, ST, USN).
    /// </summary>
    public class SOLNOTECSsdpDevice
    {
        string _address = string.Empty;          // the sender's IP address
        string _reply = string.Empty;            // the raw response - the status line and headers (CRLFs)

        /// <summary>
        /// Constructs a device from the source address and the raw response datagram.
        /// </summary>
        public SOLNOTECSsdpDevice(string address, string reply)
        {
            this.setAddress(address);
            // A null reply is stored as empty, so Header always has a string to match and then
            // returns empty for every name.
            this.setReply(reply ?? string.Empty);
        }

        /// <summary>
        /// The sender's IP address.
        /// </summary>
        public string Address
        {
            get { return this._address; }
        }
        void setAddress(string s)
        {
            this._address = s;
        }

        /// <summary>
        /// The raw response - the status line and headers (CRLFs), for anything beyond Header(name).
        /// </summary>
        public string Reply
        {
            get { return this._reply; }
        }
        void setReply(string s)
        {
            this._reply = s;
        }

        /// <summary>
        /// The ST header - the search target it answers ("ssdp:all" any device, "upnp:rootdevice" a device itself, or a device / service type).
        /// </summary>
        public string SearchTarget
        {
            get { return this.Header("ST"); }
        }

        /// <summary>
        /// The USN header - the unique service name, the device's key.
        /// </summary>
        public string UniqueServiceName
        {
            get { return this.Header("USN"); }
        }

        /// <summary>
        /// The LOCATION header - the URL of the device's description XML.
        /// </summary>
        public string Location
        {
            get { return this.Header("LOCATION"); }
        }

        /// <summary>
        /// The SERVER header - the device's product / version string.
        /// </summary>
        public string Server
        {
            get { return this.Header("SERVER"); }
        }

        /// <summary>
        /// A header from the raw response - the trimmed value after "Name:" on its line, case-insensitive,
        ///   empty if absent.
        /// </summary>
        public string Header(string name)
        {
            // Multiline makes ^ and $ work per line, so the first line that starts with the name
            // and a colon matches; "ST" does not match "STATUS:", because the colon must follow at
            // once. The space after the colon is spaces and tabs only, so an empty value ("EXT:")
            // gives "", not the next line. The '.' stops at \n but takes the \r of CRLF, which the
            // Trim below removes.
            // Example: "USN: uuid:abc::upnp:rootdevice\r" gives uuid:abc::upnp:rootdevice.
            var m = Regex.Match(this.Reply, @".*^" + Regex.Escape(name) + @":[ \t]*(.*?)\n?$", RegexOptions.IgnoreCase | RegexOptions.Multiline);
            if (!m.Success) return string.Empty;
            return m.Groups[1].Value.Trim();
        }
    }
}
