/*
 * Browses for one mDNS service type. Browse resets the shared tables, then sends a PTR question
 * repeatedly for a fixed window, both from a listener on each local interface address
 * (unicast-response form) and from one shared multicast socket (multicast form), and finally
 * returns the instances it collected. Each received packet goes through RxUdp, which reads names
 * with Name and files PTR, SRV, TXT and A records into case-insensitive tables keyed by instance
 * or host name. Deliver turns an instance into a SOLNOTECMdnsService once its SRV host has an A
 * record, and Browse delivers any leftovers at the end. The tables are touched only while holding
 * loc, because replies can arrive on other threads while Browse sleeps.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SOLNOTEC.Support
{
	/// <summary>
	/// mDNS service browser: sends multicast DNS PTR queries and collects the
	/// replies (PTR, SRV, TXT and A records) over multicast UDP.
	/// </summary>
	public partial class MdnsBrowser : IDisposable
	{
		/// <summary>
		/// Diagnostic text sink; every call site uses ?. so it may stay null.
		/// </summary>
		public Action<string> onConsole;
		/// <summary>
		/// Receives a context string and the exception caught in Browse, RxUdp or a failing onFound
		/// handler.
		/// </summary>
		public Action<string,Exception> onException;
		/// <summary>Invoked as soon as a service has resolved its SRV and A records, the rest at the end of Browse</summary>
		public Action<SOLNOTECMdnsService> onFound;

		/// <summary>
		/// Guards service and every found* collection below, which Browse resets and reads while
		/// RxUdp and Deliver fill them from packet callbacks.
		/// </summary>
		private readonly object loc = new object();
		private string service;
		/// <summary>
		/// Instance names from PTR answers; foundHost, foundPort, foundAddress, foundTxt and
		/// delivered use the same keys, while foundAddressByHost is keyed by the SRV target host.
		/// </summary>
		private HashSet<string> foundPTR;
		private Dictionary<string,string> foundHost;
		private Dictionary<string,int> foundPort;
		private Dictionary<string,string> foundAddress;
		private Dictionary<string,string> foundAddressByHost;
		private Dictionary<string,Dictionary<string,string>> foundTxt;
		/// <summary>
		/// Instances already turned into results, so each is delivered at most once per Browse.
		/// </summary>
		private HashSet<string> delivered;
		private List<SOLNOTECMdnsService> found;

		private bool _traceRx = false;
		/// <summary>
		/// True to invoke onConsole as each multicast packet is received
		/// </summary>
		public bool traceRx
		{ get { return _traceRx; } set { _traceRx = value; } }

		public MdnsBrowser()
		{
		}

		/// <summary>
		/// Sends a PTR query for the service on each multicast capable
		/// interface and collects replies for a few seconds
		/// </summary>
		/// <param name="service">Service type, a missing ".local" suffix is appended</param>
		/// <param name="seconds">Collection window in seconds</param>
		public List<SOLNOTECMdnsService> Browse(string service,int seconds = 3)
		{
			onConsole?.Invoke(string.Format("SOLNOTECMdns.Browse(service:\"{0}\") seconds:{1}",service,seconds));
			List<SOLNOTECMdnsService> result = new List<SOLNOTECMdnsService>();
			try
			{
				// Fresh tables on every call, so records from an earlier Browse are discarded.
				lock(loc)
				{
					this.service = Normalize(service);
					foundPTR = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
					foundHost = new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
					foundPort = new Dictionary<string,int>(StringComparer.OrdinalIgnoreCase);
					foundAddress = new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
					foundAddressByHost = new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
					foundTxt = new Dictionary<string,Dictionary<string,string>>(StringComparer.OrdinalIgnoreCase);
					delivered = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
					found = new List<SOLNOTECMdnsService>();
				}
				// Two forms of the same question: question asks for unicast replies and goes out
				// on each interface listener, askAll asks for multicast replies and goes out on
				// the shared socket.
				byte[] question = Query(this.service,true);
				byte[] askAll = Query(this.service,false);
				IPEndPoint group = new IPEndPoint(IPAddress.Parse("224.0.0.251"),5353);
				List<SocketListener> rx = new List<SocketListener>();
				SOLNOTECUdp udp = new SOLNOTECUdp("224.0.0.251",5353,true,false,true,true);
				try
				{
					try
					{
						foreach(IPAddress addr in LocalAddresses())
						{
							// An interface whose listener comes back null is skipped; Browse still
							// queries through the shared socket alone.
							SocketListener r = SocketListener.Create(addr,this);
							if(r != null) rx.Add(r);
						}
						if(rx.Count == 0) onConsole?.Invoke("SOLNOTECMdns.Browse() no multicast capable interfaces");
						udp.traceRx = false;
						// Errors from the shared socket go to LogException, which only logs them to
						// onConsole and does not pass them to onException.
						udp.onException = LogException;
						udp.onDataBytes = RxUdp;
						udp.multicastTtl = 255;
						udp.Start();
						Stopwatch clock = Stopwatch.StartNew();
						// Seconds below 1 still give a one second window. With seconds 3, windowMs
						// is 3000 and resendMs 1000, so queries go out at about 0 and 1000 ms; the
						// second sleep of 2000 ms reaches the end of the window and the loop
						// stops.
						int windowMs = Math.Max(1,seconds) * 1000;
						int resendMs = Math.Min(1100,windowMs / 3);
						while(true)
						{
							foreach(SocketListener r in rx)
								r.Send(question,group);
							// The shared socket sends only when it actually started; otherwise
							// only the interface listeners query.
							if(udp.IsRunning) udp.Send(askAll,group);
							int remaining = (int)(windowMs - clock.ElapsedMilliseconds);
							if(remaining <= 0) break;
							Thread.Sleep(Math.Min(resendMs,remaining));
							// Stops when this sleep used up the rest of the window, so no extra
							// send goes out at the deadline.
							if(resendMs >= remaining) break;
							resendMs *= 2;
						}
					}
					finally
					{
						// Listeners and the shared socket are released even when sending throws.
						foreach(SocketListener r in rx)
							r.Dispose();
					}
				}
				finally
				{
					udp.Dispose();
				}
				// service instances without a complete record set (SRV+TXT+A) are reported best effort
				lock(loc)
				{
					// ToList takes a snapshot because Deliver adds to delivered. These results may
					// lack host, port or TXT, and their Address falls back to the sender of the
					// PTR answer.
					foreach(string name in foundPTR.Where(n => !delivered.Contains(n)).ToList())
						Deliver(name);
					result.AddRange(found);
				}
			}
			catch(Exception e)
			{
				// On failure Browse reports through onException and returns whatever result holds
				// instead of throwing.
				onException?.Invoke("SOLNOTECMdns.Browse()",e);
			}
			onConsole?.Invoke(string.Format("SOLNOTECMdns.Browse() found:{0}",result.Count));
			return result;
		}

		public void Dispose()
		{
			onConsole?.Invoke("SOLNOTECMdns.Dispose()");
		}

		/// <summary>Multicast capable interface addresses, falling back to any</summary>
		private List<IPAddress> LocalAddresses()
		{
				// Falls back to IPAddress.Any so that a listener is still attempted when no
				// interface address is reported.
				List<IPAddress> locals = SOLNOTECUdp.localAddresses(true,onConsole,onException).Select(a => a.Address).ToList();
				if(locals.Count == 0) locals.Add(IPAddress.Any);
				return locals;
		}

		private static string Normalize(string service)
		{
			// Null becomes empty, and surrounding whitespace and trailing dots are removed; for
			// example "_http._tcp." becomes "_http._tcp.local", while "_http._tcp.LOCAL" is kept
			// unchanged.
			string s = (service ?? string.Empty).Trim().TrimEnd('.');
			return s.EndsWith(".local",StringComparison.OrdinalIgnoreCase) ? s : s + ".local";
		}

		/// <summary>
		/// DNS query packet with one PTR question for the service, with the
		/// unicast response bit (QU) or as a multicast question (QM)
		/// </summary>
		private static byte[] Query(string service,bool unicast)
		{
			// Twelve byte DNS header with id and flags zero, a question count of one and the other
			// counts zero.
			List<byte> packet = new List<byte>{0,0,0,0,0,1,0,0,0,0,0,0};
			// Each dot separated label is written as a length byte followed by its bytes, so
			// "_http._tcp.local" becomes 5 _http 4 _tcp 5 local, then the closing zero.
			foreach(string label in service.Split('.'))
			{
				byte[] b = Encoding.UTF8.GetBytes(label);
				packet.Add((byte)b.Length);
				packet.AddRange(b);
			}
			packet.Add(0);
			// Type 12 is PTR; the class is 1 (IN), with the top bit set for the unicast-response
			// form, giving 0x8001.
			packet.AddRange(new byte[]{0,12,(byte)(unicast ? 0x80 : 0),1});
			return packet.ToArray();
		}

		/// <summary>
		/// Collects the PTR, SRV, TXT and A records of each answer packet,
		/// records become available individually between replies so complete
		/// sets are delivered as soon as they arrive
		/// </summary>
		private void RxUdp(IPEndPoint ip,byte[] bytes)
		{
			if(traceRx) onConsole?.Invoke(string.Format("SOLNOTECMdns.RxUdp() {0}bytes ip:{1}",bytes.Length,ip));
			try
			{
				// A packet shorter than a DNS header is ignored.
				if(bytes.Length < 12) return;
				// responses only
				if((bytes[2] & 0x80) == 0) return;
				// Header bytes 4 and 5 hold the question count; each question entry (a name plus
				// type and class) is skipped before the record sections.
				int questions = (bytes[4] << 8) | bytes[5];
				// Answer, authority and additional records are all parsed the same way, so records
				// in the additional section are used too.
				int records = ((bytes[6] << 8) | bytes[7]) + ((bytes[8] << 8) | bytes[9]) + ((bytes[10] << 8) | bytes[11]);
				int at = 12;
				for(int i = 0;i < questions;i++)
				{
					Name(bytes,ref at);
					at += 4;
				}
				lock(loc)
				{
					// Packets arriving before the first Browse have no service to match and are
					// dropped.
					if(service == null) return;
					// Each record is a name followed by ten fixed bytes (type, class, TTL and data
					// length), so at + 10 bounds the fixed part.
					for(int i = 0;i < records && at + 10 <= bytes.Length;i++)
					{
						string name = Name(bytes,ref at);
						if(at + 10 > bytes.Length) break;
						ushort type = (ushort)((bytes[at] << 8) | bytes[at + 1]);
						int len = (bytes[at + 8] << 8) | bytes[at + 9];
						at += 10;
						int data = at;
						// Data running past the packet ends parsing of the whole packet; records
						// already filed are kept.
						if(data + len > bytes.Length) return;
						switch(type)
						{
							case 12: { // PTR
								// Only PTR answers for the browsed service count; the instance
								// name is read with a copy of the position.
								if(name.Equals(service,StringComparison.OrdinalIgnoreCase))
								{
									int nameAt = data;
									string instance = Name(bytes,ref nameAt);
									foundPTR.Add(instance);
									// The sender address is kept as a fallback in case no A record
									// for the host arrives; a later PTR from another sender
									// overwrites it.
									foundAddress[instance] = ip.Address.ToString();
								}
								break;
							}
							case 33: { // SRV
								// SRV data is priority, weight and port, two bytes each, followed
								// by the target host name at offset 6.
								if(len >= 6)
								{
									int nameAt = data + 6;
									foundPort[name] = (bytes[data + 4] << 8) | bytes[data + 5];
									foundHost[name] = Name(bytes,ref nameAt);
								}
								break;
							}
							case 16: { // TXT
								Dictionary<string,string> dict = new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
								int txtAt = data;
								// TXT data is a run of length prefixed strings, each split at its
								// first '='. "key=value" gives key and value, a string without '='
								// gets an empty value, empty strings are skipped and a repeated
								// key keeps its last value. A length running past the record is
								// clipped to its end.
								while(txtAt < data + len)
								{
									byte count = bytes[txtAt++];
									string text = Encoding.UTF8.GetString(bytes,txtAt,Math.Min(count,data + len - txtAt));
									int pair = text.IndexOf('=');
									txtAt += count;
									if(text.Length == 0) continue;
									dict[pair < 0 ? text : text.Substring(0,pair)] = pair < 0 ? string.Empty : text.Substring(pair + 1);
								}
								// Replaces any earlier TXT set for the instance rather than
								// merging with it.
								foundTxt[name] = dict;
								break;
							}
							case 1: { // A
								// Only four byte IPv4 data is used, keyed by the record's name so
								// it can be matched to an SRV target.
								if(len == 4) foundAddressByHost[name] = new IPAddress(new[]{bytes[data],bytes[data + 1],bytes[data + 2],bytes[data + 3]}).ToString();
								break;
							}
						}
						// Continues from the declared data length, however far Name or the TXT
						// loop read.
						at = data + len;
					}
					// deliver as soon as the SRV and A records are known
					foreach(string instance in foundPTR.Where(n => !delivered.Contains(n) && foundHost.ContainsKey(n)).ToList())
						if(foundAddressByHost.ContainsKey(foundHost[instance])) Deliver(instance);
				}
			}
			catch(Exception e)
			{
				onException?.Invoke("SOLNOTECMdns.RxUdp()",e);
			}
		}

		/// <summary>Builds the service record and adds it to found and onFound, loc entered</summary>
		private void Deliver(string instance)
		{
			string host;
			foundHost.TryGetValue(instance,out host);
			Dictionary<string,string> txt;
			string address;
			int port;
			foundPort.TryGetValue(instance,out port);
			foundTxt.TryGetValue(instance,out txt);
			// Address prefers the A record for the SRV host, otherwise the sender of the PTR
			// answer; missing values end up as empty strings and port 0.
			if(host == null || !foundAddressByHost.TryGetValue(host,out address)) foundAddress.TryGetValue(instance,out address);
			// Name drops the ".service" suffix, so "Kitchen._http._tcp.local" with service
			// "_http._tcp.local" becomes "Kitchen"; other names stay whole.
			SOLNOTECMdnsService f = new SOLNOTECMdnsService{
				Name = instance.EndsWith("." + service,StringComparison.OrdinalIgnoreCase) ? instance.Substring(0,instance.Length - service.Length - 1) : instance,
				Service = service,
				Host = host ?? string.Empty,
				Address = address ?? string.Empty,
				Port = port
			};
			// Without a TXT record, Txt keeps its default empty dictionary.
			if(txt != null) f.Txt = txt;
			delivered.Add(instance);
			found.Add(f);
			onConsole?.Invoke(string.Format("SOLNOTECMdns.RxUdp() {0}",f));
			// The handler runs while loc is held, so a slow handler holds up RxUdp for other
			// packets; its exceptions are reported and do not stop parsing.
			try { onFound?.Invoke(f); } catch(Exception e) { onException?.Invoke("SOLNOTECMdns.onFound()",e); }
		}

		/// <summary>
		/// Reads a DNS name at the location, compression is followed and
		/// leaves the location after the first reference, loops, references
		/// and malformed data are terminated
		/// </summary>
		private static string Name(byte[] bytes,ref int location)
		{
			List<string> labels = new List<string>();
			int at = location,j;
			bool compressed = false;
			// At most 64 labels or jumps are followed, which ends compression loops; running past
			// the buffer also stops the loop, returning the labels read so far.
			for(j = 0;j < 64 && at < bytes.Length;j++)
			{
				byte len = bytes[at];
				if(len == 0) { at++; break; }
				// Both top bits set marks a pointer whose low 14 bits are an offset from the
				// packet start; for C0 0C, reading continues at offset 12.
				if((len & 0xC0) == 0xC0)
				{
					if(at + 1 >= bytes.Length) break;
					// Only the first pointer moves the caller's position, to just past its two
					// bytes; later jumps stay inside the referenced data.
					if(!compressed) location = at + 2;
					compressed = true;
					at = ((len & 0x3F) << 8) | bytes[at + 1];
				}
				else
				{
					if(at + 1 + len > bytes.Length) break;
					labels.Add(Encoding.UTF8.GetString(bytes,at + 1,len));
					at += len + 1;
				}
			}
			// Without compression the caller resumes after the terminating zero, or where reading
			// stopped on malformed data.
			if(!compressed) location = at;
			return string.Join(".",labels);
		}

		private void LogException(string description,Exception e)
		{
			onConsole?.Invoke("SOLNOTECMdns.Exception() " + e.Message);
		}

		/// <summary>Socket on one local interface address with a background receive thread</summary>
		private sealed partial class SocketListener : IDisposable
		{
			private readonly Socket socket;
			private readonly MdnsBrowser browser;
			private readonly IPAddress local;
			/// <summary>
			/// Volatile because Dispose runs on a different thread from the receive thread started
			/// in the constructor.
			/// </summary>
			private volatile bool alive = true;
			private SocketListener(Socket s,IPAddress a,MdnsBrowser browser)
			{
				socket = s;
				this.browser = browser;
				local = a;
				// Receiving starts as soon as the listener is built; as a background thread it
				// does not keep the process alive.
				new Thread(Receive){ IsBackground = true,Name = string.Format("SOLNOTECMdns.Receive({0})",a) }.Start();
			}
			public void Dispose()
			{
				alive = false;
				// Close errors are swallowed so that Browse's cleanup loop reaches every listener.
				try { socket.Close(); } catch {}
			}

			/// <summary>
			/// A socket bound to an ephemeral port on the address, sending its multicast there and
			/// hearing the replies sent back to it; null when the address cannot be used.
			/// </summary>
			public static SocketListener Create(IPAddress local,MdnsBrowser browser)
			{
				Socket s = new Socket(AddressFamily.InterNetwork,SocketType.Dgram,ProtocolType.Udp);
				try
				{
					s.Bind(new IPEndPoint(local,0));
					if(!local.Equals(IPAddress.Any)) s.SetSocketOption(SocketOptionLevel.IP,SocketOptionName.MulticastInterface,BitConverter.ToInt32(local.GetAddressBytes(),0));
					s.SetSocketOption(SocketOptionLevel.IP,SocketOptionName.MulticastTimeToLive,255);
					return new SocketListener(s,local,browser);
				}
				catch(Exception e)
				{
					s.Close();
					browser.onException?.Invoke(string.Format("SOLNOTECMdns.SocketListener({0})",local),e);
					return null;
				}
			}

			public void Send(byte[] packet,IPEndPoint group)
			{
				try { socket.SendTo(packet,group); }
				catch(Exception e) { browser.onConsole?.Invoke(string.Format("SOLNOTECMdns.Send({0}) {1}",local,e.Message)); }
			}

			private void Receive()
			{
				byte[] buffer = new byte[9000];
				while(alive)
				{
					try
					{
						EndPoint from = new IPEndPoint(IPAddress.Any,0);
						int n = socket.ReceiveFrom(buffer,ref from);
						browser.RxUdp((IPEndPoint)from,buffer.Take(n).ToArray());
					}
					catch(Exception e)
					{
						if(!alive || e is ObjectDisposedException) return;
					}
				}
			}
		}
	}

	/// <summary>
	/// Class that represents a service instance that was found with
	/// <see cref="MdnsBrowser.Browse"/>
	/// </summary>
	public class SOLNOTECMdnsService
	{
		private string _Name;
		/// <summary>Service instance name</summary>
		public string Name
		{ get { return _Name; } set { _Name = value; } }

		private string _Service;
		/// <summary>Service type</summary>
		public string Service
		{ get { return _Service; } set { _Service = value; } }

		private string _Host;
		/// <summary>Host name from the SRV record</summary>
		public string Host
		{ get { return _Host; } set { _Host = value; } }

		private string _Address;
		/// <summary>Answer sender address or A record address as text</summary>
		public string Address
		{ get { return _Address; } set { _Address = value; } }

		private int _Port;
		/// <summary>SRV record port</summary>
		public int Port
		{ get { return _Port; } set { _Port = value; } }

		/// <summary>
		/// Starts as an empty case-insensitive dictionary, so Txt is null only if a caller assigns
		/// null.
		/// </summary>
		private Dictionary<string,string> _Txt = new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
		/// <summary>TXT record key/value pairs</summary>
		public Dictionary<string,string> Txt
		{ get { return _Txt; } set { _Txt = value; } }

		public override string ToString()
		{
			return string.Format("Name:{0} Address:{1} Port:{2} Host:{3}",Name,Address,Port,Host);
		}
	}
}
