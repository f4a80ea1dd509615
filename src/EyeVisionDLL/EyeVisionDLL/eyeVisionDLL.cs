/*
 * A TCP client that sends the text of an XML file to a vision server, reads the reply until it
 * parses as a complete XML document, and turns it into an overall pass flag and a list of per-LED
 * entries. eyeVision_pruefung_xml runs the whole cycle: connect, send and receive, parse,
 * disconnect. If connecting fails, it starts a program named in a text file and tries once more.
 * The verbindung flag gates SocketSendReceive, while lst_ergebnis, erg_all and antwort hold the
 * last check's outcome for the get_ methods that follow.
 */
using System;
using System.Net.Sockets;
using System.Xml;
using System.Text;
using System.IO;
using System.Threading;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;

namespace EyeVisionDLL
{
    public class eyeVisionDLL
    {
        Socket sock;
        string server_ip = "192.168.0.197";
        int port = 8888;
        bool verbindung = false;

        List<leds> lst_ergebnis = new List<leds>();
        bool erg_all = false;
        string antwort = "";

        /// <summary>
        /// One parsed LEDResult element: its pass flag, grid position and display color.
        /// </summary>
        struct leds
        {
            public bool result;
            public int pos_x;
            public int pos_y;
            public System.Drawing.Color Color;
        }

        public eyeVisionDLL()
        {
        }
        public eyeVisionDLL(string server_ip, int port)
        {
            this.server_ip = server_ip;
            this.port = port;
        }
        /// <summary>
        /// Returns true only if the socket reports Connected within the wait; every failure closes
        /// the socket where needed, ends in the catch and returns false.
        /// </summary>
        public bool eyeVision_connect()
        {
            try
            {
                sock = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                IAsyncResult result = sock.BeginConnect(server_ip, port, null, null);

                // Blocks at most 2000 ms; a connect that finishes later still counts as failed
                // because Connected is checked right after.
                bool success = result.AsyncWaitHandle.WaitOne(2000, true);
                bool connected = sock.Connected;
                if (connected == false && success == false)
                {
                    sock.Close();
                    throw new ApplicationException("Failed to connect server.");
                }
                if (connected == false)
                {

                    // NOTE, MUST CLOSE THE SOCKET

                    sock.Close();
                    throw new ApplicationException("Failed to connect server.");
                }
                if (sock == null)
                {
                    verbindung = false;
                    return false;
                }

                // Disables Nagle buffering so each small request is sent at once.
                sock.NoDelay = true;
                verbindung = true;
                return true;
            }
            catch
            {
                verbindung = false;
                return false;
            }
        }

        /// <summary>
        /// Returns false on both paths; the catch swallows errors from a socket that is already
        /// shut down or was never created.
        /// </summary>
        public bool eyeVision_disconnect()
        {
            try
            {
                sock.Shutdown(SocketShutdown.Both);
                sock.Close();
                verbindung = false;
                return false;
            }
            catch
            {
            }
            return false;
        }

        /// <summary>
        /// Returns the reply text, or one of three fixed strings that are not XML, so parsing them
        /// later raises XmlException.
        /// </summary>
        string SocketSendReceive(string send)
        {
            if (verbindung)
            {
                byte[] Sendbytes = Encoding.ASCII.GetBytes(send);
                byte[] rcvBytes = new byte[1024 * 16];
                try
                {
                    sock.Send(Sendbytes, Sendbytes.Length, SocketFlags.None);
                }
                catch
                {
                    verbindung = false;
                    return "communication error";
                }

                int nBytes = 0;
                string str = "";
                // Applies to each Receive call; a timeout throws and yields "timeout".
                sock.ReceiveTimeout = 10000;
                try
                {
                    do
                    {
                        // The loop ends when the peer closes (0 bytes) or the text so far parses.
                        // A reply split into two chunks fails the check after the first chunk and
                        // passes after the second.
                        nBytes = sock.Receive(rcvBytes, rcvBytes.Length, SocketFlags.None);
                        str += Encoding.ASCII.GetString(rcvBytes, 0, nBytes);
                    }
                    while (nBytes > 0 && !antwort_vollstaendig(str));
                }
                catch
                {
                    return "timeout";
                }
                return str;
            }
            else
            {
                verbindung = false;
                return "error - Keine Verbindung";
            }
        }

        // the answer may come in several parts: it is whole once it reads as a complete XML document
        bool antwort_vollstaendig(string antwort)
        {
            try
            {
                // Reading to the end throws XmlException on truncated or non-XML text, which is
                // what marks the answer as incomplete.
                XmlReader reader = XmlReader.Create(new StringReader(antwort));
                while (reader.Read()) ;
                return true;
            }
            catch (XmlException)
            {
                return false;
            }
        }

        private bool get_global_ergebnis(string antwort)
        {
            // Reset first, so the flag is false unless this answer says otherwise.
            erg_all = false;
            XmlReader reader = XmlReader.Create(new StringReader(antwort));
            // Uses the first TotalResult element and its first attribute; the value "0" means the
            // whole check passed.
            reader.ReadToFollowing("TotalResult");
            reader.MoveToFirstAttribute();
            if (reader.Value == "0")
            {
                erg_all = true;
                return true;
            }
            return false;
        }

        private void einzel_ergebnisse(string antwort)
        {
            // Cleared before parsing, so the list holds only the current answer's entries.
            lst_ergebnis.Clear();
            XmlReader reader = XmlReader.Create(new StringReader(antwort));
            while (reader.ReadToFollowing("LEDResult"))
            {
                leds led = new leds();

                reader.MoveToFirstAttribute();
                // Attributes are read by position: 12 is the result ("-1" means fail), 0 and 1 the
                // x and y position, 2 a color name. Positions must fit Convert.ToInt16.
                if (reader.GetAttribute(12) == "-1") led.result = false; else led.result = true;
                led.pos_x = Convert.ToInt16(reader.GetAttribute(0));
                led.pos_y = Convert.ToInt16(reader.GetAttribute(1));
                try
                {
                    led.Color = System.Drawing.Color.FromName(reader.GetAttribute(2));
                }
                catch
                {
                    led.Color = System.Drawing.Color.Black;
                }
                lst_ergebnis.Add(led);
            }
        }

        void restart_runtime()
        {
            // Reads the first line of eye_runtime.txt in the user's personal folder, starts it as
            // a process, then waits one second before the caller reconnects.
            string path = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            if (path != "") path = Path.Combine(path, "eye_runtime.txt");
            string[] line = System.IO.File.ReadAllLines(path);
            string temp = line[0];
            Process.Start(temp);
            Thread.Sleep(1000);
        }


        /// <summary>
        /// Returns true when the reply parsed as XML, false when no connection could be made or the
        /// reply was not XML.
        /// </summary>
        public bool eyeVision_pruefung_xml(string filename)
        {
            if (verbindung == false)
            {
                if (eyeVision_connect() == false)
                {
                    restart_runtime();
                    if (eyeVision_connect() == false) return false;
                }
            }

            antwort = "";

            // The file's whole text is sent as ASCII in a single request.
            string s = System.IO.File.ReadAllText(@filename);
            antwort = SocketSendReceive(s);

            bool gelesen = true;
            try
            {
                get_global_ergebnis(antwort);
                einzel_ergebnisse(antwort);
            }
            catch (XmlException)
            {
                // no answer or an error text instead of XML
                gelesen = false;
            }

            // Disconnects after every check, so each call opens a fresh connection.
            eyeVision_disconnect();
            return gelesen;
        }

        public bool get_erg_all()
        {
            return erg_all;
        }

        public int get_led_count()
        {
            return lst_ergebnis.Count();
        }
        public string get_raw_antwort()
        {
            return antwort;
        }


        /// <summary>
        /// led_nr indexes the parse order; past the end it returns false with x and y zero and
        /// color unchanged.
        /// </summary>
        public bool get_erg(int led_nr, ref int x, ref int y, ref System.Drawing.Color color, ref bool result)
        {
            result = false;
            x = 0;
            y = 0;
            if (led_nr < lst_ergebnis.Count)
            {
                result = lst_ergebnis[led_nr].result;
                x = lst_ergebnis[led_nr].pos_x;
                y = lst_ergebnis[led_nr].pos_y;
                color = lst_ergebnis[led_nr].Color;
                return true;
            }
            else return false;
        }

        /// <summary>
        /// Returns the first entry at exactly (x, y); with no match, result is false and color
        /// unchanged.
        /// </summary>
        public bool get_led_result(int x, int y, ref System.Drawing.Color color, ref bool result)
        {
            result = false;

            for (int i = 0; i < lst_ergebnis.Count; i++)
            {
                if (lst_ergebnis[i].pos_x == x && lst_ergebnis[i].pos_y == y)
                {
                    result = lst_ergebnis[i].result;
                    color = lst_ergebnis[i].Color;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Reports the largest x and y positions, not counts. For entries at (0,0), (3,1) and (2,4)
        /// it gives x=3, y=4 and true; entries only at (0,0), or none, give false.
        /// </summary>
        public bool get_led_matrix_size(ref int x, ref int y)
        {
            x = 0;
            y = 0;
            for (int i = 0; i < lst_ergebnis.Count; i++)
            {
                if (lst_ergebnis[i].pos_x > x) x = lst_ergebnis[i].pos_x;
                if (lst_ergebnis[i].pos_y > y) y = lst_ergebnis[i].pos_y;
            }
            if (y > 0 || x > 0) return true; else return false;
        }

    }
}
