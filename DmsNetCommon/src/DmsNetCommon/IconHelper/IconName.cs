namespace DmsNetCommon.IconHelper
{
    public enum IconName
    {
        /// <summary>
        /// Values are implicit, from 0 to 4. Inserting an entry shifts every later value.
        /// </summary>
        Box_16,
        Box_32,
        GoogleDrive_16,
        GoogleDrive_32,
        icoPerspTiff
    }
}
