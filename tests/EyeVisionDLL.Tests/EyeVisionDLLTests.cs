using System.Net;
using System.Net.Sockets;
using Xunit;

namespace EyeVisionDLL.Tests
{
    public class EyeVisionDLLTests
    {
        readonly int port = free_port();

        static int free_port()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        [Fact]
        public void connect_and_disconnect()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            eyeVisionDLL eye = new eyeVisionDLL("127.0.0.1", port);
            Assert.True(eye.eyeVision_connect());
            using Socket server = listener.AcceptSocket();
            eye.eyeVision_disconnect();
            Assert.Equal(0, server.Receive(new byte[1]));
            listener.Stop();

            Assert.False(new eyeVisionDLL("127.0.0.1", free_port()).eyeVision_connect());
        }
    }
}
