/*
 * Reads the claims of a sign-in token: the JSON payload, base64url encoded, between a JWT's two
 * dots. A token that is not one gives an empty object.
 */
namespace SOLNOTEC.Support
{
	using System;
	using System.Text;
	using Newtonsoft.Json.Linq;

	public static class SOLNOTECAzureB2C
	{
		public static JObject claims(string token)
		{
			try
			{
				string[] parts = (token ?? string.Empty).Split('.');
				if (parts.Length != 3) return new JObject();
				string payload = parts[1].Replace('-', '+').Replace('_', '/');
				payload = payload.PadRight(payload.Length + (4 - payload.Length % 4) % 4, '=');
				return JObject.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(payload)));
			}
			catch (Exception)
			{
				return new JObject();
			}
		}
	}
}
