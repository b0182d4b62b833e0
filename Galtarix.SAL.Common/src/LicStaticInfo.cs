using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

namespace Galtarix.SAL.Common
{
  /// <summary>
  /// Process-wide license facts: this machine's ID, the rollover links the parsed licenses
  /// register, and the station equivalency groups.
  /// </summary>
  public static class LicStaticInfo
  {
    private static readonly ConcurrentDictionary<int, int> s_rolloverIds = new ConcurrentDictionary<int, int>();
    private static readonly ConcurrentDictionary<int, int> s_parentIds = new ConcurrentDictionary<int, int>();

    /// <summary>
    /// Equivalency ID to the station licenses counted as one pool. The product's groups are not
    /// in this repository, so no license belongs to one.
    /// </summary>
    private static readonly Dictionary<int, int[]> s_equivalencies = new Dictionary<int, int[]>();

    private static readonly Lazy<string> s_machineId = new Lazy<string>(ComputeMachineId);

    /// <summary>
    /// This machine's ID as activation codes name it in their machine ID line: 16 hex digits
    /// taken from the machine name.
    /// </summary>
    public static string GaltarixMachineId
    {
      get { return s_machineId.Value; }
    }

    private static string ComputeMachineId()
    {
      using (SHA256 sha = SHA256.Create())
      {
        byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(Environment.MachineName.ToUpperInvariant()));
        return BitConverter.ToString(hash, 0, 8).Replace("-", string.Empty);
      }
    }

    /// <summary>
    /// Links a license to the license it rolls over to; a later call for either ID replaces its
    /// link.
    /// </summary>
    public static void SetRolloverLicenseId(int licenseId, int rolloverLicenseId)
    {
      s_rolloverIds[licenseId] = rolloverLicenseId;
      s_parentIds[rolloverLicenseId] = licenseId;
    }

    /// <summary>
    /// The license this one rolls over to, or its own ID when it has none.
    /// </summary>
    public static int GetRollOverLicenseId(int licenseId)
    {
      int id;
      return s_rolloverIds.TryGetValue(licenseId, out id) ? id : licenseId;
    }

    /// <summary>
    /// The license that rolls over to this one, or its own ID when none does.
    /// </summary>
    public static int GetRollOverParentLicenseId(int licenseId)
    {
      int id;
      return s_parentIds.TryGetValue(licenseId, out id) ? id : licenseId;
    }

    /// <summary>
    /// The equivalency group of a license, or -1 when it has none.
    /// </summary>
    public static int GetLicenseEquivalencyId(int licenseId)
    {
      foreach (KeyValuePair<int, int[]> group in s_equivalencies)
      {
        if (Array.IndexOf(group.Value, licenseId) >= 0)
        {
          return group.Key;
        }
      }

      return -1;
    }

    /// <summary>
    /// The licenses of an equivalency group; empty for an unknown group.
    /// </summary>
    public static int[] GetLicenseEquivalencyLicenseIds(int equivalencyId)
    {
      int[] ids;
      return s_equivalencies.TryGetValue(equivalencyId, out ids) ? (int[])ids.Clone() : new int[0];
    }
  }
}
