/*
 * Holds a six-byte hardware address, parsed from raw bytes or from a hex string. Equality compares
 * the bytes, and ToString produces uppercase text. Both constructors reject malformed input with
 * InvalidMacAddressFormat, and the stored array is never handed out directly.
 */
using System;
using System.Linq;

namespace ZenmeTec
{
	public class MacAddress : IEquatable<MacAddress>
	{
		public const int MAC_ADDRESS_LENGTH = 6;
		private byte[] _address = new byte[MAC_ADDRESS_LENGTH];


		public byte[] Bytes { 
			get { 
				// Returns a copy, so callers cannot change the stored address.
				return (byte[])_address.Clone(); 
			} 
		}

		public MacAddress(byte[] address)
		{
			if (address.Length != MAC_ADDRESS_LENGTH)
				throw new InvalidMacAddressFormat();

			address.CopyTo (_address, 0);
		}

		public MacAddress(string address)
		{
			// Colons are stripped first, so AA:BB:CC:DD:EE:FF becomes 12 hex digits that are
			// parsed in pairs into the bytes AA through FF. Any other length is rejected.
			string mac_string = address.Replace(":", "");

			if (mac_string.Length != 12)
				throw new InvalidMacAddressFormat();

			string byte_str;
			for (int i = 0; i < MAC_ADDRESS_LENGTH; i++)
			{
				byte_str = mac_string.Substring (i * 2, 2);

				try{

					// A pair that is not valid hex makes the conversion throw, and that error is
					// rethrown as InvalidMacAddressFormat.
					_address[i] = Convert.ToByte(byte_str, 16);

				} catch (Exception) 
				{
					throw new InvalidMacAddressFormat();
				}
			}
		}

		public override string ToString()
		{
			return Utils.GetMacAddressString(_address).ToUpper();
		}

		public override bool Equals(object obj)
		{
			if (obj != null)
			{
				var other = obj as MacAddress;
				if (other != null)
					return Equals(other);
			}

			return false;
		}

		public bool Equals(MacAddress other)
		{
			if (other == null)
				return false;

			return _address.SequenceEqual (other._address);
		}
	}

    public class InvalidMacAddressFormat : Exception
    {
		public InvalidMacAddressFormat(){}
    }
}
