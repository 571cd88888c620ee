/*
 * An MQTT 3.1.1 client that runs over a byte transport owned by its caller. LinkTransport hands it
 * the transport's send and close. transportOpened, called once the transport is up, starts a new
 * clean session and sends CONNECT. transportReceived takes the bytes as they arrive, which may hold
 * a part of a packet or several packets, and reassembles whole packets. A CONNACK that accepts
 * raises onReady; one that refuses raises onRefused with the text of its return code. Each PUBLISH
 * raises onMessage with its payload read as UTF-8, and one at QoS 1 is acknowledged. A ping goes
 * out every keepAlive seconds, and a ping still unanswered when the next is due raises onError.
 * Close sends DISCONNECT, closes the transport and raises onClosed.
 */
namespace SOLNOTEC.Support
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Text;
	using System.Threading.Tasks;

	public class SOLNOTECMqtt : IDisposable
	{
		public Action<string> onConsole;
		public Action<string, Exception> onException;
		public Action onReady;
		public Action<string, string> onMessage;
		public Action<string> onRefused;
		public Action<string> onError;
		public Action<string> onClosed;

		public string clientId = String.Empty;
		public string username;
		public string password;
		public int keepAlive = 60;                          // Seconds between pings; 0 sends none

		private const int cAckSeconds = 10;                 // The wait for the PUBACK of a QoS 1 publish
		// The CONNACK return codes 1 to 5 of MQTT 3.1.1.
		private static readonly string[] refusals = { null, "Unacceptable Protocol Version", "Identifier Rejected", "Server Unavailable", "Bad User Name or Password", "Not Authorized" };

		private readonly object locker = new object();
		private readonly Dictionary<int, TaskCompletionSource<bool>> acks = new Dictionary<int, TaskCompletionSource<bool>>();
		private Func<byte[], bool> send;
		private Action close;
		private byte[] rx = new byte[0];                    // The bytes of a packet not yet complete
		private int packetId;
		private SOLNOTECTimer pingTimer;
		private bool awaitingPong;
		private bool closed = true;
		private volatile bool ready;
		// TRUE on the thread that delivers received packets, whose own publish cannot wait for its PUBACK.
		[ThreadStatic] private static bool receiving;

		public bool isReady { get { return ready; } }

		//
		// LinkTransport - Bind the transport's send and close
		//
		public void LinkTransport(Func<byte[], bool> send, Action close)
		{
			lock (locker)
			{
				this.send = send;
				this.close = close;
			}
		}

		//
		// transportOpened - Start a new session on the opened transport
		//
		public void transportOpened()
		{
			onConsole?.Invoke("[SOLNOTECMqtt] CONNECT " + clientId);
			lock (locker)
			{
				reset();
				rx = new byte[0];
				closed = false;
			}
			bool login = !String.IsNullOrEmpty(username);
			List<byte> body = new List<byte>();
			body.AddRange(text("MQTT"));
			body.Add(4);                                    // Protocol level 3.1.1
			body.Add((byte)(0x02 | (login ? 0x80 : 0) | (login && password != null ? 0x40 : 0)));// Clean session, user name, password
			body.Add((byte)(Math.Max(0, keepAlive) >> 8));
			body.Add((byte)Math.Max(0, keepAlive));
			body.AddRange(text(clientId));
			if (login) body.AddRange(text(username));
			if (login && password != null) body.AddRange(text(password));
			write(packet(0x10, body));
		}

		//
		// transportReceived - Take the bytes read from the transport and handle each whole packet
		//
		public void transportReceived(byte[] data)
		{
			List<Tuple<byte, byte[]>> packets = new List<Tuple<byte, byte[]>>();
			lock (locker)
			{
				if (data == null || data.Length == 0 || closed) return;
				rx = rx.Concat(data).ToArray();
				while (rx.Length >= 2)
				{
					// The remaining length takes 1 to 4 bytes, 7 bits each, the least significant first.
					int length = 0, header = 0;
					for (int i = 1; i <= 4 && i < rx.Length && header == 0; i++)
					{
						length |= (rx[i] & 0x7F) << (7 * (i - 1));
						if ((rx[i] & 0x80) == 0) header = i + 1;
					}
					if (header == 0 && rx.Length > 4)
					{
						rx = new byte[0];
						packets.Add(null);                  // A malformed length
						break;
					}
					if (header == 0 || rx.Length < header + length) break;
					packets.Add(Tuple.Create(rx[0], rx.Skip(header).Take(length).ToArray()));
					rx = rx.Skip(header + length).ToArray();
				}
			}
			receiving = true;
			try
			{
				foreach (Tuple<byte, byte[]> p in packets)
				{
					if (p == null) fail("Malformed packet");
					else handle(p.Item1, p.Item2);
				}
			}
			finally { receiving = false; }
		}

		//
		// Subscribe - Subscribe to a topic filter; returns TRUE when sent
		//
		public bool Subscribe(string filter, int qos)
		{
			onConsole?.Invoke("[SOLNOTECMqtt] SUBSCRIBE " + filter);
			if (!ready) return false;
			List<byte> body = new List<byte>(twoBytes(nextId()));
			body.AddRange(text(filter));
			body.Add((byte)Math.Max(0, Math.Min(2, qos)));
			return write(packet(0x82, body));
		}

		//
		// Publish - Publish a payload at QoS 0, or at QoS 1 (a higher QoS is sent as 1)
		//
		// Returns: TRUE once sent at QoS 0, or once acknowledged at QoS 1
		//
		public bool Publish(string topic, string payload, int qos, bool retain)
		{
			onConsole?.Invoke(String.Format("[SOLNOTECMqtt] PUBLISH {0} {1} qos:{2} retain:{3}", topic, payload, qos, retain));
			if (!ready) return false;
			bool confirm = qos > 0;
			List<byte> body = new List<byte>(text(topic));
			TaskCompletionSource<bool> ack = null;
			int n = 0;
			if (confirm)
			{
				n = nextId();
				body.AddRange(twoBytes(n));
				ack = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
				lock (locker) acks[n] = ack;
			}
			body.AddRange(Encoding.UTF8.GetBytes(payload ?? String.Empty));
			bool sent = write(packet((byte)(0x30 | (confirm ? 0x02 : 0) | (retain ? 0x01 : 0)), body));
			// The thread that delivers packets would wait for a PUBACK only it can deliver.
			if (!confirm || !sent || receiving)
			{
				if (!sent && confirm) lock (locker) acks.Remove(n);
				return sent;
			}
			bool acked = ack.Task.Wait(cAckSeconds * 1000) && ack.Task.Result;
			lock (locker) acks.Remove(n);
			onConsole?.Invoke(String.Format("[SOLNOTECMqtt] PUBLISH {0} acknowledged:{1}", n, acked));
			return acked;
		}

		//
		// Close - End the session: DISCONNECT, then close the transport
		//
		public void Close()
		{
			Action closing;
			lock (locker)
			{
				if (closed) return;
				onConsole?.Invoke("[SOLNOTECMqtt] Close");
				closed = true;
				reset();
				closing = close;
			}
			write(new byte[] { 0xE0, 0x00 });
			try { closing?.Invoke(); } catch (Exception ex) { onException?.Invoke("[SOLNOTECMqtt] Close", ex); }
			raise(onClosed, "Closed");
		}

		public void Dispose()
		{
			Close();
			lock (locker)
			{
				send = null;
				close = null;
			}
		}

		// Under locker: no session, no pings, and each publish still waiting fails.
		private void reset()
		{
			ready = false;
			awaitingPong = false;
			pingTimer?.Dispose();
			pingTimer = null;
			foreach (TaskCompletionSource<bool> a in acks.Values) a.TrySetResult(false);
			acks.Clear();
		}

		private void handle(byte type, byte[] body)
		{
			switch (type >> 4)
			{
				case 2:                                     // CONNACK
					int code = body.Length >= 2 ? body[1] : 0xFF;
					onConsole?.Invoke("[SOLNOTECMqtt] CONNACK " + code);
					if (code == 0)
					{
						lock (locker)
						{
							ready = true;
							pingTimer?.Dispose();
							if (keepAlive > 0) pingTimer = new SOLNOTECTimer(ping, keepAlive, true, false) { onException = onException };
						}
						raise(onReady);
					}
					else
					{
						ready = false;
						raise(onRefused, code < refusals.Length ? refusals[code] : "Refused " + code);
					}
					break;
				case 3:                                     // PUBLISH
					int qos = (type >> 1) & 0x03;
					int size = body.Length >= 2 ? (body[0] << 8) | body[1] : -1;
					int start = 2 + size + (qos > 0 ? 2 : 0);
					if (size < 0 || start > body.Length)
					{
						fail("Malformed PUBLISH");
						return;
					}
					if (qos == 1) write(packet(0x40, new List<byte> { body[start - 2], body[start - 1] }));
					string topic = Encoding.UTF8.GetString(body, 2, size);
					string payload = Encoding.UTF8.GetString(body, start, body.Length - start);
					try { onMessage?.Invoke(topic, payload); }
					catch (Exception ex) { onException?.Invoke("[SOLNOTECMqtt] onMessage", ex); }
					break;
				case 4:                                     // PUBACK
					if (body.Length < 2) return;
					TaskCompletionSource<bool> ack;
					lock (locker)
					{
						if (acks.TryGetValue((body[0] << 8) | body[1], out ack)) ack.TrySetResult(true);
					}
					break;
				case 9:                                     // SUBACK
					onConsole?.Invoke("[SOLNOTECMqtt] SUBACK " + BitConverter.ToString(body));
					break;
				case 13:                                    // PINGRESP
					lock (locker) awaitingPong = false;
					break;
				default:
					onConsole?.Invoke("[SOLNOTECMqtt] Ignored packet " + type);
					break;
			}
		}

		// The keep-alive: a ping unanswered since the last tick ends the session.
		private void ping()
		{
			bool lost;
			lock (locker)
			{
				if (!ready) return;
				lost = awaitingPong;
				if (lost) reset();
				awaitingPong = !lost;
			}
			if (lost) raise(onError, "No answer to the keep-alive ping");
			else write(new byte[] { 0xC0, 0x00 });
		}

		private void fail(string reason)
		{
			lock (locker) reset();
			raise(onError, reason);
		}

		private void raise(Action action)
		{
			try { action?.Invoke(); }
			catch (Exception ex) { onException?.Invoke("[SOLNOTECMqtt] callback", ex); }
		}

		private void raise(Action<string> action, string reason)
		{
			onConsole?.Invoke("[SOLNOTECMqtt] " + reason);
			try { action?.Invoke(reason); }
			catch (Exception ex) { onException?.Invoke("[SOLNOTECMqtt] callback", ex); }
		}

		private bool write(byte[] data)
		{
			Func<byte[], bool> sender = send;
			if (sender == null) return false;
			try { return sender(data); }
			catch (Exception ex) { onException?.Invoke("[SOLNOTECMqtt] send", ex); }
			return false;
		}

		private int nextId()
		{
			lock (locker) return packetId = packetId % 0xFFFF + 1;
		}

		private static byte[] twoBytes(int n)
		{
			return new byte[] { (byte)(n >> 8), (byte)n };
		}

		// A UTF-8 string with its two-byte length first.
		private static byte[] text(string s)
		{
			byte[] b = Encoding.UTF8.GetBytes(s ?? String.Empty);
			return twoBytes(b.Length).Concat(b).ToArray();
		}

		// A fixed header, the remaining length, then the body.
		private static byte[] packet(byte type, List<byte> body)
		{
			List<byte> p = new List<byte> { type };
			int length = body.Count;
			do
			{
				byte b = (byte)(length & 0x7F);
				length >>= 7;
				p.Add(length > 0 ? (byte)(b | 0x80) : b);
			} while (length > 0);
			p.AddRange(body);
			return p.ToArray();
		}
	}
}
