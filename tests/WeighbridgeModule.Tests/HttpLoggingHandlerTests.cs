/*
 * Checks that HttpLoggingHandler writes each request and response to the log, bodies included, and
 * that it masks a password field and an Authorization header. A local reply handler answers every
 * call, so nothing goes over the network. The log text is read back from console output captured
 * during the calls.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using GenLib.Utils;
using WeighbridgeModule.Utils;
using Xunit;

namespace WeighbridgeModule.Tests
{
    /// <summary>
    /// J17: requests and responses, with their bodies, go to the log.
    /// </summary>
    public class HttpLoggingHandlerTests
    {
        /// <summary>
        /// Answers every request with 202 and a fixed JSON body without touching the network, so
        /// the addresses used below are never contacted.
        /// </summary>
        class ReplyHandler : HttpMessageHandler
        {
            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            {
                return Task.FromResult(new HttpResponseMessage(HttpStatusCode.Accepted) { Content = new StringContent("{\"linkID\":\"77\"}") });
            }
        }

        [Fact]
        public async Task SendAsync_LogsRequestAndResponseWithBodies()
        {
            var console = System.Console.Out;
            var log = new StringWriter();
            // Console.Out is swapped for a StringWriter and debug logging is turned on so the
            // handler's entries land in the captured text.
            System.Console.SetOut(log);
            Logger.DebugEnabled = true;
            try
            {
                using (var client = new HttpClient(new HttpLoggingHandler(new ReplyHandler())))
                {
                    var response = await client.PostAsync("http://127.0.0.1:1/actions/upload_file", new StringContent("{\"fileName\":\"a.jpg\"}"));
                    Assert.Equal(HttpStatusCode.Accepted, response.StatusCode);

                    var login = new HttpRequestMessage(HttpMethod.Post, "http://127.0.0.1:1/login") { Content = new StringContent("user=operator&password=weigh123") };
                    login.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Basic", "b3BlcmF0b3I6d2VpZ2gxMjM=");
                    await client.SendAsync(login);
                }
            }
            finally
            {
                // This runs in finally so that a failed send does not leave debug logging on or
                // the console redirected for later tests.
                Logger.DebugEnabled = false;
                System.Console.SetOut(console);
            }

            string text = log.ToString();
            Assert.Contains("Method: POST, RequestUri: 'http://127.0.0.1:1/actions/upload_file'", text);
            Assert.Contains("{\"fileName\":\"a.jpg\"}", text);
            Assert.Contains("StatusCode: 202", text);
            Assert.Contains("{\"linkID\":\"77\"}", text);
            // The password and the Basic credentials may appear only as ******, and neither
            // original value may appear anywhere in the log.
            Assert.Contains("user=operator&password=******", text);
            Assert.Contains("Authorization: Basic ******", text);
            Assert.DoesNotContain("weigh123", text);
            Assert.DoesNotContain("b3BlcmF0b3I6d2VpZ2gxMjM=", text);
        }
    }
}
