/*
 * Writes byte data and status text to the console: hex dumps with a character column, 16-per-line
 * byte listings, red exception messages and a banner framed by asterisks.
 */
using System;
using System.Collections.Generic;

namespace libPCSC
{
    public static class ConsoleHelper
    {

        /// <summary>
        /// Used only to centre banner text, independent of Console.WindowWidth, which sizes the
        /// frame.
        /// </summary>
        private static readonly int Width = 100;

        public static void WriteHex(List<byte> data)
        {
            WriteHexBlock(data.ToArray());
        }

        public static void WriteHex(byte[] data)
        {
            WriteHexBlock(data);
        }

        private static void WriteHexBlock(byte[] data)
        {

            if (data == null) return;
            // Rows hold 16 bytes, so 17 bytes give (17+15)/16 = 2 rows. An empty array still
            // prints one row of placeholders.
            var rowCount = data.Length < 16 ? 1 : (data.Length + 15) / 16;
            Console.WriteLine();
            Console.Write($"DATA[{data.Length}]:");
            for (var row = 0; row < rowCount; row++)
            {
                Console.WriteLine();
                Console.Write($" {16 * row,4} : ");
                for (var i = 0; i < 16; i++)
                {
                    // Inserts an extra space every four bytes to group the hex columns.
                    if (i > 0 && i % 4 == 0)
                        Console.Write(" ");
                    if ((i + row * 16) < data.Length)
                        Console.Write($"{data[i + (row * 16)]:X2} ");
                    else
                        Console.Write(".. ");
                }

                Console.Write("  |  ");
                for (int i = 0; i < 16; i++)
                {
                    byte dout = 0;
                    var itemIndex = 16 * row + i;
                    if (itemIndex < data.Length)
                    {
                        dout = data[itemIndex];
                    }

                    // Bytes below 0x20, and padding past the end (left at 0), print as '.'. All
                    // other values are cast straight to char.
                    if (dout >= ' ')
                    {
                        Console.Write((char)dout);
                    }
                    else
                    {
                        Console.Write('.');
                    }

                }
            }

            Console.WriteLine("\n");
        }

        /// <summary>
        /// Continuation lines are indented 17 spaces, matching the 14-wide name plus " : ", so
        /// bytes line up under the first row.
        /// </summary>
        public static void PrintDataBytes(string Name, byte[] Data)
        {
            var result = "";
            for (var i = 0; i < Data.Length; i++)
            {
                if (i % 16 == 0 && i != 0)
                {
                    result += "\n";
                    result += "".PadLeft(17);
                }

                result += Data[i].ToString("X2") + (((i + 1) % 16 == 0) ? "" : " ");
            }
            // Adds trailing padding unless exactly 16 bytes were printed.
            Console.WriteLine($"{Name,14} : {result}{(Data.Length == 16 ? "" : "                       ")}    (Len: {Data.Length,2})");
        }


        public static void WriteException(Exception ex)
        {
            // Restores the previous colour afterward so later output is not left red.
            var oldColor = Console.ForegroundColor;
            Console.ForegroundColor = ConsoleColor.Red;
            Console.WriteLine($" !Exception: {ex.Message}");
            Console.ForegroundColor = oldColor;
        }
        public static void WriteCommandInfo(string cmd, string subline = "")
        {
            var oldColor = Console.ForegroundColor;
            var oldBackgroundColor = Console.BackgroundColor;
            var line = "";
            var margin = 4;
            // Builds a window-wide line with four asterisks at each end and spaces between.
            for (var i = 0; i < Console.WindowWidth; i++)
            {
                if(i < margin || i > Console.WindowWidth - 1 - margin)
                {
                    line += "*";
                }
                else
                {
                    line += " ";
                }
            }
            Console.ForegroundColor = ConsoleColor.Cyan;
            Console.Write(line);
            // Moves the cursor back up onto the row just drawn so cmd is printed centred inside
            // the frame.
            Console.SetCursorPosition((Width - cmd.Length) / 2, Console.CursorTop - 1);
            Console.WriteLine(cmd);
            Console.WriteLine(line);
            // Moves up again so subline is written centred between the framing lines.
            Console.SetCursorPosition((Width - subline.Length) / 2, Console.CursorTop - 2);
            Console.WriteLine(subline);
            Console.ForegroundColor = oldColor;
        }
    }
}
