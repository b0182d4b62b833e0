/*
 * Makes license ID 560 produce no license line, and reports any other silent system license as
 * already existing, whatever its ID.
 */
using Galtarix.Licensing.Activation.Constants;
using Galtarix.Licensing.Activation.LicenseTypes;

namespace Galtarix.Licensing
{
	public class SilentSystemLicense : SystemLicense
	{
		public SilentSystemLicense( int licenseId ) : base( licenseId ) { }

		public override string GetLine()
		{
			// AdjustId leaves 560 unchanged, so the raw and mapped IDs are the same here.
			if( this.LicenseID == 560 )
			{
				return string.Empty;
			}
			else
			{
				return base.GetLine();
			}
		}

		public override bool AlreadyExists( LicenseType oLicense )
		{
			if( oLicense is SilentSystemLicense )
			{
				return true;
			}

			return base.AlreadyExists( oLicense );
		}
	}
}
