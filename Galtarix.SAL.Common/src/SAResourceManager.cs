using System;
using System.Globalization;
using System.Resources;

namespace Galtarix.SAL.Common
{
  /// <summary>
  /// Resource strings numbered by message ID: message 100 is the resource named "100" in the
  /// .resources that belong to the derived type.
  /// </summary>
  public class SAResourceManager : ResourceManager
  {
    public SAResourceManager(Type resourceSource)
      : base(resourceSource)
    {
    }

    public string GetFormattedString(int id, params object[] args)
    {
      return string.Format(CultureInfo.CurrentCulture, GetString(id.ToString(CultureInfo.InvariantCulture), CultureInfo.CurrentUICulture), args);
    }
  }
}
