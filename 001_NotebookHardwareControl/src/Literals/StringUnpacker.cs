/*
 * Turns a letter-encoded string into text: every four input characters give one output character,
 * minus a key that grows after each character.
 */
using System;

namespace Literals
{
	public class StringUnpacker
	{
		public StringUnpacker(){}

		public static string Unpack(string encryptedstring , int difflocal )
		{
			
			int i ; 

			Char[] newstr =  new Char[ encryptedstring.Length / 4];

			ushort normalint ;

			ushort difflocalint= (ushort) difflocal ;

			for ( i = 0 ; i < (encryptedstring.Length / 4) ; i++ )
			{
				// Each letter carries a four-bit nibble as its distance from 'a', lowest nibble
				// first; for example "baaa" gives 1.
				normalint = (ushort)(encryptedstring[  4*i ] -97 + ((encryptedstring[4*i + 1] - 97)<<4)+   ((encryptedstring[4*i + 2] - 97)<<8)+((encryptedstring[4*i + 3] - 97)<<12));

				normalint -= difflocalint;

				newstr[i] = (char) normalint;

				// The key wraps within 16 bits.
				difflocalint += 1789 ;
			}

			return new string(newstr);

		}
	}
}
