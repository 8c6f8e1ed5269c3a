using System;

namespace CPF
{
	class Utils
	{
		private static byte[] returnBytes = new byte[128];

		//
		// Given a string of bytes with some delimiter token
		// return the number of tokens found in inBytes.
		//
		public static int numtok(byte[] inBytes, byte inToken)
		{
			int count = 0;
			for(int i = 0; i < inBytes.Length; i++)
			{
				if(inBytes[i] == inToken)
					count++;
			}
			return count;
		}


		//
		// Given a string of bytes with some delimiter token
		// copy the desired field into returnField.
		// Returns 1 when the field was terminated, otherwise 0.
		//
		public static int getField(byte[] inBytes, byte inToken, int desiredField, ref byte[] returnField)
		{
			int currentField = 0;
			int i = 0;
			byte token;
			bool loadingField = false;

			token = inToken;

			Array.Clear(returnField, 0, returnField.Length);

			for(int j = 0; j < inBytes.Length; j++)
			{
				// Delimiters only advance the field number before the wanted field starts loading.
				if((inBytes[j] == token) && !loadingField)
					currentField++;

				else if(currentField == desiredField)
				{
					loadingField = true;
					if((inBytes[j] == token) || (inBytes[j] == (byte)'\n') || (inBytes[j] == (byte)'\r'))
						return 1;
					// The caller's array must hold the whole field or this indexing throws.
					returnField[i] = inBytes[j];
					i++;
				}
			}
			return 0;
		}

	}
}
