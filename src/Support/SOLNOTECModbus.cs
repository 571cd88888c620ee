/*
 * Exchanges Modbus TCP requests with one connected device. Connect creates a SOLNOTECTcp client
 * whose received bytes go to RxBy, and each public read or write builds a PDU that Transact wraps
 * in an MBAP header and sends. Transact holds lockSnd for the whole exchange, records the awaited
 * transaction id, then blocks on rxEvt until RxBy reassembles a frame with that id, Disconnect
 * wakes it, or the timeout ends. Failures come back as null or false, with lastError and
 * lastException describing the most recent one. The static helpers decode register arrays into
 * integers, floats, text and scaled values.
 */
using System;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SOLNOTEC.Support
{
	/// <summary>
	/// Modbus TCP client for a single device at a time: MBAP framing on the
	/// SOLNOTECTcp link, request matching on the transaction id, and an optional
	/// gap between transactions. All public calls are synchronous and block
	/// for at most the response timeout. Reconnecting is left to the caller.
	/// </summary>
	public class SOLNOTECModbus : IDisposable
	{
		/// <summary>Standard Modbus TCP port</summary>
		public const int port = 502;
		/// <summary>
		/// Diagnostic trace sink; it also receives the client's messages prefixed with the host.
		/// </summary>
		public Action<string> onConsole;
		/// <summary>
		/// Receives exceptions reported by the TCP client.
		/// </summary>
		public Action<string,Exception> onException;

		private int _timeoutMs = 3000;
		/// <summary>Response timeout per transaction in milliseconds, defaults to 3000</summary>
		public int timeoutMs
		{ get { return _timeoutMs; } set { _timeoutMs = value; } }

		/// <summary>
		/// Copied into each new client by Connect, so a change applies from the next Connect.
		/// </summary>
		private int _connectTimeout = 5;
		/// <summary>Seconds to confirm the TCP connection, defaults to 5</summary>
		public int connectTimeout
		{ get { return _connectTimeout; } set { _connectTimeout = value; } }

		/// <summary>
		/// Minimum gap between transactions in milliseconds, 0 disables
		/// </summary>
		private int _gapMs = 0;
		/// <summary>
		/// Transact sleeps until this many milliseconds have passed since the previous transaction
		/// ended; for gapMs 50 and a transaction that ended 20 ms ago, it sleeps 30 ms.
		/// </summary>
		public int gapMs
		{ get { return _gapMs; } set { _gapMs = value; } }

		private string _lastError = string.Empty;
		/// <summary>Result of the most recent operation</summary>
		public string lastError
		{ get { return _lastError; } }
		private void SetLastError(string value)
		{ _lastError = value; }

		private int _lastException = 0;
		/// <summary>
		/// Modbus exception code of the most recent transaction, 0 when the
		/// transaction succeeded or failed locally (see lastError)
		/// </summary>
		public int lastException
		{ get { return _lastException; } }
		private void SetLastException(int value)
		{ _lastException = value; }

		/// <summary>
		/// Transact repeats this check under lockSnd, so callers need not check first.
		/// </summary>
		public bool isConnected
		{ get { return tcp != null && tcp.isConnected; } }

		/// <summary>
		/// Swapped only under lockLink; Transact and Disconnect work on a local copy.
		/// </summary>
		private SOLNOTECTcp tcp;
		private readonly object lockSnd = new object(); // one transaction at a time
		/// <summary>
		/// Guards rx, rxData and rxTrans, which RxBy writes as data arrives while Transact sets and
		/// reads them.
		/// </summary>
		private readonly object lockRx = new object();
		private readonly object lockLink = new object(); // one connect or disconnect at a time
		/// <summary>
		/// Signalled by RxBy when the awaited frame arrives, and by Disconnect to release a waiting
		/// Transact early.
		/// </summary>
		private readonly System.Threading.AutoResetEvent rxEvt = new System.Threading.AutoResetEvent(false);
		/// <summary>
		/// Received bytes not yet forming a whole frame, carried over between RxBy calls.
		/// </summary>
		private byte[] rx = new byte[0];
		private byte[] rxData = null;
		/// <summary>
		/// Transaction id Transact is waiting for; -1 never equals a 16 bit id, so frames are
		/// dropped while nothing is pending.
		/// </summary>
		private int rxTrans = -1;
		/// <summary>
		/// Counter behind the ids; only its low 16 bits are sent, so ids run 1 to 65535, then 0,
		/// and wrap.
		/// </summary>
		private int trans = 0;
		/// <summary>
		/// Once true, Connect refuses and Transact fails with not connected.
		/// </summary>
		private volatile bool disposed = false;
		/// <summary>
		/// End time of the previous transaction, used for gapMs.
		/// </summary>
		private DateTime lastTrans = DateTime.MinValue;

		public SOLNOTECModbus()
		{
		}

		public void Dispose()
		{
			onConsole?.Invoke("SOLNOTECModbus.Dispose()");
			// Set under lockLink, so a Connect already inside lockLink finishes first and any later one
			// returns false.
			lock(lockLink) { disposed = true; }
			Disconnect();
			// Taking lockSnd waits for a running Transact, just woken by Disconnect, before the
			// event it waits on is closed.
			lock(lockSnd)
				try { rxEvt.Close(); } catch {}
		}

		/// <summary>
		/// Opens the connection to a device, an existing connection is
		/// closed first
		/// </summary>
		public bool Connect(string host,int devicePort = port)
		{
			onConsole?.Invoke(string.Format("SOLNOTECModbus.Connect(host:{0} port:{1})",host,devicePort));
			// Any previous client is dropped before the new one is created.
			Disconnect();
			SOLNOTECTcp client;
			lock(lockLink)
			{
				if(disposed) return false;
				// Leftover bytes from the old connection are discarded so framing starts fresh.
				lock(lockRx) rx = new byte[0];
				client = new SOLNOTECTcp();
				client.autoReconnect = false;
				client.traceRx = false;
				client.connectTimeout = connectTimeout;
				client.onConsole = s => onConsole?.Invoke(string.Format("SOLNOTECModbus {0} {1}",host,s));
				// Client errors become lastError, so Connect can report them instead of the
				// generic message.
				client.onException = (s,e) => { SetLastError(string.Format("SOLNOTEC Modbus {0} {1}",host,s)); onException?.Invoke(s,e); };
				client.onRx = RxBy;
				client.onInvalidAddress = e => SetLastError(string.Format("SOLNOTEC Modbus invalid address {0}",host));
				tcp = client;
				SetLastError(string.Empty);
				// Success needs both Link's result and isConnected; otherwise execution falls
				// through and the client is torn down.
				if(client.Link(host,devicePort,true) && client.isConnected) return true;
			}
			// Keeps a more specific error already set by the client callbacks.
			if(lastError == string.Empty) SetLastError(string.Format("SOLNOTEC Modbus no connection to {0}:{1}",host,devicePort));
			onConsole?.Invoke("SOLNOTECModbus.Connect() failed " + lastError);
			Disconnect();
			return false;
		}

		/// <summary>Closes the connection</summary>
		public void Disconnect()
		{
			onConsole?.Invoke("SOLNOTECModbus.Disconnect()");
			SOLNOTECTcp client;
			lock(lockLink)
			{
				// The client is detached under lockLink and closed outside it, so lockLink is not held
				// while the client shuts down.
				client = tcp;
				tcp = null;
			}
			if(client == null) return;
			try { client.UnLink(); } catch {}
			try { client.Dispose(); } catch {}
			// A Transact waiting on rxEvt wakes with no data and reports that the connection
			// closed while waiting.
			try { rxEvt.Set(); } catch {} // releases a waiting transaction
		}

		/// <summary>Reads holding registers, function code 3</summary>
		public ushort[] ReadHolding(byte unit,int address,int count)
		{
			onConsole?.Invoke(string.Format("SOLNOTECModbus.ReadHolding(unit:{0} address:{1} count:{2})",unit,address,count));
			return ReadRegs(3,unit,address,count);
		}

		/// <summary>Input registers, function code 4</summary>
		public ushort[] ReadInput(byte unit,int address,int count)
		{
			onConsole?.Invoke(string.Format("SOLNOTECModbus.ReadInput(unit:{0} address:{1} count:{2})",unit,address,count));
			return ReadRegs(4,unit,address,count);
		}

		/// <summary>Writes one holding register, function code 6</summary>
		public bool WriteSingle(byte unit,int address,ushort value)
		{
			onConsole?.Invoke(string.Format("SOLNOTECModbus.WriteSingle(unit:{0} address:{1} value:{2})",unit,address,value));
			// For address 40 and value 0x1234 the PDU is 6, 0, 40, 0x12, 0x34; only the low 16
			// bits of address are sent, and the echoed response is checked only for its function
			// code.
			byte[] pdu = {6,(byte)(address >> 8),(byte)address,(byte)(value >> 8),(byte)value};
			return Transact(unit,pdu) != null;
		}

		/// <summary>Writes consecutive holding registers, function code 16</summary>
		public bool WriteMultiple(byte unit,int address,ushort[] values)
		{
			onConsole?.Invoke(string.Format("SOLNOTECModbus.WriteMultiple(unit:{0} address:{1} count:{2})",unit,address,(values != null ? values.Length : 0)));
			// 123 registers keeps the byte count, 246, within one byte and the PDU within the
			// Modbus limit.
			if(values == null || values.Length < 1 || values.Length > 123)
			{
				SetLastError("SOLNOTEC Modbus WriteMultiple count out of range");
				return false;
			}
			// Layout: function, address (2 bytes), register count (2), byte count (1), then each
			// value high byte first; two values give a 10 byte PDU with byte count 4.
			byte[] pdu = new byte[6 + values.Length * 2];
			pdu[0] = 16;
			pdu[1] = (byte)(address >> 8);
			pdu[2] = (byte)address;
			pdu[3] = (byte)(values.Length >> 8);
			pdu[4] = (byte)values.Length;
			pdu[5] = (byte)(values.Length * 2);
			for(int r = 0;r < values.Length;r++)
			{
				pdu[6 + r * 2] = (byte)(values[r] >> 8);
				pdu[7 + r * 2] = (byte)values[r];
			}
			return Transact(unit,pdu) != null;
		}

		private ushort[] ReadRegs(byte function,byte unit,int address,int count)
		{
			onConsole?.Invoke(string.Format("SOLNOTECModbus.ReadRegs(function:{0})",function));
			// 125 registers is the Modbus read limit, keeping the byte count of 250 within one
			// byte.
			if(count < 1 || count > 125)
			{
				SetLastError("SOLNOTEC Modbus read count out of range");
				return null;
			}
			byte[] pdu = {function,(byte)(address >> 8),(byte)address,(byte)(count >> 8),(byte)count};
			byte[] r = Transact(unit,pdu);
			if(r == null) return null;
			// The response PDU is function, byte count, then data; the byte count must be two per
			// register and all the data must be present.
			if(r.Length < 2 || r[1] != count * 2 || r.Length < (2 + count * 2))
			{
				SetLastError(string.Format("SOLNOTEC Modbus invalid response ByteCount {0} for count {1}",(r.Length > 1 ? r[1] : 0),count));
				onConsole?.Invoke("SOLNOTECModbus.ReadRegs() " + lastError);
				return null;
			}
			ushort[] vs = new ushort[count];
			for(int i = 0;i < count;i++)
				vs[i] = (ushort)((r[2 + i * 2] << 8) | r[3 + i * 2]);
			return vs;
		}

		/// <summary>
		/// Sends the PDU with an MBAP header and returns the response PDU,
		/// waits up to timeoutMs, null on any failure with lastError set.
		/// Reconnecting is left to the caller.
		/// </summary>
		private byte[] Transact(byte unit,byte[] pdu)
		{
			onConsole?.Invoke(string.Format("SOLNOTECModbus.Transact(unit:{0} function:{1})",unit,pdu[0]));
			lock(lockSnd)
			{
				SetLastError(string.Empty);
				SetLastException(0);
				SOLNOTECTcp client = tcp;
				// Checked under lockSnd against a local copy of tcp, so a client replaced during
				// the wait is detected later by comparing with tcp.
				if(disposed || client == null || !client.isConnected)
				{
					SetLastError("SOLNOTEC Modbus not connected");
					return null;
				}
				int trans = Interlocked.Increment(ref this.trans) & 0xFFFF;
				// MBAP header: transaction id, protocol id left zero in bytes 2 and 3, the length
				// of unit id plus PDU, then the unit id; a 5 byte read PDU gives a 12 byte request
				// with length 6.
				byte[] request = new byte[7 + pdu.Length];
				request[0] = (byte)(trans >> 8);
				request[1] = (byte)trans;
				request[4] = (byte)((pdu.Length + 1) >> 8);
				request[5] = (byte)(pdu.Length + 1);
				request[6] = unit;
				Array.Copy(pdu,0,request,7,pdu.Length);
				// Remaining part of the configured gap since the last transaction, capped at
				// gapMs.
				int wait = gapMs - (int)(DateTime.UtcNow - lastTrans).TotalMilliseconds;
				if(wait > 0) Thread.Sleep(Math.Min(wait,gapMs));
				// The awaited id is set before sending, so a reply that arrives at once is not
				// discarded as unsolicited.
				lock(lockRx)
				{
					rxData = null;
					rxTrans = trans;
				}
				byte[] response = null;
				try
				{
					// Clears a signal left over from an earlier Set before this request goes out.
					rxEvt.Reset();
					if(!client.TxSend(request))
					{
						SetLastError("SOLNOTEC Modbus transmit failed");
						onConsole?.Invoke("SOLNOTECModbus.Transact() " + lastError);
						return null;
					}
					// Waits at least 100 ms, whatever timeoutMs holds.
					if(rxEvt.WaitOne(Math.Max(100,timeoutMs)))
						lock(lockRx) response = rxData;
				}
				catch(ObjectDisposedException)
				{
					SetLastError("SOLNOTEC Modbus connection closed");
				}
				lock(lockRx)
				{
					// Later frames for this id now count as unsolicited. After a failure the
					// buffer is cleared, so a partial reply cannot corrupt the next frame.
					rxTrans = -1;
					if(response == null) rx = new byte[0];
				}
				lastTrans = DateTime.UtcNow;
				// tcp differs when Disconnect or Connect replaced the client during the wait.
				if(response == null && tcp != client) SetLastError("SOLNOTEC Modbus connection closed while waiting");
				if(response == null)
				{
					if(lastError == string.Empty) SetLastError(string.Format("SOLNOTEC Modbus response timeout {0}ms",timeoutMs));
					onConsole?.Invoke("SOLNOTECModbus.Transact() " + lastError);
					return null;
				}
				// An exception reply carries the function code with its top bit set and the code
				// in byte 1; reading function 3 at a bad address gives 0x83, 2, so lastException
				// is 2 and lastError reads illegal data address.
				if((response[0] & 0x80) != 0)
				{
					SetLastException(response.Length > 1 ? response[1] : 0);
					SetLastError(string.Format("SOLNOTEC Modbus function {0} exception {1}",pdu[0],exceptionText(lastException)));
					onConsole?.Invoke("SOLNOTECModbus.Transact() " + lastError);
					return null;
				}
				if(response[0] != pdu[0])
				{
					SetLastError(string.Format("SOLNOTEC Modbus answered function {0} expected {1}",response[0],pdu[0]));
					onConsole?.Invoke("SOLNOTECModbus.Transact() " + lastError);
					return null;
				}
				// The returned PDU starts with the function code, as ReadRegs expects.
				return response;
			}
		}

		/// <summary>Splits the receive stream into MBAP frames, filters by transaction id</summary>
		private void RxBy(byte[] data)
		{
			onConsole?.Invoke(string.Format("SOLNOTECModbus.RxBy(bytes:{0})",(data != null ? data.Length : 0)));
			if(data == null || data.Length == 0) return;
			lock(lockRx)
			{
				// New bytes are appended to the carried-over rest before framing.
				byte[] joined = new byte[rx.Length + data.Length];
				Array.Copy(rx,joined,rx.Length);
				Array.Copy(data,0,joined,rx.Length,data.Length);
				rx = joined;
				while(rx.Length >= 7)
				{
					// The MBAP length counts unit id plus PDU, so 2 to 254 spans a one byte
					// function up to a 253 byte PDU. With a bad length there is no frame boundary
					// to resume from, so everything buffered is dropped.
					int length = (rx[4] << 8) | rx[5];
					if(length < 2 || length > (253 + 1))
					{
						onConsole?.Invoke(string.Format("SOLNOTECModbus.RxBy() invalid length {0} discarding",length));
						rx = new byte[0];
						return;
					}
					if(rx.Length < 6 + length) return; // incomplete frame wait
					int id = (rx[0] << 8) | rx[1];
					// A frame is 6 header bytes plus length, and the PDU starts after the unit id
					// at byte 7; with length 5, an 11 byte buffer yields a 4 byte PDU and no
					// remainder.
					byte[] pdu = new byte[length - 1];
					Array.Copy(rx,7,pdu,0,pdu.Length);
					byte[] rem = new byte[rx.Length - 6 - length];
					Array.Copy(rx,6 + length,rem,0,rem.Length);
					rx = rem;
					// Matched under lockRx against the id Transact set; the reply's unit id is not
					// checked.
					if(id == rxTrans)
					{
						rxData = pdu;
						try { rxEvt.Set(); } catch {}
					}
					else
						onConsole?.Invoke(string.Format("SOLNOTECModbus.RxBy() unsolicited response transaction {0}",id));
				}
			}
		}

		/// <summary>Modbus exception code text</summary>
		public static string exceptionText(int code)
		{
			switch(code)
			{
				case 1: return "illegal function";
				case 2: return "illegal data address";
				case 3: return "illegal data value";
				case 4: return "slave device failure";
				case 5: return "acknowledge";
				case 6: return "slave device busy";
				case 10: return "gateway path unavailable";
				case 11: return "gateway target failed to respond";
			}
			// Codes without text, such as 8, read "exception 8".
			return string.Format("exception {0}",code);
		}

		/// <summary>Signed 16 bit value at register i</summary>
		public static short int16(ushort[] r,int i)
		{ return unchecked((short)r[i]); }

		/// <summary>
		/// Unsigned 32 bit value at register i, first register the most
		/// significant word unless lowWordFirst
		/// </summary>
		public static uint uint32(ushort[] r,int i,bool lowWordFirst = false)
		{
			// For r {0x0001, 0x0002} the result is 0x00010002 (65538), or 0x00020001 with
			// lowWordFirst.
			return lowWordFirst ? ((uint)r[i + 1] << 16) | r[i] : ((uint)r[i] << 16) | r[i + 1];
		}

		/// <summary>
		/// Same words as uint32, reinterpreted as signed in the default unchecked context, so
		/// 0xFFFFFFFF reads -1.
		/// </summary>
		public static int int32(ushort[] r,int i,bool lowWordFirst = false)
		{ return (int)uint32(r,i,lowWordFirst); }

		public static ulong uint64(ushort[] r,int i,bool lowWordFirst = false)
		{
			// Four registers are shifted in one at a time, most significant first: starting at
			// r[i], or at r[i + 3] with lowWordFirst.
			ulong value = 0;
			for(int w = 0;w < 4;w++)
				value = (value << 16) | r[lowWordFirst ? (i + 3 - w) : (i + w)];
			return value;
		}

		/// <summary>
		/// IEEE 754 single at register i, first register the most
		/// significant word unless lowWordFirst
		/// </summary>
		public static float float32(ushort[] r,int i,bool lowWordFirst = false)
		{
			// GetBytes and ToSingle share the machine's byte order, so the 32 bit pattern carries
			// over unchanged; 0x3F800000 gives 1.0.
			return BitConverter.ToSingle(BitConverter.GetBytes(uint32(r,i,lowWordFirst)),0);
		}

		/// <summary>
		/// ASCII from register i, two characters per register with the first
		/// character in the high byte, ending at the first NUL, surrounding
		/// spaces removed
		/// </summary>
		public static string text(ushort[] r,int i,int registers)
		{
			StringBuilder sb = new StringBuilder();
			// Registers past the end of r are ignored instead of throwing.
			for(int j = i;j < i + registers && j < r.Length;j++)
			{
				char high = (char)(r[j] >> 8);
				char low = (char)(r[j] & 0xFF);
				// A zero in either byte ends the text; {0x4142, 0x4300} gives "ABC".
				if(high == 0) break;
				sb.Append(high);
				if(low == 0) break;
				sb.Append(low);
			}
			// Trim removes the spaces that pad the field.
			return sb.ToString().Trim();
		}

		/// <summary>value scaled by 10^sf</summary>
		public static double scaled(double value,short sf)
		{ return value * Math.Pow(10,sf); }
	}
}
