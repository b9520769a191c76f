/*
 * Calls the private WaitForRedirect through reflection on a loopback listener. One client connects
 * and sends nothing, and a second sends the redirect request. The test passes only if the code and
 * state from that request's query come back despite the idle connection.
 */
using System.Collections.Specialized;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Rensavia.Tests
{
    /// <summary>The loopback listener that takes Microsoft's redirect after the browser's sign-in.</summary>
    public class MicrosoftSignInTests
    {
        [Fact]
        public async Task AnIdleConnectionIsDroppedAndTheRedirectStillArrives()
        {
            // Port 0 lets the OS pick a free port, which is then read back from LocalEndpoint.
            var v4 = new TcpListener(IPAddress.Loopback, 0);
            v4.Start();
            int port = ((IPEndPoint)v4.LocalEndpoint).Port;
            try
            {
                // The second argument is passed as null. The listener is stopped in finally, so it
                // is closed even if the awaited call throws.
                var wait = (Task<NameValueCollection>)typeof(MicrosoftSignIn)
                    .GetMethod("WaitForRedirect", BindingFlags.NonPublic | BindingFlags.Static)
                    .Invoke(null, new object[] { v4, null, CancellationToken.None });
                // A browser's speculative connection that sends nothing, then the real redirect.
                using (var idle = new TcpClient("127.0.0.1", port))
                using (var browser = new TcpClient("127.0.0.1", port))
                {
                    // The redirect carries its values in the query string of a bare HTTP GET.
                    var request = Encoding.ASCII.GetBytes("GET /?code=c0de&state=st4te HTTP/1.1\r\nHost: localhost\r\n\r\n");
                    browser.GetStream().Write(request, 0, request.Length);
                    var answer = await wait;
                    Assert.Equal("c0de", answer["code"]);
                    Assert.Equal("st4te", answer["state"]);
                }
            }
            finally { v4.Stop(); }
        }
    }
}
