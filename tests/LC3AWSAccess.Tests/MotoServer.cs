/*
 * Reserves a free loopback port, starts moto_server on it, sets the AWS endpoint and key variables
 * for this process, and blocks until the port accepts connections; Dispose stops the server.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace LC3AWSAccess.Tests
{
    // Runs moto_server, the AWS stand-in, on a free loopback port for the tests of one class, and
    // points the AWS SDK of this process at it before any AWS client is made.
    public class MotoServer : IDisposable
    {
        readonly Process mProcess;

        public MotoServer()
        {
            // Port 0 lets the OS pick a free port; the listener is stopped so moto_server can bind
            // that port.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            ProcessStartInfo startInfo = new ProcessStartInfo("moto_server", "-H 127.0.0.1 -p " + port)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            mProcess = Process.Start(startInfo);
            // Draining both redirected streams keeps full pipes from stalling the server.
            mProcess.BeginOutputReadLine();
            mProcess.BeginErrorReadLine();

            Environment.SetEnvironmentVariable("AWS_ENDPOINT_URL", "http://127.0.0.1:" + port);
            // CognitoAWSCredentials reads its credentials from these two variables.
            Environment.SetEnvironmentVariable("AWS_ACCESS_KEY_ID", "moto");
            Environment.SetEnvironmentVariable("AWS_SECRET_ACCESS_KEY", "moto");

            for (DateTime deadline = DateTime.UtcNow.AddSeconds(30); ; Thread.Sleep(200))
            {
                try
                {
                    // The catch filter retries every 200 ms, but lets the SocketException escape
                    // after 30 seconds or once moto_server has exited.
                    using (new TcpClient("127.0.0.1", port)) { return; }
                }
                catch (SocketException) when (DateTime.UtcNow < deadline && !mProcess.HasExited)
                {
                }
            }
        }

        public void Dispose()
        {
            mProcess.Kill();
            mProcess.WaitForExit();
        }
    }
}
