/*
 * Models a snapshot of per-hand debug readings and maps config parameters to text tags.
 * DebugInfoUI owns one right and one left hand. Each hand constructor builds four DebugFinger
 * objects for thumb, index, middle and palm, and each finger built with a side and point gets its
 * own default texture, temperature and force. Equality cascades down this tree: DebugInfoUI
 * compares hands, hands compare fingers, and fingers compare their three readings plus side and
 * point. getHand and getFinger pick a node by name or by ACTUATION_POINT and return null for
 * anything they do not recognize.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;

namespace ZenmeTec
{
    /// <summary>
    /// Placed on ConfigParam members to give each one a text tag that GetTag reads back; Tag is set
    /// only by the constructor.
    /// </summary>
    public class TDConfigParamAttribute : Attribute
    {
        public string Tag { get; private set; }
        public TDConfigParamAttribute(string tag)
        {
            Tag = tag;
        }
    }

    public static class ConfigParamExtension
    {
        public static string GetTag(this ConfigParam configParam)
        {
            // Looks up the enum member whose name matches the value and reads its
            // TDConfigParamAttribute, ignoring inherited attributes. The value must be a named
            // ConfigParam member so that GetMember has an element at index 0. A member without the
            // attribute yields null.
            TDConfigParamAttribute[] attributes = (TDConfigParamAttribute[])typeof(ConfigParam).GetMember(configParam.ToString())[0].GetCustomAttributes(typeof(TDConfigParamAttribute), false);
            return attributes.Length > 0 ? attributes[0].Tag : null;
        }
    }

    /// <summary>
    /// Root of the debug tree; the constructor builds both hands, so rightHand and leftHand start
    /// non-null.
    /// </summary>
    public class DebugInfoUI
    {
        public DebugInfoUI.DebugRightHand rightHand { get; set; }
        public DebugInfoUI.DebugLeftHand leftHand { get; set; }

        public DebugInfoUI()
        {
            rightHand = new DebugInfoUI.DebugRightHand();
            leftHand = new DebugInfoUI.DebugLeftHand();
        }

        /// <summary>
        /// Two instances are equal when both hands are equal, which in turn compares fingers; a
        /// null or non-DebugInfoUI argument gives false.
        /// </summary>
        public override bool Equals(object obj)
        {
            var other = obj as DebugInfoUI;

            if (other == null)
            {
                return false;
            }

            return other.rightHand.Equals(this.rightHand) && 
                other.leftHand.Equals(this.leftHand);
        }

        /// <summary>
        /// Matches only the exact, case-sensitive strings RightHand and LeftHand; any other string,
        /// including null, returns null.
        /// </summary>
        public DebugInfoUI.DebugHand getHand(string hand)
        {
            if (hand == "RightHand")
            {
                return rightHand;
            }
            if (hand == "LeftHand")
            {
                return leftHand;
            }
            return null;
        }

        /// <summary>
        /// Three float components of a force reading, all zero by default. Equals compares all
        /// three with exact float equality, so 0.1f and 0.10001f count as different.
        /// </summary>
        public class DebugForce
        {
            public float fx { get; set; }
            public float fy { get; set; }
            public float fz { get; set; }

            public DebugForce()
            {
                fx = 0;
                fy = 0;
                fz = 0;
            }

            public DebugForce(float fx, float fy, float fz)
            {
                this.fx = fx;
                this.fy = fy;
                this.fz = fz;
            }

            public override bool Equals(object obj)
            {
                var other = obj as DebugForce;

                if (other == null)
                {
                    return false;
                }

                return this.fx == other.fx && 
                    this.fy == other.fy && 
                    this.fz == other.fz;
            }
        }

        public class DebugTexture
        {
            public int id { get; set; }
            public float vx { get; set; }
            public float vy { get; set; }
            public float vz { get; set; }
            public float volume { get; set; }

            public DebugTexture()
            {
                // The default texture is id 255 with vx 0.5, vy 0, vz 0.5 and volume 100.
                id = 255;
                vx = 0.5f;
                vy = 0f;
                vz = 0.5f;
                volume = 100;
            }

            public DebugTexture(int id, float vx, float vy, float vz, int volume)
            {
                // volume arrives as an int and is stored in the float property.
                this.id = id;
                this.vx = vx;
                this.vy = vy;
                this.vz = vz;
                this.volume = volume;
            }

            public override bool Equals(object obj)
            {
                var other = obj as DebugTexture;

                if (other == null)
                {
                    return false;
                }

                // Only id and volume take part in equality, so two textures that differ only in
                // vx, vy or vz compare equal.
                return this.id == other.id && 
                    this.volume == other.volume;
            }
        }

        /// <summary>
        /// A single temperature value that defaults to 255; equality is an exact float comparison
        /// of value.
        /// </summary>
        public class DebugTemperature
        {
            public float value { get; set; }

            public DebugTemperature()
            {
                value = 255;
            }

            public DebugTemperature(float value)
            {
                this.value = value;
            }

            public override bool Equals(object obj)
            {
                var other = obj as DebugTemperature;

                if (other == null)
                {
                    return false;
                }

                return this.value == other.value;
            }
        }

        /// <summary>
        /// The four finger fields are filled by the DebugRightHand and DebugLeftHand constructors;
        /// a plain DebugHand leaves them null.
        /// </summary>
        public class DebugHand
        {
            public DebugInfoUI.DebugFinger thumb;
            public DebugInfoUI.DebugFinger index;
            public DebugInfoUI.DebugFinger middle;
            public DebugInfoUI.DebugFinger palm;

            public override bool Equals(object obj)
            {
                var other = obj as DebugHand;
                if (other == null)
                {
                    return false;
                }

                // Compares thumb, index and middle; palm is not part of equality.
                return this.thumb.Equals(other.thumb) && 
                    this.index.Equals(other.index) && 
                    this.middle.Equals(other.middle);
            }

            /// <summary>
            /// Returns the finger field for the given point, including palm; any other enum value
            /// returns null.
            /// </summary>
            public DebugInfoUI.DebugFinger getFinger(ACTUATION_POINT ACTUATION_POINT)
            {
                if (ACTUATION_POINT == ACTUATION_POINT.THUMB)
                {
                    return this.thumb;
                }
                if (ACTUATION_POINT == ACTUATION_POINT.INDEX)
                {
                    return this.index;
                }
                if (ACTUATION_POINT == ACTUATION_POINT.MIDDLE)
                {
                    return this.middle;
                }
                if (ACTUATION_POINT == ACTUATION_POINT.PALM)
                {
                    return this.palm;
                }
                return null;
            }

            /// <summary>
            /// The string lookup accepts only the exact uppercase names THUMB, INDEX and MIDDLE;
            /// PALM and any other string return null.
            /// </summary>
            public DebugInfoUI.DebugFinger getFinger(string finger)
            {
                if (finger.Equals("THUMB"))
                {
                    return this.thumb;
                }
                if (finger.Equals("INDEX"))
                {
                    return this.index;
                }
                if (finger.Equals("MIDDLE"))
                {
                    return this.middle;
                }
                return null;
            }
        }

        public class DebugRightHand : DebugInfoUI.DebugHand
        {
            public DebugRightHand()
            {
                // Each finger is created with side RIGHT and its matching point, so it also
                // carries default texture, temperature and force.
                this.thumb = new DebugInfoUI.DebugFinger(HAND_SIDE.RIGHT, ACTUATION_POINT.THUMB);
                this.index = new DebugInfoUI.DebugFinger(HAND_SIDE.RIGHT, ACTUATION_POINT.INDEX);
                this.middle = new DebugInfoUI.DebugFinger(HAND_SIDE.RIGHT, ACTUATION_POINT.MIDDLE);
                this.palm = new DebugInfoUI.DebugFinger(HAND_SIDE.RIGHT, ACTUATION_POINT.PALM);
            }
        }

        public class DebugLeftHand : DebugInfoUI.DebugHand
        {
            public DebugLeftHand()
            {
                this.thumb = new DebugInfoUI.DebugFinger(HAND_SIDE.LEFT, ACTUATION_POINT.THUMB);
                this.index = new DebugInfoUI.DebugFinger(HAND_SIDE.LEFT, ACTUATION_POINT.INDEX);
                this.middle = new DebugInfoUI.DebugFinger(HAND_SIDE.LEFT, ACTUATION_POINT.MIDDLE);
                this.palm = new DebugInfoUI.DebugFinger(HAND_SIDE.LEFT, ACTUATION_POINT.PALM);
            }
        }

        /// <summary>
        /// One actuation point on one hand, together with its texture, temperature and force
        /// readings.
        /// </summary>
        public class DebugFinger
        {
            /// <summary>
            /// Leaves texture, temperature and force null, and side and point at their enum
            /// defaults, until the properties are set.
            /// </summary>
            public DebugFinger()
            {}

            public DebugFinger(HAND_SIDE side, ACTUATION_POINT point)
            {
                this.side = side;
                this.point = point;
                this.texture = new DebugTexture();
                this.temperature = new DebugTemperature();
                this.force = new DebugForce();
            }

            public DebugFinger(DebugTexture texture, DebugTemperature temperature, DebugForce force, HAND_SIDE side, ACTUATION_POINT point)
            {
                this.texture = texture;
                this.temperature = temperature;
                this.force = force;
                this.side = side;
                this.point = point;
            }

            public DebugTexture texture { get; set; }
            public DebugTemperature temperature { get; set; }
            public DebugForce force { get; set; }
            public HAND_SIDE side { get; set; }
            public ACTUATION_POINT point { get; set; }

            public override bool Equals(object obj)
            {
                var other = obj as DebugFinger;

                if (other == null)
                {
                    return false;
                }

                // Side and point are compared too, so a right thumb never equals a left thumb even
                // when their readings match.
                return other.texture.Equals(this.texture) &&
                    other.temperature.Equals(this.temperature) && 
                    other.force.Equals(this.force) && 
                    other.side.Equals(this.side) && 
                    other.point.Equals(this.point);
            }
        }
    }
}
