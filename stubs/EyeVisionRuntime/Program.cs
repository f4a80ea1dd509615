// Stand-in for the EyeVision runtime (camera inspection software on a device), which can't be had here.
// Not part of the library: it serves the library's tests and example on 127.0.0.1.
// EyeVisionRuntime <port> <panel file>; the panel file names the lit LEDs, one "X Y ColourName" a line.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Xml;
using System.Xml.Linq;

// Serves one loopback client at a time: reads until the text parses as XML, then answers each LED
// with an LEDResult that passes when its panel colour (Black if unlisted) matches the expected
// RGB, plus TotalResult 0 if all pass, else -1.
Dictionary<(int, int), string> panel = new Dictionary<(int, int), string>();
foreach (string line in File.ReadAllLines(args[1]).Where(l => l.Trim() != ""))
{
    string[] teile = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    panel[(int.Parse(teile[0]), int.Parse(teile[1]))] = teile[2];
}

TcpListener listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
listener.Start();
while (true)
{
    using TcpClient client = listener.AcceptTcpClient();
    NetworkStream stream = client.GetStream();
    XDocument request = null;
    string text = "";
    byte[] buffer = new byte[16 * 1024];
    int n;
    while (request == null && (n = stream.Read(buffer, 0, buffer.Length)) > 0)
    {
        text += Encoding.ASCII.GetString(buffer, 0, n);
        try
        {
            request = XDocument.Parse(text);
        }
        catch (XmlException)
        {
        }
    }
    if (request == null) continue;

    List<XElement> results = new List<XElement>();
    foreach (XElement led in request.Descendants("LED"))
    {
        int x = (int)led.Attribute("X");
        int y = (int)led.Attribute("Y");
        Color seen = Color.FromName(panel.GetValueOrDefault((x, y), "Black"));
        Color expected = Color.FromName((string)led.Attribute("Color"));
        bool ok = seen.R == expected.R && seen.G == expected.G && seen.B == expected.B;
        results.Add(new XElement("LEDResult",
            new XAttribute("X", x), new XAttribute("Y", y), new XAttribute("Color", seen.Name),
            new XAttribute("R", seen.R), new XAttribute("G", seen.G), new XAttribute("B", seen.B),
            new XAttribute("Hue", seen.GetHue()), new XAttribute("Saturation", seen.GetSaturation()),
            new XAttribute("Brightness", seen.GetBrightness()),
            new XAttribute("ExpectedR", expected.R), new XAttribute("ExpectedG", expected.G),
            new XAttribute("ExpectedB", expected.B), new XAttribute("Result", ok ? "0" : "-1")));
    }
    string total = results.All(r => (string)r.Attribute("Result") == "0") ? "0" : "-1";
    XElement answer = new XElement("EyeVisionResult", new XElement("TotalResult", new XAttribute("Value", total)), results);
    byte[] bytes = Encoding.ASCII.GetBytes(answer.ToString(SaveOptions.DisableFormatting));
    stream.Write(bytes, 0, bytes.Length);
    Console.WriteLine($"{results.Count} LEDs, TotalResult {total}");
}
