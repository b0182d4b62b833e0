using Galtarix.Licensing.Activation.LicenseCommon;
using Galtarix.SAL.Common;
using System;
using System.Linq;
using System.Collections.Generic;
using Galtarix.Licensing.Activation.Constants;

namespace Galtarix.Licensing.Activation.LicenseTypes
{
	public class VolumeLicense : LicenseWithTerms
	{
		/// <summary>
		/// The numeric values are written into the line as integers, so changing them changes the
		/// line format.
		/// </summary>
		public enum PeriodEnum
		{
			NA = -3,
			Invalid = -2,
			None = -1,
			Unknown = 0,
			Monthly = 2,
			Yearly = 3,
			NumPeriod = 4
		}

		public PeriodEnum PeriodicVolumeTime { get; set; }
		public long PeriodicVolumeMax { get; set; }
		public long AbsoluteVolumeMax { get; set; }

		internal readonly bool IncludeRolloverParentId;

		/// <summary>
		/// The int maxima are widened to long; -1 is used elsewhere in this file to mean "not set".
		/// </summary>
		public VolumeLicense( int licenseId, PeriodEnum nPeriodicVolumeTime, int nPeriodicVolumeMax, int nAbsoluteVolumeMax ) : base( licenseId )
		{
			PeriodicVolumeTime = nPeriodicVolumeTime;
			PeriodicVolumeMax = nPeriodicVolumeMax;
			AbsoluteVolumeMax = nAbsoluteVolumeMax;
		}

		internal VolumeLicense( int licenseId, PeriodEnum periodicVolumeTime, int periodicVolumeMax, int absoluteVolumeMax, bool includedRolloverParentId ) :
			this( licenseId, periodicVolumeTime, periodicVolumeMax, absoluteVolumeMax )
		{
			IncludeRolloverParentId = includedRolloverParentId;
		}

		internal VolumeLicense( int licenseId, PeriodEnum nPeriodicVolumeTime, int nPeriodicVolumeMax, int nAbsoluteVolumeMax, int rollOverId ) :
			this( licenseId, nPeriodicVolumeTime, nPeriodicVolumeMax, nAbsoluteVolumeMax )
		{
			// A value of -1, or a self-reference, means there is no rollover link. Here licenseId
			// is the first argument, whereas the token constructor registers the pair the other
			// way round.
			if( rollOverId != -1 && rollOverId != licenseId )
			{
				LicStaticInfo.SetRolloverLicenseId( licenseId, rollOverId );
			}
		}

		/// <summary>
		/// Constructor to create a volume license from tokens
		/// </summary>
		public VolumeLicense( int licenseId, string[] strTokens, DateTime dbServerDateTime ) : base( licenseId )
		{
			// Get the period
			PeriodicVolumeTime = ( PeriodEnum )GetIntToken( strTokens, 3 );

			// Get the periodic amount
			PeriodicVolumeMax = GetLongToken( strTokens, 4, -1L );

			// Get the volume max
			AbsoluteVolumeMax = GetLongToken( strTokens, 5, -1L );

			// If the token length is below 7, that means there are no term licenses here.
			if( strTokens.Length < 7 )
			{
				// Tokens 0 through 2 are not read here; token 6 is the term marker and token 7 is
				// skipped.
				return;
			}

			string strTerm = strTokens[6];

			// Invalid license type.
			if( strTerm != DefaultTermType.RolloverToken && strTerm != DefaultTermType.ExpirableRolloverToken )
			{
				// Only the two rollover markers are accepted in token 6; any other marker fails
				// with NoLicExpire.
				throw new LicenseException( this, SALicErrorCodes.NoLicExpire );
			}

			// From token 8 onward the tokens come in (volume, expiration date) pairs. A volume of
			// -1 ends the list, and the token after it holds the rollover ID. For example, with
			// tokens "…|R|x|50|d1|-1|42", 50 expires on d1 and 42 is the rollover ID.
			int rolloverTokenIndex = 8;
			for( int serverVolumeIndex = rolloverTokenIndex; serverVolumeIndex < strTokens.Length; serverVolumeIndex += 2 )
			{
				long additionalVolumeLicense = GetLongToken( strTokens, serverVolumeIndex );

				//Invalid result. No new licenses added.
				if( additionalVolumeLicense == -1 )
				{
					// When the pairs run to the end with no -1 sentinel, the index lands past the
					// last token, so the rollover ID read below comes from beyond the array.
					rolloverTokenIndex = serverVolumeIndex + 1;
					break;
				}

				string stringDate = GetToken( strTokens, serverVolumeIndex + 1 );
				AddExpirableVolume( additionalVolumeLicense, stringDate, dbServerDateTime );
				rolloverTokenIndex = serverVolumeIndex + 2;
			}

			int rollOverLicenseId = GetIntToken( strTokens, rolloverTokenIndex );
			if( rollOverLicenseId != -1 && rollOverLicenseId != licenseId )
			{
				// Registered as parent-to-child, which is the reverse of the int constructor, so
				// that GetLine writes the parent ID back out.
				IncludeRolloverParentId = true;
				LicStaticInfo.SetRolloverLicenseId(rollOverLicenseId, licenseId);
			}
		}

		internal void AddExpirableVolume( long volume, string expiration, DateTime dbServerDateTime )
		{
			AddExpirableVolume( volume, Expiration.ConvertStringToDate( expiration ), dbServerDateTime );
		}

		internal void AddExpirableVolume( long volume, DateTime expiration, DateTime dbServerDateTime )
		{
			// Only the volume and the expiration are stored, so dbServerDateTime has no effect on
			// what is added.
			AddTermLicense( new ExpirableVolumeType( LicenseID, expiration, volume ) );
		}

		/// <summary>
		/// Gets a <see cref="VolumeLicense"/> as a one year <see cref="IDictionary{T, K}"/> where the key is the expiration date and the
		///     value is the maximium volume availiable.
		/// </summary>
		internal IDictionary<DateTime, long> GetVisibleExpirableVolumes( DateTime dbServerDateTime )
		{
			// This is a one-year window that ends on the server date, inclusive. For a server date
			// of 2020-03-15, the window starts on 2019-03-16.
			DateTime startDate = dbServerDateTime.Date.AddYears( -1 ).AddDays( 1 );
			// Grants that have expired stay in the dictionary with a value of 0. Two grants with
			// the same EndDate would make ToDictionary throw.
			return GetActiveTermLicenses( startDate ).ToDictionary( i => i.EndDate, i => DateUtility.IsExpired( i.EndDate, dbServerDateTime ) ? 0 : i.MaxUnits );
		}
		
		internal long GetExpirableAmount( DateTime expires, DateTime dbServerDateTime )
		{
			return GetExpirableAmount( null, expires, dbServerDateTime );
		}

		public long GetExpirableAmount( DateTime? start, DateTime expires, DateTime dbServerDateTime )
		{
			if( DateUtility.IsExpired( expires, dbServerDateTime ) )
			{
				return 0;
			}

			// The start date is part of the key, so a lookup with a null start only matches grants
			// that were stored with a null start.
			TermTypeKey key = TermTypeKey.BuildKey( start, expires );
			ITermType t;

			if( _termLicenses.TryGetValue( key, out t ) )
			{
				return t.MaxUnits;
			}

			return 0;
		}

		public override string GetLine()
		{
			// Expirable volumes are appended straight onto the main line with no separator, so
			// each ExpirableVolumeType line supplies its own token prefix.
			string mergedTermLicneses = _termLicenses.Values
				.Where( i => i is ExpirableVolumeType )
				.Aggregate( string.Empty, ( i, t ) => i + t.GetLine() );

			string mergedBasicTermLicneses = _termLicenses.Values
				.Where( i => i is TermLicenseType )
				.Aggregate( string.Empty, ( i, t ) => i + ( string.IsNullOrEmpty( t.GetLine() ) ? string.Empty : Environment.NewLine + t.GetLine() ) );

			// The main line has the form "id|period|periodicMax|absoluteMax|basicToken", then the
			// expirable volumes, then the rollover parent. Basic term lines follow on lines of
			// their own.
			string result = ( TermOnly ? "" : string.Format( "{0}{1}{2}{1}{3}{1}{4}", LicenseID, Token, ( int )PeriodicVolumeTime, PeriodicVolumeMax, AbsoluteVolumeMax )
					+ Token + DefaultTermType.BasicToken + mergedTermLicneses
					+ GetRolloverIdCode() )
				+ mergedBasicTermLicneses;

			result = result.TrimStart( Environment.NewLine.ToCharArray() );
			if( !string.IsNullOrEmpty( result ) )
			{
				result = result + Environment.NewLine;
			}

			return result;
		}

		/// <summary>
		/// Calculates the current start period.
		/// </summary>
		/// <param name="currentDate">Date time used to calculate the current period.</param>
		/// <returns>Returns a <see cref="DateTime"/> with the period for the given time.  Returns null if no period is available.</returns>
		public DateTime? PeriodStart( DateTime currentDate )
		{
			switch( PeriodicVolumeTime )
			{
				case PeriodEnum.Yearly:
					// For example, 2021-07-20 gives a yearly period starting 2021-01-01 and a
					// monthly period starting 2021-07-01.
					return new DateTime( currentDate.Year, 1, 1 );
				case PeriodEnum.Monthly:
					return new DateTime( currentDate.Year, currentDate.Month, 1 );
				default:
					return null;
			}
		}

		/// <summary>
		/// Calculates the last day of the current period.
		/// </summary>
		/// <param name="currentDate">Date time used to calculate the current period.</param>
		/// <returns>Returns a <see cref="DateTime"/> with the period end for the given time.  Returns null if no period is available.</returns>
		public DateTime? PeriodExpiration( DateTime currentDate )
		{
			DateTime? period = PeriodStart( currentDate );
			if( period != null )
			{
				switch( PeriodicVolumeTime )
				{
					case PeriodEnum.Monthly:
						// The end is the last day of the period, with the time at midnight. For
						// example, July ends on 2021-07-31 and February 2020 ends on 2020-02-29.
						return period.Value.AddMonths( 1 ).AddDays( -1 );
					case PeriodEnum.Yearly:
						return period.Value.AddYears( 1 ).AddDays( -1 );
				}
			}

			return null;
		}

		public override void Validate( DateTime currentDate )
		{
			// A periodic maximum must be non-negative when a period is set and must not be
			// positive when the period is None. Unknown counts as a set period. currentDate is not
			// used.
			if( ( PeriodicVolumeTime != PeriodEnum.None && PeriodicVolumeMax < 0 ) ||
				( PeriodicVolumeTime == PeriodEnum.None && PeriodicVolumeMax > 0 ) )
			{
				throw new LicenseException( this, SALicErrorCodes.InvalidVolumeLic );
			}
		}

		private string GetRolloverIdCode()
		{
			// The parent ID is appended only when this is a rollover license that was parsed with
			// a parent ID present.
			if( IsRollover && IncludeRolloverParentId )
			{
				return Prefix + LicStaticInfo.GetRollOverParentLicenseId( LicenseID );
			}
			else
			{
				return string.Empty;
			}
		}


	}
}
