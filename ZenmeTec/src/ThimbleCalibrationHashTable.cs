/*
 * Keeps calibration records for three thimbles, each an 11-byte block. A block holds a 6-byte MAC
 * id, a 2-byte servo default position at offset 6, a 1-byte part-to-part range offset at offset 8
 * and a 2-byte crosstalk compensation rate at offsets 9 and 10. The constructor slices a 33-byte
 * payload into the three blocks. SetParams and ReadParam write or read one field, and Serialize
 * joins the blocks back together in the same order.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZenmeTec
{
    public class ThimbleCalibrationHashTable
    {
        private List<byte[]> values = new List<byte[]>();
        public ThimbleCalibrationHashTable(byte[] payload)
        {

            // A payload shorter than 33 bytes yields shorter blocks, since Take stops at the end
            // of the data.
            values.Add(payload.Skip(0).Take(11).ToArray());
            values.Add(payload.Skip(11).Take(11).ToArray());
            values.Add(payload.Skip(22).Take(11).ToArray());

        }

        public byte[] Serialize()
        {
            byte[] serialized = new byte[33];

            values[0].CopyTo(serialized, 0);
            values[1].CopyTo(serialized, 11);
            values[2].CopyTo(serialized, 22);

            return serialized;
        }

        /// <summary>
        /// ids holds three 6-byte ids back to back, and valuesToWrite holds one value per thimble.
        /// Block i gets id i and value i. A parameter outside the three handled cases still
        /// overwrites the id of every block.
        /// </summary>
        public void SetParams(byte[] ids, ConfigParam param, List<byte[]> valuesToWrite)
        {
            for (int i = 0; i < 3; i++)
            {
                byte[] id = ids.Skip(i * MacAddress.MAC_ADDRESS_LENGTH).Take(MacAddress.MAC_ADDRESS_LENGTH).ToArray();
                byte[] value = valuesToWrite[i];

                id.CopyTo(values[i], 0);

                switch (param)
                {
                    case ConfigParam.SERVO_DEFAULT_POSITION:
                        value.CopyTo(values[i], MacAddress.MAC_ADDRESS_LENGTH);
                        break;
                    case ConfigParam.PART_TO_PART_RANGE_OFFSET:
                        value.CopyTo(values[i], (MacAddress.MAC_ADDRESS_LENGTH + 2));
                        break;
                    case ConfigParam.CROSSTALK_COMPENSATION_RATE:
                        value.CopyTo(values[i], (MacAddress.MAC_ADDRESS_LENGTH + 3));
                        break;
                }
            }
        }

        public bool HasKey(byte[] id)
        {
            foreach(byte[] pairs in values)
            {
                if (pairs.Take(MacAddress.MAC_ADDRESS_LENGTH).SequenceEqual(id))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Returns the field from the first block whose first six bytes match id; for example,
        /// CROSSTALK_COMPENSATION_RATE reads bytes 9 and 10 of that block.
        /// </summary>
        public byte[] ReadParam(byte[] id, ConfigParam param)
        {
            foreach (byte[] pairs in values)
            {
                if (pairs.Take(MacAddress.MAC_ADDRESS_LENGTH).SequenceEqual(id))
                {
                    switch (param)
                    {
                        case ConfigParam.SERVO_DEFAULT_POSITION:
                            return pairs.Skip(MacAddress.MAC_ADDRESS_LENGTH).Take((2)).ToArray();
                        case ConfigParam.PART_TO_PART_RANGE_OFFSET:
                            return pairs.Skip((MacAddress.MAC_ADDRESS_LENGTH + 2)).Take(1).ToArray();
                        case ConfigParam.CROSSTALK_COMPENSATION_RATE:
                            return pairs.Skip((MacAddress.MAC_ADDRESS_LENGTH + 3)).Take(2).ToArray();
                    }
                }
            }

            // With no matching id, the result is a zeroed array of the field's size: one byte for
            // PART_TO_PART_RANGE_OFFSET and two otherwise.
            return new byte[param == ConfigParam.PART_TO_PART_RANGE_OFFSET ? (1) : (2)] ;
        }

    }
}
