/*
 * Tests SOLNOTECModbus against ModbusServer, an in-process Modbus TCP server on an ephemeral
 * loopback port. The server gives each accepted client its own background thread, which loops one
 * request at a time. Each pass reads the 7-byte MBAP header, reads the rest of the frame by the
 * header's length field, builds the reply, rewrites the length and sends it back. The client tests
 * check register reads and writes, decoding of signed, float and text values, an exception reply
 * that leaves the link usable, and a refused connect.
 */
using System.Net;
using System.Net.Sockets;
using SOLNOTEC.Support;
using Xunit;

// A loopback Modbus TCP server: 100 holding and 100 input registers, function codes 3, 4, 6
// and 16, exception 2 past the end; each reply is written in two pieces.
sealed class ModbusServer : IDisposable
{
    public readonly ushort[] Holding = new ushort[100], Input = new ushort[100];
    readonly TcpListener listener = new(IPAddress.Loopback, 0);
    public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;
    public ModbusServer()
    {
        listener.Start();
        // The accept loop ends when Stop in Dispose makes AcceptTcpClient throw, and the catch
        // swallows that.
        new Thread(() => { try { while (true) Serve(listener.AcceptTcpClient()); } catch { } }) { IsBackground = true }.Start();
    }
    void Serve(TcpClient c)
    {
        new Thread(() =>
        {
            using var s = c.GetStream();
            try
            {
                while (true)
                {
                    var head = Read(s, 7);
                    // Header bytes 4 and 5 give the length of the unit id plus the PDU, so one is
                    // subtracted for the unit id already read at byte 6; for example, a read of 2
                    // registers has length 6, which leaves a 5-byte PDU.
                    var pdu = Read(s, ((head[4] << 8) | head[5]) - 1);
                    // For codes 3, 4 and 16 the two bytes after the address are a register count,
                    // but for 6 they are the value, which is why n is set to 1 next.
                    int fc = pdu[0], addr = (pdu[1] << 8) | pdu[2], n = (pdu[3] << 8) | pdu[4];
                    byte[] reply;
                    var regs = fc == 4 ? Input : Holding;
                    if (fc == 6) n = 1;
                    // For example, address 99 with n of 2 gives 101, so the reply is the function
                    // code with its high bit set (0x83 for a holding read) followed by exception
                    // code 2.
                    if (addr + n > 100) reply = new byte[] { (byte)(fc | 0x80), 2 };
                    else if (fc == 3 || fc == 4)
                    {
                        // Values go out high byte first, so 0x1234 is sent as 0x12 then 0x34.
                        reply = new byte[2 + n * 2];
                        reply[0] = (byte)fc; reply[1] = (byte)(n * 2);
                        for (int i = 0; i < n; i++) { reply[2 + i * 2] = (byte)(regs[addr + i] >> 8); reply[3 + i * 2] = (byte)regs[addr + i]; }
                    }
                    else if (fc == 6) { Holding[addr] = (ushort)((pdu[3] << 8) | pdu[4]); reply = pdu; }
                    else if (fc == 16) { for (int i = 0; i < n; i++) Holding[addr + i] = (ushort)((pdu[6 + i * 2] << 8) | pdu[7 + i * 2]); reply = pdu[..5]; }
                    else reply = new byte[] { (byte)(fc | 0x80), 1 };
                    // The reply keeps the request's transaction, protocol and unit ids, and only
                    // the length is rewritten, as the reply length plus one for the unit id.
                    var frame = head[..7];
                    frame[4] = (byte)((reply.Length + 1) >> 8); frame[5] = (byte)(reply.Length + 1);
                    var all = frame.Concat(reply).ToArray();
                    // The first piece ends inside the header, so the client must keep reading
                    // across the 30 ms gap to get a whole frame.
                    s.Write(all, 0, 5); s.Flush(); Thread.Sleep(30);
                    s.Write(all, 5, all.Length - 5);
                }
            }
            catch { }
        }) { IsBackground = true }.Start();
    }
    static byte[] Read(Stream s, int n)
    {
        var b = new byte[n];
        // A read of zero or less means the client closed, and the IOException ends that client's
        // serving thread.
        for (int at = 0; at < n;) { int r = s.Read(b, at, n - at); if (r <= 0) throw new IOException(); at += r; }
        return b;
    }
    public void Dispose() => listener.Stop();
}

public class ModbusTests
{
    [Fact]
    public void ReadsWritesAndReportsTheExceptionReply()
    {
        using var server = new ModbusServer();
        // The value 0xFFFE read as a signed 16-bit number is -2, which the int16 check below
        // expects.
        server.Holding[10] = 0x1234; server.Holding[11] = 0xFFFE;
        // 21.5f as two registers, high word first, then "SPAN" as text.
        server.Input[0] = 0x41AC; server.Input[1] = 0x0000; server.Input[2] = 0x5350; server.Input[3] = 0x414E;
        using var modbus = new SOLNOTECModbus { timeoutMs = 2000 };
        Assert.True(modbus.Connect("127.0.0.1", server.Port), modbus.lastError);
        Assert.True(modbus.isConnected);

        Assert.Equal(new ushort[] { 0x1234, 0xFFFE }, modbus.ReadHolding(1, 10, 2));
        Assert.Equal(-2, SOLNOTECModbus.int16(modbus.ReadHolding(1, 11, 1), 0));
        var input = modbus.ReadInput(1, 0, 4);
        Assert.Equal(21.5f, SOLNOTECModbus.float32(input, 0));
        Assert.Equal("SPAN", SOLNOTECModbus.text(input, 2, 2));

        Assert.True(modbus.WriteSingle(1, 20, 777), modbus.lastError);
        Assert.True(modbus.WriteMultiple(1, 30, new ushort[] { 1, 2, 3 }), modbus.lastError);
        Assert.Equal(new ushort[] { 777 }, modbus.ReadHolding(1, 20, 1));
        Assert.Equal(new ushort[] { 1, 2, 3 }, modbus.ReadHolding(1, 30, 3));

        // Registers 99 and 100 run past the 100-register table, so the server answers with
        // exception 2.
        Assert.Null(modbus.ReadHolding(1, 99, 2));
        Assert.Equal(2, modbus.lastException);
        Assert.Contains("illegal data address", modbus.lastError);
        // The connection stays usable after an exception reply.
        Assert.Equal(new ushort[] { 0x1234 }, modbus.ReadHolding(1, 10, 1));
        Assert.Equal(0, modbus.lastException);
    }

    [Fact]
    public void RefusedConnectionGivesFalseWithAReason()
    {
        using var modbus = new SOLNOTECModbus { connectTimeout = 2 };
        // FreePort releases the port it finds, so nothing listens there and the connect is
        // refused.
        Assert.False(modbus.Connect("127.0.0.1", Peer.FreePort()));
        Assert.NotEmpty(modbus.lastError);
        Assert.Null(modbus.ReadHolding(1, 0, 1));
        Assert.False(modbus.isConnected);
    }
}
