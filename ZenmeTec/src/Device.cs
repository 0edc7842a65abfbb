using System;

namespace ZenmeTec{
	/// <summary>
	/// Keeps the 8-byte device packet in step with the settings: each property setter rewrites its
	/// own slots in bytes.
	/// </summary>
	public class Device{
	    public const float MIN_VOLUME = 0.0f;
	    public const float MAX_VOLUME = 100.0f;

	    public const float MIN_VELOCITY = 0.0f;
	    public const float MAX_VELOCITY = 250.0f;

	    public const float MIN_TEMPERATURE = 0.0f;
	    public const float MAX_TEMPERATURE = 125.0f;

	    public const float MIN_FORCE = 126.0f;
	    public const float MAX_FORCE = 250.0f;

	    public ACTUATION_POINT actuationPoint = ACTUATION_POINT.INDEX; // Feedback point
	    float  _min_force = MIN_FORCE; // Lower limit for the force
	    float  _max_force = MAX_FORCE; // Higher limit for the force

	    float  _max_temperature = MAX_TEMPERATURE; // Highest temperature the user can experience
	    float  _min_temperature; // Lowest temperature the user can experience

	    float[] _force = new float[3]; // Normalized force values


	    float _temperature = 0.5f; // Temperature of the object the user is touching 
	    float _volume = MAX_VOLUME; // Volume of the sound we want to play
	    int _textureId = 255; // Texture of the object the user is touching
	    float[] _velocity = { 0.5f, 0.0f, 0.5f }; // Texture velocity values
	    /// <summary>
	    /// Packet layout: 0-1 force, 2 volume, 3-5 velocity, 6 temperature, 7 texture id. Reset
	    /// writes 255 to the force slots and 100 to volume.
	    /// </summary>
	    byte[] bytes = { 0, 0, 0, (byte) MAX_TEMPERATURE, 0, (byte) MAX_TEMPERATURE,255,255 }; // Final data we want to pass to the device

	    public Device(ACTUATION_POINT actuationPoint){
	        this.actuationPoint = actuationPoint;
	    }


	    /// <summary>
	    /// OPEN maps force into 126..250. CLOSE reuses the temperature limits, so force maps into
	    /// 0..125.
	    /// </summary>
	    public void UpdateForceModeLoop(MODE_LOOP modeLoop) {
	    	switch (modeLoop) {
		        case MODE_LOOP.OPEN:
		        	_min_force = MIN_FORCE;
		        	_max_force = MAX_FORCE;
		            break;
		        case MODE_LOOP.CLOSE:
		        	_min_force = MIN_TEMPERATURE;
		        	_max_force = MAX_TEMPERATURE;
		            break;
		    }
		}


		/// <summary>
		/// OPEN reuses the force limits (126..250), CLOSE uses 0..125. Until this is called, the
		/// lower bound is 0.
		/// </summary>
		public void UpdateTemperatureModeLoop(MODE_LOOP modeLoop) {
		    switch (modeLoop) {
		        case MODE_LOOP.OPEN:
		            _min_temperature = MIN_FORCE;
		            _max_temperature = MAX_FORCE;
		            break;
		        case MODE_LOOP.CLOSE:
		            _min_temperature = MIN_TEMPERATURE;
		            _max_temperature = MAX_TEMPERATURE;
		            break;
		    }
		}

		// Setter function for the force
		public float[] force{
		    get{
		        return _force;
		    }
		    // Only elements 0 and 1 reach the packet; the array must hold at least two values or
		    // this throws.
		    set {
		        _force = value;

		        // Each value is clamped to 0..1 and then scaled. For example, 0.5 with the
		        // open-loop limits gives floor(126 + 0.5*124) = 188.
		        for (uint i = 0; i < 2; i++){
		            bytes[i] = Utils.convert(_force[i], _min_force, _max_force);
		        }
		    }
		}

		// Setter function for the volume
		public float volume{
		    get{
		        return _volume;
		    }
		    set{
		        _volume = value;
		        // Convert.ToByte rounds and throws outside 0..255, so volume is not clamped the
		        // way other fields are.
		        bytes[2] = Convert.ToByte(_volume);
		    }
		}

		// Setter function for the temperature
		public float temperature{
		    get{
		        return _temperature;
		    }
		    set{
		        _temperature = value;
		        // A value of 255 is passed straight through as a raw byte instead of being scaled.
		        if (_temperature != 255) {
		            bytes[6] = Utils.convert(_temperature, _min_temperature, _max_temperature);
		        } else {
		            bytes[6] = Convert.ToByte(255);
		        }
		    }
		}

		// Setter function for the texture
		public int textureId{
		    get{
		        return _textureId;
		    }
		    set{
		        _textureId = value;
		        // The cast keeps only the low 8 bits, so 256 becomes 0.
		        bytes[7] = (byte) _textureId;
		    }
		}

		// Setter function for the velocity
		public float[] velocity{
		    get{
		        return _velocity;
		    }
		    set {
		        _velocity = value;

		        for (uint i = 0; i < 3; i++) {
		            // Velocity always scales to 0..250 whatever the mode loop. The array needs
		            // three elements.
		            bytes[3 + i] = Utils.convert(_velocity[i], MIN_VELOCITY, MAX_VELOCITY);
		        }
		    }
		}

		// Match each string attribute with their variables
		public void updateFromString(string str){   

		    // Expects fields in the order force0;force1;volume;vel0;vel1;vel2;temperature;texture.
		    // Parsing uses the current culture.
		    string[] array = str.Split(new[] { ';' });

		    // Fewer than the 8 fields returns early.
		    if (array.Length < 8){ 
		        return;
		    }

		    uint index = 0;

		    // Writes through the getter into the existing array; the setter, run after the loop,
		    // refreshes the packet bytes.
		    for (int i = 0; i < 2; i++){
		        // Force
		        force[i] = float.Parse(array[index++]);
		    }
		    force = _force;

		    
		    // Volume
		    volume = float.Parse(array[index++]);

		    for (int i = 0; i < 3; i++) {
		        // Velocity
		        velocity[i] = float.Parse(array[index++]);
		    }
		    velocity = _velocity;

		    // Temperature
		    temperature = float.Parse(array[index++]);

		    // Texture
		    textureId = int.Parse(array[index++]);
		}


		// Match each bin attribute with their variables
		public void updateFromBin(byte[] b){
		    // Expects at least 8 bytes, laid out like the packet. Byte values are divided by 100
		    // to get fractions, so 50 gives 0.5.
		    if (b == null){
		        return;
		    }

		    int i = 0;

		    int index = 0;

		    // As in updateFromString, the setters, run after the loops, refresh the force and
		    // velocity bytes.
		    for (i = 0; i < 2; i++){
		        // Force
		        force[i] = b[index++] / MAX_VOLUME;
		    }
		    force = _force;

		    
		    // Volume
		    volume = b[index++];

		    for (i = 0; i < 3; i++){
		        // Velocity
		        velocity[i] = b[index++] / MAX_VOLUME;
		    }
		    velocity = _velocity;

		    // Temperature
		    temperature = b[index++] / MAX_VOLUME;

		    // Texture
		    textureId = b[index];
		}

		// Reset the data to our array
		public void Reset(){
		    bytes = new byte[] { 255, 255, 100, (byte) MAX_TEMPERATURE, 0, (byte) MAX_TEMPERATURE,255,255};
		}

		/// <summary>
		/// Fractions are scaled by 100, so 0.42 gives 42. This output includes a third force value
		/// and no volume, unlike dataToString.
		/// A temperature of 255 (off) stays 255, as in the temperature setter.
		/// </summary>
		public  byte[] dataToBin() {
		    return new byte[] {
		        Convert.ToByte(_force[0] * MAX_VOLUME),
		        Convert.ToByte(_force[1] * MAX_VOLUME),
		        Convert.ToByte(_force[2] * MAX_VOLUME),
		        Convert.ToByte(_velocity[0] * MAX_VOLUME),
		        Convert.ToByte(_velocity[1] * MAX_VOLUME),
		        Convert.ToByte(_velocity[2] * MAX_VOLUME), //velocity
		        temperature != 255 ? Convert.ToByte(temperature * MAX_VOLUME) : Convert.ToByte(255),
		        Convert.ToByte(textureId)
		    };
		}

		/// <summary>
		/// Produces the same field order that updateFromString reads, with a trailing ';'. The text
		/// depends on the current culture.
		/// </summary>
		public  string dataToString() {
		    string str = "";

		    for (int i = 0; i < 2; i++){
		        str = str + _force[i].ToString() + ";";
		    }

		    
		    str = str + _volume.ToString() + ";";

		    for (int i = 0; i < 3; i++){
		        str = str + _velocity[i].ToString() + ";";
		    }

		    str = str + _temperature.ToString() + ";";
		    str = str + _textureId.ToString() + ";";
		    return str;
		}

		public override String ToString(){
		    return actuationPoint.ToString();
		}

		public byte[] getBytes(){
		    return bytes;
		}
	}
}
