using System;
using System.Security.Cryptography;

namespace Zaldenor.Common.Utils
{
	/// <summary>
	/// The standard CRC-32 (polynomial 0xEDB88320, reflected) as a HashAlgorithm. CrcValue holds
	/// the checksum of the last ComputeHash.
	/// </summary>
	public class Crc32 : HashAlgorithm
	{
		private static readonly uint[] table = CreateTable();
		private uint crc;
		private uint crcValue;

		public Crc32()
		{
			HashSizeValue = 32;
			Initialize();
		}

		public uint CrcValue
		{
			get { return crcValue; }
		}

		public override void Initialize()
		{
			crc = 0xFFFFFFFF;
		}

		protected override void HashCore(byte[] array, int ibStart, int cbSize)
		{
			for(int i = ibStart; i < ibStart + cbSize; i++)
				crc = table[(crc ^ array[i]) & 0xFF] ^ (crc >> 8);
		}

		protected override byte[] HashFinal()
		{
			// ComputeHash calls Initialize after this, so the result is kept apart from crc.
			crcValue = ~crc;
			return new byte[] { (byte)(crcValue >> 24), (byte)(crcValue >> 16), (byte)(crcValue >> 8), (byte)crcValue };
		}

		private static uint[] CreateTable()
		{
			uint[] t = new uint[256];
			for(uint n = 0; n < 256; n++)
			{
				uint c = n;
				for(int k = 0; k < 8; k++)
					c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
				t[n] = c;
			}
			return t;
		}
	}
}
