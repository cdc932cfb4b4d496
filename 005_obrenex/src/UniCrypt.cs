/*
 * Keyed stream cipher over text, plus password hashing built on it. cryptkey loads a key into the
 * running state lKey and iSalt. crypt shifts printable ASCII (32–126) within a 95-symbol alphabet,
 * and crypt0z does the same within 63 symbols of digits, letters and underscore. Each transformed
 * character feeds back into the state, so output depends on all earlier characters and on the
 * order of calls on one instance.
 */
using System;
using System.Text;

namespace obrenex

{

	/// <summary>

	/// Summary description for UniCrypt.

	/// </summary>

	public class UniCrypt

	{

		/// <summary>
		/// Running cipher state, changed by every transformed character; the one-argument encrypt
		/// and decrypt continue from whatever state the last call left.
		/// </summary>
		private long lKey;

		private int iSalt;

		protected static bool ENCRYPT=false;

		protected static bool DECRYPT=true;



		public UniCrypt()

		{
		}



		public static void main(String[] args)
		{
	  		UniCrypt us	= new UniCrypt();
	  		String sUser = args[0];
	  		String sSaved = args[1];
	  		Console.WriteLine("Password for "+sUser+" is "+us.passwordMake(sUser));
	  		if(us.passwordOK(sUser, sSaved))
	    		Console.WriteLine("ok");
	  		else
	    		Console.WriteLine("not ok");
		} 

		/// <summary>
		/// Example: "Bob" becomes "bobABCDE" and "Administrator" becomes "administ", which is then
		/// encrypted with itself as the key.
		/// </summary>
		public String passwordMake(String sKey) {

      String p = sKey;

      p = p.ToLower();

      p += "ABCDEFGH";

      p = p.Substring(0,8);

	  return encrypt0z(p,p);

  		}

		public bool passwordOK(String sKey, String sPass) {
      
		String p = sKey;

      	p = p.ToLower();

      	p += "ABCDEFGH";

      	p = p.Substring(0,8);
		
	  	// An empty key never matches, whatever sPass is.
	  	if (sKey.Length == 0) return false;
      	return sPass.Equals(encrypt0z(p,p));

  		}

		/// <summary>
		/// Seeds both fields with the key length, then runs the key through crypt and discards the
		/// output so the key's characters shape the state.
		/// </summary>
		public void cryptkey(String key) {

			lKey = key.Length;

			iSalt = key.Length;

			crypt( key, ENCRYPT /*false*/);

		}

		public String encrypt(String sBuf) {

			return crypt(sBuf, ENCRYPT /*false*/);

		} //end encrypt(String)



		public String decrypt(String sBuf) {

			return crypt(sBuf, DECRYPT /*true*/);

		} //end decrypt(String)



		public String encrypt(String sKey, String sBuf) {

			cryptkey(sKey);

			return crypt(sBuf, ENCRYPT  /*false*/);

		} //end encrypt(String, String)



		public String decrypt(String sKey, String sBuf) {

			cryptkey(sKey);

			return crypt(sBuf, DECRYPT /*true*/);

		} //end decrypt(String, String)

		

		public String crypt(String sBuf, bool bcrypt) {
			if (sBuf == null) return null;
			int i, work;

			int len = sBuf.Length;

			StringBuilder strB = new StringBuilder (len);
	
			for (i=0; i<len; i++) {
		   		char c2 = sBuf[i];
		   		work = c2;
		   		int c = c2;

		   		if (c >= 32 && c <= 126) {

		    		lKey = lKey & 536870911;

		    		if ((lKey & 268435456) != 0) lKey = lKey ^ 4235265;

		    		// k - (c - 32) mod 95 is its own inverse, so one formula serves both
		    		// directions. Example with lKey 3 and 'a' (97): mod95(3 - 65) = 33, giving 'A'
		    		// (65).
		    		c = mod95((int)(lKey % 95) - (c - 32)) + 32;

					iSalt++;
					if (iSalt>=20857) iSalt=0;

		    		lKey = lKey + lKey + c + work + iSalt;

					// Both directions add the plaintext character here, so encryptor and decryptor
					// keep identical state.
					lKey+=(bcrypt == DECRYPT)?c:work;
				}

		   		strB.Append ((char)c); 

				}
			return strB.ToString() ;
		}//end crypt(String, bool)

		/// <summary>
		/// Returns val reduced into 0..94, e.g. -62 becomes 33.
		/// </summary>
		int mod95(int val) {

	  		while (val >= 9500) val -= 9500;

	  		while (val >= 950) val -= 950;

	  		while (val >= 95)  val -= 95;

	  		while (val < 0)    val += 95;

	  		return (val);

		}

		
		/*
		 * encrypt0z, encrypt
		 */
		public String encrypt0z(String sBuf) {
			return crypt0z(sBuf, ENCRYPT /*false*/);
		} //end encrypt0z(String)
		/*
		 * decrypt0z, decrypt
		 */
		public String decrypt0z(String sBuf) {
			return crypt0z(sBuf, DECRYPT /*true*/);

		} //end decrypt0z(String)



		public String encrypt0z(String sKey, String sBuf) {

			cryptkey(sKey);

			return crypt0z(sBuf, ENCRYPT /*false*/);

		} //end encrypt0z(String, String)



		public String decrypt0z(String sKey, String sBuf) {

			cryptkey(sKey);

			return crypt0z(sBuf, DECRYPT /*true*/);

		} //end decrypt0z(String, String)

		

		public String crypt0z(String sBuf, bool bcrypt) {

			String sOut ="";
			if (sBuf == null) return null;

			int len = sBuf.Length;
			for (int i=0; i<len; i++) {

		   		int cBefore;

		   		int c = sBuf[i];

		   		// Packs digits, uppercase, '_' and lowercase into the contiguous range '0'..'n',
		   		// e.g. 'a' (97) becomes 85 and '_' becomes 84; the mapping after the transform
		   		// undoes this.
		   		if (c >= 'a')       c = c - 12;

		   		else if (c == '_')  c = 84;

		   		else if (c >= 'A')  c = c - 7;

		   		cBefore = c;

		   		if (c >= '0' && c <= 'n') {

					lKey = lKey & 536870911;

					if ((lKey & 268435456) != 0) lKey = lKey ^ 4235265;

					c = mod63((int)(lKey % 63) - (c - '0')) + '0';

					iSalt++;
					if (iSalt>=20857) iSalt=0;

					lKey = lKey + lKey + c + cBefore + iSalt;

					lKey+=(bcrypt == DECRYPT ? c : cBefore);
				}
		   		if (c >= 'U')       c = c + 12;

		   		else if (c == 'T')  c = '_';

		   		else if (c >= ':')  c = c + 7;

		   		sOut = sOut + (char)c;
			}
			return sOut;
		}//end crypt0z(String, bool)

		int mod63(int val) {

			while (val >= 6300)  val -= 6300;

			while (val >= 630)   val -= 630;

			while (val >= 63)    val -= 63;

			while (val < 0)      val += 63;

			return (val);

		}
		

	} //end class UniCrypt

}
