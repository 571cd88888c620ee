/*
 * A small blocking HTTP client for a device's local API. Link sets the base address, the timeout
 * and the media type asked for; getString and postString send a request to a path under that base
 * and return the answer's body, also when its status fails. After each request Answered tells
 * whether any HTTP answer came back, Succeeded whether its status was 2xx, Status holds that
 * status, and NoAnswerReason says why nothing came back.
 */
namespace SOLNOTEC.Support
{
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Net.Http;
	using System.Net.Http.Headers;
	using System.Text;

	public class SOLNOTECHttp : IDisposable
	{
		public Action<string> onConsole;
		public Action<string, Exception> onException;

		private readonly bool acceptAnyCertificate;
		private readonly bool trace;
		private HttpClient client;
		private Uri baseUri;
		private string accept;

		public bool Answered { get; private set; }
		public bool Succeeded { get; private set; }
		public int Status { get; private set; }
		public string NoAnswerReason { get; private set; } = String.Empty;

		//
		// acceptAnyCertificate: TRUE to accept any server certificate on https
		// trace: TRUE to trace each request and its answer to onConsole
		//
		public SOLNOTECHttp(bool acceptAnyCertificate, bool trace)
		{
			this.acceptAnyCertificate = acceptAnyCertificate;
			this.trace = trace;
		}

		//
		// Link - Set the base address, the timeout in seconds and the media type asked for
		//
		public void Link(string url, int timeout, string accept)
		{
			Dispose();
			Uri.TryCreate(url != null && !url.EndsWith("/") ? url + "/" : url, UriKind.Absolute, out baseUri);
			this.accept = accept;
			HttpClientHandler handler = new HttpClientHandler();
			if (acceptAnyCertificate) handler.ServerCertificateCustomValidationCallback = HttpClientHandler.DangerousAcceptAnyServerCertificateValidator;
			client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(Math.Max(1, timeout)) };
		}

		//
		// getString - GET a path, tried up to attempts times while nothing answers; returns the body, or null
		//
		public string getString(string path, int attempts)
		{
			string body = send(HttpMethod.Get, path, null, null, null);
			for (int i = 1; i < attempts && !Answered; i++)
			{
				body = send(HttpMethod.Get, path, null, null, null);
			}
			return body;
		}

		//
		// postString - POST a body of a content type with extra headers; returns the answer's body, or null
		//
		public string postString(string path, string body, IDictionary<string, string> headers, string contentType)
		{
			return send(HttpMethod.Post, path, body, headers, contentType);
		}

		private string send(HttpMethod method, string path, string body, IDictionary<string, string> headers, string contentType)
		{
			Answered = false;
			Succeeded = false;
			Status = 0;
			NoAnswerReason = String.Empty;
			Uri uri;
			if (client == null || baseUri == null || !Uri.TryCreate(baseUri, path ?? String.Empty, out uri))
			{
				NoAnswerReason = "No valid address";
				return null;
			}
			if (trace) onConsole?.Invoke(String.Format("[SOLNOTECHttp] {0} {1} {2}", method, uri, body));
			try
			{
				using (HttpRequestMessage request = new HttpRequestMessage(method, uri))
				{
					if (!String.IsNullOrEmpty(accept)) request.Headers.Accept.ParseAdd(accept);
					if (headers != null)
					{
						foreach (KeyValuePair<string, string> h in headers) request.Headers.TryAddWithoutValidation(h.Key, h.Value);
					}
					if (body != null)
					{
						request.Content = new StringContent(body, Encoding.UTF8);
						if (!String.IsNullOrEmpty(contentType)) request.Content.Headers.ContentType = new MediaTypeHeaderValue(contentType) { CharSet = "utf-8" };
					}
					using (HttpResponseMessage response = client.Send(request))
					using (StreamReader reader = new StreamReader(response.Content.ReadAsStream(), Encoding.UTF8))
					{
						string text = reader.ReadToEnd();
						Answered = true;
						Status = (int)response.StatusCode;
						Succeeded = response.IsSuccessStatusCode;
						if (trace) onConsole?.Invoke(String.Format("[SOLNOTECHttp] {0} {1}", Status, text));
						return text;
					}
				}
			}
			catch (Exception ex) when (ex is HttpRequestException || ex is IOException || ex is OperationCanceledException)
			{
				NoAnswerReason = ex.Message;
				if (trace) onConsole?.Invoke("[SOLNOTECHttp] No answer - " + ex.Message);
			}
			catch (Exception ex)
			{
				NoAnswerReason = ex.Message;
				onException?.Invoke("[SOLNOTECHttp] " + method, ex);
			}
			return null;
		}

		public void Dispose()
		{
			client?.Dispose();
			client = null;
		}
	}
}
