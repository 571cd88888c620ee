/*
 * A stand-in for the electrical panel, a device that can't be had here: its MQTT broker over TLS,
 * built on MQTTnet.Server, on a loopback port. It accepts a client that gives the panel's serial
 * (as user name or client id) with its password, refuses any other login as a bad user name or
 * password, keeps retained messages, and prints what clients publish. At start it makes an
 * authority and a server certificate for localhost, 127.0.0.1 and ::1, and writes the authority's
 * PEM to a file for SSL_CERT_FILE. It serves no panel data of its own.
 *
 *   dotnet run --project stubs/Panel -- PORT SERIAL PASSWORD CA_PEM_PATH
 */
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

using MQTTnet.Protocol;
using MQTTnet.Server;

public static class PanelStandIn
{
	public static async Task<int> Main(string[] args)
	{
		int port;
		if (args.Length < 4 || !Int32.TryParse(args[0], out port))
		{
			Console.Error.WriteLine("usage: Panel PORT SERIAL PASSWORD CA_PEM_PATH");
			return 2;
		}
		MqttServer server = await Start(port, args[1], args[2], args[3], Console.WriteLine);
		Console.WriteLine("Broker on 127.0.0.1:{0} over TLS; authority in {1}", port, args[3]);
		using (ManualResetEventSlim stop = new ManualResetEventSlim())
		{
			Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
			stop.Wait();
		}
		await server.StopAsync(new MqttServerStopOptions());
		return 0;
	}

	//
	// Start - Make the certificates, write the authority's PEM, and start the broker
	//
	public static async Task<MqttServer> Start(int port, string serial, string password, string caPemPath, Action<string> print)
	{
		X509Certificate2 certificate = makeCertificates(caPemPath);
		MqttServerOptions options = new MqttServerOptionsBuilder()
			.WithoutDefaultEndpoint()
			.WithEncryptedEndpoint()
			.WithEncryptedEndpointBoundIPAddress(IPAddress.Loopback)
			.WithEncryptedEndpointBoundIPV6Address(IPAddress.IPv6Loopback)
			.WithEncryptedEndpointPort(port)
			.WithEncryptionCertificate(certificate)
			.Build();
		MqttServer server = new MqttServerFactory().CreateMqttServer(options);
		server.ValidatingConnectionAsync += e =>
		{
			bool known = e.UserName == serial || e.ClientId == serial;
			e.ReasonCode = known && e.Password == password ? MqttConnectReasonCode.Success : MqttConnectReasonCode.BadUserNameOrPassword;
			print(String.Format("CONNECT {0} user:{1} -> {2}", e.ClientId, e.UserName, e.ReasonCode));
			return Task.CompletedTask;
		};
		server.InterceptingPublishAsync += e =>
		{
			print(String.Format("PUBLISH {0} {1} {2}", e.ClientId, e.ApplicationMessage.Topic,
				Encoding.UTF8.GetString(e.ApplicationMessage.Payload)));
			return Task.CompletedTask;
		};
		server.ClientDisconnectedAsync += e =>
		{
			print(String.Format("DISCONNECT {0} {1}", e.ClientId, e.DisconnectType));
			return Task.CompletedTask;
		};
		await server.StartAsync();
		return server;
	}

	// An authority, written as PEM, and a server certificate it signs for this machine's loopback names.
	private static X509Certificate2 makeCertificates(string caPemPath)
	{
		DateTimeOffset now = DateTimeOffset.UtcNow;
		using (ECDsa caKey = ECDsa.Create(ECCurve.NamedCurves.nistP256))
		using (ECDsa key = ECDsa.Create(ECCurve.NamedCurves.nistP256))
		{
			CertificateRequest caRequest = new CertificateRequest("CN=Panel stand-in authority", caKey, HashAlgorithmName.SHA256);
			caRequest.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
			caRequest.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
			caRequest.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(caRequest.PublicKey, false));
			using (X509Certificate2 ca = caRequest.CreateSelfSigned(now.AddDays(-1), now.AddDays(30)))
			{
				File.WriteAllText(caPemPath, ca.ExportCertificatePem() + "\n");
				CertificateRequest request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256);
				SubjectAlternativeNameBuilder names = new SubjectAlternativeNameBuilder();
				names.AddDnsName("localhost");
				names.AddIpAddress(IPAddress.Loopback);
				names.AddIpAddress(IPAddress.IPv6Loopback);
				request.CertificateExtensions.Add(names.Build());
				request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, false));
				request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
				request.CertificateExtensions.Add(X509AuthorityKeyIdentifierExtension.CreateFromCertificate(ca, true, false));
				byte[] number = new byte[8];
				RandomNumberGenerator.Fill(number);
				using (X509Certificate2 signed = request.Create(ca, now.AddDays(-1), now.AddDays(30), number))
				using (X509Certificate2 withKey = signed.CopyWithPrivateKey(key))
				{
					return X509CertificateLoader.LoadPkcs12(withKey.Export(X509ContentType.Pfx), null);
				}
			}
		}
	}
}
