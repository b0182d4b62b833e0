/*
 * Pairs a file extension with a format name as one serializable, COM-visible value; the private
 * parameterless constructor leaves both null.
 */
using System;
using System.Runtime.InteropServices;

namespace DocumentumAPI
{
    [Serializable]
    [ComVisible(true), Guid("C66CCFC0-20C9-4784-B932-4853B40A3A82")]
    public class FormatMap
    {
        public string Extension { get; set; }
        public string Format { get; set; }

        private FormatMap()
        {
            Extension = null;
            Format = null;
        }
        public FormatMap(string extension, string format)
        {
            Extension = extension;
            Format = format;
        }
    }
}
