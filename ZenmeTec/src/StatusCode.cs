/*
 * Lets StatusCode members carry a propagate flag and a description through QuateLinErrorAttribute,
 * which ExtractErrorInformation reads back by reflection.
 */
using System;

namespace ZenmeTec
{
    public class QuateLinErrorAttribute : Attribute
    {
        public bool Propagate { get; private set; }
        public string Description { get; private set; }

        public QuateLinErrorAttribute(bool propagate, string description) {
            Propagate = propagate;
            Description = description;
        }
    }

    public static class StatusCodeExtension
    {
        public static QuateLinErrorAttribute ExtractErrorInformation(this StatusCode statusCode)
        {

            // Finds the enum member named by the value and returns its attribute, or null when the
            // member has none. The value must be a named member so that index 0 exists.
            QuateLinErrorAttribute[] attributes = (QuateLinErrorAttribute[])typeof(StatusCode).GetMember(statusCode.ToString())[0].GetCustomAttributes(typeof(QuateLinErrorAttribute), false);
            return attributes.Length > 0 ? attributes[0] : null;
        }
    }
}
