namespace Galtarix.Licensing.SharedData
{
    /// <summary>
    /// Kind of a usage line, stored as its number in the usage tables.
    /// </summary>
    internal enum VolumeType
    {
        Station = 0,
        StationReserve = 1,
        Periodic = 2,
        Absolute = 3,
        Expiring = 4
    }
}
