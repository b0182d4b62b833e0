using System;
using System.Globalization;

namespace Galtarix.SAL.Common
{
  /// <summary>
  /// One client session of the license store: the machine, its session and instance, and who
  /// uses it.
  /// </summary>
  public class SALicSession
  {
    private readonly string m_strApplication;
    private readonly string m_strVersion;

    public SALicSession(string machineName, long sessionId, long instanceId, bool isMerge, string clusterId, string user, string application, string version)
    {
      MachineName = machineName;
      SessionID = sessionId;
      InstanceID = instanceId;
      IsMerge = isMerge;
      ClusterID = clusterId;
      User = user;
      m_strApplication = application;
      m_strVersion = version;
    }

    public string MachineName { get; private set; }

    public long SessionID { get; private set; }

    public long InstanceID { get; private set; }

    public bool IsMerge { get; private set; }

    public string ClusterID { get; private set; }

    public string User { get; private set; }

    /// <summary>
    /// e.g. "PC1 session 3 instance 1 user bob"; merge, cluster, application and version only when
    /// set.
    /// </summary>
    public override string ToString()
    {
      string text = string.Format(CultureInfo.InvariantCulture, "{0} session {1} instance {2}", MachineName, SessionID, InstanceID);
      if (IsMerge)
      {
        text += " merge";
      }
      if (!string.IsNullOrEmpty(ClusterID))
      {
        text += " cluster " + ClusterID;
      }
      if (!string.IsNullOrEmpty(User))
      {
        text += " user " + User;
      }
      if (!string.IsNullOrEmpty(m_strApplication))
      {
        text += " " + m_strApplication + (string.IsNullOrEmpty(m_strVersion) ? string.Empty : " " + m_strVersion);
      }
      return text;
    }
  }

  /// <summary>
  /// A session with its times, as the store reports sessions that have expired.
  /// </summary>
  public class TimedLicenseSession : SALicSession
  {
    public TimedLicenseSession(DateTime serverTime, DateTime lastUsage, DateTime creationTime, string machineName, long sessionId, long instanceId, bool isMerge, string clusterId, string user)
      : base(machineName, sessionId, instanceId, isMerge, clusterId, user, string.Empty, string.Empty)
    {
      ServerTime = serverTime;
      LastUsage = lastUsage;
      CreationTime = creationTime;
    }

    /// <summary>
    /// The database server's time when the session was read.
    /// </summary>
    public DateTime ServerTime { get; private set; }

    public DateTime LastUsage { get; private set; }

    public DateTime CreationTime { get; private set; }

    /// <summary>
    /// Adds when it was created and how long it has been idle at ServerTime.
    /// </summary>
    public override string ToString()
    {
      return string.Format(CultureInfo.InvariantCulture, "{0} created {1:u} idle {2}", base.ToString(), CreationTime, ServerTime - LastUsage);
    }
  }
}
