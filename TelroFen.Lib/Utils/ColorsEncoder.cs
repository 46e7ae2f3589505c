/*
 * Turns a Color into pixel bytes with blue placed first.
 */
using System;
using System.Drawing;

namespace TelroFen.Lib.Utils
{
    public class ColorsEncoder
    {

        public static byte[] Bgr565Pixel(Color color)
        {
            // Keeps the top 5 bits of B in bits 0-4, 6 of G in 5-10 and 5 of R in 11-15; white
            // gives 0xFFFF.
            return BitConverter.GetBytes((ushort)((color.B >> 3) | ((color.G >> 2) << 5) | ((color.R >> 3) << 11)));
        }

        public static byte[] Bgr888Pixel(Color color)
        {
            return [color.B, color.G, color.R];
        }
    }
}
