/*
 * An event-raising WebSocket client over one of the blocking transports. Link keeps the address
 * (http and https map to ws and wss), SetRequestHeader keeps headers until the connect, and Open
 * returns at once: a background thread connects, raises onOpened, then onMessageReceived for each
 * whole message (as UTF-8 text) until the peer closes or the link fails, which raises onClosed. A
 * failed connect raises onError instead. After Dispose no callback is raised.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;

namespace SOLNOTEC.Support
{
	public class WebSocketClient : IDisposable
	{
		public Action<string> onConsole;
		public Action<string, Exception> onException;
		public Action onOpened;
		public Action<string> onMessageReceived;
		public Action onClosed;
		public Action<string> onError;

		private readonly Dictionary<string, string> headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
		private readonly CancellationTokenSource cancel = new CancellationTokenSource();
		private readonly object sendLock = new object();
		private const int timeoutSeconds = 10;
		private Uri uri;
		private volatile IWebSocketTransport transport;
		private volatile bool disposed;

		public void Link(string url)
		{
			UriBuilder builder = new UriBuilder(url);
			if (builder.Scheme == Uri.UriSchemeHttp) builder.Scheme = Uri.UriSchemeWs;
			else if (builder.Scheme == Uri.UriSchemeHttps) builder.Scheme = Uri.UriSchemeWss;
			uri = builder.Uri;
		}

		public void SetRequestHeader(string name, string value)
		{
			lock (headers) headers[name] = value;
		}

		public void Open()
		{
			lock (headers)
			{
				if (transport != null || disposed) return;
				transport = CreateTransport();
			}
			new Thread(Run) { IsBackground = true, Name = "WebSocketClient " + uri }.Start();
		}

		public void Send(string text)
		{
			IWebSocketTransport t = transport;
			if (t == null) throw new InvalidOperationException("WebSocketClient is not open");
			lock (sendLock) t.SendText(Encoding.UTF8.GetBytes(text), timeoutSeconds, cancel.Token);
		}

		public void Dispose()
		{
			disposed = true;
			IWebSocketTransport t = transport;
			// The close frame goes out before the pending receive is cancelled, which aborts the socket.
			t?.CloseGracefully();
			cancel.Cancel();
			if (t == null) return;
			t.Abort();
			t.Dispose();
		}

		// The framework's client where the platform has one, else the client written on TCP.
		private IWebSocketTransport CreateTransport()
		{
			try
			{
				return new ClientWebSocketTransport(onConsole);
			}
			catch (PlatformNotSupportedException)
			{
				return new WebSocketTcpClient(onConsole);
			}
		}

		private void Run()
		{
			bool opened = false;
			try
			{
				Dictionary<string, string> copy;
				lock (headers) copy = new Dictionary<string, string>(headers);
				transport.Connect(uri, copy, null, timeoutSeconds, cancel.Token);
				opened = true;
				if (disposed) return;
				onOpened?.Invoke();
				MemoryStream message = new MemoryStream();
				string closeDescription;
				while (!disposed && transport.Receive(message, cancel.Token, out closeDescription))
				{
					string text = Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length);
					message.SetLength(0);
					onMessageReceived?.Invoke(text);
				}
			}
			catch (Exception ex)
			{
				if (disposed) return;
				if (!opened)
				{
					onError?.Invoke(ex.Message);
					return;
				}
				onException?.Invoke("WebSocketClient", ex);
			}
			if (!disposed) onClosed?.Invoke();
		}
	}
}
