/*
 * Reads localized text from resources tied to this type. GetExpiredString creates a manager per
 * call and formats the given date into entry IdsExpired.
 */
using System;
using Galtarix.SAL;
using Galtarix.SAL.Common;

namespace Galtarix.Licensing.SharedData
{
	internal class SharedDataRes : SAResourceManager
	{
		public SharedDataRes()
			: base(typeof(SharedDataRes))
		{
		}

		internal static string GetExpiredString(DateTime expiration)
		{
			return new SharedDataRes().GetFormattedString(IdsExpired, expiration);
		}

		private const int IdsExpired = 100;
	}
}
