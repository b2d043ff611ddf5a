/*
 * Wraps an inner HTTP handler so that each request and its response are written to the debug log.
 * Credentials are masked before logging. The request is logged first, then passed to the inner
 * handler. The response line and body are logged after that, and the same response is returned.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using System.Threading;
using System.Text.RegularExpressions;
using GenLib.Utils;
using WeighbridgeModule.Config;

namespace WeighbridgeModule.Utils
{
	public class HttpLoggingHandler : DelegatingHandler
	{
		static readonly string LogSource = nameof(HttpLoggingHandler);

		public HttpLoggingHandler(HttpMessageHandler innerHandler)
			: base(innerHandler)
		{

		}

		protected async override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
		{
			Logger.Debug(LogSource, "Request:");
			// Keeps the scheme word and masks only the value. For example, "Authorization: Bearer
			// abc" is logged as "Authorization: Bearer ******".
			Logger.Debug(LogSource, Regex.Replace(request.ToString(), @"(Authorization: \S+ )\S+", "$1******"));

			if (request.Content != null)
			{
				string content = await request.Content.ReadAsStringAsync();
				// The match ignores case. For example, "password=x&y=1" becomes
				// "password=******&y=1".
				Logger.Debug(LogSource, Regex.Replace(content, @"(""?password""?\s*[:=]\s*""?)[^""&,}\s]*", "$1******", RegexOptions.IgnoreCase));
			}
			Logger.Debug(LogSource, string.Empty);

			var response = await base.SendAsync(request, cancellationToken);

			Logger.Debug(LogSource, "Response:");
			Logger.Debug(LogSource, response.ToString());

			if (response.Content != null)
			{
				string content = await response.Content.ReadAsStringAsync();
				Logger.Debug(LogSource, content);
			}
			Logger.Debug(LogSource, string.Empty);

			return response;
		}
	}
}
