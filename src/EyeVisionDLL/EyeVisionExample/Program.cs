// EyeVisionExample <ip> <port> <inspection file>: runs one inspection and prints its results.
using System;
using System.Drawing;
using EyeVisionDLL;

// Runs one inspection through eyeVisionDLL and prints the total result, the LED count, each result
// by index until get_erg returns false, and a grid of results when a matrix size is known.
eyeVisionDLL eye = new eyeVisionDLL(args[0], int.Parse(args[1]));
Console.WriteLine("Pruefung gelaufen: " + eye.eyeVision_pruefung_xml(args[2]));
Console.WriteLine("Gesamtergebnis: " + (eye.get_erg_all() ? "OK" : "NOK"));
Console.WriteLine("LEDs: " + eye.get_led_count());

int x = 0, y = 0;
Color color = Color.Empty;
bool result = false;
for (int i = 0; eye.get_erg(i, ref x, ref y, ref color, ref result); i++)
{
    Console.WriteLine($"LED {i}: x={x} y={y} {color.Name} {(result ? "OK" : "NOK")}");
}

int size_x = 0, size_y = 0;
if (eye.get_led_matrix_size(ref size_x, ref size_y))
{
    Console.WriteLine($"Matrix {size_x} x {size_y} (o OK, x NOK, . keine LED):");
    for (int j = 1; j <= size_y; j++)
    {
        string zeile = "";
        for (int i = 1; i <= size_x; i++)
        {
            // Cells count from 1; where get_led_result returns false, as for a cell with no LED,
            // the grid shows a dot.
            zeile += eye.get_led_result(i, j, ref color, ref result) ? (result ? "o" : "x") : ".";
        }
        Console.WriteLine(zeile);
    }
}
