namespace SoftActivate.Licensing
{
	using System;
	using System.Text;

	/// <summary>
	///	Base32的编码与解码
	/// </summary>
	#if ACTIVATE_LICENSING_PUBLIC
	public
	#endif
	class Base32
	{
		private Base32()
		{
		}

		/// <summary>
		///	编码
		/// </summary>
		public static string Encode(byte[] bytes, int loc, int len)
		{
			int end = loc + len;
			int sbits = 0;
			int val = 0;

			StringBuilder sb = new StringBuilder((len + 7) * 8 / 5);
			while (loc < end)
			{
				int b = bytes[loc];
				if (sbits > 3)
				{
					int next;
					if (loc + 1 < end)
						next = bytes[loc + 1];
					else
						next = 0;
					val = (b & (0xff >> sbits));
					sbits = (sbits + 5) % 8;
					val <<= sbits;
					val |= next >> (8 - sbits);
					++loc;
				}
				else
				{
					val = (b >> (8 - (sbits + 5))) & 0x1f;
					sbits = (sbits + 5) % 8;
					if (sbits == 0)
						++loc;
				}
				sb.Append(base32Chars[val]);
			}

			return sb.ToString();
		}

		/// <summary>
		///	解码
		/// </summary>
		public static byte[] Decode(string base32, int loc, int len)
		{
			if (base32 == null)
				throw new Exception();

			int end = loc + len;
			byte[] bytes = new byte[((len * 5) + 7) / 8];
			int vbits = 0;
			int offset = 0;
			for (; loc < end; ++loc)
			{
				int lookup = (int)base32[loc] - '0';

				/* Skip chars outside the lookup table */
				if (lookup < 0 || lookup >= base32Lookup.Length)
					continue;

				int val = base32Lookup[lookup];

				/* Skip chars that don't appear in the lookup table */
				if (val == 0xff)
					continue;

				if (vbits <= 3)
				{
					/* vlaue fits w/o needing to consume next byte */
					vbits = (vbits + 5) % 8;
					if (vbits == 0)
					{
						bytes[offset] |= (byte)val;
						++offset;
						if (offset >= bytes.Length)
							break;
					}
					else
					{
						bytes[offset] |= (byte)(val << (8 - vbits));
					}
				}
				else
				{
					/* value will span current and next byte */
					vbits = (vbits + 5) % 8;
					bytes[offset] |= (byte)(((uint)val) >> vbits);
					++offset;
					if (offset >= bytes.Length)
						break;

					bytes[offset] |= (byte)(val << (8 - vbits));
				}
			}

			return bytes;
		}

		static string base32Chars = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";

		static int[] base32Lookup = { 0xff, 0xff, 0x18, 0x19, 0x1a, 0x1b, 0x1c, 0x1d,
			0x1e, 0x1f, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff,
			0xff, 0x00, 0x01, 0x02, 0x03, 0x04, 0x05, 0x06,
			0x07, 0xff, 0x08, 0x09, 0x0a, 0x0b, 0x0c, 0xff,
			0x0d, 0x0e, 0x0f, 0x10, 0x11, 0x12, 0x13, 0x14,
			0x15, 0x16, 0x17, 0xff, 0xff, 0xff, 0xff, 0xff,
			0xff, 0x00, 0x01, 0x02, 0x03, 0x04, 0x05, 0x06,
			0x07, 0xff, 0x08, 0x09, 0x0a, 0x0b, 0x0c, 0xff,
			0x0d, 0x0e, 0x0f, 0x10, 0x11, 0x12, 0x13, 0x14,
			0x15, 0x16, 0x17, 0xff, 0xff, 0xff, 0xff, 0xff
		};

	}
}
