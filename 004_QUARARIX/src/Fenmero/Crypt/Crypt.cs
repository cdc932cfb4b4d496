/*
 * Reversible text cipher over printable ASCII. The constructor seeds the running key and salt from
 * the key length, then runs the key bytes through the encrypt path. Each DoCrypt call continues
 * from that state, so both sides must start from equal state and process the same characters in
 * the same order.
 */
namespace Fenmero.Crypt
{
	using System;

	public class Crypt
	{
		public const Int32 CR_ENCRYPT = 0;
		public const Int32 CR_DECRYPT = 1;
		private Int64 lKey;
		private Int64 iSalt;

		public Crypt(Char[] key)
		{
			Byte[] bKey = new Byte[key.Length];
			
			for (int i = 0; i < key.Length; i++)
					bKey[i] = (Byte) key[i];
	
			DoCrypt(null, key.Length, 0);
			DoCrypt(bKey, key.Length, 0);
		}
		Int64 mod26(Int64 val)
		{
			while(val >= 2600) 
				val -= 2600;

			while (val >= 260)
				val -= 260;

			while (val >= 26)
				val -= 26;
			while (val < 0)
				val += 26;
		
			return val;
		}

		/// <summary>
		/// Reduces into 0..94 by repeated subtraction or addition; for example, -23 gives 72.
		/// </summary>
		Int64 mod95(Int64 val)
		{
			while(val >= 9500) 
				val -= 9500;

			while (val >= 950)
				val -= 950;

			while (val >= 95)
				val -= 95;

			while (val < 0)
				val += 95;
		
			return val;
		}

		public void DoCrypt(Byte[] bptr, Int64 len, Int64 decrypt)
		{
			Int64 k;

			if (bptr == null)
			{
                lKey = len;
				iSalt = len;
			}
			else
			{
					for (long i = 0; len-- > 0; i++)
					{
						k = bptr[i];
					
						// Bytes outside 32..126 are written back unchanged and do not advance the
						// key.
						if (k >= 32 && k <= 126)
						{
							lKey &= 536870911;

							if ((lKey & 268435456) == 268435456 )
							{
								lKey ^= 4235265;
							}

							// The cipher character is (key - plain) mod 95, so the same formula
							// inverts it: with lKey % 95 = 10, 'A' (65) becomes 104, and 104
							// returns to 65.
							k = mod95((lKey % 95) - (k - 32)) + 32;

							if ((++iSalt) >= 20857)
							{
								iSalt = 0;
							}

							//lKey the same between enc and dec 
							lKey += lKey + k + bptr[i] + iSalt;

							//different between enc and dec 
							lKey += (decrypt == CR_DECRYPT ? k : bptr[i]);
						}
						
						bptr[i] = (Byte) k;

					}
			}

		}
	}
}
