namespace DmsNetCommon.DisplayFormat
{
    /// <summary>
    /// A size in bytes as text.
    /// </summary>
    public class Size
    {
        private static readonly string[] Units = { "KB", "MB", "GB", "TB" };
        private readonly ulong bytes;

        public Size(ulong bytes)
        {
            this.bytes = bytes;
        }

        /// <summary>
        /// The size in the largest unit that keeps it at 1 or more, then the exact byte count,
        /// e.g. "1.5 KB (1,536 bytes)"; below 1 KB only the byte count.
        /// </summary>
        public string ComplexFormat
        {
            get
            {
                string exact = string.Format("{0:N0} bytes", bytes);
                if (bytes < 1024)
                    return exact;
                double value = bytes;
                int unit = -1;
                while (value >= 1024 && unit < Units.Length - 1)
                {
                    value /= 1024;
                    unit++;
                }
                return string.Format("{0:0.##} {1} ({2})", value, Units[unit], exact);
            }
        }
    }
}
