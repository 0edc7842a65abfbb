/*
 * Named constants: two device-type strings and two RELEASE_DEVICE byte codes, 0x01 and 0x00.
 */
using System;

namespace ZenmeTec{
	public class DEVICE_TYPE{
		public const string TOUCH_DIVER = "QuatelinTd";
		public const string TOUCH_KEY = "QuatelinTk";
	}

	public class RELEASE_DEVICE{
		public const Byte ALL = 0x01;
		public const Byte SEL_ADDRESS = 0x00;
	}

}
