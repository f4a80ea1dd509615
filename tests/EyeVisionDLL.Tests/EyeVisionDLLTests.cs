/*
 * xUnit tests run eyeVisionDLL either against the stub runtime, started as a separate dotnet
 * process, or against a TcpListener in the test that plays the server. xUnit makes a new instance
 * for each test, so each test gets its own temporary directory and port. Dispose kills whatever
 * process ends up in runtime and deletes the directory. write_files has to run before
 * start_runtime, because the runtime reads the panel file once at start. The tests cover
 * connecting, passing and failing inspections, split and empty answers, and starting the runtime
 * named in HOME/Documents/eye_runtime.txt.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

// the runtime start test changes HOME, which the library reads
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EyeVisionDLL.Tests
{
    public class EyeVisionDLLTests : IDisposable
    {
        /// <summary>
        /// The stub is expected to be built into the test output directory, next to the test
        /// assembly.
        /// </summary>
        static readonly string runtime_dll = Path.Combine(AppContext.BaseDirectory, "EyeVisionRuntime.dll");
        readonly string dir = Directory.CreateTempSubdirectory("eyevision").FullName;
        readonly int port = free_port();
        Process runtime;

        public void Dispose()
        {
            // runtime stays null when a test started no process, and ?. then skips Kill.
            runtime?.Kill();
            Directory.Delete(dir, true);
        }

        static int free_port()
        {
            // Port 0 makes the operating system pick a free port, which is read back and released.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        // writes the panel (by default one where every LED passes) and a request for four LEDs over two rows,
        // returns the request's path
        string write_files(string panel = "1 1 Green\n2 1 Red\n1 2 Blue\n2 2 Red\n")
        {
            File.WriteAllText(Path.Combine(dir, "panel.txt"), panel);
            File.WriteAllText(Path.Combine(dir, "led_check.xml"), "<LEDCheck><LED X='1' Y='1' Color='Green'/>"
                + "<LED X='2' Y='1' Color='Red'/><LED X='1' Y='2' Color='Blue'/><LED X='2' Y='2' Color='Red'/></LEDCheck>");
            return Path.Combine(dir, "led_check.xml");
        }

        /// <summary>
        /// The probe connection is closed because the stub reads one client until it has complete
        /// XML or the stream ends; an open probe would block the inspection's own connection.
        /// </summary>
        eyeVisionDLL start_runtime()
        {
            runtime = Process.Start("dotnet", new[] { runtime_dll, port.ToString(), Path.Combine(dir, "panel.txt") });
            eyeVisionDLL eye = new eyeVisionDLL("127.0.0.1", port);
            // Polls up to 100 times at 100 ms, so it waits about 10 s for the process to listen;
            // if it never does, a later assertion fails.
            for (int i = 0; i < 100 && !eye.eyeVision_connect(); i++) Thread.Sleep(100);
            eye.eyeVision_disconnect();
            return eye;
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
            // Receive returns 0 only once the peer has closed, so this proves that disconnect
            // closed the socket.
            Assert.Equal(0, server.Receive(new byte[1]));
            listener.Stop();

            // Nothing listens on a freshly freed port, so connect must return false rather than
            // throw.
            Assert.False(new eyeVisionDLL("127.0.0.1", free_port()).eyeVision_connect());
        }

        [Fact]
        public void inspection_where_every_led_passes()
        {
            string request = write_files();
            eyeVisionDLL eye = start_runtime();
            Assert.True(eye.eyeVision_pruefung_xml(request));
            Assert.True(eye.get_erg_all());
            string answer = eye.get_raw_antwort();
            Assert.Contains("<TotalResult Value=\"0\"", answer);

            // the same answer in two parts, then no answer at all
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            eye = new eyeVisionDLL("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port);
            // The inspection runs on a task because the test thread itself has to accept and
            // answer on the listener.
            Task<bool> inspection = Task.Run(() => eye.eyeVision_pruefung_xml(request));
            using (Socket server = listener.AcceptSocket())
            {
                // Reads the request before answering, as the runtime does.
                server.Receive(new byte[1024]);
                server.Send(Encoding.ASCII.GetBytes(answer.Substring(0, answer.Length / 2)));
                // The pause makes it likely that the halves arrive as separate reads, so success
                // shows that the library joins a split answer.
                Thread.Sleep(200);
                server.Send(Encoding.ASCII.GetBytes(answer.Substring(answer.Length / 2)));
            }
            Assert.True(inspection.Result);
            Assert.Equal(4, eye.get_led_count());
            inspection = Task.Run(() => eye.eyeVision_pruefung_xml(request));
            // Accepting and closing at once gives the library an empty answer, for which the
            // inspection must return false.
            listener.AcceptSocket().Close();
            Assert.False(inspection.Result);
            listener.Stop();
        }

        [Fact]
        public void inspection_with_wrong_colour_and_dark_led()
        {
            int x = 0, y = 0;
            Color color = Color.Empty;
            bool result = true;
            // (2,1) glows Yellow where Red is expected, and (2,2) is missing, so the stub reports
            // it as Black.
            string request = write_files("1 1 Green\n2 1 Yellow\n1 2 Blue\n");
            eyeVisionDLL eye = start_runtime();
            // Before any inspection there is no result, so there is no matrix size either.
            Assert.False(eye.get_led_matrix_size(ref x, ref y));

            Assert.True(eye.eyeVision_pruefung_xml(request));
            Assert.False(eye.get_erg_all());
            Assert.Equal(4, eye.get_led_count());
            // Results come back in the order of the LED elements in led_check.xml, with the seen
            // colour as a named Color.
            var expected = new[] { (1, 1, "Green", true), (2, 1, "Yellow", false), (1, 2, "Blue", true), (2, 2, "Black", false) };
            for (int i = 0; i < 4; i++)
            {
                Assert.True(eye.get_erg(i, ref x, ref y, ref color, ref result));
                Assert.Equal(expected[i], (x, y, color.Name, result));
            }
            // Index 4 is one past the four results.
            Assert.False(eye.get_erg(4, ref x, ref y, ref color, ref result));
            Assert.True(eye.get_led_result(2, 1, ref color, ref result));
            Assert.Equal(("Yellow", false), (color.Name, result));
            // (3,1) lies outside the 2 by 2 panel.
            Assert.False(eye.get_led_result(3, 1, ref color, ref result));
            Assert.True(eye.get_led_matrix_size(ref x, ref y));
            // The four LEDs use X and Y from 1 to 2, which gives a 2 by 2 matrix.
            Assert.Equal((2, 2), (x, y));
        }

        [Fact]
        [System.Runtime.Versioning.UnsupportedOSPlatform("windows")]
        public void inspection_starts_runtime_from_eye_runtime_txt()
        {
            string request = write_files();
            string launcher = Path.Combine(dir, "start_runtime.sh"), pid_file = Path.Combine(dir, "runtime.pid");
            // The launcher starts the stub in the background and writes its process id ($!), so
            // that the finally block can hand it to Dispose to kill.
            File.WriteAllText(launcher, $"#!/bin/sh\ndotnet '{runtime_dll}' {port} '{dir}/panel.txt' >/dev/null 2>&1 &\necho $! > '{pid_file}'\n");
            // The library has to be able to execute the launcher.
            File.SetUnixFileMode(launcher, UnixFileMode.UserRead | UnixFileMode.UserExecute);
            string eye_runtime = Directory.CreateDirectory(Path.Combine(dir, "Documents")).FullName + "/eye_runtime.txt";
            string home = Environment.GetEnvironmentVariable("HOME");
            // The library looks for Documents/eye_runtime.txt under HOME, so HOME points at the
            // test directory until the finally block restores it.
            Environment.SetEnvironmentVariable("HOME", dir);
            try
            {
                eyeVisionDLL eye = new eyeVisionDLL("127.0.0.1", port);
                // /bin/true exits without opening the port, so the inspection is expected to fail.
                File.WriteAllText(eye_runtime, "/bin/true\n");
                Assert.False(eye.eyeVision_pruefung_xml(request));

                // The same object then succeeds once the file names the launcher, so the file is
                // read again for the second inspection.
                File.WriteAllText(eye_runtime, launcher + "\n");
                Assert.True(eye.eyeVision_pruefung_xml(request));
                Assert.Equal(4, eye.get_led_count());
            }
            finally
            {
                Environment.SetEnvironmentVariable("HOME", home);
                // The background process was not started through Process, so it is looked up by
                // its id for Dispose to kill.
                if (File.Exists(pid_file)) runtime = Process.GetProcessById(int.Parse(File.ReadAllText(pid_file)));
            }
        }
    }
}
