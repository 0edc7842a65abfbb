/*
 * Checks texture descriptors read from JSON and tracks which of 200 texture slots are taken in a
 * packed byte map. Bit-level changes use a round trip: BuildBitTextureMap unpacks the bytes into a
 * 200-entry array of 0/1, callers read or change entries, and BuildByteTextureMaps packs the array
 * back. Within each byte the most significant bit holds the lowest id. IsTexturePresent follows
 * the same layout when it reads one bit directly from the bytes. CheckJson screens descriptor
 * lists for id range, loopable value and file presence.
 */
using System.Collections.Generic;
using System.Linq;
using System;

namespace EvteMex
{
	/// <summary>
	/// Plain field container for one texture descriptor. CheckJson accepts loopable only as 0 or 1.
	/// </summary>
	public class TextureJSON {
		public string name;
		public string fileName;
		public int id;
		public int loopable;
		public string version;
		public string description;

		public TextureJSON(string name, string fileName, int textureId, int loopable, string version, string description) {
			this.name = name;
			this.fileName = fileName;
			this.id = textureId;
			this.loopable = loopable;
			this.version = version;
			this.description = description;
		}
	}

	/// <summary>
	/// Class that groups methods and info regarding texture utilization
	///     BIT TEXTURE MAP INFORMATION:
	///         A byte array is used to represent the currently available texture space of the hapsu (termed 'texture map').
	///         Each bit of the ARRAY expresses the used/not used state of the correspondent texture location.
	///         Due to changes in the texture map being relayed to bits, this enables a more granular change on the texture map.
	///         The lower ids represent the lower should be first locations on the array (little endian).
	/// </summary>
	public class TextureUtils {
		public class TextureItem {

			public int Id { get; set; }
			public string Name { get; set; }
			public TextureItem(int id, string name)
			{
				Id = id;
				Name = name;
			}
		}

		/// <summary>
		/// Method that checks if a given id is inside the range of possible ids (UInt8)
		/// </summary>
		/// <param name="id">Texture id to locate</param>
		/// <returns>true if the texture id is inside the range of possible ids; false otherwise</returns>
		public static bool CheckId(int id) {
			// The upper bound of 199 gives 200 ids, matching the 200 entries of the bit texture
			// map.
			if (0 <= id && id <= 199) return true;
			else return false;
		}


		public static bool CheckTakenId(byte[] TextureMap, int id) {
			// The id indexes the unpacked map directly, so an id outside 0-199 throws. Ids past
			// the end of a short byte map read as free.
			int[] bitTextureMap = TextureUtils.BuildBitTextureMap(TextureMap);
			return bitTextureMap[id] == 1;
		}


		/// <summary>
		/// Method that erases, in isolation, given texture ids on a current byte[] bitmap.
		/// </summary>
		/// <param name="TextureMap">Current byte[] bitmap</param>
		/// <param name="textureInfos">List of texture infos to erase</param>
		/// <returns>The updated bitmap, coded appropriately on a byte[] array</returns>
		public static byte[] GetErasedTextureMap(byte[] TextureMap, List<TextureJSON> textureInfos) {
			// Get textures written per textureContainter json
			int[] idsToErase = GetIdsToWrite(textureInfos);

			// builds bitTextureMap
			int[] bitTextureMap = TextureUtils.BuildBitTextureMap(TextureMap);

			// sets the confirmed textures to free (value 0)
			foreach (int id in idsToErase) {
				// Ids are taken from the descriptors without a range check, so one outside 0-199
				// throws here. The result is always 25 bytes, because it is packed from the
				// 200-entry array.
				bitTextureMap[id] = 0;
			}

			// changes Bit texturemap to Byte texture map
			return TextureUtils.BuildByteTextureMaps(bitTextureMap);
		}


		/// <summary>
		/// Method that checks if a given id is occupied or not.
		/// </summary>
		/// <param name="TextureMap">Current byte[] bitmap</param>
		/// <param name="id">Texture id to locate</param>
		/// <returns>true if the texture id is already occupied; false otherwise</returns>
		public static bool CheckSuccUpload(byte[] TextureMap, int id) {
			// Same lookup as CheckTakenId: a set bit means the id is recorded in the map.
			int[] bitTextureMap = TextureUtils.BuildBitTextureMap(TextureMap);
			return bitTextureMap[id] == 1;
		}


		/// <summary>
		/// Checks if given json file is safe.
		/// Each json entry needs to have:
		/// -> Id within range (0-199)
		/// -> Loopable value within scope (0 - 1)
		/// -> Existance of associated texture file
		/// -> Unique Filename
		/// </summary>
		/// <param name="json">Input json, deserialized in a TextureInfo object.</param>
		/// <param name="filenames">Current available filenames in input directory.</param>
		public static bool CheckJson(List<TextureJSON> json, string[] filenames) {	

			// Returns false at the first entry that fails, so later entries are not examined.
			foreach (TextureJSON t in json) {
				// Check if id is within range
				if (t.id < 0 || t.id > 199) {
					return false;
				}
				//Check if loopable binary variable is corret
				if(t.loopable != 1 && t.loopable != 0) {
					return false;
				}
				//check if the file exists in the folder
				if (!filenames.Contains(t.fileName)) {
					return false;
				}
				// Every entry is compared with every other, and reference Equals skips only the
				// entry itself. Two distinct entries naming the same file fail. Filenames are
				// compared as exact, case-sensitive strings.
				foreach (TextureJSON t2 in json) {
					//Check if filenames are dupplicated (if item is not the same, check if its filename is a dupplicate)
					if (!t2.Equals(t) && t2.fileName.Equals(t.fileName)) {
						return false;
					}
				}
			}
			return true;
		}

		/// <summary>
		/// Checks if a bit of a bit texture map is set
		/// </summary>
		/// <param name="array">bit texture map to check.</param>
		/// <param name="position">bit to check</param>
		/// <returns>true if the bit is up; false otherwise.</returns>
		public static bool IsBitSet(int[] array, int position) {
			return array[position] != 0;
		}

		/// <summary>
		/// changes a bit of Array into 0
		/// </summary>
		/// <param name="array">bit texture map to be checked</param>
		/// <param name="position">Bittexturemap position</param>
		public static void ClearBit(int[] array, int position) {
			array[position] = 0;
		}


		/// <summary>
		/// Tranforms a byte texture map into a bit texture map
		/// </summary>
		/// <param name="textureMap">byte hapsu texture map</param>
		/// <returns>Corresponding bit texture map</returns>
		public static int[] BuildBitTextureMap(byte[] textureMap) {
			int bitPos = 0;
			// Fixed at 200 entries. A map shorter than 25 bytes leaves the tail at 0 (free), and
			// one longer than 25 bytes overruns this array and throws.
			int[] bitTextureMap = new int[200];
			for (int i = 0; i < textureMap.Length; i++) {
				// Each byte becomes an 8-digit binary string padded on the left, so bits come out
				// most significant first. Example: 0x80 in byte 0 sets id 0, 0x01 sets id 7, and
				// byte 1 covers ids 8-15.
				int[] actual_bits = Convert.ToString((textureMap[i]), 2).PadLeft(8, '0').ToCharArray().Select(o => Int32.Parse(o.ToString())).ToArray();
				foreach (int bitTextureMapEntry in actual_bits) {
					bitTextureMap[bitPos++] = bitTextureMapEntry;
				}
			}
			return bitTextureMap;
		}


		/// <summary>
		/// Tranforms a bit texture map into a byte texture map
		/// </summary>
		/// <param name="bitTextureMap">bit hapsu texture map</param>
		/// <returns>Corresponding byte texture map</returns>
		public static byte[] BuildByteTextureMaps(int[] bitTextureMap) {
			// Entries are joined as digits and cut into 8-character chunks read as base 2, the
			// reverse of BuildBitTextureMap. 200 entries give 25 bytes, and a trailing part
			// shorter than 8 is dropped.
			string bitArrayString = string.Join("", bitTextureMap);
			return Enumerable.Range(0, bitArrayString.Length / 8)
											   .Select(pos => Convert.ToByte(bitArrayString.Substring(pos * 8, 8), 2))
											   .ToArray();
		}


		/// <summary>
		/// Locate all the ids in a texture json.
		/// </summary>
		/// <param name="textureInfos">Input json, deserialized in a TextureInfo object.</param>
		/// <returns>An array of int texture ids</returns>
		public static int[] GetIdsToWrite(List<TextureJSON> textureInfos) {
			// Ids are copied in list order, with duplicates and out-of-range values kept.
			int[] ids = new int[textureInfos.Count];
			int i = 0;
			foreach (TextureJSON textureContainer in textureInfos) {
				ids[i++] = textureContainer.id;
			}
			return ids;
		}


		/// <summary>
		/// Get the indices set to 1 for a given bit texture map
		/// </summary>
		/// <param name="bitTextureMap">Bit texture map to search through</param>
		/// <returns>An array of taken (set to 1) indices</returns>
		public static int[] GetIndicesSetToOne(int[] bitTextureMap) {

			// The first pass counts entries equal to 1 to size the result. The second pass fills
			// the result in ascending order, so [1,0,1,1] gives [0,2,3].
			int nTextureIdsSuccUpload = 0;
			for (int i = 0; i < bitTextureMap.Length; i++) {
				if (bitTextureMap[i] == 1) {
					nTextureIdsSuccUpload++;
				}
			}
			int[] idsToWrite = new int[nTextureIdsSuccUpload];

			int j = 0;
			for (int i = 0; i < bitTextureMap.Length; i++) {
				if (bitTextureMap[i] == 1) {
					idsToWrite[j] = i;
					j++;
				}
			}

			return idsToWrite;
		}


		/// <summary>
		/// Checks if a given Id is already taken in a textureMap
		/// </summary>
		/// <param name="textureMap">Current byte texture map representation (with taken and free ids)</param>
		/// <param name="textureId">The texture Id to check</param>
		/// <returns>true if the texture id is already taken; false otherwise</returns>
		public static bool IsTexturePresent(byte[] textureMap, int textureId) {
			// Reads the bit straight from the bytes in most-significant-first order. Example: id
			// 10 gives byte 1 and a shift of 7 - 2 = 5, so mask 0x20.
			int byteIndex = (textureId / 8);
			int bitPosition = 7 - (textureId % 8);
			// Ids beyond the map's bytes count as absent instead of throwing.
			if (byteIndex >= textureMap.Length) {
				return false;
			}
			return ((byte)(textureMap[byteIndex] >> bitPosition) & 1) == 1;
		}

		/// <summary>
		/// Checks if there are common elements in 2 input arrays
		/// </summary>
		/// <param name="array1">first input array</param>
		/// <param name="array2">second input array</param>
		public static bool CheckForEqualElements(int[] array1, int[] array2) {
			// Uses set intersection, so duplicates don't matter, and an empty array on either side
			// gives false.
			return array1.Intersect(array2).Any();
		}
	}
}
