/*
 * Base class for the card encoders: it keeps the reader name, the key list and the Card that each
 * subclass constructor creates. It also exposes the card UID, converts hex text to bytes and
 * disposes the card.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using libPCSC;
// ReSharper disable UseIndexFromEndExpression

namespace CaldaVia.encoder
{
	public abstract class SmartCardEncoder : IDisposable
	{
		protected readonly List<SCardKey> Keys;
		private string _reader;
		protected SmartCard Card;

		public abstract ErrorCode SaltoEncode(XmlDocument doc);

		protected SmartCardEncoder(string reader, List<SCardKey> keys)
		{
			Keys = keys;
			_reader = reader;
		}

		public byte[] GetUID() => Card.GetUID();

		/// <summary>
		/// Two hex digits make one byte, high digit first: "1F" gives 0x1F (31). Empty input gives
		/// an empty array, and characters other than hex digits are not rejected.
		/// </summary>
		public static byte[] StringToByteArray(string hex)
		{
			if (hex.Length % 2 == 1) throw new Exception("The binary key cannot have an odd number of digits");
			var arr = new byte[hex.Length >> 1];
			for (var i = 0; i < (hex.Length >> 1); ++i) arr[i] = (byte)((GetHexVal(hex[i << 1]) << 4) + (GetHexVal(hex[(i << 1) + 1])));
			return arr;
		}

		private static int GetHexVal(char hex)
		{
			var val = (int)hex;
			// Below 58 is a digit (minus 48), below 97 an uppercase letter (minus 55, so 'A' gives
			// 10), and anything else is treated as lowercase (minus 87, so 'a' gives 10).
			return val - (val < 58 ? 48 : val < 97 ? 55 : 87);
		}

		/// <summary>
		/// The null-conditional call skips disposal when no Card was set.
		/// </summary>
		public void Dispose() => Card?.Dispose();
	}
}
